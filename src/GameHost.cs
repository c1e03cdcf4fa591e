/*
 * Hosts the games in a WebView2 control and carries messages both ways between page script and
 * native code. InitAsync configures the browser, injects a bridge that maps
 * window.webkit.messageHandlers calls onto postMessage, preloads saved best scores, maps the web
 * folder to a virtual host and navigates to game.html. OnMessage dispatches incoming messages by
 * name to score storage, theme, window events, LAN commands or score-card export. Outgoing script
 * goes through Exec, which queues it until the first navigation completes. LAN events are posted
 * to the synchronization context captured in the constructor before they become script calls.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MolaArcade;

internal sealed class GameHost
{
    // Oyunlar 460×760 mantıksal birime göre tasarlandı.
    public const int LogicalWidth = 460;
    public const int LogicalHeight = 760;

    // Her belgenin en başında (document-created) çalışır: oyunların kullandığı
    // window.webkit.messageHandlers arayüzünü WebView2'nin postMessage'ına
    // yönlendirir.
    internal const string BridgeScript =
        "(() => {\r\n" +
        "  const post = (name, body) => window.chrome.webview.postMessage({ name, body: body == null ? '' : String(body) });\r\n" +
        "  const h = {};\r\n" +
        "  for (const n of ['store', 'close', 'detach', 'attach', 'card', 'lan', 'open', 'theme']) h[n] = { postMessage: b => post(n, b) };\r\n" +
        "  window.webkit = { messageHandlers: h };\r\n" +
        "})();";

    /// <summary>
    /// The control exists from construction, but its CoreWebView2 stays null until InitAsync has
    /// awaited EnsureCoreWebView2Async, which is why Exec and ResetScores check for it.
    /// </summary>
    public readonly WebView2 Web;
    /// <summary>
    /// Changed only through SetWindowMode, which also informs the page.
    /// </summary>
    public bool WindowMode { get; private set; }
    public event Action? CloseRequested;
    public event Action? DetachRequested;
    public event Action? AttachRequested;

    private readonly Lan lan;
    /// <summary>
    /// Emit can be raised from socket and discovery callbacks, so LanToJS is routed through this
    /// context instead of running on the raising thread.
    /// </summary>
    private readonly SynchronizationContext sync;
    /// <summary>
    /// Id of the document-created script that seeds window.__best; ResetScores needs it to remove
    /// that script and register an empty one.
    /// </summary>
    private string? bestScriptId;
    /// <summary>
    /// Set by the first NavigationCompleted and never reset; until then Exec parks scripts in
    /// pending, which that handler flushes in FIFO order.
    /// </summary>
    private bool ready;
    private readonly Queue<string> pending = [];

    public GameHost()
    {
        Web = new WebView2 { Dock = DockStyle.Fill };
        lan = new Lan();
        // With no context on the constructing thread, a fresh WindowsFormsSynchronizationContext
        // is used instead.
        sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Web.DefaultBackgroundColor = Theme.PageBackground;
        lan.Emit = ev => sync.Post(_ => LanToJS(ev), null);
    }

    public async Task InitAsync()
    {
        // A null browser folder selects the installed WebView2 runtime; profile data goes under
        // Store.WebViewDataDir.
        var env = await CoreWebView2Environment.CreateAsync(null, Store.WebViewDataDir);
        await Web.EnsureCoreWebView2Async(env);
        var core = Web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // Subscribed before any script is registered or any navigation starts, so no early message
        // is lost.
        core.WebMessageReceived += OnMessage;

        // Yeni pencere/gezinti: yalnızca uygulamanın kendi sanal sitesinde kal;
        // http(s) adresleri tarayıcıda açılır, diğerleri sessizce reddedilir.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        // The prefix includes the trailing slash, so only URLs on exactly this virtual host pass;
        // everything else is cancelled and handed to OpenExternal.
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://app.molaarcade/", StringComparison.Ordinal))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };

        // Runs for every completed navigation, including failed ones and reloads; only the first
        // call changes state, later calls find the queue empty unless Exec queued before ready.
        core.NavigationCompleted += (_, _) =>
        {
            ready = true;
            while (pending.Count > 0) core.ExecuteScriptAsync(pending.Dequeue());
        };

        // Registered before the scores script and before Navigate, so the bridge exists on the
        // very first document.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript);

        // Kayıtlı skorlar sayfa oluşmadan önce yüklenir: ilk karede gerçek
        // skorlar görünür.
        bestScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__best = " + Store.LoadBest() + ";");

        // Oyun dosyaları exe'nin yanındaki web\ klasöründen okunur; bu klasör
        // sanal sitenin kökü olarak bağlanır.
        string webDir = Path.Combine(AppContext.BaseDirectory, "web");
        // Fails InitAsync with a clear exception instead of letting the browser show an error page
        // for a missing file.
        if (!File.Exists(Path.Combine(webDir, "game.html")))
            throw new FileNotFoundException("web\\game.html bulunamadı; build.ps1 ile derle.");
        core.SetVirtualHostNameToFolderMapping(
            "app.molaarcade", webDir, CoreWebView2HostResourceAccessKind.Allow);
        // This URL matches the NavigationStarting prefix, so the first load passes that filter.
        core.Navigate("https://app.molaarcade/game.html");
    }

    /// <summary>
    /// Only http and https are passed to the shell; any other scheme is ignored, and a failed shell
    /// start is swallowed.
    /// </summary>
    private static void OpenExternal(string uri)
    {
        if (uri.StartsWith("http://", StringComparison.Ordinal) ||
            uri.StartsWith("https://", StringComparison.Ordinal))
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { /* URL geçersiz/tarayıcı yoksa sessizce */ }
        }
    }

    /// <summary>
    /// Scripts are fired without awaiting their result; their completion or errors are not observed
    /// here.
    /// </summary>
    public void Exec(string js)
    {
        if (ready && Web.CoreWebView2 is not null) Web.CoreWebView2.ExecuteScriptAsync(js);
        else pending.Enqueue(js);
    }

    /// <summary>
    /// The text is JSON-serialized, so quotes and newlines become a valid JS string literal; the
    /// call does nothing if the page has not defined toast.
    /// </summary>
    public void Toast(string text) =>
        Exec($"typeof toast === 'function' && toast({JsonSerializer.Serialize(text)})");

    public void SetWindowMode(bool on)
    {
        WindowMode = on;
        // The guard makes this a no-op on pages that do not define window.__setWindowMode.
        Exec("window.__setWindowMode && window.__setWindowMode(" + (on ? "true" : "false") + ")");
    }

    public void FocusPage()
    {
        try { Web.Focus(); } catch { }
    }

    // Yerel skorları silip sayfayı açılış durumuna döndürür — oyuncu
    // adları/tercihleri silinmez.
    public async void ResetScores()
    {
        // Order matters: the saved file is cleared, then the document-created seed is replaced
        // with an empty object so the reload below cannot restore old scores, then localStorage is
        // cleared and the page reloaded. Before InitAsync finishes only the file is cleared.
        Store.ResetBest();
        var core = Web.CoreWebView2;
        if (core is null) return;
        if (bestScriptId is not null) core.RemoveScriptToExecuteOnDocumentCreated(bestScriptId);
        bestScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__best = {};");
        Exec("try { localStorage.removeItem('mola-arcade-best'); } catch(e){} location.reload();");
    }

    // ------------------------------------------------------------------ JS -> native

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The message must be a JSON object with a string name; body is used only when it is a
        // string, otherwise empty. Any malformed message throws during parsing and is dropped.
        string name, body;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            name = root.GetProperty("name").GetString() ?? "";
            body = root.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                ? b.GetString() ?? "" : "";
        }
        catch { return; }

        // Names not listed here, and "open" bodies that fail the URI check, are ignored.
        switch (name)
        {
            case "store": Store.SaveBest(body); break;
            case "theme": Theme.SetPreference(body); break;
            case "close": CloseRequested?.Invoke(); break;
            case "detach": DetachRequested?.Invoke(); break;
            case "attach": AttachRequested?.Invoke(); break;
            case "lan": HandleLan(body); break;
            case "card": HandleCard(body); break;

            // The URI must be absolute with an http or https scheme; the normalized form is what
            // gets launched.
            case "open" when Uri.TryCreate(body, UriKind.Absolute, out var u)
                             && (u.Scheme == "https" || u.Scheme == "http"):
                try { Process.Start(new ProcessStartInfo(u.ToString()) { UseShellExecute = true }); }
                catch { /* tarayıcı açılamazsa sessizce */ }
                break;
        }
    }

    // Ağ oyunu komutları (yayınla / tara / bağlan / gönder).
    private void HandleLan(string json)
    {
        // The body is a JSON object whose cmd selects the action, for example
        // {"cmd":"join","name":"PC #42"}; unparsable or non-object bodies are ignored.
        JsonNode? node;
        try { node = JsonNode.Parse(json); } catch { return; }
        if (node is not JsonObject o) return;
        switch (o["cmd"]?.GetValue<string>())
        {
            case "host":   lan.Host();   break;
            case "browse": lan.Browse(); break;
            case "join":   lan.Join(o["name"]?.GetValue<string>() ?? ""); break;
            // The data node is sent as-is; a send without data does nothing.
            case "send":   if (o["data"] is { } data) lan.Send(data); break;
            case "leave":  lan.Leave();  break;
        }
    }

    private void LanToJS(JsonObject ev)
    {
        // JSON, Base64 içinde geçirilir: mesajlarda yeni satır ya da tırnak
        // olabilir; betik dizgesinde kaçışlama gerekmez.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ev.ToJsonString()));
        // The Base64 alphabet contains no quotes, so the string literal is always well-formed; the
        // call is skipped if the page has no window.__lan.
        Exec($"window.__lan && window.__lan(JSON.parse(atob('{b64}')))");
    }

    /// <summary>
    /// The body carries how, a data URL in data, and an optional name; "copy" goes to the clipboard
    /// and any other how value saves to the desktop. Any failure, including missing how or data,
    /// ends in the failure toast.
    /// </summary>
    private void HandleCard(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string how = root.GetProperty("how").GetString() ?? "copy";
            string dataUrl = root.GetProperty("data").GetString() ?? "";
            string name = root.TryGetProperty("name", out var nm) ? nm.GetString() ?? "oyun" : "oyun";
            // For "data:image/png;base64,AAAA" the part after the first comma is decoded; without
            // a comma the method returns with no toast.
            int comma = dataUrl.IndexOf(',');
            if (comma < 0) return;
            byte[] png = Convert.FromBase64String(dataUrl[(comma + 1)..]);

            if (how == "copy")
            {
                // Mono panoyu istendikçe doldurur: resim ve akışı kapatılmaz, yoksa pano hata verir.
                var pngStream = new MemoryStream(png);
                var img = System.Drawing.Image.FromStream(pngStream);
                var data = new DataObject();
                data.SetImage(img);
                // A raw PNG copy is offered alongside the bitmap; passing true to SetDataObject
                // keeps the data on the clipboard after the process exits.
                data.SetData("PNG", false, new MemoryStream(png));
                Clipboard.SetDataObject(data, true);
                Toast(Loc.T("Skor kartı panoya kopyalandı", "Score card copied to clipboard"));
            }
            else
            {
                // Characters invalid in file names become '-', so a name like "a/b" turns into
                // "a-b".
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The timestamp has minute precision, and WriteAllBytes replaces an existing file
                // of the same name.
                File.WriteAllBytes(
                    Path.Combine(dir, $"Mola Arcade {name} {DateTime.Now:yyyy-MM-dd HH.mm}.png"),
                    png);
                Toast(Loc.T("Masaüstü'ne kaydedildi", "Saved to Desktop"));
            }
        }
        catch
        {
            Toast(Loc.T("Kaydedilemedi", "Couldn’t save"));
        }
    }

    public void Dispose()
    {
        // The LAN side is shut down before the browser control it reports to.
        lan.Dispose();
        Web.Dispose();
    }
}
