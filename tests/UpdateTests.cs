/*
 * Tests the update check against a local HTTP feed whose JSON body and status code each test sets,
 * with the feed address passed to the app through MOLA_ARCADE_FEED. Each test creates the Feed
 * before the App, so the check made at startup reaches it. The tests then inspect the dialog text,
 * the menu items and the browser opens. The feed counts the requests it answers, and tests use
 * that count to wait until a check has been served.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MolaArcade.Tests;

public class UpdateTests
{
    // A latest.json served on 127.0.0.1, where MOLA_ARCADE_FEED points the check.
    private sealed class Feed : IDisposable
    {
        private readonly HttpListener listener = new();
        public string Json = "";
        public int Status = 200;
        public int Requests;

        public Feed()
        {
            // Binding port 0 makes the OS pick a free port. The probe is stopped so that
            // HttpListener can claim the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Environment.SetEnvironmentVariable("MOLA_ARCADE_FEED", $"http://127.0.0.1:{port}/latest.json");
            // Each request is answered with the current Json and Status, so a test can change them
            // between checks. Requests is incremented only after the response is closed, so a
            // rising count means the reply was already sent.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes(Json);
                    context.Response.StatusCode = Status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    Interlocked.Increment(ref Requests);
                }
            });
        }

        public void Dispose()
        {
            listener.Stop();
            // Points the variable at port 1 instead of the stopped listener.
            Environment.SetEnvironmentVariable("MOLA_ARCADE_FEED", "http://127.0.0.1:1/latest.json");
        }
    }

    [Fact]
    public void AtStart_ANewerVersionNotifiesWithDownload_AndTheMenuOffersIt() => App.Run(() =>
    {
        using var feed = new Feed { Json = "{\"version\":\"v1.4\",\"url\":\"https://mola.example/v1.4\"}" };
        var opened = App.Browser("https://mola.example/v1.4");
        App? app = null;
        // app is assigned inside the callback so that the using block below disposes it.
        var dialog = App.Answer("Download", () => app = new App());
        using (app)
        {
            Assert.Contains("New version: v1.4", dialog);
            Assert.EndsWith("Download|OK", dialog);
            App.Until(opened);
            File.Delete("https:/mola.example/v1.4.opened");
            // The marker was deleted above, so this wait proves that the menu item opens the
            // browser again.
            app!.Menu("Download version 1.4…").PerformClick();
            App.Until(opened);
        }
    });

    [Fact]
    public void AtStart_TheSameVersionOrABrokenFeedSaysNothing() => App.Run(() =>
    {
        using var feed = new Feed();
        // Two cases: a version equal to the app's own, and truncated JSON.
        foreach (var json in new[] { "{\"version\":\"1.0.0\"}", "{\"version\":" })
        {
            feed.Json = json;
            var before = feed.Requests;
            using var app = new App();
            // Waits for the startup request, then pumps for 300 ms so that a dialog would have
            // time to appear.
            App.Until(() => feed.Requests > before);
            App.Pump(300);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == "Mola Arcade"); // no dialog
            Assert.StartsWith("Check for updates", app.Menu("Check for updates").Text);
        }
    });

    [Fact]
    public void CheckFromTheMenu_AnswersNewerUpToDateOrFailure() => App.Run(() =>
    {
        using var feed = new Feed { Json = "{\"version\":\"1.0.0\"}" };
        using var app = new App();
        // Waits for the startup check, so the menu click below makes the second request.
        App.Until(() => feed.Requests == 1);
        Assert.Contains("You’re up to date", App.Answer("OK", () => app.Menu("Check for updates").PerformClick()));

        feed.Status = 404;
        Assert.Contains("Couldn’t check for updates", App.Answer("OK", () => app.Menu("Check for updates").PerformClick()));

        // "2" counts as 2.0; an http link gives way to the built-in download page.
        feed.Status = 200;
        feed.Json = "{\"version\":\"2\",\"url\":\"http://mola.example/v2\"}";
        var fallback = App.Browser("https://downloads.example/indir");
        Assert.Contains("New version: v2", App.Answer("Download", () => app.Menu("Check for updates").PerformClick()));
        App.Until(fallback);
        Assert.Equal("Download version 2…", app.Menu("Download version").Text);
    });
}
