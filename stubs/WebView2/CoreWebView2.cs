/*
 * Stand-in for the WebView2 browser engine (Microsoft.Web.WebView2.Core), which has no runtime on
 * Linux/Mono. It is not a browser: it runs no script and draws no page. It keeps the members the
 * desktop shell calls and does their plain work:
 *  - Navigate to a URL whose host matches an added filter raises WebResourceRequested, as the
 *    engine does for the document, waits for the handler's deferral and keeps the answer as the
 *    current document (its <title> becomes DocumentTitle); NavigationCompleted follows.
 *  - The page's side of every channel is played through a folder named by the environment variable
 *    WEBVIEW2_PAGE_DIR: each "*.json" file dropped into "<dir>/in" is one page action:
 *      {"post": <json>}                         -> WebMessageReceived with that message
 *      {"fetch": url, "method": "GET", "body": text} -> WebResourceRequested; the answer is written
 *                                                    to "<dir>/out/<file name>" as status line,
 *                                                    headers, blank line and body
 *      {"navigate": url}                         -> Navigate(url)
 *      {"answer": {"script start": "json"}}     -> later ExecuteScriptAsync calls whose script
 *                                                    starts so are answered with that JSON
 *    Everything the shell sends to the page (PostWebMessageAsJson, ExecuteScriptAsync,
 *    NavigateToString, navigations, answers) is appended to "<dir>/page.log", one line each.
 *  - ExecuteScriptAsync answers "null" (no script engine), or the answer the page side set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionKind { UnknownPermission, Camera, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }

    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2ProcessInfo { public int ProcessId { get; internal set; } }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new CoreWebView2WebResourceResponse(content, statusCode, headers);
        /// <summary>No browser processes run; the shell's own process is the only one.</summary>
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() => new List<CoreWebView2ProcessInfo>();
    }

    public sealed class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2StandIn/1.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Deferral
    {
        readonly ManualResetEventSlim done = new(false);
        public void Complete() => done.Set();
        internal Task WaitAsync() => Task.Run(() => done.Wait(30000));
    }

    public sealed class CoreWebView2HttpRequestHeaders : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> h = new(StringComparer.OrdinalIgnoreCase);
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => h.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream? content) { Uri = uri; Method = method; Content = content; }
        public string Uri { get; set; }
        public string Method { get; set; }
        public Stream? Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int status, string headers)
        { Content = content; StatusCode = status; HeaderText = headers; }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        internal string HeaderText;
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest r) { Request = r; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => deferral ??= new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string json;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; this.json = json; }
        public string Source { get; }
        /// <summary>Like the engine: only a message that is a JSON string can be read as a string.</summary>
        public string TryGetWebMessageAsString()
        {
            var t = json.TrimStart();
            if (!t.StartsWith("\"")) throw new ArgumentException("The message is not a string.");
            return System.Text.Json.JsonSerializer.Deserialize<string>(t) ?? "";
        }
    }

    public sealed class CoreWebView2WindowFeatures
    {
        public bool HasSize { get; internal set; }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2WindowFeatures WindowFeatures { get; } = new();
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    /// <summary>The engine side of one view. See the file header for what it does and does not do.</summary>
    public sealed class CoreWebView2
    {
        readonly List<Regex> filters = new();
        readonly List<string> docScripts = new();
        static readonly Dictionary<string, string> answers = new();   // shared: the page folder answers for every view of the process
        readonly SynchronizationContext? ui;
        readonly string? pageDir;

        internal CoreWebView2(CoreWebView2Environment env, Action<string> show)
        {
            Environment = env; this.show = show;
            ui = SynchronizationContext.Current;
            pageDir = System.Environment.GetEnvironmentVariable("WEBVIEW2_PAGE_DIR");
            // Only the first view of a process plays the page from the folder; app windows opened
            // later have no page side of their own.
            if (!string.IsNullOrEmpty(pageDir) && Interlocked.Exchange(ref claimed, 1) == 0) StartPage();
        }
        static int claimed;
        readonly Action<string> show;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement => false;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<object>? ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<object>? WindowCloseRequested;
        public event EventHandler<object>? DocumentTitleChanged;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ctx)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string js)
        {
            docScripts.Add(js);
            Log("docscript " + OneLine(js, 120));
            return Task.FromResult("script" + docScripts.Count);
        }
        public void RemoveScriptToExecuteOnDocumentCreated(string id) { }

        public Task<string> ExecuteScriptAsync(string js)
        {
            Log("script " + OneLine(js, 400));
            lock (answers)
                foreach (var kv in answers) if (js.StartsWith(kv.Key, StringComparison.Ordinal)) return Task.FromResult(kv.Value);
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string json) => Log("post " + OneLine(json, int.MaxValue));

        public void NavigateToString(string html)
        {
            Log("html " + OneLine(html, 200));
            Source = "about:blank";
            SetDocument(html);
            _ = Completed(true);
        }

        public void Navigate(string uri) => _ = NavigateAsync(uri);
        public void Reload() => Navigate(Source);

        async Task NavigateAsync(string uri)
        {
            var st = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, st);
            if (st.Cancel) { Log("nav-cancel " + uri); return; }
            Log("nav " + uri);
            Source = uri;
            var (status, _, body) = await Request(uri, "GET", null);
            if (status == 0) { Log("nav-fail " + uri); await Completed(false, CoreWebView2WebErrorStatus.CannotConnect); return; }
            SetDocument(Encoding.UTF8.GetString(body));
            await Completed(status < 400);
        }

        Task Completed(bool ok, CoreWebView2WebErrorStatus why = CoreWebView2WebErrorStatus.Unknown)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, WebErrorStatus = why });
            return Task.CompletedTask;
        }

        void SetDocument(string html)
        {
            var m = Regex.Match(html, @"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : Source;
            var text = Regex.Replace(Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ");
            show(DocumentTitle + "\n" + Source + "\n\n" + Regex.Replace(System.Net.WebUtility.HtmlDecode(text), @"\s+", " ").Trim());
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>One request as the engine would make it: a filtered URL goes to the shell's handler;
        /// any other URL is not loaded (the stand-in has no network stack). Status 0 means no answer.</summary>
        async Task<(int status, string headers, byte[] body)> Request(string uri, string method, byte[]? body)
        {
            if (!filters.Any(f => f.IsMatch(uri)) || WebResourceRequested == null) return (0, "", Array.Empty<byte>());
            var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method, body == null ? null : new MemoryStream(body)));
            WebResourceRequested.Invoke(this, e);
            if (e.deferral != null) await e.deferral.WaitAsync();
            var r = e.Response;
            if (r == null) return (0, "", Array.Empty<byte>());
            using var ms = new MemoryStream();
            r.Content?.CopyTo(ms);
            Log("resp " + r.StatusCode + " " + uri + " " + ms.Length);
            return (r.StatusCode, r.HeaderText, ms.ToArray());
        }

        // ---- the page side, played from a folder ----
        void StartPage()
        {
            var inDir = Path.Combine(pageDir!, "in");
            Directory.CreateDirectory(inDir);
            Directory.CreateDirectory(Path.Combine(pageDir!, "out"));
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (_, _) =>
            {
                foreach (var f in Directory.GetFiles(inDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    System.Text.Json.JsonDocument d;
                    try { d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f)); }
                    catch (Exception ex)
                    {
                        // A file still being written is read again on the next tick; one that
                        // stays unreadable is dropped.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < TimeSpan.FromSeconds(2)) break;
                        Log("page-error " + OneLine(ex.Message, 200)); try { File.Delete(f); } catch { }
                        continue;
                    }
                    try { File.Delete(f); } catch { }
                    _ = Play(Path.GetFileName(f), d);
                }
            };
            t.Start();
        }

        async Task Play(string name, System.Text.Json.JsonDocument d)
        {
            using var _ = d;
            var r = d.RootElement;
            if (r.TryGetProperty("answer", out var a))
                lock (answers) foreach (var p in a.EnumerateObject()) answers[p.Name] = p.Value.GetString() ?? "null";
            if (r.TryGetProperty("post", out var post))
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, post.GetRawText()));
            if (r.TryGetProperty("navigate", out var nav)) await NavigateAsync(nav.GetString() ?? "about:blank");
            if (r.TryGetProperty("newWindow", out var nw)) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(nw.GetString() ?? ""));
            if (r.TryGetProperty("fetch", out var fetch))
            {
                var method = r.TryGetProperty("method", out var m) ? m.GetString() ?? "GET" : "GET";
                byte[]? body = r.TryGetProperty("body", out var b) ? Encoding.UTF8.GetBytes(b.GetString() ?? "") : null;
                var (status, headers, resp) = await Request(fetch.GetString() ?? "", method, body);
                var o = new MemoryStream();
                var head = Encoding.UTF8.GetBytes(status + "\r\n" + headers + "\r\n");
                o.Write(head, 0, head.Length); o.Write(resp, 0, resp.Length);
                var dst = Path.Combine(pageDir!, "out", name);
                File.WriteAllBytes(dst + ".tmp", o.ToArray());
                File.Delete(dst); File.Move(dst + ".tmp", dst);
            }
        }

        void Log(string line)
        {
            if (string.IsNullOrEmpty(pageDir)) return;
            lock (typeof(CoreWebView2))
                try { File.AppendAllText(Path.Combine(pageDir, "page.log"), line + "\n"); } catch { }
        }
        static string OneLine(string s, int max) { s = s.Replace("\r", " ").Replace("\n", " "); return s.Length > max ? s.Substring(0, max) : s; }
    }
}
