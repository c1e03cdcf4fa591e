using System.IO;

namespace MolaArcade;

// Bekleyen URL şeması geri çağrısı veri klasöründe bir dosyada durur, böylece
// programın başka bir süreci de onu alabilir.
internal static class UrlScheme
{
    private static string PendingFile => Path.Combine(Store.Dir, "pending-url.txt");

    public static void Put(string url)
    {
        try { Directory.CreateDirectory(Store.Dir); File.WriteAllText(PendingFile, url); } catch { }
    }

    // Bekleyen URL'yi döndürür ve siler; yoksa null.
    public static string? Take()
    {
        try
        {
            if (!File.Exists(PendingFile)) return null;
            var url = File.ReadAllText(PendingFile);
            File.Delete(PendingFile);
            return url;
        }
        catch { return null; }
    }
}
