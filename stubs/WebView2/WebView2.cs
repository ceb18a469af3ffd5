// Stand-in for the WebView2 control and its Edge runtime, which run on Windows only. It hands the
// browsing to Debian's chromium, in a window of its own, and drives it over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A second call with a different environment is ignored here, while WebView2 throws
            // ArgumentException for that.
            if (CoreWebView2 == null) CoreWebView2 = await CoreWebView2.StartAsync(environment);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Has no settings here, unlike WebView2's class, which carries AdditionalBrowserArguments,
    /// Language and more.
    /// </summary>
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal string BrowserFolder, UserDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The options argument is ignored, and a null folder means /usr/bin here, where
            // WebView2 would use the installed runtime.
            return Task.FromResult(new CoreWebView2Environment { BrowserFolder = browserExecutableFolder ?? "/usr/bin", UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// Carries nothing here, while WebView2's version has IsSuccess, WebErrorStatus and
    /// NavigationId.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;

        public string Source { get; internal set; }

        /// <summary>
        /// Never throws here, since the page script turns every posted value into a string;
        /// WebView2 throws ArgumentException when a non-string was posted.
        /// </summary>
        public string TryGetWebMessageAsString() => Message;
    }

    public class CoreWebView2
    {
        private const string Binding = "__webviewPost";
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> calls = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private Process browser;
        private int lastId;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public string Source { get; private set; } = "about:blank";

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment)
        {
            CoreWebView2 web = new CoreWebView2();
            string dir = Path.GetFullPath(environment.UserDataFolder);
            string portFile = Path.Combine(dir, "DevToolsActivePort");
            Directory.CreateDirectory(dir);
            File.Delete(portFile);
            string args = "--user-data-dir=\"" + dir + "\" --remote-debugging-port=0 --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-quic "
                + (Environment.UserName == "root" ? "--no-sandbox " : "") + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank";
            web.browser = Process.Start(new ProcessStartInfo(Path.Combine(environment.BrowserFolder, "chromium"), args) { UseShellExecute = false });
            string page = null;
            for (int i = 0; page == null; i++)
            {
                if (web.browser.HasExited || i > 300)
                {
                    web.Close();
                    throw new InvalidOperationException("the browser did not start");
                }
                await Task.Delay(100);
                try
                {
                    string port = File.ReadAllLines(portFile)[0];
                    page = JArray.Parse(await new WebClient().DownloadStringTaskAsync("http://127.0.0.1:" + port + "/json/list"))
                        .Where(t => (string)t["type"] == "page").Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault();
                }
                catch (Exception e) when (e is IOException || e is WebException)
                {
                }
            }
            await web.socket.ConnectAsync(new Uri(page), CancellationToken.None);
            _ = web.Receive();
            await web.Call("Page.enable", new JObject());
            await web.Call("Runtime.enable", new JObject());
            await web.Call("Runtime.addBinding", new JObject { ["name"] = Binding });
            await web.Call("Page.addScriptToEvaluateOnNewDocument", new JObject { ["source"] = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + Binding + "(String(m));}};" });
            return web;
        }

        public void Navigate(string uri)
        {
            // A malformed URI goes to the browser unchecked here, while WebView2's Navigate throws
            // ArgumentException for it.
            _ = Call("Page.navigate", new JObject { ["url"] = uri });
        }

        // The script's value as JSON text; "null" for undefined or a thrown error.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JObject result = await Call("Runtime.evaluate", new JObject { ["expression"] = javaScript, ["returnByValue"] = true });
            JToken value = result["result"]["value"];
            return result["exceptionDetails"] != null || value == null ? "null" : value.ToString(Formatting.None);
        }

        internal void Close()
        {
            try
            {
                socket.Abort();
                browser.Kill();
                browser.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private async Task<JObject> Call(string method, JObject parameters)
        {
            int id = Interlocked.Increment(ref lastId);
            TaskCompletionSource<JObject> call = new TaskCompletionSource<JObject>();
            calls[id] = call;
            byte[] data = Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString(Formatting.None));
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
            return await call.Task;
        }

        // Reads the browser's messages in order and hands each to the thread that started the
        // browser, so replies and events reach the caller in the order they happened.
        private async Task Receive()
        {
            byte[] buffer = new byte[65536];
            MemoryStream text = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    JObject message = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                    if (context == null) Handle(message);
                    else context.Post(m => Handle((JObject)m), message);
                }
            }
            catch (Exception)
            {
            }
            foreach (TaskCompletionSource<JObject> call in calls.Values) call.TrySetException(new InvalidOperationException("the browser is gone"));
        }

        private void Handle(JObject message)
        {
            TaskCompletionSource<JObject> call;
            JToken parameters = message["params"];
            string method = (string)message["method"];
            if (message["id"] != null && calls.TryRemove((int)message["id"], out call))
            {
                if (message["error"] != null) call.TrySetException(new InvalidOperationException((string)message["error"]["message"]));
                else call.TrySetResult((JObject)message["result"]);
            }
            else if (method == "Page.frameNavigated" && parameters["frame"]["parentId"] == null)
            {
                Source = (string)parameters["frame"]["url"];
            }
            else if (method == "Page.loadEventFired")
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            }
            else if (method == "Runtime.bindingCalled" && (string)parameters["name"] == Binding)
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, Message = (string)parameters["payload"] });
            }
        }
    }
}
