using Microsoft.Win32;

namespace MolaArcade;

// Geçerli kullanıcının Run anahtarında bu programı oturum açılışında başlatan kayıt.
internal static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "MolaArcade";

    public static bool Enabled
    {
        get
        {
            try { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(Name) is string; }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(Name, false);
        }
        catch { }
    }
}
