/*
 * Tests WindowsHost and WindowsFenster against the real Win32 message loop. Each window test runs
 * host.Starte on an STA thread through Sta.Laufe and ends the loop by closing or disposing its
 * window. The body posts or sends messages and records results in locals checked after Starte
 * returns. The theories and the last fact check Uebersetzer and Systemdarstellung conversions
 * without a window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Threading;
using Xunit;
using static Wellavik.UI.Hosts.Windows.Win32;
using FA = Wellavik.UI.Hosts.FensterAenderungsArt;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed partial class FensterTests
{
    [LibraryImport("gdi32.dll")] private static partial uint GetPixel(nint dc, int x, int y);
    [LibraryImport("gdi32.dll")] private static partial int PatBlt(nint dc, int x, int y, int b, int h, uint rop);
    [LibraryImport("user32.dll")] private static partial int UpdateWindow(nint hwnd);
    [LibraryImport("user32.dll")] private static partial nint SendMessageW(nint hwnd, uint msg, nuint w, nint l);

    private static WindowsFenster Erzeuge(WindowsHost host, double breite = 200, double hoehe = 100)
        => (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("Test", breite, hoehe));

    /// <summary>
    /// After Starte returns, no dispatcher may remain current on the thread.
    /// </summary>
    private static void Starte(Action<WindowsHost> start) => Sta.Laufe(() =>
    {
        var host = new WindowsHost();
        host.Starte(() => start(host));
        Assert.Null(Dispatcher.Aktuell);
    });

    [Fact]
    public void SchliessenLaesstSichAblehnenUndBeendetDannStarte()
    {
        var anfragen = 0;
        Starte(host =>
        {
            var fenster = Erzeuge(host);
            // The first request is refused and the second allowed.
            fenster.SchliessenAngefragt += (CancelEventArgs e) => e.Cancel = ++anfragen == 1;
            fenster.Zeige();
            PostMessageW(fenster.Hwnd, WM_CLOSE, 0, 0);
            // Both close requests are queued before the loop runs; the second only takes effect
            // because the first was refused.
            PostMessageW(fenster.Hwnd, WM_CLOSE, 0, 0);
        });
        // A count of 2 shows each WM_CLOSE reached the event exactly once.
        Assert.Equal(2, anfragen);
    }

    [Fact]
    public void BildTaktZeigtPixelUndAufgedecktDieLetzteFlaeche()
    {
        var takte = 0;
        uint gezeigt = 0, geschwaerzt = 0, wieder = 0;
        Starte(host =>
        {
            var fenster = Erzeuge(host, 64, 48);
            var flaeche = new PixelFlaeche(64, 48);
            // ARGB 0xFF3366CC has R 0x33, G 0x66, B 0xCC.
            Array.Fill(flaeche.Pixel, 0xFF3366CCu);
            fenster.BildTakt += _ =>
            {
                takte++;
                fenster.ZeigeBereiche([flaeche.Gesamt], flaeche);
                // Posted, so the pixel checks run only after presenting has finished.
                Dispatcher.Aktuell!.Post(() =>
                {
                    var dc = GetDC(fenster.Hwnd);
                    gezeigt = GetPixel(dc, 10, 10);
                    // Paints the window black directly; the repaint below must restore it from the
                    // last presented surface.
                    PatBlt(dc, 0, 0, 64, 48, 0x42 /* BLACKNESS */);
                    geschwaerzt = GetPixel(dc, 10, 10);
                    // Invalidate plus UpdateWindow forces a synchronous WM_PAINT before the next
                    // sample.
                    InvalidateRect(fenster.Hwnd, 0, false);
                    UpdateWindow(fenster.Hwnd);
                    // A different point, 40,30, shows the whole area came back, not just one spot.
                    wieder = GetPixel(dc, 40, 30);
                    ReleaseDC(fenster.Hwnd, dc);
                    fenster.Dispose();
                });
            };
            fenster.Zeige();
            // One request must give exactly one tick.
            fenster.FordereBildAn();
        });
        // COLORREF is 0x00BBGGRR.
        Assert.Equal((1, 0xCC6633u, 0u, 0xCC6633u), (takte, gezeigt, geschwaerzt, wieder));
    }

    [Fact]
    public void ArbeitVonAnderemFadenWecktSchleifeUndLaeuftAufUiFaden()
    {
        int ui = 0, lief = 0;
        var dauer = TimeSpan.MaxValue;
        Starte(host =>
        {
            ui = Environment.CurrentManagedThreadId;
            var fenster = Erzeuge(host);
            fenster.Zeige();
            var dispatcher = Dispatcher.Aktuell!;
            var erledigt = new ManualResetEventSlim();
            new Thread(() =>
            {
                // The delay lets the loop fall idle and wait, so the post has to wake it; the
                // stopwatch measures how long that takes.
                Thread.Sleep(500);
                var uhr = Stopwatch.StartNew();
                dispatcher.Post(() =>
                {
                    (lief, dauer) = (Environment.CurrentManagedThreadId, uhr.Elapsed);
                    erledigt.Set();
                    fenster.Dispose();
                });
                // If the posted work never runs, closing the window ends the loop, so the test
                // fails on its assertions instead of hanging.
                if (!erledigt.Wait(5000)) PostMessageW(fenster.Hwnd, WM_CLOSE, 0, 0);
            }) { IsBackground = true }.Start();
        });
        Assert.Equal(ui, lief);
        Assert.True(dauer < TimeSpan.FromSeconds(2), $"Erst nach {dauer} geweckt.");
    }

    [Fact]
    public void AusnahmeAusDerFensterprozedurErreichtStarteEinmal()
    {
        Sta.Laufe(() =>
        {
            var host = new WindowsHost();
            WindowsFenster? fenster = null;
            // The handler throws while the window procedure dispatches WM_CHAR; the exception must
            // come out of Starte itself.
            var fehler = Assert.Throws<InvalidOperationException>(() => host.Starte(() =>
            {
                fenster = Erzeuge(host);
                fenster.Eingabe += e => { if (e.Art == EingabeArt.Text) throw new InvalidOperationException(e.Zeichen.ToString()); };
                PostMessageW(fenster.Hwnd, WM_CHAR, 'a', 0);
            }));
            Assert.Equal("a", fehler.Message);
            WindowsFenster.WirfAusstehende(); // nothing left
            fenster!.Dispose();
        });
    }

    [Fact]
    public void DunkelWirdNachWmSettingChangeEinmalGemeldet()
    {
        const string Wert = "AppsUseLightTheme";
        // CreateSubKey opens the key or creates it; the old value is kept for restoring.
        using var schluessel = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
        var vorher = schluessel.GetValue(Wert);
        var meldungen = new List<SystemDarstellung>();
        try
        {
            // 1 means light, so setting 0 later is a real change to dark.
            schluessel.SetValue(Wert, 1, RegistryValueKind.DWord);
            Sta.Laufe(() =>
            {
                var host = new WindowsHost();
                host.SystemDarstellungGeaendert += meldungen.Add;
                var fenster = Erzeuge(host);
                Assert.False(host.LeseSystemDarstellung().Dunkel);
                schluessel.SetValue(Wert, 0, RegistryValueKind.DWord);
                // Sent: PostMessage refuses WM_SETTINGCHANGE (its lParam is a pointer).
                SendMessageW(fenster.Hwnd, WM_SETTINGCHANGE, 0, 0);
                // A second notification with the value unchanged must not report again.
                SendMessageW(fenster.Hwnd, WM_SETTINGCHANGE, 0, 0);
                fenster.Dispose();
            });
        }
        finally
        {
            // Restores the user's setting, or removes it if there was none.
            if (vorher is null) schluessel.DeleteValue(Wert, false);
            else schluessel.SetValue(Wert, vorher, RegistryValueKind.DWord);
        }
        Assert.True(Assert.Single(meldungen).Dunkel);
    }

    [Fact]
    public void VollbildUndZurueckWertNachVollbildOhneWirkung()
    {
        Sta.Laufe(() =>
        {
            var fenster = Erzeuge(new WindowsHost());
            var arten = new List<FA>();
            fenster.Geaendert += a => arten.Add(a.Art);
            fenster.Zeige();
            fenster.SetzeZustand(WindowState.Vollbild);
            var info = new MONITORINFO { Groesse = (uint)Marshal.SizeOf<MONITORINFO>() };
            GetMonitorInfoW(MonitorFromWindow(fenster.Hwnd, MONITOR_DEFAULTTONEAREST), ref info);
            var m = info.Monitor;
            // 4 is no defined state; it must leave fullscreen at the full monitor size.
            fenster.SetzeZustand((WindowState)4);
            Assert.Equal((WindowState.Vollbild, new Size(m.Right - m.Left, m.Bottom - m.Top)), (fenster.Zustand, fenster.Groesse));
            fenster.SetzeZustand(WindowState.Normal);
            // Normal brings back the 200 x 100 size from before fullscreen.
            Assert.Equal((WindowState.Normal, new Size(200, 100)), (fenster.Zustand, fenster.Groesse));
            // Entering fullscreen reports Zustand and leaving reports Wiederhergestellt; the
            // undefined state reports neither.
            Assert.Equal([FA.Zustand, FA.Wiederhergestellt], arten.Where(a => a is FA.Zustand or FA.Wiederhergestellt));
            fenster.Dispose();
        });
    }

    [Fact]
    public void GroesseNaNOderNullWirdZurKleinstenGroesse()
    {
        Sta.Laufe(() =>
        {
            var fenster = Erzeuge(new WindowsHost());
            // A zero width and a NaN height both fall back to the smallest size.
            fenster.SetzeGroesse(new Size(0, double.NaN));
            Assert.Equal(1, fenster.Groesse.Height);
            Assert.InRange(fenster.Groesse.Width, 1, 199); // Windows keeps a least width
            fenster.SetzeGroesse(new Size(300, 150));
            Assert.Equal(new Size(300, 150), fenster.Groesse);
            fenster.Dispose();
        });
    }

    /// <summary>
    /// The scale is dpi / 96 (144 gives 1.5). 0 counts as 96, and results are clamped to 0.25 to
    /// 16.
    /// </summary>
    [Theory]
    [InlineData(0u, 1.0)]
    [InlineData(144u, 1.5)]
    [InlineData(1u, 0.25)]
    [InlineData(100000u, 16.0)]
    public void SkalierungAusDpi(uint dpi, double erwartet) => Assert.Equal(erwartet, Uebersetzer.SkalierungAusDpi(dpi));

    /// <summary>
    /// Width is the low word and height the high word, both unsigned, divided by the scale: 0x0780
    /// x 0x0438 is 1920 x 1080, which at 1.5 gives 1280 x 720. A NaN scale counts as 1.
    /// </summary>
    [Theory]
    [InlineData(0x0438_0780L, 1.5, 1280, 720)]
    [InlineData(0xFFFF_FFFFL, 1.0, 65535, 65535)]
    [InlineData(0x0064_00C8L, double.NaN, 200, 100)]
    public void GroesseAusWmSize(long lParam, double skalierung, double breite, double hoehe)
        => Assert.Equal(new Size(breite, hoehe), Uebersetzer.GroesseAusWmSize((nint)lParam, skalierung));

    /// <summary>
    /// Rounds to the nearest pixel: 100.4 x 1.5 = 150.6 gives 151. NaN, negative or infinite sides
    /// become 1, and overlarge ones are capped at 32767.
    /// </summary>
    [Theory]
    [InlineData(100.4, 50.6, 1.5, 151, 76)]
    [InlineData(double.NaN, -5, 1.0, 1, 1)]
    [InlineData(1e9, double.PositiveInfinity, 2.0, 32767, 1)]
    public void InPixel(double breite, double hoehe, double skalierung, int b, int h)
        => Assert.Equal((b, h), Uebersetzer.InPixel(new Size(breite, hoehe), skalierung));

    [Fact]
    public void AusColorrefUndKontrastfarben()
    {
        // COLORREF is 0x00BBGGRR, so 0x00D47800 reads as R 0x00, G 0x78, B 0xD4.
        Assert.Equal(Color.FromRgb(0x00, 0x78, 0xD4), Systemdarstellung.AusColorref(0x00D47800));
        // The lookup returns its index, so each colour's red byte shows which system colour index
        // it was read from.
        var farben = Systemdarstellung.Kontrastfarben(i => (uint)i);
        Assert.Equal(new byte[] { 5, 8, 13, 14, 15, 18, 26, 17 },
            new[] { farben.Fenster, farben.Text, farben.Markierung, farben.MarkierungsText, farben.Knopf,
                farben.KnopfUmrandung, farben.Hyperlink, farben.GesperrterText }.Select(f => f.R));
        // IstDunkel follows the colour at index 5, the window background: black means dark.
        Assert.True(Systemdarstellung.Kontrastfarben(i => i == 5 ? 0u : 0xFFFFFFu).IstDunkel);
        Assert.False(Systemdarstellung.Kontrastfarben(i => i == 5 ? 0xFFFFFFu : 0u).IstDunkel);
    }
}
