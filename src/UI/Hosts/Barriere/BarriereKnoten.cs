using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Ein Knoten des Barrierebaums: ein Element, wie Hilfsmittel es sehen.</summary>
public sealed class BarriereKnoten
{
    /// <summary>Die Kennung, eindeutig im Stand und nie 0.</summary>
    public required int Id { get; init; }

    /// <summary>Der Elternknoten, 0 bei der Wurzel.</summary>
    public int ElternId { get; init; }

    /// <summary>Die Kinder in ihrer Reihenfolge.</summary>
    public int[] Kinder { get; init; } = [];

    /// <summary>Die Lage im Client-Bereich des Fensters, in Einheiten.</summary>
    public Rect Rechteck { get; init; }

    /// <summary>Der Name, den Hilfsmittel vorlesen.</summary>
    public string Name { get; init; } = "";

    /// <summary>Was für ein Element der Knoten ist.</summary>
    public BarriereRolle Rolle { get; init; }

    /// <summary>Aktiv, fokussierbar, ausgewählt.</summary>
    public BarriereZustand Zustand { get; init; } = BarriereZustand.Aktiv;

    /// <summary>Was sich mit dem Knoten tun lässt.</summary>
    public BarriereMuster Muster { get; init; }

    /// <summary>Der Wert als Text (<see cref="BarriereMuster.WertSchnittstelle"/>).</summary>
    public string Wert { get; init; } = "";

    /// <summary>Ob der Wert ein Kennwort ist, das nie verraten wird.</summary>
    public bool Kennwort { get; init; }

    /// <summary>Ob der Wert nur gelesen werden kann.</summary>
    public bool WertNurLesen { get; init; }

    /// <summary>Der Zahlenwert (<see cref="BarriereMuster.BereichswertSchnittstelle"/>).</summary>
    public Bereich Bereich { get; init; }

    /// <summary>Die Bildlauflage (<see cref="BarriereMuster.Bildlauf"/>).</summary>
    public Bildlauf Bildlauf { get; init; }

    /// <summary>Der bearbeitbare Text (<see cref="BarriereMuster.Text"/>).</summary>
    public Text Text { get; init; } = new("");

    /// <summary>Der Zustand eines Schalters (<see cref="BarriereMuster.Umschalten"/>).</summary>
    public Umschaltzustand Umschaltzustand { get; init; }

    /// <summary>Der Zustand eines aufklappbaren Elements (<see cref="BarriereMuster.AufklappenZuklappen"/>).</summary>
    public Klappzustand Klappzustand { get; init; }

    /// <summary>Die gewählten Einträge eines Auswahlbehälters (<see cref="BarriereMuster.Auswahl"/>).</summary>
    public int[] Gewaehlt { get; init; } = [];

    /// <summary>Ob mehrere Einträge zugleich gewählt sein können.</summary>
    public bool Mehrfachauswahl { get; init; }

    /// <summary>Ob immer ein Eintrag gewählt sein muss.</summary>
    public bool AuswahlPflicht { get; init; }

    /// <summary>Der Auswahlbehälter eines Eintrags (<see cref="BarriereMuster.Auswahleintrag"/>).</summary>
    public int AuswahlBehaelterId { get; init; }

    /// <summary>Das Gitter, zu dem diese Zelle oder dieser Kopf gehört, 0 für keines.</summary>
    public int GitterId { get; init; }

    /// <summary>Die Zeile im Gitter ab 0; -1 außerhalb der Zeilen (etwa ein Spaltenkopf).</summary>
    public int Zeile { get; init; } = -1;

    /// <summary>Die Spalte im Gitter ab 0, -1 für keine.</summary>
    public int Spalte { get; init; } = -1;

    /// <summary>Die Zahl der Zeilen eines Gitters (<see cref="BarriereMuster.Gitter"/>).</summary>
    public int ZeilenAnzahl { get; init; }

    /// <summary>Die Zahl der Spalten eines Gitters.</summary>
    public int SpaltenAnzahl { get; init; }
}

/// <summary>Was für ein Element ein Knoten ist.</summary>
public enum BarriereRolle
{
    Unbekannt,
    Fenster,
    Bereich,
    Gruppe,
    Text,
    Bild,
    Schaltflaeche,
    Verweis,
    Kontrollkaestchen,
    Optionsfeld,
    Eingabefeld,
    Dokument,
    Klappliste,
    Liste,
    Listeneintrag,
    Baum,
    Baumeintrag,
    Menueleiste,
    Menue,
    Menueeintrag,
    Werkzeugleiste,
    Statusleiste,
    Registerleiste,
    Registerkarte,
    Schieberegler,
    Drehfeld,
    Fortschrittsanzeige,
    Bildlaufleiste,
    Tabelle,
    Tabellenzeile,
    Kopfzeile,
    Spaltenkopf,
    Trennlinie,
    Kurzinfo,
}

/// <summary>Zustände eines Knotens.</summary>
[Flags]
public enum BarriereZustand
{
    Keiner = 0,
    Aktiv = 1,
    Fokussierbar = 2,
    Ausgewaehlt = 4,
}

/// <summary>Was sich mit einem Knoten tun lässt; jedes Muster bringt seine Werte und Aktionen mit.</summary>
[Flags]
public enum BarriereMuster
{
    Keines = 0,
    Aufruf = 1 << 0,
    Umschalten = 1 << 1,
    AufklappenZuklappen = 1 << 2,
    Auswahl = 1 << 3,
    Auswahleintrag = 1 << 4,
    WertSchnittstelle = 1 << 5,
    BereichswertSchnittstelle = 1 << 6,
    Bildlauf = 1 << 7,
    Bildlaufeintrag = 1 << 8,
    Positionieren = 1 << 9,
    Gitter = 1 << 10,
    Gittereintrag = 1 << 11,
    Tabelle = 1 << 12,
    Tabelleneintrag = 1 << 13,
    Text = 1 << 14,
}

/// <summary>Der Zustand eines Schalters, gezählt wie UIAs ToggleState.</summary>
public enum Umschaltzustand
{
    Aus = 0,
    An = 1,
    Unbestimmt = 2,
}

/// <summary>Der Zustand eines aufklappbaren Elements, gezählt wie UIAs ExpandCollapseState.</summary>
public enum Klappzustand
{
    Zugeklappt = 0,
    Aufgeklappt = 1,
    Teilweise = 2,
    Blatt = 3,
}

/// <summary>Ein Zahlenwert in seinen Grenzen.</summary>
public readonly record struct Bereich(
    double Wert,
    double Minimum,
    double Maximum,
    double KleinerSchritt,
    double GrosserSchritt,
    bool NurLesen = false);

/// <summary>
/// Die Bildlauflage in Prozent (0 bis 100, -1 in einer Richtung ohne Bildlauf) und der sichtbare
/// Anteil in Prozent.
/// </summary>
public readonly record struct Bildlauf(
    double Waagrecht,
    double Senkrecht,
    double SichtWaagrecht,
    double SichtSenkrecht,
    bool RolltWaagrecht,
    bool RolltSenkrecht);

/// <summary>
/// Ein bearbeitbarer Text mit Einfügemarke und Auswahl, in UTF-16-Zeichen gezählt; ohne Auswahl steht
/// <see cref="AuswahlAnfang"/> an der Einfügemarke und <see cref="AuswahlLaenge"/> ist 0.
/// </summary>
public readonly record struct Text(string Inhalt, int Caret = 0, int AuswahlAnfang = 0, int AuswahlLaenge = 0)
{
    /// <summary>Die Länge des Inhalts.</summary>
    public int Laenge => Inhalt.Length;
}
