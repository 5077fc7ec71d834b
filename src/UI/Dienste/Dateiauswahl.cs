namespace Wellavik.UI.Dienste;

/// <summary>Eine gewählte Datei.</summary>
public abstract class Datei;

/// <summary>Eine Datei im Dateisystem.</summary>
public sealed class Pfaddatei(string pfad) : Datei
{
    /// <summary>Der vollständige Pfad.</summary>
    public string Pfad { get; } = pfad;
}

/// <summary>Ein gewählter Ordner.</summary>
public abstract class Ordner;

/// <summary>Ein Ordner im Dateisystem.</summary>
public sealed class Pfadordner(string pfad) : Ordner
{
    /// <summary>Der vollständige Pfad.</summary>
    public string Pfad { get; } = pfad;
}

/// <summary>Ein Dateityp für die Dateidialoge.</summary>
/// <param name="Name">Die Bezeichnung, etwa „Textdateien".</param>
/// <param name="Muster">Die Suchmuster, etwa „*.txt".</param>
/// <param name="Endungen">Die Endungen ohne Punkt, etwa „txt"; die erste dient beim Speichern als Vorgabe.</param>
public sealed record Dateityp(string Name, IReadOnlyList<string> Muster, IReadOnlyList<string> Endungen);

/// <summary>Die Dateidialoge des Systems.</summary>
public interface IDateiauswahl
{
    /// <summary>Ob Dateien geöffnet werden können.</summary>
    bool KannOeffnen { get; }

    /// <summary>Ob Dateien gespeichert werden können.</summary>
    bool KannSpeichern { get; }

    /// <summary>Ob Ordner gewählt werden können.</summary>
    bool KannOrdnerWaehlen { get; }

    /// <summary>Die zum Öffnen gewählten Dateien; leer bei Abbruch.</summary>
    Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Die zum Speichern gewählte Datei, oder null bei Abbruch.</summary>
    Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default);

    /// <summary>Die gewählten Ordner; leer bei Abbruch.</summary>
    Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default);
}

/// <summary>Die Vorgaben des Öffnen-Dialogs.</summary>
public sealed class DateiOeffnenOptionen
{
    /// <summary>Der Titel des Dialogs; leer für den des Systems.</summary>
    public string Titel { get; init; } = "";

    /// <summary>Die Dateitypen, der erste als Vorgabe.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];

    /// <summary>Ob mehrere Dateien gewählt werden dürfen.</summary>
    public bool Mehrfach { get; init; }

    /// <summary>Der vollständige Pfad des Ordners, in dem der Dialog beginnt.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Die Optionen, wie der Dialog sie lesen kann; wirft ArgumentException, wenn er das nicht kann.</summary>
    public DateiOeffnenOptionen Geprueft()
    {
        Optionspruefung.Pruefe(Titel, Startpfad, Dateitypen);
        return this;
    }
}

/// <summary>Die Vorgaben des Speichern-Dialogs.</summary>
public sealed class DateiSpeichernOptionen
{
    /// <summary>Der Titel des Dialogs; leer für den des Systems.</summary>
    public string Titel { get; init; } = "";

    /// <summary>Die Dateitypen, der erste als Vorgabe.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];

    /// <summary>Die Endung ohne Punkt, die ein Name ohne Endung bekommt; leer für die erste des ersten Dateityps.</summary>
    public string Standardendung { get; init; } = "";

    /// <summary>Der vorgeschlagene Dateiname; leer für keinen.</summary>
    public string Vorschlag { get; init; } = "";

    /// <summary>Ob vor dem Überschreiben einer Datei gefragt wird.</summary>
    public bool UeberschreibenFragen { get; init; } = true;

    /// <summary>Der vollständige Pfad des Ordners, in dem der Dialog beginnt.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Die Optionen, wie der Dialog sie lesen kann; wirft ArgumentException, wenn er das nicht kann.</summary>
    public DateiSpeichernOptionen Geprueft()
    {
        Optionspruefung.Pruefe(Titel, Startpfad, Dateitypen);
        Optionspruefung.Endung(Standardendung, nameof(Standardendung));
        Optionspruefung.Text(Vorschlag, nameof(Vorschlag));
        return this;
    }
}

/// <summary>Die Vorgaben des Ordnerdialogs.</summary>
public sealed class OrdnerOptionen
{
    /// <summary>Der Titel des Dialogs; leer für den des Systems.</summary>
    public string Titel { get; init; } = "";

    /// <summary>Ob mehrere Ordner gewählt werden dürfen.</summary>
    public bool Mehrfach { get; init; }

    /// <summary>Der vollständige Pfad des Ordners, in dem der Dialog beginnt.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Die Optionen, wie der Dialog sie lesen kann; wirft ArgumentException, wenn er das nicht kann.</summary>
    public OrdnerOptionen Geprueft()
    {
        Optionspruefung.Pruefe(Titel, Startpfad, []);
        return this;
    }
}

/// <summary>Die Prüfungen, die alle Dialogoptionen teilen.</summary>
internal static class Optionspruefung
{
    public static void Pruefe(string titel, string? startpfad, IReadOnlyList<Dateityp> dateitypen)
    {
        Text(titel, "Titel");
        if (startpfad is not null)
        {
            Text(startpfad, "Startpfad");
            if (!Path.IsPathFullyQualified(startpfad))
                throw new ArgumentException("Der Startpfad muss vollständig sein.", "Startpfad");
        }
        ArgumentNullException.ThrowIfNull(dateitypen, "Dateitypen");
        foreach (var typ in dateitypen)
        {
            ArgumentNullException.ThrowIfNull(typ, "Dateitypen");
            Text(typ.Name, "Dateitypen");
            if (typ.Name.Length == 0 || typ.Muster is not { Count: > 0 })
                throw new ArgumentException("Ein Dateityp braucht einen Namen und ein Muster.", "Dateitypen");
            foreach (var muster in typ.Muster)
            {
                Text(muster, "Dateitypen");
                // The dialog joins a type's patterns with ';', so one pattern must not hold it.
                if (muster.Length == 0 || muster.Contains(';'))
                    throw new ArgumentException("Ein Muster darf weder leer sein noch ';' enthalten.", "Dateitypen");
            }
            foreach (var endung in typ.Endungen)
                Endung(endung, "Dateitypen");
        }
    }

    /// <summary>Eine Endung ohne Punkt am Anfang und ohne Platzhalter.</summary>
    public static void Endung(string endung, string name)
    {
        Text(endung, name);
        if (endung.StartsWith('.') || endung.AsSpan().IndexOfAny('*', '?') >= 0)
            throw new ArgumentException("Eine Endung steht ohne Punkt und ohne Platzhalter.", name);
    }

    /// <summary>Ein Text ohne NUL-Zeichen, das der Dialog als Ende läse.</summary>
    public static void Text(string text, string name)
    {
        ArgumentNullException.ThrowIfNull(text, name);
        if (text.Contains('\0'))
            throw new ArgumentException("Der Text darf kein NUL-Zeichen enthalten.", name);
    }
}
