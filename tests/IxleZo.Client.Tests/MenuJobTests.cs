using Avalonia.Headless.XUnit;
using System.Net;
using System.Text;
using IxleZo.AboutBox.ViewModels;
using IxleZo.Controls.LoggerManager.ViewModels;
using IxleZo.Models.Settings;
using IxleZo.Services.AppUpdaterService;
using IxleZo.Services.BrandProperties;
using IxleZo.Services.MMLoggerService;
using IxleZo.Services.SettingsManagerService;
using IxleZo.ViewModels;
using Avalonia.Controls;
using NLog;
using Xunit;

namespace IxleZo.Client.Tests;

public class MenuJobTests
{
    [AvaloniaFact]
    public async Task Settings_applied_are_saved_and_read_again_at_the_next_start()
    {
        await TestApp.MainWindow();
        var settings = new SettingsVM(TestApp.Services);
        var window = new Window();
        window.Show();
        settings.SortType = 3;
        settings.SortDirection = 1;
        settings.SelectedCulture = settings.AvailableCultures.First(w => w.TwoLetterISOLanguageName == "ru");
        settings.ImageSizeSelectedIndex = 2;
        settings.ImageQualityValue = 70;
        settings.TaskCacheStr = "500";
        await TestApp.WaitUntil(() => CanApply(settings));

        settings.ApplyCmd.Execute(window).Subscribe();

        var saved = SettingsManagerService.GeSettingsModel();
        Assert.Equal((3, 1, "ru", 800, 70, 500), (saved.SortType, saved.SortDirection, saved.SelectedCulture, saved.ImageSize.Width, saved.ImageQuality, saved.TaskCache));
        settings.SelectedCulture = null;
        settings.SortType = 0;
        settings.SortDirection = 0;
        var window2 = new Window();
        window2.Show();
        settings.ApplyCmd.Execute(window2).Subscribe();
    }

    [AvaloniaFact]
    public async Task Settings_refuse_a_cache_size_out_of_range()
    {
        await TestApp.MainWindow();
        var settings = new SettingsVM(TestApp.Services);

        settings.TaskCacheStr = "5";
        Assert.False(CanApply(settings));
        settings.TaskCacheStr = "abc";
        Assert.False(CanApply(settings));
        settings.TaskCacheStr = "100";
        Assert.True(CanApply(settings));
    }

    private static bool CanApply(SettingsVM settings)
    {
        bool canApply = false;
        using (settings.ApplyCmd.CanExecute.Subscribe(w => canApply = w))
            return canApply;
    }

    [AvaloniaFact]
    public async Task About_shows_the_program_name_and_version()
    {
        await TestApp.MainWindow();
        var about = new AboutBoxVM(TestApp.Services);

        Assert.Equal(TestApp.Get<IBrandProperties>().ProgramName, about.ProgramName);
        Assert.Equal(typeof(App).Assembly.GetName().Version!.ToString(), about.Version);
    }

    [AvaloniaFact]
    public async Task Log_manager_lists_the_log_files_and_changes_the_level()
    {
        await TestApp.MainWindow();
        var logs = TestApp.Get<ILoggerManagerService>();

        Assert.NotEmpty(logs.GetLogFiles());
        logs.EditLogLevel(LogLevel.Warn);
        Assert.Equal(LogLevel.Warn, logs.GetCurrentMinLogLevel());
        Assert.Contains("minlevel=\"Warn\"", File.ReadAllText("./Data/nlog.config"));
        logs.EditLogLevel(LogLevel.Debug);
    }

    [AvaloniaFact]
    public async Task Update_check_offers_the_newer_version_of_the_update_server()
    {
        await TestApp.MainWindow();
        using var server = new LocalServer(TestApp.Get<AppSettings>().UpdateServer);
        server.Respond("/version.json", "{\"Version\": \"99.0.0.0\"}");

        var version = await TestApp.Get<IAppUpdaterService>().CheckVersion(new Version(1, 0, 0, 0));

        Assert.Equal(new Version(99, 0, 0, 0), version.NewVersion);
        server.Respond("/version.json", "{\"Version\": \"0.1\"}");
        Assert.Null(await TestApp.Get<IAppUpdaterService>().CheckVersion(new Version(1, 0, 0, 0)));
    }

    [AvaloniaFact]
    public async Task An_unhandled_exception_is_sent_to_the_log_service()
    {
        await TestApp.MainWindow();
        using var server = new LocalServer(TestApp.Get<AppSettings>().StatsLogUrl);
        server.Respond("/error", "{}");

        await TestApp.Get<IMMLoggerService>().SendExeption(new InvalidOperationException("boom", new Exception("inner")));

        var body = server.Received.Single(w => w.path.EndsWith("/error")).body;
        Assert.Contains("boom", body);
        Assert.Contains("inner", body);
    }

    /// <summary>An HTTP server on this machine at the address the client's settings name.</summary>
    private sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, string> _answers = new();
        public List<(string path, string body)> Received { get; } = new();

        public LocalServer(string address)
        {
            var uri = new Uri(address);
            _listener.Prefixes.Add($"{uri.Scheme}://{uri.Host}:{uri.Port}/");
            _listener.Start();
            _ = Serve();
        }

        public void Respond(string pathEnd, string body) => _answers[pathEnd] = body;

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                lock (Received) Received.Add((context.Request.Url!.AbsolutePath, reader.ReadToEnd()));
                var answer = _answers.FirstOrDefault(w => context.Request.Url.AbsolutePath.EndsWith(w.Key)).Value;
                context.Response.StatusCode = answer == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
