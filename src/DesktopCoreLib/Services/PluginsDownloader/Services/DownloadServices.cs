using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.PluginsDownloader.Services
{
    /// <summary>
    /// Сервис для загрузки ресурсов по определенному url
    /// </summary>
    internal class DownloadServices : IDownloadServices
    {
        /// <summary>
        /// httpClient
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="credentials">Данные пользователя</param>
        public DownloadServices(NetworkCredential credentials)
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials.UserName + ":" + credentials.Password)));
        }

        /// <summary>
        /// Скачивание ресурса по url в виде строки
        /// </summary>
        /// <param name="url">Url ресурса</param>
        /// <returns>Содержимое ресурса в виде строки</returns>
        public async Task<string> DownloadString(string url)
        {
            return await _httpClient.GetStringAsync(url);
        }

        /// <summary>
        /// Скачивание ресурса файла и сохранения его
        /// </summary>
        /// <param name="url">Url файла</param>
        /// <param name="path">Путь сохранения</param>
        /// <returns>Task на скачивание файла</returns>
        public async Task DownloadFile(string url, string path)
        {
            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            using (var streamFile = await response.Content.ReadAsStreamAsync())
            {
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    await streamFile.CopyToAsync(stream);
                }
            }
        }
    }
}
