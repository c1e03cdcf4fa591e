using System.IO;
using System.Text.Json.Nodes;

namespace MolaArcade;

// Programın LocalApplicationData altındaki klasöründe tutulan veriler.
internal static class Store
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MolaArcade");
    public static string WebViewDataDir => Path.Combine(Dir, "WebView2");
    private static string BestFile => Path.Combine(Dir, "best.json");
    private static string FlagsFile => Path.Combine(Dir, "flags.json");

    // Kayıtlı rekorlar bir JSON nesnesi metni olarak; yoksa ya da okunamazsa "{}".
    public static string LoadBest() => Read(BestFile).ToJsonString();

    // Yalnızca bir JSON nesnesi kaydedilir.
    public static void SaveBest(string json)
    {
        try { if (JsonNode.Parse(json) is JsonObject o) Write(BestFile, o); } catch { }
    }

    public static void ResetBest()
    {
        try { File.Delete(BestFile); } catch { }
    }

    public static bool GetFlag(string name) =>
        Read(FlagsFile)[name] is JsonValue v && v.TryGetValue(out bool on) && on;

    public static void SetFlag(string name, bool value)
    {
        var flags = Read(FlagsFile);
        flags[name] = value;
        Write(FlagsFile, flags);
    }

    private static JsonObject Read(string file)
    {
        try { return JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? []; }
        catch { return []; }
    }

    private static void Write(string file, JsonObject o)
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(file, o.ToJsonString()); } catch { }
    }
}
