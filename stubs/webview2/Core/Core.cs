// Stand-in for Microsoft.Web.WebView2.Core (a renderer that cannot run here). It renders nothing:
// it serves the mapped folder over HTTP on 127.0.0.1 (port from GALTEREN_WV2_PORT, else a free
// one), adds a small bridge script to each HTML page, turns each page post into WebMessageReceived
// on the UI thread and sends each PostWebMessageAsJson to the page as a server-sent event.
// Open the printed address in Chromium; tests post to /__post and read /__events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Has an empty body in this stub, whereas WebView2 uses the folder to find its loader DLL.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        /// <summary>
        /// Ignores all three arguments and starts no browser in this stub, unlike WebView2, which
        /// launches its runtime here and throws when none is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Every flag starts false here and has no effect on what is served, unlike WebView2, where
    /// each of these defaults to true.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        // Defines the WebView2 page API on top of fetch and EventSource; posts keep their order and
        // wait for the stream to open, so a reloaded page is listening before its first post.
        const string Bridge = "<script>(function(){var ls=[],go,q=new Promise(function(f){go=f}),es=new EventSource('/__events');window.chrome=window.chrome||{};" +
            "window.chrome.webview={postMessage:function(o){var b=JSON.stringify(o);q=q.then(function(){return fetch('/__post',{method:'POST',body:b})}).catch(function(){})}," +
            "addEventListener:function(t,f){if(t==='message')ls.push(f)}};" +
            "es.onopen=function(){go()};es.onmessage=function(e){var d=JSON.parse(e.data);ls.forEach(function(f){f({data:d})})};})();</script>";

        readonly SynchronizationContext ui;
        readonly HttpListener http = new HttpListener();
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Stream> clients = new List<Stream>();
        readonly Queue<string> kept = new Queue<string>();   // posts made while no page listens
        string folder, page = "/index.html";

        public CoreWebView2Settings Settings { get; private set; }
        public string Address { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("GALTEREN_WV2_PORT"), out port) || port <= 0)
            { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            Address = "http://127.0.0.1:" + port;
            http.Prefixes.Add(Address + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The access kind is ignored in this stub, and every file under the folder is served to
        /// any page. WebView2 uses it to decide which other origins may load the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        /// <summary>
        /// Raises NavigationCompleted before returning, unlike WebView2, where Navigate returns at
        /// once and completion is raised later.
        /// </summary>
        public void Navigate(string uri)
        {
            var s = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, s);
            if (s.Cancel) return;
            Uri u = new Uri(uri);
            hosts.TryGetValue(u.Host, out folder);
            page = u.AbsolutePath;
            Console.WriteLine("WebView2 stand-in: open " + Address + page + " in Chromium");
            Console.Out.Flush();
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (clients)
            {
                if (clients.Count == 0) { kept.Enqueue(webMessageAsJson); return; }
                Send(webMessageAsJson);
            }
        }

        // Caller holds the clients lock; a page that went away is dropped.
        void Send(string json)
        {
            byte[] b = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
            foreach (Stream c in clients.ToArray())
                try { c.Write(b, 0, b.Length); c.Flush(); } catch { clients.Remove(c); }
        }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { try { Answer(ctx); } catch { try { ctx.Response.Abort(); } catch { } } });
            }
        }

        void Answer(HttpListenerContext ctx)
        {
            var rq = ctx.Request; var rs = ctx.Response;
            string path = rq.Url.AbsolutePath;
            if (path == "/__post" && rq.HttpMethod == "POST")
            {
                string body; using (var r = new StreamReader(rq.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                ui.Post(delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(body)); }, null);
                rs.StatusCode = 204; rs.Close(); return;
            }
            if (path == "/__events")
            {
                rs.ContentType = "text/event-stream"; rs.SendChunked = true;
                rs.Headers["Cache-Control"] = "no-cache";
                lock (clients)
                {
                    clients.Add(rs.OutputStream);
                    byte[] open = Encoding.UTF8.GetBytes(": open\n\n");   // sends the headers now
                    rs.OutputStream.Write(open, 0, open.Length); rs.OutputStream.Flush();
                    while (kept.Count > 0) Send(kept.Dequeue());
                }
                return;   // held open until the reader goes away
            }
            if (path == "/") path = page;
            string file = folder == null ? null : Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
            if (file == null || !file.StartsWith(Path.GetFullPath(folder)) || !File.Exists(file)) { rs.StatusCode = 404; rs.Close(); return; }
            byte[] data = File.ReadAllBytes(file);
            if (file.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                string html = Encoding.UTF8.GetString(data);
                int at = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                html = at < 0 ? Bridge + html : html.Insert(at + 6, Bridge);
                data = Encoding.UTF8.GetBytes(html);
                rs.ContentType = "text/html; charset=utf-8";
            }
            rs.ContentLength64 = data.Length;
            rs.OutputStream.Write(data, 0, data.Length);
            rs.Close();
        }
    }
}
