/*
 * The shell's account session: signs in to the portal in the browser and keeps the portal's token
 * in the shell's secure store. Sign-in opens the portal's sign-in page with a loopback redirect,
 * waits for the portal to send the browser back with a one-time code, and trades that code for a
 * token and the account's email. Until signed in, SignInGateWindow stays up in front of the app.
 * The portal address comes from "portalauth.json" ({"portalUrl": "..."}), found by the shell.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using IxleZo.Abstractions;

namespace IxleZo.PortalAuth;

public sealed class PortalAuthModule : IAppModule, IDesktopShellContributor, IAccountSession,
    IApiEndpointContributor, IHomeStatusContributor, IHomeActionContributor
{
    public const string ConfigFileName = "portalauth.json";
    internal const string TokenKey = "portal.token";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private IDesktopShell? _shell;
    private SignInGateWindow? _gate;

    public string Name => "Portal sign-in";
    public bool HideMainWindowOnClose => false;
    public bool IsAuthenticated { get; private set; }
    public string? Email { get; private set; }

    /// <summary>Why the last sign-in did not succeed; null when there is nothing to say.</summary>
    public string? GateMessage { get; private set; }

    public string BaseUrl { get; private set; } = string.Empty;
    public string Label => "Account";
    public string Value => IsAuthenticated ? Email ?? "Signed in" : "Not signed in";
    public event EventHandler? Changed;
    public string Title => "Open account page";
    public string? IconKind => "login";
    public bool IsEnabled => IsAuthenticated && BaseUrl.Length > 0;
    public void Invoke() => OpenAccountPage();

    public void Start(IDesktopShell shell)
    {
        _shell = shell;
        BaseUrl = ReadPortalUrl(shell.FindConfigPath(ConfigFileName));
        _ = RestoreAsync();
    }

    /// <summary>Signs in again with a token kept from an earlier run; shows the gate when that fails.</summary>
    internal async Task RestoreAsync()
    {
        if (_shell!.SecureStore.TryGet(TokenKey, out var token) && !string.IsNullOrWhiteSpace(token))
        {
            try
            {
                var email = await FetchEmailAsync(token!, CancellationToken.None);
                if (email is null)
                    _shell.SecureStore.Delete(TokenKey);
                else
                    SetSignedIn(email);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                GateMessage = "Cannot reach the sign-in portal: " + ex.Message;
            }
        }

        if (!IsAuthenticated)
            _shell.PostToUi(ShowGate);
    }

    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        GateMessage = null;
        if (_shell is null || BaseUrl.Length == 0)
        {
            GateMessage = "The sign-in portal is not configured.";
            return;
        }

        var port = FreeLoopbackPort();
        var redirect = $"http://127.0.0.1:{port}/callback/";
        var state = Guid.NewGuid().ToString("N");
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        try
        {
            listener.Start();
            _shell.OpenBrowser($"{BaseUrl}/signin?redirect_uri={Uri.EscapeDataString(redirect)}&state={state}");

            HttpListenerContext context;
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            var query = context.Request.QueryString;
            var code = query["code"];
            var failure = query["error"] is { } error ? "The portal refused the sign-in (" + error + ")."
                : query["state"] != state || string.IsNullOrEmpty(code) ? "The portal sent back an invalid sign-in answer."
                : null;
            await RespondAsync(context, failure ?? "Signed in. You can close this page and return to " + _shell.DisplayName + ".");
            if (failure is not null)
            {
                GateMessage = failure;
                return;
            }

            using var exchange = await Http.PostAsync(BaseUrl + "/token",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code! }), cancellationToken);
            if (!exchange.IsSuccessStatusCode)
            {
                GateMessage = $"The portal did not accept the sign-in code ({(int)exchange.StatusCode}).";
                return;
            }

            using var json = JsonDocument.Parse(await exchange.Content.ReadAsStringAsync(cancellationToken));
            var token = json.RootElement.GetProperty("access_token").GetString()!;
            if (!_shell.SecureStore.TrySet(TokenKey, token))
                GateMessage = "Signed in, but the sign-in could not be saved for the next start.";
            SetSignedIn(json.RootElement.GetProperty("email").GetString() ?? string.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or HttpListenerException or JsonException
                                       or KeyNotFoundException or System.ComponentModel.Win32Exception
                                       || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            GateMessage = "Sign-in failed: " + ex.Message;
        }
    }

    public async Task SignOutAsync()
    {
        if (_shell is null) return;
        if (_shell.SecureStore.TryGet(TokenKey, out var token) && !string.IsNullOrWhiteSpace(token))
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/signout");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var _ = await Http.SendAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // The token is dropped here either way.
            }

            _shell.SecureStore.Delete(TokenKey);
        }

        IsAuthenticated = false;
        Email = null;
        Changed?.Invoke(this, EventArgs.Empty);
        _shell.PostToUi(() =>
        {
            _shell.HideMainWindow();
            ShowGate();
        });
    }

    public void OpenAccountPage()
    {
        if (_shell is not null && BaseUrl.Length > 0)
            _shell.OpenBrowser(BaseUrl + "/account");
    }

    public void ExitFromGate()
    {
        _gate?.ExitFromOutside();
        _shell?.Exit();
    }

    private void ShowGate()
    {
        if (IsAuthenticated || _gate is not null) return;
        _gate = new SignInGateWindow(this, _shell!.DisplayName);
        _gate.Closed += (_, _) =>
        {
            _gate = null;
            if (IsAuthenticated)
                _shell.ShowMainWindow();
        };
        _gate.Show();
    }

    private void SetSignedIn(string email)
    {
        Email = email;
        IsAuthenticated = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The account's email for a token, or null when the portal no longer accepts it.</summary>
    private async Task<string?> FetchEmailAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return null;
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return json.RootElement.GetProperty("email").GetString();
    }

    private static async Task RespondAsync(HttpListenerContext context, string text)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(
            "<!doctype html><html><body><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string ReadPortalUrl(string? path)
    {
        if (path is null || !File.Exists(path)) return string.Empty;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return json.RootElement.TryGetProperty("portalUrl", out var url) && url.ValueKind == JsonValueKind.String
                ? url.GetString()!.Trim().TrimEnd('/')
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }
}
