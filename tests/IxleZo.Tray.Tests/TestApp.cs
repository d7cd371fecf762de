using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IxleZo.Tray.Tests.TestApp))]

namespace IxleZo.Tray.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<IxleZo.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
