using System;

namespace Wellavik.UI.Hosts.Windows;

internal static class WindowsDruckplan
{
    public const int LogPixelsX = 88;
    public const int LogPixelsY = 90;
    public const int PhysicalWidth = 110;
    public const int PhysicalHeight = 111;
    public const int PhysicalOffsetX = 112;
    public const int PhysicalOffsetY = 113;

    /// <summary>
    /// Windows-Drucksettings fragen rohe Geräte-DPI oft mit sehr hoher Auflösung ab.
    /// Die bestehende Rasterpipeline kann solche Seiten zwar vollständig skalieren, aber die
    /// Speichermengen wachsen stark und blockieren sichtbare Rückmeldung zu lange. Zielgröße bleibt
    /// unverändert über Papierformat und Seitenränder; die Rasterqualität wird auf eine für die
    /// Seite passende Schwelle begrenzt.
    /// </summary>
    public static double Rasterdpi(int druckerDpi)
    {
        // A non-positive DPI falls back to 300; higher values are capped there.
        if (druckerDpi <= 0)
        {
            return 300d;
        }
        return Math.Min(druckerDpi, 300d);
    }

    public static (int OffsetX, int OffsetY, int Breite, int Hoehe) Ziel(Media.Size seite, int dpiX, int dpiY, int papierBreite, int papierHoehe, int randX, int randY)
    {
        // Page units are 1/96 inch: 816 wide at 600 dpi gives 5100 pixels.
        double rohBreite = Math.Max(1d, seite.Width / 96d * Math.Max(1, dpiX));
        double rohHoehe = Math.Max(1d, seite.Height / 96d * Math.Max(1, dpiY));
        // Starting at 1 means pages only shrink to fit, never grow; a non-positive paper size
        // leaves that axis unlimited.
        double skalierung = 1d;
        if (papierBreite > 0)
        {
            skalierung = Math.Min(skalierung, papierBreite / rohBreite);
        }
        if (papierHoehe > 0)
        {
            skalierung = Math.Min(skalierung, papierHoehe / rohHoehe);
        }
        // Margins become negated offsets, never positive; each size stays at least one pixel.
        return (-Math.Max(0, randX), -Math.Max(0, randY), Math.Max(1, (int)Math.Round(rohBreite * skalierung)), Math.Max(1, (int)Math.Round(rohHoehe * skalierung)));
    }
}
