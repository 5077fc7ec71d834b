using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Drucken;

/// <summary>Ein Druckauftrag: Titel, Seitenzahl, Blatt und der Inhalt jeder Seite.</summary>
/// <param name="seiteninhalt">Liefert zur Seite (ab 0) die gefüllten Rechtecke in 1/96 Zoll auf weißem Blatt.</param>
public sealed class Druckauftrag(string titel, int seitenzahl, Druckeinrichtung einrichtung,
    Func<int, IEnumerable<(Rect Bereich, Color Farbe)>> seiteninhalt)
{
    /// <summary>Der Titel, unter dem der Auftrag im Druckerspooler steht.</summary>
    public string Titel { get; } = titel;

    /// <summary>Die Zahl der Seiten.</summary>
    public int Seitenzahl { get; } = seitenzahl;

    /// <summary>Die Blattgröße.</summary>
    public Druckeinrichtung Einrichtung { get; } = einrichtung;

    /// <summary>Die gefüllten Rechtecke einer Seite (ab 0), in 1/96 Zoll.</summary>
    public Func<int, IEnumerable<(Rect Bereich, Color Farbe)>> Seiteninhalt { get; } = seiteninhalt;
}

/// <summary>Die Einrichtung eines Auftrags: die Blattgröße in 1/96 Zoll.</summary>
public sealed record Druckeinrichtung(Size Seite);
