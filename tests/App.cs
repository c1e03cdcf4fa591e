using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("MolaArcade.Tests.UrlSchemeFirst", "Tests")]

namespace MolaArcade.Tests;

/// <summary>
/// One TrayApp, created as Program creates it, with its page output (the WebView2 stand-in's
/// standard output) captured. Build it inside <see cref="Run"/>: an STA thread with the WinForms
/// synchronization context, which the test pumps.
/// </summary>
internal sealed class App : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static readonly TextWriter StandardOutput = Console.Out;
    private readonly StringWriter output = new();
    public readonly TrayApp Tray;

    static App()
    {
        // The update feed is pointed at a closed local port unless a test serves one.
        Environment.SetEnvironmentVariable("MOLA_ARCADE_FEED", "http://127.0.0.1:1/latest.json");
        // Under Mono, Process.Start runs a URL as a path relative to the working folder (no browser
        // is reachable here), so an executable at ./https:/host/path records each hand-off.
        Environment.CurrentDirectory = NewFolder();
    }

    public App()
    {
        Console.SetOut(TextWriter.Synchronized(output));
        Tray = new TrayApp();
        Until(() => Out.Contains("window.__best"));
    }

    public string Out => output.ToString();
    public GameHost Game => Field<GameHost>("game");
    public PopoverForm Popover => Field<PopoverForm>("popover");
    public GameWindow? Window => Field<GameWindow?>("window");
    public NotifyIcon Icon => Field<NotifyIcon>("tray");

    public T Field<T>(string name) => (T)typeof(TrayApp).GetField(name, Private)!.GetValue(Tray)!;
    public object? Call(string method) => typeof(TrayApp).GetMethod(method, Private)!.Invoke(Tray, null);

    // What the page's bridge posts: {"name": …, "body": "…"}.
    public void Page(string name, string body) =>
        Game.Web.CoreWebView2!.PostFromPage(JsonSerializer.Serialize(new { name, body }));

    // Opens the tray menu (rebuilt on each opening) and returns the item whose text starts so.
    // As on Windows (not Mono), an empty menu's opening comes cancelled; the menu must still open.
    public ToolStripMenuItem Menu(string text)
    {
        var menu = Icon.ContextMenuStrip!;
        var opening = new CancelEventArgs(menu.Items.Count == 0);
        typeof(ToolStripDropDown).GetMethod("OnOpening", Private)!.Invoke(menu, [opening]);
        Assert.False(opening.Cancel);
        return menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
    }

    public void Dispose()
    {
        Tray.Dispose();
        Console.SetOut(StandardOutput);
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mola-" + Guid.NewGuid())).FullName;

    // A fresh data folder and Desktop for the program (Mono reads both from the environment).
    public static string NewData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        var desktop = NewFolder();
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        return desktop;
    }

    // Mono's WindowsFormsSynchronizationContext posts to the thread that first made one, so every
    // test body runs on that one STA thread.
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var body in work.GetConsumingEnumerable()) body();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void Run(Action body)
    {
        NewData();
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            try { body(); } catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Until(Func<bool> done, int milliseconds = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        Until(() => clock.ElapsedMilliseconds >= milliseconds, milliseconds + 1000);
    }

    // Answers the next TaskDialog (the stand-in's modal form) with the button so named, once
    // `open` has made it appear; returns the dialog's texts.
    public static string Answer(string button, Action open)
    {
        string? texts = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => All(f).OfType<Button>().Any(b => b.Text == button));
            if (form == null) return;
            timer.Stop();
            texts = string.Join("|", All(form).Select(c => c.Text).Where(t => t.Length > 0));
            All(form).OfType<Button>().First(b => b.Text == button).PerformClick();
        };
        timer.Start();
        open();
        Until(() => texts != null, 15000);
        return texts!;
    }

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    // An executable standing where Process.Start looks for the URL; true once it has run.
    public static Func<bool> Browser(string url)
    {
        var path = Path.GetFullPath(url.Replace("://", ":/"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.opened\"\n");
        Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        return () => File.Exists(path + ".opened");
    }
}

/// <summary>
/// Every TrayApp of this process waits on the one named event, also after it is disposed, and one
/// woken then fails on its disposed panel; so the only test that sets the event runs first.
/// </summary>
public sealed class UrlSchemeFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.EndsWith(nameof(UrlSchemeTests)) ? 0 : 1);
}
