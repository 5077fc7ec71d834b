using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Ein Eintrag eines nativen Menüs, gebaut aus den Menüeinträgen der Anwendung.</summary>
public sealed class NativerMenueeintrag(int id, string text, string kuerzel, bool isEnabled, bool isChecked,
    bool istTrenner, IReadOnlyList<NativerMenueeintrag> unter, Action? aktion)
{
    /// <summary>Die Befehlskennung; 0 beim Trenner.</summary>
    public int Id { get; } = id;

    /// <summary>Der Text; '_' markiert die Zugriffstaste.</summary>
    public string Text { get; } = text;

    /// <summary>Der Text des Tastenkürzels.</summary>
    public string Kuerzel { get; } = kuerzel;

    /// <summary>Ob der Eintrag wählbar ist.</summary>
    public bool IsEnabled { get; } = isEnabled;

    /// <summary>Ob der Eintrag ein Häkchen trägt.</summary>
    public bool IsChecked { get; } = isChecked;

    /// <summary>Ob der Eintrag ein Trenner ist.</summary>
    public bool IstTrenner { get; } = istTrenner;

    /// <summary>Die Einträge des Untermenüs.</summary>
    public IReadOnlyList<NativerMenueeintrag> Unter { get; } = unter;

    /// <summary>Führt die Aktion des Eintrags aus.</summary>
    public void Waehle() => aktion?.Invoke();
}

/// <summary>Baut native Menüeinträge aus den Menüeinträgen der Anwendung und findet sie wieder.</summary>
public static class NativesMenue
{
    /// <summary>Der Trenner.</summary>
    public static NativerMenueeintrag Trenner { get; } = new(0, "", "", false, false, true, [], null);

    /// <summary>Die Einträge zum Menü; die Kennungen zählen ab 1 der Tiefe nach durch alle Untermenüs.</summary>
    public static IReadOnlyList<NativerMenueeintrag> Aus(IEnumerable<MenuItem> menu)
    {
        var naechste = 1;
        return Baue(menu, ref naechste);
    }

    /// <summary>Sucht den Eintrag mit der Kennung, auch in den Untermenüs; Trenner zählen nie.</summary>
    public static NativerMenueeintrag? Finde(IReadOnlyList<NativerMenueeintrag> eintraege, int id)
    {
        foreach (var eintrag in eintraege)
        {
            if (eintrag.IstTrenner) continue;
            if (eintrag.Id == id) return eintrag;
            if (Finde(eintrag.Unter, id) is { } gefunden) return gefunden;
        }
        return null;
    }

    private static List<NativerMenueeintrag> Baue(IEnumerable<MenuItem> menu, ref int naechste)
    {
        var eintraege = new List<NativerMenueeintrag>();
        foreach (var punkt in menu)
        {
            // The entry takes its id before its sub-entries, so ids count depth first.
            var id = naechste++;
            eintraege.Add(new NativerMenueeintrag(id, punkt.Header, punkt.InputGestureText, punkt.IsEnabled,
                punkt.IsChecked, false, Baue(punkt.Items, ref naechste), punkt.Command));
        }
        return eintraege;
    }
}
