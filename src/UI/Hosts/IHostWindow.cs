using System.ComponentModel;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts;

/// <summary>Ein natives Fenster des Hosts.</summary>
public interface IHostWindow : IDisposable
{
    /// <summary>Die Größe des Inhaltsbereichs in Einheiten.</summary>
    Size Groesse { get; }

    /// <summary>Pixel je Einheit.</summary>
    double Skalierung { get; }

    /// <summary>Der Zustand des Fensters.</summary>
    WindowState Zustand { get; }

    /// <summary>Zeiger-, Tastatur-, Text- und Ablageeingabe.</summary>
    event Action<EingabeEreignis>? Eingabe;

    /// <summary>Größe, Lage, Zustand, Skalierung oder Fokus haben sich geändert, oder das Fenster ist zu.</summary>
    event Action<FensterAenderung>? Geaendert;

    /// <summary>Ein angefordertes Bild ist fällig; übergibt den Zeitstempel.</summary>
    event Action<long>? BildTakt;

    /// <summary>Das Fenster soll schließen; Cancel hält es offen.</summary>
    event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <summary>Zeigt das Fenster.</summary>
    void Zeige();

    /// <summary>Setzt den Titel.</summary>
    void SetzeTitel(string titel);

    /// <summary>Setzt die Größe des Inhaltsbereichs in Einheiten.</summary>
    void SetzeGroesse(Size groesse);

    /// <summary>Setzt den Zustand.</summary>
    void SetzeZustand(WindowState zustand);

    /// <summary>Setzt das besitzende Fenster, oder keines.</summary>
    void SetzeBesitzer(IHostWindow? besitzer);

    /// <summary>Sperrt das Fenster für Eingabe oder gibt es frei.</summary>
    void Sperre(bool gesperrt);

    /// <summary>Holt das Fenster nach vorn.</summary>
    void Aktiviere();

    /// <summary>Fordert ein Bild an; es kommt mit dem nächsten BildTakt.</summary>
    void FordereBildAn();

    /// <summary>Zeigt die geänderten Bereiche der Fläche im Fenster.</summary>
    void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche);
}

/// <summary>Die Vorgaben für ein neues Fenster; die Größe gilt dem Inhaltsbereich, in Einheiten.</summary>
public sealed record FensterOptionen(string Titel, double Breite, double Hoehe)
{
    /// <summary>Ob das Fenster einen Knopf in der Taskleiste bekommt.</summary>
    public bool ImTaskleiste { get; init; } = true;

    /// <summary>Die Größe mit jeder Achse zwischen 1 und 16384; nicht endliche Werte werden 1.</summary>
    public Size BegrenzteGroesse => new(Begrenze(Breite), Begrenze(Hoehe));

    private static double Begrenze(double wert) => !double.IsFinite(wert) || wert < 1 ? 1 : Math.Min(wert, 16384);
}

/// <summary>Eine Änderung am Fenster, mit Größe und Skalierung danach.</summary>
public readonly record struct FensterAenderung(FensterAenderungsArt Art, Size Groesse, double Skalierung);

/// <summary>Was sich am Fenster geändert hat.</summary>
public enum FensterAenderungsArt
{
    Geschlossen,
    Farben,
    Zustand,
    Wiederhergestellt,
    Minimiert,
    Maximiert,
    Groesse,
    Lage,
    Skalierung,
    Fokus,
    Fokusverlust,
}
