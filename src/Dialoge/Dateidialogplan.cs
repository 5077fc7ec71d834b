/*
 * Turns each kind of options into a Dialogplan: a flag word, a title, filter pairs, an optional
 * default extension and file name, and a start path. Each factory adds its own bits to Grund.
 * Filter turns every file type into one label and its patterns joined by semicolons.
 */
namespace Wellavik.UI.Hosts.Windows.Dialoge;

using Wellavik.UI.Dienste;

/// <summary>plain gegenstand des dialogs, unverankert von jedem ansicht-typ.</summary>
internal sealed record Dialogplan(uint Flags,
    string Titel,
    IReadOnlyList<(string Bezeichnung, string Muster)> Filter,
    string? Standardendung,
    string? Dateiname,
    string? Startpfad);

internal static class Dateidialogplan
{
    /// <summary>grundoptionen: pfad muss bestehen, nur dateisystem, arbeitsordner bleibt unveraendert.</summary>
    private const uint Grund = 2048u | 64u | 8u;

    public static Dialogplan Oeffnen(DateiOeffnenOptionen o)
        => new(Grund | 4096u | (o.Mehrfach ? 512u : 0u),
            o.Titel, Filter(o.Dateitypen), null, null, o.Startpfad);

    public static Dialogplan Speichern(DateiSpeichernOptionen o)
    {
        // An explicit Standardendung wins; otherwise the first extension of the first file type is
        // used, or null when there is none. For example, an empty Standardendung and a first type
        // with ["txt","md"] gives "txt".
        var endung = o.Standardendung.Length > 0
            ? o.Standardendung
            : o.Dateitypen.Count > 0 && o.Dateitypen[0].Endungen is { Count: >= 1 } erste ? erste[0] : null;
        return new(Grund | (o.UeberschreibenFragen ? 2u : 0u),
            o.Titel, Filter(o.Dateitypen), endung, o.Vorschlag.Length > 0 ? o.Vorschlag : null, o.Startpfad);
    }

    public static Dialogplan Ordner(OrdnerOptionen o)
        => new(Grund | 32u | (o.Mehrfach ? 512u : 0u),
            o.Titel, Array.Empty<(string, string)>(), null, null, o.Startpfad);

    private static List<(string Bezeichnung, string Muster)> Filter(IReadOnlyList<Dateityp> typen)
    {
        var ziel = new List<(string, string)>(typen.Count);
        foreach (var t in typen)
            ziel.Add((t.Name, string.Join(';', t.Muster)));
        return ziel;
    }
}
