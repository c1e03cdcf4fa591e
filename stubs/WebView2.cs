// Stand-in: the WebView2 control (Microsoft.Web.WebView2) and its CoreWebView2, with only the
// members GameHost uses. WebView2 needs Windows and Edge; this renders nothing and runs no script.
// Every script it would run is written to standard output, one line each, after the prefix
// "[webview2] "; each line read from standard input is raised on the UI thread as a message that
// the page posted (WebMessageReceived, the line as WebMessageAsJson).
using System.IO;
using System.Threading;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    internal class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    internal enum CoreWebView2HostResourceAccessKind { Allow }

    internal sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    internal sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    internal sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson => json;
    }

    internal sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Handled { get; set; }
    }

    internal sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    internal sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    internal sealed class CoreWebView2
    {
        // Standard input goes to the most recently created view, read by one thread per process.
        private static CoreWebView2? current;
        private static Thread? input;

        private readonly WebView2 owner;
        private readonly List<KeyValuePair<string, string>> documentScripts = [];
        private readonly Dictionary<string, string> hostFolders = new(StringComparer.OrdinalIgnoreCase);
        private int nextScriptId;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        internal CoreWebView2(WebView2 owner)
        {
            this.owner = owner;
            current = this;
            if (input != null) return;
            input = new Thread(ReadInput) { IsBackground = true, Name = "webview2 stdin" };
            input.Start();
        }

        private static void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var view = current;
                var json = line;
                if (view != null && !string.IsNullOrWhiteSpace(json))
                    try { view.owner.BeginInvoke(() => view.PostFromPage(json)); } catch { }
            }
        }

        /// <summary>What window.chrome.webview.postMessage does on the page: the message arrives as JSON.</summary>
        public void PostFromPage(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            var id = (++nextScriptId).ToString();
            documentScripts.Add(new(id, javaScript));
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id) => documentScripts.RemoveAll(s => s.Key == id);

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            hostFolders[hostName] = folderPath;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            var target = new Uri(uri);
            var file = hostFolders.TryGetValue(target.Host, out var folder)
                ? Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath.TrimStart('/')))
                : uri;
            Print("navigate " + uri + " -> " + file);
            foreach (var script in documentScripts) Print(script.Value);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Print(javaScript);
            return Task.FromResult("null");
        }

        private static void Print(string text) =>
            Console.WriteLine("[webview2] " + text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '));
    }
}
