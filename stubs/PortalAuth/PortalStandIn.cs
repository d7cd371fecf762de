/*
 * STAND-IN for the sign-in portal of the tray app (a sign-in service that cannot be had here).
 * A small HTTP server on this machine: /signin shows a sign-in form and, for a user named in the
 * users file, sends the browser back to the app's redirect address with a one-time code (or with
 * error=access_denied when the user cancels); /token trades a code for a token and the email; /me
 * answers the email for a token; /signout revokes a token; /account shows the account page.
 * Tokens live in memory while the stand-in runs.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace PortalAuth.StandIn;

public sealed class PortalStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _passwords;
    private readonly ConcurrentDictionary<string, string> _codes = new();
    private readonly ConcurrentDictionary<string, string> _tokens = new();

    public PortalStandIn(int port, string usersFile)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(usersFile));
        _passwords = json.RootElement.GetProperty("users").EnumerateArray()
            .ToDictionary(u => u.GetProperty("email").GetString()!, u => u.GetProperty("password").GetString()!,
                StringComparer.OrdinalIgnoreCase);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5181;
        var users = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "portal-users.json");
        using var portal = new PortalStandIn(port, users);
        portal.Start();
        Console.WriteLine("Portal stand-in listening on " + portal.BaseUrl);
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Send(context.Response, 500, "text/plain", ex.Message);
                }
            }
        });
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var form = request.HttpMethod == "POST" ? ReadForm(request) : new Dictionary<string, string>();
        switch (request.HttpMethod, path)
        {
            case ("GET", "/signin"):
                Send(response, 200, "text/html", SignInPage(request.QueryString["redirect_uri"], request.QueryString["state"], null));
                break;
            case ("POST", "/signin"):
                var redirect = form.GetValueOrDefault("redirect_uri") ?? string.Empty;
                var state = form.GetValueOrDefault("state") ?? string.Empty;
                if (!redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                {
                    Send(response, 400, "text/plain", "redirect_uri must be a loopback address.");
                    break;
                }

                if (form.ContainsKey("cancel"))
                {
                    Redirect(response, $"{redirect}?error=access_denied&state={Uri.EscapeDataString(state)}");
                    break;
                }

                var email = form.GetValueOrDefault("email") ?? string.Empty;
                if (!_passwords.TryGetValue(email, out var password) || password != form.GetValueOrDefault("password"))
                {
                    Send(response, 200, "text/html", SignInPage(redirect, state, "Wrong email or password."));
                    break;
                }

                var code = Guid.NewGuid().ToString("N");
                _codes[code] = email;
                Redirect(response, $"{redirect}?code={code}&state={Uri.EscapeDataString(state)}");
                break;
            case ("POST", "/token"):
                if (!_codes.TryRemove(form.GetValueOrDefault("code") ?? string.Empty, out var signedIn))
                {
                    Send(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                    break;
                }

                var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                _tokens[token] = signedIn;
                Send(response, 200, "application/json",
                    JsonSerializer.Serialize(new Dictionary<string, string> { ["access_token"] = token, ["email"] = signedIn }));
                break;
            case ("GET", "/me"):
                if (BearerEmail(request) is { } me)
                    Send(response, 200, "application/json", JsonSerializer.Serialize(new Dictionary<string, string> { ["email"] = me }));
                else
                    Send(response, 401, "application/json", "{\"error\":\"invalid_token\"}");
                break;
            case ("POST", "/signout"):
                _tokens.TryRemove(Bearer(request), out _);
                Send(response, 204, "text/plain", string.Empty);
                break;
            case ("GET", "/account"):
                Send(response, 200, "text/html", "<!doctype html><html><body><h1>Account</h1><p>" +
                                                 _tokens.Count + " active sign-in(s).</p></body></html>");
                break;
            default:
                Send(response, 404, "text/plain", "Not found.");
                break;
        }
    }

    private string? BearerEmail(HttpListenerRequest request) =>
        _tokens.TryGetValue(Bearer(request), out var email) ? email : null;

    private static string Bearer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? string.Empty;
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : string.Empty;
    }

    private static string SignInPage(string? redirect, string? state, string? error)
    {
        string Attr(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
        return "<!doctype html><html><body><h1>Sign in</h1>" +
               (error is null ? string.Empty : "<p>" + Attr(error) + "</p>") +
               "<form method=\"post\" action=\"/signin\">" +
               $"<input type=\"hidden\" name=\"redirect_uri\" value=\"{Attr(redirect)}\">" +
               $"<input type=\"hidden\" name=\"state\" value=\"{Attr(state)}\">" +
               "<label>Email <input name=\"email\"></label> <label>Password <input name=\"password\" type=\"password\"></label>" +
               "<button type=\"submit\">Sign in</button> <button type=\"submit\" name=\"cancel\" value=\"1\">Cancel</button>" +
               "</form></body></html>";
    }

    private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        return reader.ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : string.Empty);
    }

    private static void Redirect(HttpListenerResponse response, string location)
    {
        response.Redirect(location);
        response.Close();
    }

    private static void Send(HttpListenerResponse response, int status, string contentType, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
