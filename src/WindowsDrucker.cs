using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Gibt <see cref="Druckeinrichtung"/> an den Windows-Drucker. GDI kennt Millimeter nur auf
/// Umweg, daher rechnet der Druckplan die Blattgrösse rein aus den Gerätefähigkeiten aus.
/// Die Seitenzahl kommt nicht von GDI, sondern aus dem Auftrag.
/// </summary>
internal static class WindowsDrucker
{
    /// <summary>
    /// GetDeviceCaps indices; the X and Y resolutions can differ, so both are read and passed on
    /// separately.
    /// </summary>
    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    private const int PhysicalWidth = 110;
    private const int PhysicalHeight = 111;
    private const int PhysicalOffsetX = 112;
    private const int PhysicalOffsetY = 113;

    /// <summary>
    /// Schickt den Auftrag an den Drucker. Bei einem Fehler oder Abbruch wird das Dokument
    /// über <c>AbortDoc</c> verworfen.
    /// </summary>
    public static bool Drucke(Druckauftrag auftrag, nint dc, IGdiDruck gdi,
        CancellationToken abbruch)
    {
        int dpiX = gdi.Faehigkeit(dc, LogPixelsX);
        int dpiY = gdi.Faehigkeit(dc, LogPixelsY);
        var ziel = WindowsDruckplan.Ziel(auftrag.Einrichtung.Seite, dpiX, dpiY,
            gdi.Faehigkeit(dc, PhysicalWidth), gdi.Faehigkeit(dc, PhysicalHeight),
            gdi.Faehigkeit(dc, PhysicalOffsetX), gdi.Faehigkeit(dc, PhysicalOffsetY));
        // The raster resolution is derived from the finer of the two axes, so neither direction is
        // rendered below the printer's resolution.
        double dpi = WindowsDruckplan.Rasterdpi(Math.Max(dpiX, dpiY));

        // A non-positive result means no job was opened, so nothing needs discarding and the
        // caller gets false instead of an exception.
        if (gdi.StartDoc(dc, auftrag.Titel) <= 0) return false;
        try
        {
            for (int seite = 0; seite < auftrag.Seitenzahl; seite++)
            {
                // Cancellation is checked before and after StartPage, so a cancel while the driver
                // opens the page stops the job before the page is rasterized.
                abbruch.ThrowIfCancellationRequested();
                if (gdi.StartPage(dc) <= 0)
                    throw new InvalidOperationException($"Der Drucker hat Seite {seite + 1} nicht angenommen.");
                abbruch.ThrowIfCancellationRequested();

                // Gerastert wird pro Seite, so bleibt der Speicher konstant, egal wie lang das
                // Dokument ist.
                PixelFlaeche bild = Seitenraster.Rastere(auftrag, seite, dpi);
                if (!gdi.Zeichne(dc, bild, ziel.OffsetX, ziel.OffsetY, ziel.Breite, ziel.Hoehe))
                    throw new InvalidOperationException($"Seite {seite + 1} liess sich nicht an den Drucker geben.");

                if (gdi.EndPage(dc) <= 0)
                    throw new InvalidOperationException($"Der Drucker hat Seite {seite + 1} nicht abgeschlossen.");
            }
            // The EndDoc result is not checked; only failures inside the loop discard the job.
            gdi.EndDoc(dc);
            return true;
        }
        catch
        {
            // Every failure, cancellation included, discards the whole job so the spooler keeps no
            // half-finished document, and the exception still reaches the caller.
            gdi.AbortDoc(dc);
            throw;
        }
    }
}
