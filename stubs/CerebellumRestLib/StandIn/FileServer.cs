// Stand-in for the task server's file downloads: a small HTTP server on this machine's loopback
// that serves the files of the local store (task files, icons, avatars) under the paths the
// client asks for ("department_files/..."). IXLEZO_STANDIN_PORT sets its port; else a free one is taken.
// Other stand-ins may answer a path of their own (Route), e.g. the map-layer server's WMS.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CerebellumRestLib.StandIn
{
    public sealed class FileServer
    {
        private static readonly object InstanceLock = new();
        private static FileServer _instance;
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, Func<HttpListenerRequest, (byte[] Body, string ContentType)>> _routes = new();

        private FileServer()
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("IXLEZO_STANDIN_PORT"), out var p) ? p : FreePort();
            BaseUri = $"http://localhost:{port}/";
            _listener.Prefixes.Add(BaseUri);
            _listener.Start();
            _ = Task.Run(Serve);
        }

        public static FileServer Instance
        {
            get
            {
                lock (InstanceLock)
                    return _instance ??= new FileServer();
            }
        }

        public string BaseUri { get; }

        /// <summary>Answers requests of the path (relative to BaseUri, without the query) with what the handler makes.</summary>
        public void Route(string path, Func<HttpListenerRequest, (byte[] Body, string ContentType)> answer) => _routes[path] = answer;

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using var response = context.Response;
            try
            {
                var root = Path.GetFullPath(LocalStore.Instance.FilesFolder);
                var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
                if (_routes.TryGetValue(relative, out var route))
                {
                    var (body, contentType) = route(context.Request);
                    response.ContentType = contentType;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body);
                    return;
                }

                var path = Path.GetFullPath(Path.Combine(root, relative));
                if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                response.ContentLength64 = new FileInfo(path).Length;
                using var file = File.OpenRead(path);
                file.CopyTo(response.OutputStream);
            }
            catch (Exception)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
        }
    }
}
