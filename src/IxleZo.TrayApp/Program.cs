/*
 * The tray app's entry point: Avalonia's desktop lifetime with the shell App. A tray app keeps
 * running with no window open, so only an explicit exit ends it.
 */
using Avalonia;
using Avalonia.Controls;

namespace IxleZo;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Velopack.VelopackApp.Build().Run();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
