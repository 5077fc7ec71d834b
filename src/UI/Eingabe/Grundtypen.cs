using System.Runtime.InteropServices;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Die Wirkungen einer Ablage; die Werte sind die von OLE (DROPEFFECT).</summary>
[Flags]
public enum DragDropEffects
{
    None = 0,
    Copy = 1,
    Move = 2,
    Link = 4,
}

/// <summary>Die gehaltenen Umschalttasten.</summary>
[Flags]
public enum ModifierKeys
{
    Keine = 0,
    Umschalt = 1,
    Strg = 2,
    Alternativ = 4,
    Logo = 8,
}

/// <summary>Die Art eines Eingabeereignisses.</summary>
public enum EingabeArt
{
    Bewegen,
    Druecken,
    Loslassen,
    Verlassen,
    AbbruchGeste,
    Rad,
    TasteNieder,
    TasteHoch,
    Text,
    KompositionStart,
    KompositionAktualisierung,
    KompositionEnde,
    AblageBetreten,
    AblageUeber,
    AblageVerlassen,
    Ablegen,
}

/// <summary>Das Gerät hinter einem Zeiger.</summary>
public enum ZeigerArt
{
    Maus,
    Beruehrung,
    Stift,
}

/// <summary>Die Tasten eines Zeigers.</summary>
[Flags]
public enum ZeigerTasten
{
    Keine = 0,
    Links = 1,
    Rechts = 2,
    Mitte = 4,
    X1 = 8,
    X2 = 16,
}

/// <summary>Ein Bildschirmpunkt in Pixeln, wie OLE ihn als POINTL übergibt.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct Bildschirmpunkt(int X, int Y);

/// <summary>Der Zustand der Texteingabe: ob ein Textfeld den Fokus hat, ob der IME erlaubt ist und wo die Einfügemarke steht (in Einheiten).</summary>
public readonly record struct TexteingabeZustand(bool Aktiv, bool ImeErlaubt, Rect Caret);

/// <summary>Ein Mauszeiger: eine Systemart oder ein eigenes Bild mit Hotspot.</summary>
public sealed record Cursor(CursorArt Art, BitmapSource? Bild = null, int HotspotX = 0, int HotspotY = 0);

/// <summary>Die Systemzeiger.</summary>
public enum CursorArt
{
    Pfeil,
    Text,
    WartenNebenbei,
    WartenStandard,
    Kreuz,
    OstWest,
    NordOst,
    NordSued,
    NordWest,
    Verschieben,
    NichtErlaubt,
    Hand,
    Hilfe,
    Keine,
}
