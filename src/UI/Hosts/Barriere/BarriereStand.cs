using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Ein unveränderlicher Stand des Barrierebaums.</summary>
public sealed class BarriereStand
{
    private readonly Dictionary<int, BarriereKnoten> _knoten = [];

    /// <summary>Ein Stand aus seinen Knoten; der erste ist die Wurzel.</summary>
    /// <param name="knoten">Alle Knoten, jede Kennung einmal und nie 0.</param>
    /// <param name="fokusId">Der Knoten mit dem Tastaturfokus, 0 für keinen.</param>
    public BarriereStand(IEnumerable<BarriereKnoten> knoten, int fokusId = 0)
    {
        BarriereKnoten? wurzel = null;
        foreach (BarriereKnoten eintrag in knoten)
        {
            _knoten.Add(eintrag.Id, eintrag);
            wurzel ??= eintrag;
        }

        Wurzel = wurzel ?? throw new ArgumentException("Ein Stand braucht wenigstens eine Wurzel.", nameof(knoten));
        FokusId = fokusId;
    }

    /// <summary>Die Wurzel, der erste Knoten.</summary>
    public BarriereKnoten Wurzel { get; }

    /// <summary>Der Knoten mit dem Tastaturfokus, 0 für keinen.</summary>
    public int FokusId { get; }

    /// <summary>Die Kennungen aller Knoten.</summary>
    public IEnumerable<int> Kennungen => _knoten.Keys;

    /// <summary>Der Knoten zu einer Kennung, null wenn es ihn nicht gibt.</summary>
    public BarriereKnoten? Knoten(int id)
    {
        return _knoten.GetValueOrDefault(id);
    }

    /// <summary>Der tiefste Knoten, dessen Rechteck den Punkt enthält; sonst die Wurzel.</summary>
    public BarriereKnoten KnotenBei(Point punkt)
    {
        BarriereKnoten knoten = Wurzel;
        while (true)
        {
            BarriereKnoten? treffer = null;
            // Later children are drawn over earlier ones, so the last child containing the point wins.
            for (int i = knoten.Kinder.Length - 1; i >= 0 && treffer is null; i--)
            {
                if (Knoten(knoten.Kinder[i]) is { } kind && kind.Rechteck.Contains(punkt))
                {
                    treffer = kind;
                }
            }

            if (treffer is null)
            {
                return knoten;
            }

            knoten = treffer;
        }
    }
}
