/*
 * Runs a Windows tray application whose single web game view lives either in a popover shown near
 * the tray or in a detached window. The constructor wires game-host events, tray clicks, theme
 * changes and a named cross-process event. DetachToWindow and AttachToPopover move game.Web
 * between the two hosts, and the window field records which one owns it. A background thread waits
 * on the named event and marshals each show request onto the popover's UI thread, where any
 * pending URL callback is also handed to the page. At launch and on request it reads a JSON
 * version feed and offers a download when the published version is newer.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace MolaArcade;

internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Fallback used when the feed's url is missing, not absolute, or not https.
    /// </summary>
    private const string DefaultDownloadUrl = "https://downloads.example/indir";

    private readonly NotifyIcon tray = new();
    private readonly GameHost game = new();
    private readonly PopoverForm popover = new();
    /// <summary>
    /// Non-null only while the game is detached; that switches tray clicks, close requests and show
    /// signals to the window path.
    /// </summary>
    private GameWindow? window;
    /// <summary>
    /// Set together with updateVersion, and only when the feed reports a newer version.
    /// </summary>
    private string? updateUrl;
    private string? updateVersion;
    /// <summary>
    /// Auto-reset, so each Set by any process opening this session-local name wakes the watcher
    /// thread once.
    /// </summary>
    private readonly EventWaitHandle showSignal = new(false, EventResetMode.AutoReset, @"Local\MolaArcade.Show");
    /// <summary>
    /// Drops any "+" suffix, e.g. "1.4.2+abc" becomes "1.4.2"; falls back to "0" when the attribute
    /// is absent.
    /// </summary>
    private static readonly string Version =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "0";

    public TrayApp()
    {
        popover.Controls.Add(game.Web);
        // When detached, a close request reattaches without showing the popover; otherwise it just
        // hides the popover.
        game.CloseRequested += () => { if (window != null) AttachToPopover(false); else popover.HidePanel(); };
        game.DetachRequested += DetachToWindow;
        game.AttachRequested += () => AttachToPopover(true);

        tray.Text = "Mola Arcade";
        tray.Icon = TrayIcon();
        tray.ContextMenuStrip = BuildMenu();
        tray.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left) ToggleFromTray(); };
        tray.Visible = true;

        // Keep the tray icon in step with the Windows light/dark setting.
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            // The old icon is disposed only after its replacement is assigned; the theme
            // notification is marshalled to the popover's thread because this handler need not run
            // there, and any failure is swallowed.
            try { var old = tray.Icon; tray.Icon = TrayIcon(); old?.Dispose(); popover.BeginInvoke(Theme.NotifySystemChanged); }
            catch { }
        };
        // (Re)apply the palette whenever it changes.
        Theme.Changed += () =>
        {
            try
            {
                popover.BackColor = Theme.Line;
                game.Web.DefaultBackgroundColor = Theme.PageBackground;
                window?.ApplyTheme();
            }
            catch { }
        };

        // BeginInvoke needs an existing handle, so forcing creation here lets the watcher thread
        // and theme handler post to the popover before it is ever shown.
        _ = popover.Handle; _ = game.Web.Handle; // create handles up front
        InitAsync();

        // Only the first run turns launch-at-login on; the stored flag keeps a later user choice
        // from being overridden.
        if (!Store.GetFlag("LaunchAtLoginConfigured")) { LaunchAtLogin.Set(true); Store.SetFlag("LaunchAtLoginConfigured", true); }

        new Thread(() =>
        {
            // The loop never ends; IsBackground keeps it from holding the process open at exit.
            while (showSignal.WaitOne())
                popover.BeginInvoke(() =>
                {
                    if (window != null) window.Activate();
                    else if (!popover.Visible) popover.ShowNear(TrayAnchor());
                    DeliverUrl();
                });
        }) { IsBackground = true }.Start();

        // Discarded task with manual false, so the check stays silent unless a newer version is
        // found.
        _ = CheckForUpdates(false);
    }

    // Hands a pending URL-scheme callback to the page.
    private void DeliverUrl()
    {
        // Returns null when no callback is pending.
        var url = UrlScheme.Take();
        if (url == null) return;
        // Base64 keeps quotes or backslashes in the URL from breaking the script string; the guard
        // skips the call when the page has not defined the callback.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(url));
        game.Exec($"window.__authCallback && window.__authCallback(atob('{b64}'))");
        game.FocusPage();
    }

    private async Task InitAsync()
    {
        // Delivering after init catches a URL that arrived before the view was ready; a failure
        // reports the error and ends the message loop.
        try { await game.InitAsync(); DeliverUrl(); }
        catch (Exception ex)
        {
            MessageBox.Show(Loc.T("Oyun görünümü başlatılamadı. Microsoft Edge WebView2 Runtime kurulu olmalı.", "The game view couldn’t start. Microsoft Edge WebView2 Runtime must be installed.") + "\n\n" + ex.Message,
                            "Mola Arcade", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ExitThread();
        }
    }

    // The tray icon follows the system theme: a dark glyph on a light taskbar, a light
    // glyph on a dark one.
    private static Icon TrayIcon()
    {
        // A light system theme picks the dark glyph; the resource is assumed present.
        var name = Theme.SystemLight ? "tray-dark.ico" : "tray-light.ico";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        return new Icon(stream, SystemInformation.SmallIconSize); // honours the DPI-scaled size
    }

    // The point the popover grows from: just above the bottom-right corner of the
    // primary screen's working area.
    private static Point TrayAnchor()
    {
        // With a 1920x1040 working area the anchor is (1880, 1039); without a primary screen a
        // 1280x720 area is assumed.
        var r = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        return new Point(r.Right - 40, r.Bottom - 1);
    }

    private void ToggleFromTray()
    {
        if (window != null) { window.Activate(); game.FocusPage(); return; }
        // A click within 400 ms of the popover hiding is ignored: hidden at tick 10000, a click at
        // 10300 does nothing, one at 10400 shows it at the cursor.
        if (popover.Visible) popover.HidePanel();
        else if (Environment.TickCount64 - popover.LastHidden >= 400)
        {
            popover.ShowNear(Cursor.Position);
            game.FocusPage();
        }
    }

    private void DetachToWindow()
    {
        // A second detach while already detached is a no-op.
        if (window != null) return;
        popover.HidePanel();
        // The control is removed from the popover before being added to the new window so it has
        // one parent at a time.
        popover.Controls.Remove(game.Web);
        window = new GameWindow();
        window.UserClosed += () => AttachToPopover(false);
        window.Controls.Add(game.Web);
        window.Show();
        window.Activate();
        game.SetWindowMode(true);
        game.FocusPage();
    }

    private void AttachToPopover(bool show)
    {
        var w = window;
        if (w == null) return;
        // Clearing the field first makes any re-entrant call during Hide or Dispose return at the
        // null check.
        window = null;
        // Moving the view out before Dispose keeps it from being disposed along with the window's
        // child controls.
        w.Controls.Remove(game.Web);
        popover.Controls.Add(game.Web);
        w.Hide();
        w.Dispose();
        game.SetWindowMode(false);
        if (show)
        {
            popover.ShowNear(TrayAnchor());
            game.FocusPage();
        }
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // The menu is rebuilt on every opening so the update entry, the version and the
        // start-with-Windows check mark reflect current state. An empty menu's opening comes
        // cancelled, so it is let through once filled.
        menu.Opening += (_, e) =>
        {
            menu.Items.Clear();
            // Version / check for updates.
            menu.Items.Add(new ToolStripMenuItem($"Mola Arcade v{Version}") { Enabled = false });
            if (updateVersion != null)
                menu.Items.Add(Loc.T("Yeni sürüm v" + updateVersion + " indir…", "Download version " + updateVersion + "…"), null, (_, _) => OpenUpdate());
            else
                menu.Items.Add(Loc.T("Güncellemeleri denetle", "Check for updates"), null, (_, _) => _ = CheckForUpdates(true));
            menu.Items.Add(new ToolStripSeparator());
            // Start with Windows.
            menu.Items.Add(new ToolStripMenuItem(Loc.T("Başlangıçta aç", "Start with Windows"), null,
                (_, _) => LaunchAtLogin.Set(!LaunchAtLogin.Enabled)) { Checked = LaunchAtLogin.Enabled });
            menu.Items.Add(Loc.T("Rekorları sıfırla", "Reset high scores"), null, (_, _) => game.ResetScores());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Loc.T("Çıkış", "Exit"), null, (_, _) => Quit());
            e.Cancel = false;
        };
        return menu;
    }

    private void Quit()
    {
        // Hiding the icon first keeps it from lingering in the notification area after exit.
        tray.Visible = false;
        game.Dispose();
        ExitThread();
    }

    // Manual checks always answer; the background check at launch only interrupts with the
    // good news.
    private async Task CheckForUpdates(bool manual)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("MolaArcade/" + Version);
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // MOLA_ARCADE_FEED, when set, points the check at another feed (e.g. one on 127.0.0.1).
            using var doc = JsonDocument.Parse(await http.GetStringAsync(
                Environment.GetEnvironmentVariable("MOLA_ARCADE_FEED") ?? "https://downloads.example/win/latest.json"));

            var root = doc.RootElement;
            var v = root.GetProperty("version").GetString() ?? "";
            // A leading "v" is stripped, so "v1.5.0" compares as "1.5.0".
            var latest = v.StartsWith('v') ? v[1..] : v;
            var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            if (url.Length == 0
                || !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || parsed.Scheme != Uri.UriSchemeHttps)
                url = DefaultDownloadUrl;

            // Both sides must parse and the feed must be strictly greater, e.g. "1.5.0" over
            // "1.4.2"; an unparsable version counts as not newer.
            if (System.Version.TryParse(Pad(latest), out var l)
                && System.Version.TryParse(Pad(Version), out var c)
                && l > c)
            {
                updateVersion = latest;
                updateUrl = url;
                Notify(Loc.T("Yeni sürüm: v" + latest, "New version: v" + latest), Loc.T("Tepsi simgesine sağ tıklayıp indirebilirsin.", "Right-click the tray icon to download it."), download: true);
            }
            else if (manual)
            {
                Notify(Loc.T("Güncel", "You’re up to date"), Loc.T("v" + Version + " en son sürüm.", "v" + Version + " is the latest version."));
            }
        }
        catch
        {
            // Network errors, the 10-second timeout, malformed JSON or a missing "version"
            // property all land here and stay silent unless manual.
            if (manual) Notify(Loc.T("Güncelleme denetlenemedi", "Couldn’t check for updates"), Loc.T("Sürüm bilgisine ulaşılamadı.", "Version information is unavailable."));
        }
    }

    /// <summary>
    /// System.Version needs at least two parts, so "2" becomes "2.0"; strings already holding a dot
    /// pass unchanged.
    /// </summary>
    private static string Pad(string v) => v.Count(c => c == '.') == 0 ? v + ".0" : v;

    private void Notify(string title, string text, bool download = false)
    {
        var page = new TaskDialogPage
        {
            Caption = "Mola Arcade",
            Heading = title,
            Text = text,
            Icon = TaskDialogIcon.Information,
        };
        var ok = new TaskDialogButton(Loc.T("Tamam", "OK"), true, true);
        page.Buttons.Add(ok);
        TaskDialogButton? dl = null;
        if (download && updateUrl != null)
        {
            dl = new TaskDialogButton(Loc.T("İndir", "Download"), true, true);
            // Inserted at index 0 so Download comes before OK; it appears only when an update URL
            // is known.
            page.Buttons.Insert(0, dl);
        }
        // Blocks until dismissed and returns the button that closed the dialog.
        var clicked = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
        if (dl != null && clicked == dl) OpenUpdate();
    }

    private void OpenUpdate()
    {
        if (updateUrl == null) return;
        // Shell execution opens the URL in the default handler; launch failures are ignored.
        try { Process.Start(new ProcessStartInfo(updateUrl) { UseShellExecute = true }); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { tray.Dispose(); popover.Dispose(); window?.Dispose(); showSignal.Dispose(); }
        base.Dispose(disposing);
    }
}
