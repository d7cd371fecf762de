using System;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace IxleZo.Services.AppUpdaterService
{
    /// <summary>
    /// Updates the program from the update server (AppSettings.UpdateServer, the GsAppBuilderHttp
    /// client): "version.json" there names the newest version ({"Version": "1.2.3.4"}), and
    /// "IxleZo-&lt;version&gt;.tar" is its package, unpacked over the program's folder.
    /// </summary>
    internal class AppUpdaterService : IAppUpdaterService
    {
        private const string HttpClientName = "GsAppBuilderHttp";
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<AppUpdaterService> _logger;

        public AppUpdaterService(IHttpClientFactory httpClientFactory, ILogger<AppUpdaterService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>The newer version the server offers, or null when this one is the newest.</summary>
        public async Task<VersionInfo> CheckVersion(Version currVersion)
        {
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            var json = JObject.Parse(await client.GetStringAsync("version.json"));
            var newVersion = Version.Parse((string)json["Version"]);
            _logger.LogInformation($"Version on the update server: {newVersion}, this one: {currVersion}");
            return newVersion > currVersion ? new VersionInfo { NewVersion = newVersion } : null;
        }

        public async Task<string> DownloadUpdatePackage(Version version, IProgress<double>? progress = null)
        {
            using var client = _httpClientFactory.CreateClient(HttpClientName);
            using var response = await client.GetAsync($"IxleZo-{version}.tar", HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            var path = Path.Combine(Path.GetTempPath(), $"IxleZo-{version}.tar");
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0)
                    progress?.Report((double)done / total.Value);
            }
            return path;
        }

        /// <summary>Unpacks the package next to it and returns the folder.</summary>
        public string UnPackTarArchive(string path)
        {
            var folder = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            TarFile.ExtractToDirectory(path, folder, true);
            return folder;
        }

        /// <summary>
        /// Once this process has ended, copies the unpacked files over the program's folder and starts it again.
        /// </summary>
        public void RunUpdate(string path, VersionInfo version)
        {
            var appFolder = AppContext.BaseDirectory;
            var exe = Environment.ProcessPath;
            if (Path.GetFileNameWithoutExtension(exe) == "dotnet")
                exe += "\" \"" + System.Reflection.Assembly.GetEntryAssembly().Location;
            var script = $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.5; done; " +
                         $"cp -rf \"{path}\"/. \"{appFolder}\" && \"{exe}\" &";
            _logger.LogInformation($"Run update to {version.NewVersion} from {path}");
            Process.Start(new ProcessStartInfo("/bin/sh", new[] { "-c", script }) { UseShellExecute = false });
        }
    }
}
