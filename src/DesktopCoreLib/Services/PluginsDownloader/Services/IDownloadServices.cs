/*
 * Internal contract for downloads: fetch a URL's content as a string, or save it to a file path.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    interface IDownloadServices
    {
        Task<string> DownloadString(string url);

        Task DownloadFile(string url, string path);
    }
}
