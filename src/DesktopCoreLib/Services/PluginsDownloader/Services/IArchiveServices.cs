/*
 * Internal contract for unpacking the archive at path into destPath.
 */
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    interface IArchiveServices
    {
        void UnPack(string path,string destPath);
    }
}
