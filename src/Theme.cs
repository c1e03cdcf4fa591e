using Microsoft.Win32;

namespace MolaArcade;

// Açık/koyu tema: tepsi simgesi Windows'un sistem (görev çubuğu) ayarını, sayfa
// paleti sayfanın tercihini ya da "system" seçiliyse uygulama ayarını izler.
internal static class Theme
{
    private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static string preference = "system";
    private static bool appsLight = Read("AppsUseLightTheme");

    public static event Action? Changed;

    public static bool SystemLight => Read("SystemUsesLightTheme");
    public static bool PageLight => preference == "light" || (preference != "dark" && appsLight);
    public static Color PageBackground => PageLight ? Color.FromArgb(0xF6, 0xF3, 0xEC) : Color.FromArgb(0x1C, 0x1E, 0x24);
    public static Color Line => PageLight ? Color.FromArgb(0xC9, 0xC4, 0xB8) : Color.FromArgb(0x3A, 0x3E, 0x48);

    // Sayfanın "theme" gövdesi: light, dark ya da system.
    public static void SetPreference(string value) => Update(() => preference = value);

    public static void NotifySystemChanged() => Update(() => appsLight = Read("AppsUseLightTheme"));

    private static void Update(Action change)
    {
        bool was = PageLight;
        change();
        if (PageLight != was) Changed?.Invoke();
    }

    // Değer yoksa Windows'un varsayılanı olan açık tema.
    private static bool Read(string name)
    {
        try { return Registry.GetValue(Personalize, name, 1) is not int v || v != 0; }
        catch { return true; }
    }
}
