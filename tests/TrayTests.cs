using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace MolaArcade.Tests;

public class TrayTests
{
    [Fact]
    public void Start_InitialisesThePageThroughTheStandIn() => App.Run(() =>
    {
        using var app = new App();
        var lines = app.Out.Split('\n').Select(l => l.TrimEnd()).ToList();
        Assert.Contains(lines, l => l.StartsWith("[webview2] navigate https://app.molaarcade/game.html -> ")
                                    && l.EndsWith(Path.Combine("web", "game.html")));
        Assert.Contains(lines, l => l.StartsWith("[webview2] (() => {") && l.Contains("window.webkit = { messageHandlers: h };"));
        Assert.Contains("[webview2] window.__best = {};", lines);
    });

    [Fact]
    public void Store_SavedObjectComesBackAsBestOnTheNextStart() => App.Run(() =>
    {
        using (var app = new App())
        {
            app.Page("store", "{\"tap\":5}");
            app.Page("store", "not json");
            app.Page("store", "[1,2]");
        }
        using var again = new App();
        Assert.Contains("[webview2] window.__best = {\"tap\":5};", again.Out);
    });

    [Fact]
    public void TrayClick_TogglesThePanel_UnlessJustHidden_AndActivatesADetachedWindow() => App.Run(() =>
    {
        using var app = new App();
        app.Call("ToggleFromTray");
        Assert.True(app.Popover.Visible);
        app.Call("ToggleFromTray");
        Assert.False(app.Popover.Visible);
        App.Pump(450);
        app.Call("ToggleFromTray");
        Assert.True(app.Popover.Visible);

        // Clicking the icon first takes activation from the panel, which hides itself; that
        // click must not open it again.
        typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app.Popover, [EventArgs.Empty]);
        Assert.False(app.Popover.Visible);
        app.Call("ToggleFromTray");
        Assert.False(app.Popover.Visible);
        App.Pump(450);

        app.Page("detach", "");
        app.Call("ToggleFromTray");
        Assert.False(app.Popover.Visible);
        Assert.True(app.Window!.Visible);
    });

    [Fact]
    public void Menu_StartWithWindowsResetScoresAndExit() => App.Run(() =>
    {
        using (var first = new App())
        {
            Assert.False(first.Menu("Mola Arcade v1.0.0").Enabled);
            Assert.True(LaunchAtLogin.Enabled);
            Assert.True(first.Menu("Start with Windows").Checked);
            first.Menu("Start with Windows").PerformClick();
            Assert.False(LaunchAtLogin.Enabled);
            Assert.False(first.Menu("Start with Windows").Checked);
            first.Page("store", "{\"tap\":9}");
        }
        using var app = new App();
        Assert.False(LaunchAtLogin.Enabled); // a later start keeps the user's choice
        Assert.Contains("window.__best = {\"tap\":9};", app.Out);

        app.Menu("Reset high scores").PerformClick();
        App.Until(() => app.Out.Contains("location.reload();"));
        Assert.Equal("{}", Store.LoadBest());
        var reload = app.Out.Length;
        app.Game.Web.CoreWebView2!.Navigate("https://app.molaarcade/game.html"); // what the reload does
        Assert.Contains("[webview2] window.__best = {};", app.Out.Substring(reload));
        Assert.DoesNotContain("tap", app.Out.Substring(reload));

        var ended = false;
        app.Tray.ThreadExit += (_, _) => ended = true;
        app.Menu("Exit").PerformClick();
        Assert.False(app.Icon.Visible);
        Assert.True(app.Game.Web.IsDisposed);
        Assert.True(ended);
    });

    [Fact]
    public void Page_DetachAttachCloseAndTheWindowsX() => App.Run(() =>
    {
        using var app = new App();
        app.Call("ToggleFromTray");
        app.Page("detach", "");
        var window = app.Window!;
        float scale = window.CreateGraphics().DpiX / 96f;
        Assert.Equal(new Size((int)(560 * scale), (int)(780 * scale)), window.Size);
        Assert.Same(window, app.Game.Web.Parent);
        Assert.True(window.Visible);
        Assert.False(app.Popover.Visible);
        Assert.EndsWith("window.__setWindowMode && window.__setWindowMode(true)", app.Out.TrimEnd());

        app.Page("attach", "");
        Assert.Null(app.Window);
        Assert.True(window.IsDisposed);
        Assert.Same(app.Popover, app.Game.Web.Parent);
        Assert.True(app.Popover.Visible);
        Assert.Contains("window.__setWindowMode(false)", app.Out);

        app.Page("close", "");
        Assert.False(app.Popover.Visible);

        // The window's X and the page's close both re-dock the page without showing the panel.
        foreach (Action<GameWindow> close in new Action<GameWindow>[] { w => w.Close(), _ => app.Page("close", "") })
        {
            app.Page("detach", "");
            close(app.Window!);
            Assert.Null(app.Window);
            Assert.Same(app.Popover, app.Game.Web.Parent);
            Assert.False(app.Popover.Visible);
        }
    });

    [Fact]
    public void Theme_PageChoiceAndSystemSettingRepaintPanelViewWindowAndTray() => App.Run(() =>
    {
        const string personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        using var app = new App();
        app.Page("detach", "");
        void Painted()
        {
            Assert.Equal(Theme.Line, app.Popover.BackColor);
            Assert.Equal(Theme.PageBackground, app.Game.Web.DefaultBackgroundColor);
            Assert.Equal(Theme.PageBackground, app.Window!.BackColor);
        }
        app.Page("theme", "dark");
        Assert.False(Theme.PageLight);
        Painted();
        var dark = Theme.PageBackground;
        app.Page("theme", "light");
        Assert.True(Theme.PageLight);
        Assert.NotEqual(dark, Theme.PageBackground);
        Painted();

        // What the UserPreferenceChanged handler does (Mono never raises that event).
        Registry.SetValue(personalize, "AppsUseLightTheme", 0);
        Registry.SetValue(personalize, "SystemUsesLightTheme", 0);
        Theme.NotifySystemChanged();
        Assert.True(Theme.PageLight); // the page chose light
        app.Page("theme", "system");
        Assert.False(Theme.PageLight);
        Painted();
        Assert.True(((Icon)app.Call("TrayIcon")!).ToBitmap().GetPixel(8, 8).GetBrightness() > 0.5); // light glyph

        Registry.SetValue(personalize, "AppsUseLightTheme", 1);
        Registry.SetValue(personalize, "SystemUsesLightTheme", 1);
        Theme.NotifySystemChanged();
        Assert.True(Theme.PageLight);
        Painted();
        Assert.True(((Icon)app.Call("TrayIcon")!).ToBitmap().GetPixel(8, 8).GetBrightness() < 0.5); // dark glyph
    });

    [Fact]
    public void Card_CopiesToTheClipboardSavesToTheDesktopAndReportsFailures() => App.Run(() =>
    {
        var desktop = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR")!;
        using var app = new App();
        byte[] png;
        using (var image = new Bitmap(4, 4))
        using (var stream = new MemoryStream()) { image.Save(stream, System.Drawing.Imaging.ImageFormat.Png); png = stream.ToArray(); }
        void Card(string how, string data) => app.Page("card", JsonSerializer.Serialize(new { how, data, name = "Tap" }));
        int Toasts(string text) => app.Out.Split('\n').Count(l => l.Contains("toast(\"" + text + "\")"));

        Card("save", "data:image/png;base64," + Convert.ToBase64String(png));
        var file = Assert.Single(Directory.GetFiles(desktop));
        Assert.Matches(@"/Mola Arcade Tap \d{4}-\d\d-\d\d \d\d\.\d\d\.png$", file);
        Assert.Equal(png, File.ReadAllBytes(file));
        Assert.Equal(1, Toasts("Saved to Desktop"));

        Card("save", "no comma here");
        Assert.Single(Directory.GetFiles(desktop));
        Assert.Equal(0, Toasts("Couldn\\u2019t save"));
        Card("save", "data:image/png;base64,@@not base64@@");
        Assert.Equal(1, Toasts("Couldn\\u2019t save"));
        Directory.Delete(desktop, true);
        Card("save", "data:image/png;base64," + Convert.ToBase64String(png));
        Assert.Equal(2, Toasts("Couldn\\u2019t save"));

        Card("copy", "data:image/png;base64," + Convert.ToBase64String(png));
        Assert.Equal(1, Toasts("Score card copied to clipboard"));
        Assert.Equal(png, ((MemoryStream)Clipboard.GetData("PNG")).ToArray());
        // Read from outside, as another program would; the clipboard owner answers while pumping.
        // Mono offers the "PNG" format to X serialized as a MemoryStream, with the PNG's bytes inside.
        var xclip = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "xclip", "-selection clipboard -t PNG -o") { UseShellExecute = false, RedirectStandardOutput = true });
        var offered = new MemoryStream();
        var read = xclip.StandardOutput.BaseStream.CopyToAsync(offered);
        App.Until(() => xclip.HasExited && read.IsCompleted);
        var latin1 = Encoding.GetEncoding(28591);
        Assert.Contains(latin1.GetString(png), latin1.GetString(offered.ToArray()));
    });

    [Fact]
    public void Open_OnlyAbsoluteHttpLinksAndNavigationsReachTheBrowser() => App.Run(() =>
    {
        using var app = new App();
        var https = App.Browser("https://mola.example/page");
        var http = App.Browser("http://mola.example/plain");
        var navigated = App.Browser("https://elsewhere.example/x");
        var ftp = App.Browser("ftp://mola.example/file");
        var relative = App.Browser("mola.example/relative");
        var ftpNavigated = App.Browser("ftp://mola.example/nav");

        app.Page("open", "ftp://mola.example/file");
        app.Page("open", "mola.example/relative");
        app.Game.Web.CoreWebView2!.Navigate("ftp://mola.example/nav");
        app.Page("open", "https://mola.example/page");
        app.Page("open", "http://mola.example/plain");
        app.Game.Web.CoreWebView2!.Navigate("https://elsewhere.example/x");
        App.Until(() => https() && http() && navigated());
        App.Pump(300);
        Assert.False(ftp());
        Assert.False(relative());
        Assert.False(ftpNavigated());
        Assert.DoesNotContain("navigate https://elsewhere", app.Out); // cancelled: the page stays
        Assert.DoesNotContain("navigate ftp:", app.Out);
    });

    [Fact]
    public void Loc_PicksTurkishOnlyForATurkishUICulture()
    {
        var domain = AppDomain.CreateDomain("tr", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(AskInTurkish);
            Assert.Equal("Çıkış", domain.GetData("text"));
        }
        finally { AppDomain.Unload(domain); }
        Assert.Equal("Exit", Loc.T("Çıkış", "Exit"));
    }

    private static void AskInTurkish()
    {
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("tr-TR");
        AppDomain.CurrentDomain.SetData("text", Loc.T("Çıkış", "Exit"));
    }
}

public class UrlSchemeTests
{
    [Fact]
    public void UrlCallback_ReachesThePageAtStartAndWhenASecondStartWakesTheFirst() => App.Run(() =>
    {
        static string Delivered(string url) =>
            $"window.__authCallback && window.__authCallback(atob('{Convert.ToBase64String(Encoding.UTF8.GetBytes(url))}'))";
        const string first = "molaarcade://auth?code='a\"b\\c";
        UrlScheme.Put(first); // what Program does with its argument
        using var app = new App();
        App.Until(() => app.Out.Contains(Delivered(first)));
        Assert.Null(UrlScheme.Take());

        // A second start finds the running instance's event (in one process, as on Windows).
        typeof(TrayApp).Assembly.EntryPoint!.Invoke(null, [new[] { "molaarcade://second" }]);
        App.Until(() => app.Out.Contains(Delivered("molaarcade://second")));
        Assert.True(app.Popover.Visible);
        Assert.Equal(1, app.Out.Split('\n').Count(l => l.Contains(Delivered(first))));
    });
}
