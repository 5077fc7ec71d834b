using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>Die Farben des Systems im hohen Kontrast.</summary>
public sealed record Systemfarben(Color Fenster, Color Text, Color Markierung, Color MarkierungsText, Color Knopf,
    Color KnopfUmrandung, Color Hyperlink, Color GesperrterText)
{
    /// <summary>Ob der Fensterhintergrund dunkel ist: relative Leuchtdichte unter 0,5.</summary>
    public bool IstDunkel => 0.2126 * Linear(Fenster.R) + 0.7152 * Linear(Fenster.G) + 0.0722 * Linear(Fenster.B) < 0.5;

    /// <summary>Ein sRGB-Kanal als lineare Helligkeit.</summary>
    private static double Linear(byte kanal)
    {
        var wert = kanal / 255.0;
        return wert <= 0.04045 ? wert / 12.92 : Math.Pow((wert + 0.055) / 1.055, 2.4);
    }
}
