using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Ein Eingabeereignis des Hosts: Zeiger, Rad, Taste, Text, Komposition oder Ablage.</summary>
public readonly struct EingabeEreignis
{
    /// <summary>Die Art des Ereignisses.</summary>
    public EingabeArt Art { get; init; }

    /// <summary>Die Kennung des Zeigers.</summary>
    public uint ZeigerId { get; init; }

    /// <summary>Das Gerät des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; init; }

    /// <summary>Die Lage im Fenster, in Einheiten.</summary>
    public Point Position { get; init; }

    /// <summary>Die gehaltenen Zeigertasten.</summary>
    public ZeigerTasten Tasten { get; init; }

    /// <summary>Die Zeigertaste, die sich mit diesem Ereignis geändert hat.</summary>
    public ZeigerTasten GeaenderteTaste { get; init; }

    /// <summary>Die gehaltenen Umschalttasten.</summary>
    public ModifierKeys Modifikatoren { get; init; }

    /// <summary>Der Zeitstempel in Millisekunden.</summary>
    public long Zeit { get; init; }

    /// <summary>Der Druck von 0 bis 1.</summary>
    public float Druck { get; init; }

    /// <summary>Die waagerechte Raddrehung in Schritten.</summary>
    public double DeltaX { get; init; }

    /// <summary>Die senkrechte Raddrehung in Schritten.</summary>
    public double DeltaY { get; init; }

    /// <summary>Die Taste eines Tastenereignisses.</summary>
    public Key Tastenkennung { get; init; }

    /// <summary>Ob ein Tastendruck eine Wiederholung ist.</summary>
    public bool Wiederholung { get; init; }

    /// <summary>Das eingegebene Zeichen eines Textereignisses.</summary>
    public Rune Zeichen { get; init; }

    /// <summary>Der Text einer Komposition.</summary>
    public string? Kompositionstext { get; init; }

    /// <summary>Die Einfügemarke in der Komposition; -1, wenn keine gemeldet ist.</summary>
    public int Cursor { get; init; }

    /// <summary>Die angebotenen Daten einer Ablage.</summary>
    public DataObject? Daten { get; init; }

    /// <summary>Die erlaubten Wirkungen einer Ablage.</summary>
    public DragDropEffects Wirkung { get; init; }

    /// <summary>Ein Zeigerereignis.</summary>
    public static EingabeEreignis Zeiger(EingabeArt art, uint id, ZeigerArt zeigerArt, Point position, ZeigerTasten tasten,
        ZeigerTasten geaenderteTaste, ModifierKeys modifikatoren, long zeit, float druck) => new()
    {
        Art = art,
        ZeigerId = id,
        ZeigerArt = zeigerArt,
        Position = position,
        Tasten = tasten,
        GeaenderteTaste = geaenderteTaste,
        Modifikatoren = modifikatoren,
        Zeit = zeit,
        Druck = druck,
    };

    /// <summary>Ein Radereignis der Maus.</summary>
    public static EingabeEreignis Rad(uint id, Point position, double dx, double dy, ModifierKeys modifikatoren, long zeit) => new()
    {
        Art = EingabeArt.Rad,
        ZeigerId = id,
        ZeigerArt = ZeigerArt.Maus,
        Position = position,
        DeltaX = dx,
        DeltaY = dy,
        Modifikatoren = modifikatoren,
        Zeit = zeit,
    };

    /// <summary>Ein Tastenereignis.</summary>
    public static EingabeEreignis Taste(bool nieder, Key taste, ModifierKeys modifikatoren, bool wiederholung, long zeit) => new()
    {
        Art = nieder ? EingabeArt.TasteNieder : EingabeArt.TasteHoch,
        Tastenkennung = taste,
        Modifikatoren = modifikatoren,
        Wiederholung = wiederholung,
        Zeit = zeit,
    };

    /// <summary>Ein eingegebenes Zeichen.</summary>
    public static EingabeEreignis Text(Rune zeichen, ModifierKeys modifikatoren, long zeit) => new()
    {
        Art = EingabeArt.Text,
        Zeichen = zeichen,
        Modifikatoren = modifikatoren,
        Zeit = zeit,
    };

    /// <summary>Ein Schritt einer IME-Komposition.</summary>
    public static EingabeEreignis Komposition(EingabeArt art, string text, int cursor, long zeit) => new()
    {
        Art = art,
        Kompositionstext = text,
        Cursor = cursor,
        Zeit = zeit,
    };

    /// <summary>Ein Schritt einer Ablage von außen.</summary>
    public static EingabeEreignis Ablage(EingabeArt art, Point position, DataObject daten, DragDropEffects wirkung,
        ModifierKeys modifikatoren, long zeit) => new()
    {
        Art = art,
        Position = position,
        Daten = daten,
        Wirkung = wirkung,
        Modifikatoren = modifikatoren,
        Zeit = zeit,
    };
}
