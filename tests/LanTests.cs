using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MolaArcade.Tests;

public class LanTests
{
    // One program, started the README's way in its own network namespace and with its own host
    // name, driven through the WebView2 stand-in's standard input; its window.__lan events are
    // read back from its standard output.
    private sealed class Instance : IDisposable
    {
        private readonly Process process;
        private readonly List<JsonObject> events = [];
        private bool started;

        public Instance(string netns, string host)
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "MolaArcade.exe");
            var start = new ProcessStartInfo("setsid", $"ip netns exec {netns} unshare --uts sh -c \"hostname {host} && exec xvfb-run -a mono '{exe}'\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = App.NewFolder();
            start.EnvironmentVariables["MOLA_ARCADE_FEED"] = "http://127.0.0.1:1/latest.json";
            process = Process.Start(start)!;
            process.OutputDataReceived += (_, e) =>
            {
                lock (events)
                {
                    started |= e.Data?.Contains("window.__best") == true;
                    var lan = Regex.Match(e.Data ?? "", @"window\.__lan\(JSON\.parse\(atob\('([^']*)'\)\)\)");
                    if (lan.Success) events.Add((JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(lan.Groups[1].Value)))!);
                }
            };
            process.BeginOutputReadLine();
            Until(() => started);
        }

        public void Lan(object command) =>
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new { name = "lan", body = JsonSerializer.Serialize(command) }));

        // Takes the first event of that kind that passes the check.
        public JsonObject Take(string ev, Func<JsonObject, bool>? check = null)
        {
            JsonObject? found = null;
            Until(() =>
            {
                found = events.FirstOrDefault(e => (string?)e["ev"] == ev && (check == null || check(e)));
                return found != null && events.Remove(found);
            });
            return found!;
        }

        private void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (events)
                {
                    if (done()) return;
                    // The message is built only on timeout, under the lock, as it reads the events.
                    if (clock.Elapsed.TotalSeconds >= 30) Assert.Fail("timed out; events: " + string.Join(" ", events));
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose() => Sh($"kill -- -{process.Id}");
    }

    private static void Sh(string command) => Process.Start("sh", $"-c \"{command}\"")!.WaitForExit();

    [Fact]
    public void TwoInstances_HostBrowseJoinSendAndLeave()
    {
        Sh("ip netns del mola-a; ip netns del mola-b; ip netns add mola-a && ip netns add mola-b"
           + " && ip link add va netns mola-a type veth peer name vb netns mola-b"
           + " && ip -n mola-a addr add 10.200.0.1/24 dev va && ip -n mola-b addr add 10.200.0.2/24 dev vb"
           + " && for n in mola-a mola-b; do ip -n $n link set lo up; done"
           + " && ip -n mola-a link set va up && ip -n mola-b link set vb up"
           // The mDNS sockets bind the link-local addresses, which only work once no longer tentative.
           + " && while ip -n mola-a -6 addr show tentative | grep -q . || ip -n mola-b -6 addr show tentative | grep -q .; do sleep 0.1; done");
        try
        {
            using var a = new Instance("mola-a", "host-a");
            using var b = new Instance("mola-b", "host-b");
            a.Lan(new { cmd = "host" });
            var name = (string)a.Take("hosting")["name"]!;
            Assert.StartsWith("host-a #", name);
            b.Lan(new { cmd = "browse" });
            b.Take("peers", e => e["list"]!.AsArray().Any(n => (string?)n == name));

            b.Lan(new { cmd = "join", name });
            Assert.Equal("guest", (string?)b.Take("connected")["role"]);
            Assert.Equal("host", (string?)a.Take("connected")["role"]);

            var fromB = new JsonObject { ["text"] = "two\nlines, \"quoted\"", ["n"] = 1 };
            b.Lan(new { cmd = "send", data = fromB });
            Assert.True(JsonNode.DeepEquals(fromB, a.Take("msg")["data"]));
            var fromA = new JsonObject { ["list"] = new JsonArray(1, 2), ["ok"] = true };
            a.Lan(new { cmd = "send", data = fromA });
            Assert.True(JsonNode.DeepEquals(fromA, b.Take("msg")["data"]));

            b.Lan(new { cmd = "leave" });
            a.Take("closed");
            b.Lan(new { cmd = "join", name = "nobody #0" });
            b.Take("error", e => (string?)e["text"] == "Peer not found");
        }
        finally { Sh("ip netns del mola-a; ip netns del mola-b"); }
    }
}
