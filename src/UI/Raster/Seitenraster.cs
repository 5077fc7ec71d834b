using Wellavik.UI.Hosts.Drucken;

namespace Wellavik.UI.Raster;

/// <summary>Rastert Druckseiten in Pixelflächen.</summary>
public static class Seitenraster
{
    /// <summary>Die Seite <paramref name="seite"/> (ab 0) des Auftrags als weiße Fläche mit ihren Rechtecken, bei <paramref name="dpi"/>.</summary>
    public static PixelFlaeche Rastere(Druckauftrag auftrag, int seite, double dpi)
    {
        var massstab = dpi / 96;
        var blatt = auftrag.Einrichtung.Seite;
        var flaeche = new PixelFlaeche(Laenge(blatt.Width * massstab), Laenge(blatt.Height * massstab));
        Array.Fill(flaeche.Pixel, 0xFFFFFFFF);
        foreach (var (bereich, farbe) in auftrag.Seiteninhalt(seite))
        {
            // Edges are rounded separately, so rectangles that touch in units also touch in pixels.
            var links = Kante(bereich.X * massstab, flaeche.Breite);
            var rechts = Kante(bereich.Right * massstab, flaeche.Breite);
            var oben = Kante(bereich.Y * massstab, flaeche.Hoehe);
            var unten = Kante(bereich.Bottom * massstab, flaeche.Hoehe);
            if (rechts <= links) continue;
            var wert = 0xFF000000u | (uint)farbe.R << 16 | (uint)farbe.G << 8 | farbe.B;
            for (var y = oben; y < unten; y++)
                flaeche.Pixel.AsSpan(y * flaeche.Breite + links, rechts - links).Fill(wert);
        }
        return flaeche;
    }

    private static int Laenge(double pixel)
        => double.IsFinite(pixel) ? (int)Math.Clamp(Math.Round(pixel), 1, int.MaxValue) : 1;

    private static int Kante(double pixel, int grenze)
        => double.IsNaN(pixel) ? 0 : (int)Math.Clamp(Math.Round(pixel), 0, grenze);
}
