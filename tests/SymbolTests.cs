/*
 * Tests for the Windows host, covering four areas: the colour pipette, system-menu and tray-icon
 * menus, the shell call sequence of the tray icon, and two pure helpers that convert menu text and
 * unpremultiply pixels. Window tests run their body on an STA thread through Sta.Laufe. They drive
 * the window either with real mouse input from Klicke or with posted and sent messages. Pumpe
 * dispatches the queue until the awaited state appears. The fake types Zugriff and Shell replace
 * screen access and shell calls, so the pipette and tray logic can be checked without real input.
 */
using System.Runtime.InteropServices;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Xunit;
using L = Wellavik.UI.Hosts.Windows.WindowsTaskleiste;
using P = Wellavik.UI.Hosts.Windows.WindowsPipette;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed partial class SymbolTests
{
    [LibraryImport("user32.dll")] private static partial nint SendMessageW(nint h, uint m, nuint w, nint l);
    [LibraryImport("user32.dll")] private static partial int SetCursorPos(int x, int y);
    [LibraryImport("user32.dll")] private static partial uint SendInput(uint n, ref Maus e, int groesse);
    [LibraryImport("gdi32.dll")] private static partial uint GetPixel(nint dc, int x, int y);
    /// <summary>
    /// Laid out like a 64-bit mouse INPUT record: Rest pads X to offset 8, and Extra is 8-byte
    /// aligned, giving the 40 bytes passed to SendInput. Art stays 0, which is a mouse event.
    /// </summary>
    private struct Maus { public uint Art, Rest; public int X, Y; public uint Daten, Flags, Zeit; public nint Extra; }

    /// <summary>
    /// Checks the condition before each round, then dispatches every queued message of this thread
    /// and sleeps 10 ms. After 5 seconds it returns silently, so the asserts that follow report the
    /// failure.
    /// </summary>
    private static void Pumpe(Func<bool> bis)
    {
        for (var ende = Environment.TickCount64 + 5000; !bis() && Environment.TickCount64 < ende; Thread.Sleep(10))
            while (Win32.PeekMessageW(out var m, 0, 0, 0, Win32.PmRemove)) { Win32.TranslateMessage(in m); Win32.DispatchMessageW(in m); }
    }

    // Drückt und lässt los (links 2, rechts 8) am Bildschirmpunkt, von einem anderen Faden aus.
    private static Task Klicke(Win32.POINT p, uint nieder) => Task.Run(() =>
    {
        SetCursorPos(p.X, p.Y);
        // Flags times two gives the matching release flag (2 → 4, 8 → 16). X and Y stay 0 with no
        // move flag, so the event lands where SetCursorPos put the cursor.
        foreach (var f in new[] { nieder, nieder * 2 }) { var e = new Maus { Flags = f }; SendInput(1, ref e, 40); }
    });

    /// <summary>
    /// Each case ends one pick differently: a left click, a right click, Escape, or cancelling the
    /// token.
    /// </summary>
    [Theory]
    [InlineData("links")]
    [InlineData("rechts")]
    [InlineData("escape")]
    [InlineData("abbruch")]
    public void PipetteWaehltUeberGemaltenPixeln(string weg) => Sta.Laufe(() =>
    {
        var f = new WindowsFenster(new FensterOptionen("P", 200, 150));
        var druecke = 0;
        // Counts only presses and releases that reach the window; while the pipette holds the
        // mouse this must stay 0.
        f.Eingabe += e => { if (e.Art is EingabeArt.Druecken or EingabeArt.Loslassen) druecke++; };
        var flaeche = new PixelFlaeche(200, 150);
        // ARGB 0xFF204080 reads back from GetPixel as COLORREF 0x804020, with red 0x20, green 0x40
        // and blue 0x80 in reversed byte order.
        Array.Fill(flaeche.Pixel, 0xFF204080u);
        f.ZeigeBereiche([flaeche.Gesamt], flaeche);
        f.Zeige();
        var p = new Win32.POINT { X = 60, Y = 50 };
        // SetCursorPos and the screen DC from GetDC(0) use screen coordinates, so client point
        // (60,50) is converted first.
        Win32.ClientToScreen(f.Hwnd, ref p);
        var dc = Win32.GetDC(0);
        Pumpe(() => GetPixel(dc, p.X, p.Y) == 0x804020); // bis die Pixel auf dem Bildschirm sind
        Win32.ReleaseDC(0, dc);

        using var abbruch = new CancellationTokenSource();
        var wahl = ((IPipette)f).WaehleAsync(abbruch.Token);
        var klick = weg switch { "links" => Klicke(p, 2), "rechts" => Klicke(p, 8), _ => Task.CompletedTask };
        // 0x1B is the Escape key; the posted message is delivered by the next Pumpe.
        if (weg == "escape") Win32.PostMessageW(f.Hwnd, Win32.WM_KEYDOWN, 0x1B, 0);
        if (weg == "abbruch") abbruch.Cancel();
        Pumpe(() => wahl.IsCompleted && klick.IsCompleted);
        if (weg == "abbruch") Assert.True(wahl.IsCanceled);
        else Assert.Equal(weg == "links" ? Color.FromRgb(0x20, 0x40, 0x80) : null, wahl.Result);
        Assert.Equal(0, druecke);
        // Danach erreicht ein Klick samt Loslassen wieder das Programm.
        Klicke(p, 2);
        // Waits until both the press and the release of the new click have arrived.
        Pumpe(() => druecke == 2);
        Assert.Equal(2, druecke);
        f.Dispose();
    });

    /// <summary>
    /// Stands in for screen access: Haken keeps the mouse callback so the test can feed messages
    /// itself, Loese counts releases of the hook, and Pixel always returns Farbe.
    /// </summary>
    private sealed class Zugriff : IBildschirmZugriff
    {
        public Func<uint, int, int, bool> Maus = null!;
        public int Geloest;
        public uint Farbe = 0x00804020;
        public bool Haken(Func<uint, int, int, bool> maus) { Maus = maus; return true; }
        public void Loese() => Geloest++;
        public uint Pixel(int x, int y) => Farbe;
    }

    [Fact]
    public void PipetteSchlucktLoslassenAuchNachAbbruch()
    {
        var z = new Zugriff();
        var pipette = new WindowsPipette(z);
        // The callback's result tells whether the message is swallowed; the coordinates (1,2) are
        // irrelevant because Pixel ignores them.
        bool M(uint nachricht) => z.Maus(nachricht, 1, 2);
        var wahl = pipette.WaehleAsync(CancellationToken.None);
        Assert.True(M(P.WmLButtonDown));
        // The colour is available right after the press, but the hook stays until the matching
        // release.
        Assert.Equal((Color.FromRgb(0x20, 0x40, 0x80), 0), (wahl.Result!.Value, z.Geloest));
        // The first release is swallowed and frees the hook; a second release passes through.
        Assert.Equal((true, 1, false), (M(P.WmLButtonUp), z.Geloest, M(P.WmLButtonUp)));
        // Eine neue Wahl, abgebrochen, solange das Loslassen des Rechtsklicks aussteht.
        _ = pipette.WaehleAsync(CancellationToken.None);
        Assert.True(M(P.WmRButtonDown));
        using var abbruch = new CancellationTokenSource();
        var zweite = pipette.WaehleAsync(abbruch.Token);
        abbruch.Cancel();
        // The cancelled pick does not free the hook while a right release is pending. That release
        // is still swallowed and only then counts the second Loese.
        Assert.Equal((true, 1, true, 2), (zweite.IsCanceled, z.Geloest, M(P.WmRButtonUp), z.Geloest));
        z.Farbe = uint.MaxValue; // CLR_INVALID
        wahl = pipette.WaehleAsync(CancellationToken.None);
        M(P.WmLButtonDown);
        Assert.Null(wahl.Result);
    }

    /// <summary>
    /// GetMenuStringW returns the number of characters copied, so the string has that length; texts
    /// longer than the buffer are cut.
    /// </summary>
    private static unsafe string Text(nint menue, int lage)
    {
        var puffer = stackalloc char[64];
        return new string(puffer, 0, L.GetMenuStringW(menue, (uint)lage, puffer, 64, L.MF_BYPOSITION));
    }

    private static MenuItem Mehr(Action tief)
    {
        var mehr = new MenuItem { Header = "Mehr" };
        mehr.Items.Add(new MenuItem { Header = "Tief", Command = tief });
        return mehr;
    }

    [Fact]
    public void SystemmenueZeigtUndWaehltEintraege() => Sta.Laufe(() =>
    {
        int eins = 0, tief = 0, schliessen = 0;
        var f = new WindowsFenster(new FensterOptionen("S", 200, 100));
        f.SchliessenAngefragt += e => { schliessen++; e.Cancel = true; };
        f.SetzeSystemmenue(() => NativesMenue.Aus([new MenuItem { Header = "_Eins", Command = () => eins++ }, Mehr(() => tief++)]));
        var menue = L.GetSystemMenu(f.Hwnd, false);
        var grund = L.GetMenuItemCount(menue);
        // A high word of 1 in lParam marks the system menu; sending it twice checks that the
        // entries are added only once: a separator plus two items.
        SendMessageW(f.Hwnd, Win32.WM_INITMENUPOPUP, (nuint)menue, 1 << 16);
        SendMessageW(f.Hwnd, Win32.WM_INITMENUPOPUP, (nuint)menue, 1 << 16);
        Assert.Equal(grund + 3, L.GetMenuItemCount(menue));
        Assert.NotEqual(0u, L.GetMenuState(menue, (uint)grund, L.MF_BYPOSITION) & 0x800); // MF_SEPARATOR
        Assert.Equal(["&Eins", "Mehr"], new[] { Text(menue, grund + 1), Text(menue, grund + 2) });
        // Item ids are shifted left by 4. The asserts show that 0x10 reaches Eins and 0x30 the
        // nested Tief.
        SendMessageW(f.Hwnd, Win32.WM_SYSCOMMAND, 1 << 4, 0);
        SendMessageW(f.Hwnd, Win32.WM_SYSCOMMAND, 3 << 4, 0);
        // The handler cancels the close request, so the window lives on until Dispose.
        SendMessageW(f.Hwnd, Win32.WM_SYSCOMMAND, 0xF060, 0); // SC_CLOSE
        Assert.Equal((1, 1, 1), (eins, tief, schliessen));
        f.Dispose();
    });

    [Fact]
    public void TaskleisteKlickUndTrackPopupMenuEx() => Sta.Laufe(() =>
    {
        int klicks = 0, gewaehlt = 0;
        new WindowsHost().Starte(() =>
        {
            var t = Assert.IsType<L>(TrayIcon.Dienst);
            var symbol = new TrayIcon { ToolTipText = "T", Icon = new BitmapSource(16, 16, new uint[256]) };
            symbol.Menu.AddRange([new MenuItem { Header = "_Eins", Command = () => gewaehlt = 1 }, new MenuItem { Header = "_Zwei", Command = () => gewaehlt = 2 }]);
            symbol.Click += () => klicks++;
            t.Zeige(symbol);
            // The high word carries icon id 1 and the low word the event; NinSelect counts as a
            // click.
            SendMessageW(t.Fenster, L.Rueckrufnachricht, 0, L.NinSelect | 1 << 16);
            // Zweimal Pfeil nach unten und Eingabe warten schon in der Schlange auf die Menüschleife.
            foreach (var taste in new nuint[] { 0x28, 0x28, 0x0D }) Win32.PostMessageW(t.Fenster, Win32.WM_KEYDOWN, taste, 0);
            // wParam packs the point (10,10). The menu loop then reads the two down arrows and
            // Enter already queued, which picks the second item.
            SendMessageW(t.Fenster, L.Rueckrufnachricht, 10 | 10 << 16, L.WmContextMenu | 1 << 16);
            t.Entferne(symbol);
        });
        Assert.Equal((1, 2), (klicks, gewaehlt));
    });

    private sealed class Shell : IShellSymbole
    {
        public readonly List<(uint Nachricht, uint Id, uint Version)> Rufe = [];
        bool IShellSymbole.Rufe(uint nachricht, ref NOTIFYICONDATAW d) { Rufe.Add((nachricht, d.Id, d.Version)); return true; }
    }

    [Fact]
    public void TaskleisteMenueUndTaskbarCreated()
    {
        var shell = new Shell();
        string[] texte = [];
        var tief = 0;
        // Replaces showing the popup. Returning 3 chooses Tief, as the assert on tief confirms.
        using var t = new L(shell, (menue, x, y, fenster) =>
        {
            texte = [Text(menue, 0), Text(L.GetSubMenu(menue, 1), 0)];
            return 3;
        });
        var symbol = new TrayIcon();
        symbol.Menu.AddRange([new MenuItem { Header = "_Eins", InputGestureText = "Strg+E" }, Mehr(() => tief++)]);
        t.Zeige(symbol);
        // Showing the same icon again sends MODIFY instead of a second ADD.
        t.Zeige(symbol);
        SendMessageW(t.Fenster, L.TaskbarCreated, 0, 0);
        SendMessageW(t.Fenster, L.Rueckrufnachricht, 0, L.WmContextMenu | 1 << 16);
        Assert.Equal(["&Eins\tStrg+E", "Tief"], texte);
        Assert.Equal(1, tief);
        // ADD, SETVERSION 4, MODIFY, nach TaskbarCreated wieder ADD, SETVERSION.
        Assert.Equal([(0u, 1u, 0u), (4u, 1u, 4u), (1u, 1u, 0u), (0u, 1u, 0u), (4u, 1u, 4u)], shell.Rufe);
    }

    [Fact]
    public void TaskleisteUebergehtDas65Symbol()
    {
        var shell = new Shell();
        using var t = new L(shell);
        // The 65th icon gets no ADD call.
        for (var i = 0; i < 65; i++) t.Zeige(new TrayIcon());
        Assert.Equal(64, shell.Rufe.Count(r => r.Nachricht == L.NimAdd));
    }

    [Fact]
    public void FuegeAnVerschiebtUndBegrenzt()
    {
        var menue = L.CreatePopupMenu();
        // 0xEFF shifted gives 0xEFF0. 0xF00 would give 0xF000, the first system command value
        // SC_SIZE, so it is not appended.
        L.FuegeAn(menue, [new(0xEFF, "a", "", true, false, false, [], null), new(0xF00, "b", "", true, false, false, [], null)], 4);
        Assert.Equal(1, L.GetMenuItemCount(menue));
        Assert.Equal(0xEFF0u, L.GetMenuItemID(menue, 0));
        L.DestroyMenu(menue);
    }

    /// <summary>
    /// An underscore becomes the mnemonic ampersand and a double underscore a literal one. A
    /// literal ampersand is doubled, and a shortcut follows after a tab.
    /// </summary>
    [Theory]
    [InlineData("_Datei", "", "&Datei")]
    [InlineData("A&B", "", "A&&B")]
    [InlineData("a__b_", "Strg+X", "a_b_\tStrg+X")]
    [InlineData("_&", "", "&&")]
    public void MenueText(string text, string kuerzel, string erwartet) => Assert.Equal(erwartet, L.MenueText(text, kuerzel));

    /// <summary>
    /// Channels are divided by alpha with rounding and clamping. For 0x80404040, 64·255/128 = 127.5
    /// gives 0x80. In 0x02030001, red 3·255/2 clamps to 0xFF and blue gives 0x80. Alpha 0 gives 0.
    /// </summary>
    [Theory]
    [InlineData(0x80404040u, 0x80808080u)]
    [InlineData(0x00FFFFFFu, 0u)]
    [InlineData(0xFF123456u, 0xFF123456u)]
    [InlineData(0x02030001u, 0x02FF0080u)]
    public void Entmultipliziere(uint vorher, uint nachher) => Assert.Equal(nachher, WindowsZeiger.Entmultipliziere(vorher));
}
