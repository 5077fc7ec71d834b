namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Meldet einen neuen Stand zusammen mit den Ereignissen, die zu ihm führten.</summary>
public delegate void BarriereEreignisse(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse);

/// <summary>
/// Der Barrierebaum eines Fensters: sein Besitzer setzt unveränderliche Stände, der Host liest sie
/// und reicht Aktionen der Hilfsmittel an den Besitzer zurück.
/// </summary>
/// <param name="ausfuehren">
/// Führt eine Aktion an einem Knoten aus (Kennung, Aktion, Zahl, zweite Zahl, Text) und sagt, ob es
/// gelang. Der Aufruf kommt auf dem Thread des Hilfsmittels, nicht auf dem des Besitzers.
/// </param>
public sealed class Barrierebaum(Func<int, BarriereAktion, double, double, string?, bool>? ausfuehren = null)
{
    private BarriereStand? _stand;
    private bool _aktiv;

    /// <summary>Der jetzige Stand; null, solange der Besitzer noch keinen gesetzt hat.</summary>
    public BarriereStand? Stand => Volatile.Read(ref _stand);

    /// <summary>Der Baum wurde zum ersten Mal angefragt; der Besitzer setzt jetzt seinen ersten Stand.</summary>
    public event Action? Aktiviert;

    /// <summary>Ein neuer Stand wurde gesetzt.</summary>
    public event BarriereEreignisse? Ereignisse;

    /// <summary>Ein Hilfsmittel fragt den Baum an; beim ersten Mal wird <see cref="Aktiviert"/> ausgelöst.</summary>
    public void Aktiviere()
    {
        if (_aktiv)
        {
            return;
        }

        _aktiv = true;
        Aktiviert?.Invoke();
    }

    /// <summary>Reicht eine Aktion an den Besitzer; false, wenn es keinen gibt oder er sie ablehnt.</summary>
    public bool FuehreAus(int id, BarriereAktion aktion, double zahl, double zahl2, string? text)
    {
        return ausfuehren?.Invoke(id, aktion, zahl, zahl2, text) ?? false;
    }

    /// <summary>Setzt einen neuen Stand und meldet ihn mit seinen Ereignissen.</summary>
    public void Setze(BarriereStand stand, params ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        Volatile.Write(ref _stand, stand);
        Ereignisse?.Invoke(stand, ereignisse);
    }
}
