using System.Net;
using System.Net.Sockets;
using System.Web;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using IxleZo.PortalAuth;
using IxleZo.Services;
using PortalAuth.StandIn;
using Xunit;

namespace IxleZo.Tray.Tests;

public sealed class PortalSignInTests : IDisposable
{
    private readonly PortalStandIn _portal;

    public PortalSignInTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var users = Path.Combine(TestShell.TempDirectory(), "users.json");
        File.WriteAllText(users, """{ "users": [ { "email": "demo@ixlezo.local", "password": "demo" } ] }""");
        _portal = new PortalStandIn(port, users);
        _portal.Start();
    }

    public void Dispose() => _portal.Dispose();

    private TestShell Shell(string dataDirectory, bool refuse = false)
    {
        var shell = new TestShell(dataDirectory);
        var config = Path.Combine(dataDirectory, PortalAuthModule.ConfigFileName);
        File.WriteAllText(config, $$"""{ "portalUrl": "{{_portal.BaseUrl}}" }""");
        shell.ConfigFiles[PortalAuthModule.ConfigFileName] = config;
        // The user's browser: it fills in the portal's sign-in form, or presses Cancel there.
        shell.Browser = async url =>
        {
            var query = HttpUtility.ParseQueryString(new Uri(url).Query);
            var form = new Dictionary<string, string>
            {
                ["redirect_uri"] = query["redirect_uri"]!, ["state"] = query["state"]!,
                ["email"] = "demo@ixlezo.local", ["password"] = "demo",
            };
            if (refuse) form["cancel"] = "1";
            using var browser = new HttpClient();
            await browser.PostAsync(_portal.BaseUrl + "/signin", new FormUrlEncodedContent(form));
        };
        return shell;
    }

    private readonly List<Window> _openBefore = TestShell.OpenWindows.ToList();

    private Window? Gate() =>
        TestShell.OpenWindows.Except(_openBefore).SingleOrDefault(w => w.GetType().Name == "SignInGateWindow");

    private static void Click(Window gate, string label) =>
        TestShell.Press(gate.GetLogicalDescendants().OfType<Button>()
            .Single(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label)));

    private static bool Shows(Window gate, string text) =>
        gate.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true);

    [AvaloniaFact]
    public async Task Login_signs_in_through_the_browser_and_a_restart_signs_in_from_the_secure_store()
    {
        var dir = TestShell.TempDirectory();
        var shell = Shell(dir);
        var module = new PortalAuthModule();
        module.Start(shell);
        await TestShell.WaitUntil(() => Gate() is not null);
        var gate = Gate()!;

        Click(gate, "Login");
        await TestShell.WaitUntil(() => !gate.IsVisible);

        Assert.True(module.IsAuthenticated);
        Assert.Equal("demo@ixlezo.local", module.Email);
        Assert.Contains("ShowMainWindow", shell.Calls);
        Assert.True(new FileSecureStore(dir).TryGet("portal.token", out var token));
        Assert.DoesNotContain(Directory.GetFiles(Path.Combine(dir, "secure")),
            file => File.ReadAllText(file).Contains(token!));

        var restarted = new PortalAuthModule();
        restarted.Start(Shell(dir));
        await TestShell.WaitUntil(() => restarted.IsAuthenticated);
        Assert.True(restarted.IsAuthenticated);
        Assert.Null(Gate());
    }

    [AvaloniaFact]
    public async Task A_refused_sign_in_shows_why_Cancel_returns_to_Login_and_Exit_exits()
    {
        var shell = Shell(TestShell.TempDirectory(), refuse: true);
        var module = new PortalAuthModule();
        module.Start(shell);
        await TestShell.WaitUntil(() => Gate() is not null);
        var gate = Gate()!;

        Click(gate, "Login");
        await TestShell.WaitUntil(() => Shows(gate, "refused"));
        Assert.False(module.IsAuthenticated);
        Assert.Equal("The portal refused the sign-in (access_denied).", module.GateMessage);

        shell.Browser = null;
        Click(gate, "Login");
        Assert.True(Shows(gate, "Complete sign-in in the browser"));
        Click(gate, "Cancel");
        await TestShell.WaitUntil(() => !Shows(gate, "Complete sign-in"));
        Assert.False(module.IsAuthenticated);
        Assert.True(gate.IsVisible);

        Click(gate, "Exit");
        Assert.Contains("Exit", shell.Calls);
    }
}
