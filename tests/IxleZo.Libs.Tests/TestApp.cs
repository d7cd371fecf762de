using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IxleZo.Libs.Tests.TestApp))]

namespace IxleZo.Libs.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
