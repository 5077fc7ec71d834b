/*
 * Tests printing on Windows at two levels. The dialog tests run a real host window on an STA
 * thread and let a background thread press OK or Cancel in the print dialog. For OK they wait for
 * the PDF that cups-pdf writes and count its pages. The other tests run WindowsDrucker.Drucke
 * against a scripted GDI fake that logs each call and can refuse or cancel on page 2. They also
 * check WindowsDruckplan's target rectangle and raster dpi directly.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Xunit;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed unsafe partial class DruckTests
{
    /// <summary>
    /// The standard dialog button identifiers; Beantworte posts them as the WM_COMMAND identifier,
    /// the same message a click on that button produces.
    /// </summary>
    private const int IdOk = 1, IdAbbrechen = 2;
    private const uint WmCommand = 0x0111;
    // Where cups-pdf in the Wine root (werkzeug/wine --drucker) puts root's jobs.
    private const string PdfOrdner = @"Z:\root\PDF";

    /// <summary>
    /// The callback is a raw unmanaged function pointer, so it cannot capture state; SucheDialog
    /// hands its result back through the static _dialog instead.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial int EnumThreadWindows(uint faden, delegate* unmanaged<nint, nint, int> rueckruf, nint daten);

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint hwnd, nint prozess);

    [LibraryImport("user32.dll")]
    private static partial int GetClassNameW(nint hwnd, char* name, int laenge);

    [LibraryImport("user32.dll")]
    private static partial nint GetDlgItem(nint dialog, int id);

    /// <summary>
    /// SucheDialog writes this and Beantworte reads it on the polling thread. It is reset to 0
    /// before each enumeration, so a dialog that has closed is not answered again.
    /// </summary>
    private static nint _dialog;

    [UnmanagedCallersOnly]
    private static int SucheDialog(nint hwnd, nint daten)
    {
        // GetClassNameW returns the number of characters it copied, so the string is built from
        // exactly that many; the system dialog class "#32770" fits in the 16-character buffer.
        char* name = stackalloc char[16];
        // Returning 1 keeps the enumeration going; returning 0 stops it at the first visible
        // dialog found.
        if (!Win32.IsWindowVisible(hwnd) || new string(name, 0, GetClassNameW(hwnd, name, 16)) != "#32770") return 1;
        _dialog = hwnd;
        return 0;
    }

    /// <summary>Answers every dialog of the UI thread with the button, as a user would, until the job returns.</summary>
    private static void Beantworte(uint faden, int knopf, CancellationToken ende)
    {
        // WaitOne returns true once the token is canceled, so polling every 200 ms stops as soon
        // as Drucke cancels it.
        while (!ende.WaitHandle.WaitOne(200))
        {
            _dialog = 0;
            EnumThreadWindows(faden, &SucheDialog, 0);
            // Posted, not sent, so this thread never blocks on the UI thread's modal loop; lParam
            // carries the button's own handle, as a real click does.
            if (_dialog != 0) Win32.PostMessageW(_dialog, WmCommand, (nuint)knopf, GetDlgItem(_dialog, knopf));
        }
    }

    /// <summary>
    /// Opens a window, starts the answering thread, runs the two-page job through the window's
    /// IDruckdienst, then closes the window so host.Starte returns.
    /// </summary>
    private static Task<bool> Drucke(string titel, int knopf, CancellationToken abbruch)
    {
        Task<bool>? aufgabe = null;
        Sta.Laufe(() =>
        {
            var host = new WindowsHost();
            host.Starte(() =>
            {
                var fenster = (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("Druck", 200, 100));
                fenster.Zeige();
                using var ende = new CancellationTokenSource();
                // This is the thread that owns the window, which is where the print dialog has to
                // be found.
                var faden = GetWindowThreadProcessId(fenster.Hwnd, 0);
                // A background thread, so a dialog that never closes cannot keep the test process
                // alive.
                new Thread(() => Beantworte(faden, knopf, ende.Token)) { IsBackground = true }.Start();
                // Page 2 gets its square further right, so the pages differ.
                var auftrag = new Druckauftrag(titel, 2, new Druckeinrichtung(new Size(192, 192)),
                    s => [(new Rect(24 + 48 * s, 24, 48, 48), Color.FromRgb(200, 0, 0))]);
                // ende is canceled only after DruckeAsync returns, so every dialog shown during
                // the call can still be answered.
                aufgabe = ((IDruckdienst)fenster).DruckeAsync(auftrag, abbruch);
                ende.Cancel();
                // Closing the window ends host.Starte's loop; Sta.Laufe can return only after
                // that.
                Win32.PostMessageW(fenster.Hwnd, Win32.WM_CLOSE, 0, 0);
            });
        });
        // aufgabe is assigned inside the callbacks, so the null-forgiving operator depends on them
        // having run by the time Sta.Laufe returns.
        return aufgabe!;
    }

    /// <summary>The pages of the finished PDF whose name starts with the title; -1 when none comes within a minute.</summary>
    private static int PdfSeiten(string titel)
    {
        // Polls every 250 ms and gives up after 60 s.
        for (var ende = Environment.TickCount64 + 60000; Environment.TickCount64 < ende; Thread.Sleep(250))
        {
            // A missing output folder counts as no file yet instead of an error.
            foreach (var pfad in Directory.Exists(PdfOrdner) ? Directory.GetFiles(PdfOrdner, titel + "*.pdf") : [])
            {
                // Latin1 maps each byte to one character, so binary streams in the PDF cannot
                // break the text search.
                var text = Encoding.Latin1.GetString(File.ReadAllBytes(pfad));
                // A trailing %%EOF is taken to mean the file is fully written. The \b stops /Type
                // /Pages (the page tree) from being counted, so a two-page document gives 2.
                if (text.TrimEnd().EndsWith("%%EOF")) return Regex.Count(text, @"/Type\s*/Page\b");
            }
        }
        return -1;
    }

    [Fact]
    public void DruckenImDialogGibtEinPdfMitBeidenSeiten()
    {
        // The random suffix keeps PDFs left over from earlier runs from matching the title*
        // pattern.
        var titel = "Drucktest" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(Drucke(titel, IdOk, CancellationToken.None).Result);
        Assert.Equal(2, PdfSeiten(titel));
    }

    [Fact]
    public void AbbrechenImDialogGibtFalse()
        => Assert.False(Drucke("Abbruchtest", IdAbbrechen, CancellationToken.None).Result);

    /// <summary>
    /// The task is checked at once without waiting, so a token that is already canceled must give a
    /// canceled task straight away.
    /// </summary>
    [Fact]
    public void AbgebrochenesTokenZeigtKeinenDialog()
        => Assert.True(Drucke("Tokentest", IdAbbrechen, new CancellationToken(true)).IsCanceled);

    /// <summary>GDI of the test's own: logs the calls and refuses or cancels on page 2 as told.</summary>
    private sealed class Gdi(string fehler, CancellationTokenSource abbruch) : IGdiDruck
    {
        public readonly List<string> Aufrufe = [];
        public readonly List<(int B, int H, uint Ecke, int X, int Y, int Breite, int Hoehe)> Bilder = [];
        /// <summary>
        /// Counts StartPage calls from 1. Every refusal or cancellation in this fake fires only
        /// when the count is 2.
        /// </summary>
        private int _seite;

        private int Melde(string name, bool verweigert)
        {
            Aufrufe.Add(name);
            // The cancellation is requested but the call itself still succeeds, so WindowsDrucker
            // must notice it from the token.
            if (fehler == "Abbruch" + name && _seite == 2) abbruch.Cancel();
            // Returns 0 (failure) only for a call that may refuse and is the one named in fehler;
            // otherwise 1.
            return verweigert && fehler == name ? 0 : 1;
        }

        public int StartDoc(nint dc, string titel) => Melde("StartDoc", true);
        public int StartPage(nint dc) => Melde("StartPage", ++_seite == 2);
        public int EndPage(nint dc) => Melde("EndPage", _seite == 2);
        public int EndDoc(nint dc) => Melde("EndDoc", false);
        public int AbortDoc(nint dc) => Melde("AbortDoc", false);
        /// <summary>
        /// Fixed device-capability answers. Per the test below, 88 and 90 give 600 and 150 dpi, and
        /// 112 and 113 come back negated (-30, -40) as the drawing origin.
        /// </summary>
        public int Faehigkeit(nint dc, int index) => index switch { 88 => 600, 90 => 150, 110 => 5100, 111 => 3300, 112 => 30, 113 => 40, _ => 0 };

        public bool Zeichne(nint dc, PixelFlaeche bild, int x, int y, int breite, int hoehe)
        {
            // Records the raster size, its first pixel and the destination rectangle for each page
            // drawn.
            Bilder.Add((bild.Breite, bild.Hoehe, bild.Pixel[0], x, y, breite, hoehe));
            return Melde("Zeichne", _seite == 2) != 0;
        }
    }

    /// <summary>
    /// The page is 192 x 96 device-independent units; only the page with index 1 gets a blue square
    /// at its origin.
    /// </summary>
    private static Druckauftrag Auftrag(int seiten) => new("Regeln", seiten, new Druckeinrichtung(new Size(192, 96)),
        s => s == 1 ? [(new Rect(0, 0, 10, 10), Color.FromRgb(0, 0, 255))] : []);

    [Fact]
    public void DruckerGibtJedeSeiteInDerRasteraufloesungAnsZiel()
    {
        var gdi = new Gdi("", new CancellationTokenSource());
        // Page indices start at 0, so the second page is s == 1 and its first pixel is 0xFF0000FF,
        // while the others stay white. The raster is 192/96 = 2 in wide at 300 dpi, which gives
        // 600 px.
        Assert.True(WindowsDrucker.Drucke(Auftrag(3), 1, gdi, CancellationToken.None));
        Assert.Equal("StartDoc StartPage Zeichne EndPage StartPage Zeichne EndPage StartPage Zeichne EndPage EndDoc",
            string.Join(' ', gdi.Aufrufe));
        // 600 x 150 dpi rasters at 300 dpi, from the finer axis (600 x 300 px), and lands 1200 x 150 device pixels at the margins.
        Assert.Equal([(600, 300, 0xFFFFFFFF, -30, -40, 1200, 150), (600, 300, 0xFF0000FF, -30, -40, 1200, 150),
            (600, 300, 0xFFFFFFFF, -30, -40, 1200, 150)], gdi.Bilder);
    }

    [Fact]
    public void VerweigertesStartDocGibtFalseOhneAbortDoc()
    {
        var gdi = new Gdi("StartDoc", new CancellationTokenSource());
        // When StartDoc is refused no document exists yet, so nothing is aborted.
        Assert.False(WindowsDrucker.Drucke(Auftrag(2), 1, gdi, CancellationToken.None));
        Assert.Equal("StartDoc", string.Join(' ', gdi.Aufrufe));
    }

    [Theory]
    [InlineData("StartPage", typeof(InvalidOperationException), "StartPage")]
    [InlineData("Zeichne", typeof(InvalidOperationException), "StartPage Zeichne")]
    [InlineData("EndPage", typeof(InvalidOperationException), "StartPage Zeichne EndPage")]
    [InlineData("AbbruchEndPage", typeof(OperationCanceledException), "StartPage Zeichne EndPage")]
    [InlineData("AbbruchStartPage", typeof(OperationCanceledException), "StartPage")]
    public void FehlerOderAbbruchAufSeiteZweiVerwirftDasDokument(string fehler, Type art, string seiteZwei)
    {
        var abbruch = new CancellationTokenSource();
        var gdi = new Gdi(fehler, abbruch);
        // A refusal surfaces as InvalidOperationException and a cancellation as
        // OperationCanceledException. In every case the document is ended with AbortDoc, never
        // EndDoc, and page 3 is never started.
        Assert.IsType(art, Assert.ThrowsAny<Exception>(() => WindowsDrucker.Drucke(Auftrag(3), 1, gdi, abbruch.Token)));
        Assert.Equal($"StartDoc StartPage Zeichne EndPage {seiteZwei} AbortDoc", string.Join(' ', gdi.Aufrufe));
    }

    /// <summary>
    /// Row 1: a Letter page (816 x 1056 at 96) at 600 dpi fills 5100 x 6600, offset by the margins.
    /// Row 2: a narrower 4800 paper shrinks it to width, giving 6600 x 4800 / 5100 = 6211.8, which
    /// rounds to 6212. Row 3: zero paper keeps 8.5 x 300 by 11 x 150, and negative margins give
    /// origin 0. Row 4: an empty size keeps 1 x 1.
    /// </summary>
    [Theory]
    [InlineData(816, 1056, 600, 600, 5100, 6600, 50, 60, -50, -60, 5100, 6600)]
    [InlineData(816, 1056, 600, 600, 4800, 6600, 0, 0, 0, 0, 4800, 6212)]
    [InlineData(816, 1056, 300, 150, 0, 0, -5, -5, 0, 0, 2550, 1650)]
    [InlineData(0, 0, 300, 300, 2550, 3300, 0, 0, 0, 0, 1, 1)]
    public void ZielVerkleinertNurUndHaeltEinenPixel(double breite, double hoehe, int dpiX, int dpiY, int papierB, int papierH,
        int randX, int randY, int x, int y, int b, int h)
        => Assert.Equal((x, y, b, h), WindowsDruckplan.Ziel(new Size(breite, hoehe), dpiX, dpiY, papierB, papierH, randX, randY));

    /// <summary>
    /// Printer resolutions above 300 are capped at 300, lower ones are kept, and 0 falls back to
    /// 300.
    /// </summary>
    [Theory]
    [InlineData(1200, 300)]
    [InlineData(150, 150)]
    [InlineData(0, 300)]
    public void RasterdpiHoechstens300(int druckerDpi, double erwartet)
        => Assert.Equal(erwartet, WindowsDruckplan.Rasterdpi(druckerDpi));
}
