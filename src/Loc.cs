using System.Globalization;

namespace MolaArcade;

// Sistemin arayüz dili Türkçe ise Türkçe, değilse İngilizce metin döner.
internal static class Loc
{
    /// <summary>
    /// Read once when the type is first used. Later changes to the UI culture are not seen.
    /// </summary>
    static readonly bool Turkish =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
    public static string T(string tr, string en) => Turkish ? tr : en;
}
