using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxleZo.Libs.Tests;

/// <summary>
/// Serves a local folder over HTTP on the loopback address, with an HTML link list for a folder,
/// as a plug-in feed does.
/// </summary>
internal sealed class LocalFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public LocalFeed(string root)
    {
        _root = root;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string Url { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            byte[] body;
            if (Directory.Exists(path))
                body = Encoding.UTF8.GetBytes("<html><body>" + string.Concat(Directory.GetFileSystemEntries(path)
                    .Select(e => $"<a href=\"{Path.GetFileName(e)}{(Directory.Exists(e) ? "/" : "")}\">{Path.GetFileName(e)}</a>")) + "</body></html>");
            else if (File.Exists(path))
                body = File.ReadAllBytes(path);
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
