namespace Wellavik.UI.Raster;

/// <summary>Eine Pixelfläche, 0xAARRGGBB Zeile für Zeile von oben.</summary>
public sealed class PixelFlaeche(int breite, int hoehe)
{
    /// <summary>Die Breite in Pixeln.</summary>
    public int Breite { get; } = breite;

    /// <summary>Die Höhe in Pixeln.</summary>
    public int Hoehe { get; } = hoehe;

    /// <summary>Die Pixel, Zeile für Zeile.</summary>
    public uint[] Pixel { get; } = new uint[(long)breite * hoehe];

    /// <summary>Das Rechteck der ganzen Fläche.</summary>
    public PixelRechteck Gesamt => new(0, 0, Breite, Hoehe);
}

/// <summary>Ein Rechteck in ganzen Pixeln.</summary>
public readonly record struct PixelRechteck(int X, int Y, int Breite, int Hoehe)
{
    /// <summary>Ob das Rechteck keine Pixel deckt.</summary>
    public bool IstLeer => Breite <= 0 || Hoehe <= 0;

    /// <summary>Die Schnittmenge mit einem anderen Rechteck; leer, wenn sie sich nicht überlappen.</summary>
    public PixelRechteck Schnitt(PixelRechteck anderes)
    {
        // Edges are computed in long so X + Breite cannot overflow.
        var links = Math.Max(X, anderes.X);
        var oben = Math.Max(Y, anderes.Y);
        var rechts = Math.Min((long)X + Breite, (long)anderes.X + anderes.Breite);
        var unten = Math.Min((long)Y + Hoehe, (long)anderes.Y + anderes.Hoehe);
        return rechts <= links || unten <= oben
            ? default
            : new PixelRechteck(links, oben, (int)(rechts - links), (int)(unten - oben));
    }
}
