namespace Wellavik.UI.Hosts.Barriere;

/// <summary>
/// Die Köpfe einer Tabelle: Knoten mit der Rolle <see cref="BarriereRolle.Spaltenkopf"/>, deren
/// <see cref="BarriereKnoten.GitterId"/> die Tabelle und deren <see cref="BarriereKnoten.Spalte"/> die Spalte nennt.
/// </summary>
public static class BarriereTabelle
{
    /// <summary>Füllt <paramref name="ziel"/> mit den Spaltenköpfen der Tabelle, nach Spalten geordnet.</summary>
    public static void Koepfe(BarriereStand stand, BarriereKnoten tabelle, List<BarriereKnoten> ziel)
    {
        foreach (int id in stand.Kennungen)
        {
            if (stand.Knoten(id) is { } knoten && IstKopf(knoten, tabelle.Id))
            {
                ziel.Add(knoten);
            }
        }

        ziel.Sort((a, b) => a.Spalte.CompareTo(b.Spalte));
    }

    /// <summary>Der Kopf der Spalte, in der die Zelle steht; null, wenn sie keinen hat.</summary>
    public static BarriereKnoten? Kopf(BarriereStand stand, BarriereKnoten zelle)
    {
        if (zelle.GitterId == 0 || zelle.Spalte < 0)
        {
            return null;
        }

        foreach (int id in stand.Kennungen)
        {
            if (stand.Knoten(id) is { } knoten && IstKopf(knoten, zelle.GitterId) && knoten.Spalte == zelle.Spalte)
            {
                return knoten;
            }
        }

        return null;
    }

    private static bool IstKopf(BarriereKnoten knoten, int gitterId)
    {
        return knoten.Rolle == BarriereRolle.Spaltenkopf && knoten.GitterId == gitterId && knoten.Spalte >= 0;
    }
}
