/*
 * Connects the printing code to gdi32 behind IGdiDruck, so WindowsDrucker can run a print job on a
 * printer DC. StartDoc, StartPage, EndPage, EndDoc and AbortDoc pass straight through and return
 * GDI's int result, and WindowsDrucker treats a result of zero or below from StartDoc, StartPage
 * or EndPage as failure. Zeichne scales a rasterized PixelFlaeche onto the page with halftone
 * stretching. DeleteDC is internal so the print dialog can release a DC it does not return.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// GDI-Anschluss des Druckens.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsGdiDruck : IGdiDruck
{
    /// <summary>Das von GDI mitgelieferte Kopieren-ohne-Muster.</summary>
    private const uint SrcCopy = 0x00CC0020;

    /// <summary>Gute Güte beim Verkleinern über die Auflösung des Rasters hinaus.</summary>
    private const int Halbton = 4;

    [LibraryImport("gdi32.dll", EntryPoint = "StartDocW")]
    private static unsafe partial int StartDocW(nint dc, DOCINFOW* info);

    [LibraryImport("gdi32.dll", EntryPoint = "StartPage")]
    private static partial int StartPageGdi(nint dc);

    [LibraryImport("gdi32.dll", EntryPoint = "EndPage")]
    private static partial int EndPageGdi(nint dc);

    [LibraryImport("gdi32.dll", EntryPoint = "EndDoc")]
    private static partial int EndDocGdi(nint dc);

    [LibraryImport("gdi32.dll", EntryPoint = "AbortDoc")]
    private static partial int AbortDocGdi(nint dc);

    [LibraryImport("gdi32.dll")]
    private static partial int GetDeviceCaps(nint dc, int index);

    [LibraryImport("gdi32.dll")]
    private static partial int SetStretchBltMode(nint dc, int modus);

    [LibraryImport("gdi32.dll")]
    private static unsafe partial int StretchDIBits(nint dc, int x, int y, int breite, int hoehe,
        int quelleX, int quelleY, int quelleBreite, int quelleHoehe, void* bits,
        Win32.BITMAPINFOHEADER* kopf, uint verwendung, uint rop);

    [LibraryImport("gdi32.dll")]
    internal static partial int DeleteDC(nint dc);

    /// <inheritdoc />
    public unsafe int StartDoc(nint dc, string titel)
    {
        // Pinning gives a null-terminated pointer to the title that stays valid only inside this
        // block, which is enough because StartDocW reads it during the call.
        fixed (char* name = titel)
        {
            // Ausgabe and Datentyp stay null and Art stays 0, so only the size and the name are
            // set.
            var info = new DOCINFOW { Groesse = sizeof(DOCINFOW), Name = name };
            return StartDocW(dc, &info);
        }
    }

    /// <inheritdoc />
    public int StartPage(nint dc) => StartPageGdi(dc);

    /// <inheritdoc />
    public int EndPage(nint dc) => EndPageGdi(dc);

    /// <inheritdoc />
    public int EndDoc(nint dc) => EndDocGdi(dc);

    /// <inheritdoc />
    public int AbortDoc(nint dc) => AbortDocGdi(dc);

    /// <inheritdoc />
    public int Faehigkeit(nint dc, int index) => GetDeviceCaps(dc, index);

    /// <inheritdoc />
    public unsafe bool Zeichne(nint dc, PixelFlaeche bild, int x, int y,
        int breite, int hoehe)
    {
        // Beim Verkleinern geben mehrere Quellpixel einen Bildpunkt; ohne Halbton nimmt GDI nur
        // einen und lässt Balken ganz verschwinden.
        SetStretchBltMode(dc, Halbton);

        // The header describes bild.Breite by bild.Hoehe source pixels, so StretchDIBits reads
        // exactly the Pixel array.
        Win32.BITMAPINFOHEADER kopf = WindowsFenster.DibKopf(bild.Breite, bild.Hoehe);
        fixed (uint* pixel = bild.Pixel)
        {
            // The whole bitmap from 0,0 is the source, and breite by hoehe device pixels at x,y
            // are the target, so GDI does the scaling; a 1000-pixel-wide raster placed into 2000
            // device pixels is doubled. StretchDIBits returns the number of scan lines copied, and
            // zero means failure, hence the comparison.
            return StretchDIBits(dc, x, y, breite, hoehe, 0, 0, bild.Breite, bild.Hoehe,
                pixel, &kopf, 0, SrcCopy) > 0;
        }
    }

    /// <summary>Dokumentangaben für <c>StartDocW</c>.</summary>
    private struct DOCINFOW
    {
        /// <summary>
        /// Must hold sizeof(DOCINFOW) so that StartDocW accepts the struct.
        /// </summary>
        public int Groesse;
        public unsafe char* Name;
        public unsafe char* Ausgabe;
        public unsafe char* Datentyp;
        public uint Art;
    }
}
