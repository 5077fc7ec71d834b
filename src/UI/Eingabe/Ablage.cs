using Wellavik.UI.Dienste;

namespace Wellavik.UI.Eingabe;

/// <summary>Die Daten einer Ablage oder eines Ziehens: Dateipfade und Dateien.</summary>
public sealed class DataObject
{
    private string[] _pfade = [];
    private ResultList<Datei>? _dateien;

    /// <summary>Setzt die Dateipfade.</summary>
    public void SetFiles(IEnumerable<string> pfade) => _pfade = [.. pfade];

    /// <summary>Die Dateipfade; leer, wenn keine gesetzt sind.</summary>
    public IReadOnlyList<string> GetFiles() => _pfade;

    /// <summary>Setzt die Dateien.</summary>
    public void SetDateien(ResultList<Datei> dateien) => _dateien = dateien;

    /// <summary>Die Dateien, oder null, wenn keine gesetzt sind.</summary>
    public ResultList<Datei>? GetDateien() => _dateien;
}

/// <summary>Die Antwort des Ablageziels der Anwendung auf eine Ablage von außen.</summary>
public class EingabeVerwaltung
{
    /// <summary>Die Wirkung, die das Ziel beim Betreten und Überfahren anbietet.</summary>
    public DragDropEffects AblageWirkung { get; set; }

    /// <summary>Die Wirkung, mit der das Ziel die Ablage angenommen hat.</summary>
    public DragDropEffects AblageErgebnis { get; set; }
}
