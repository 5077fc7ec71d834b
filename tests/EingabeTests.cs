/*
 * Tests Windows input handling in two ways. Window tests open a real host window on an STA thread
 * and synthesize mouse and keyboard input or post raw messages. They pump the queue until the
 * expected events appear in _l, then check capture, IME placement, cursors and the clipboard. The
 * other tests feed raw message values to Uebersetzer, Zeichenpuffer and WindowsZeiger and compare
 * the translated results.
 */
using System.Runtime.InteropServices;
using System.Text;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Xunit;
using A = Wellavik.UI.Eingabe.EingabeArt;
using ZT = Wellavik.UI.Eingabe.ZeigerTasten;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed unsafe partial class EingabeTests
{
    /// <summary>
    /// Holds every event the window raises, in order. xUnit builds a new instance for each test,
    /// and ImFenster clears the list after its setup move.
    /// </summary>
    private readonly List<EingabeEreignis> _l = [];

    /// <summary>
    /// The cursor already sits at client pixel 50,40, which ImFenster placed. Ctrl (0x11) goes down
    /// before the left button (flag 2), so the press carries the modifier.
    /// </summary>
    [Fact]
    public void MausFaengtGibtFreiBrichtAbUndDreht() => ImFenster((host, f) =>
    {
        using var zweites = (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("2", 50, 50));
        Taste(0x11); Maus(2);
        Pumpe(() => Von(A.Druecken).Any());
        var d = Von(A.Druecken).Single();
        // Positions come in scaled units, so physical pixel 50 is reported as 50 / Skalierung.
        Assert.Equal((ZT.Links, ZT.Links, ModifierKeys.Strg, new Point(50 / f.Skalierung, 40 / f.Skalierung)),
            (d.Tasten, d.GeaenderteTaste, d.Modifikatoren, d.Position));
        Assert.Equal(f.Hwnd, GetCapture());
        // Left up (4), then Ctrl released (key-up flag 2).
        Maus(4); Taste(0x11, 2);
        Pumpe(() => Von(A.Loslassen).Any());
        Assert.Equal(0, GetCapture());
        // Left down, right down, left up, right up: the second press takes the capture again on
        // this window, which ends nothing; the last release frees it.
        Maus(2); Maus(8); Maus(4); Maus(0x10);
        // Together with the first test release, the two here make three.
        Pumpe(() => Von(A.Loslassen).Count() == 3);
        Assert.Empty(Von(A.AbbruchGeste));
        Assert.Equal(0, GetCapture());
        Maus(2);
        Pumpe(() => Von(A.Druecken).Count() == 4);
        // With the left button still held, moving capture to another window must end the gesture
        // here; SetCapture delivers this synchronously, so it is already the last event.
        Win32.SetCapture(zweites.Hwnd);
        Assert.Equal(A.AbbruchGeste, _l[^1].Art);
        Maus(4); Win32.ReleaseCapture();
        // Wheel -240 (flag 0x800) is two 120-unit notches, giving DeltaY -2. Horizontal 120
        // (0x1000) gives DeltaX 1.
        Maus(0x800, -240); Maus(0x1000, 120);
        Pumpe(() => Von(A.Rad).Count() == 2);
        Assert.Equal([(0.0, -2.0), (1.0, 0.0)], Von(A.Rad).Select(e => (e.DeltaX, e.DeltaY)));
        // wParam carries pointer id 7; losing capture for it must raise AbbruchGeste with that id.
        Win32.PostMessageW(f.Hwnd, Win32.WM_POINTERCAPTURECHANGED, 7, 0);
        Pumpe(() => _l[^1].ZeigerId == 7);
        Assert.Equal(A.AbbruchGeste, _l[^1].Art);
    });

    [Fact]
    public void TastenUndZeichen() => ImFenster((_, f) =>
    {
        // The second A down with no release between is reported as a repeat. Enter goes down and
        // up.
        Taste(0x41); Taste(0x41); Taste(0x41, 2); Taste(0x0D); Taste(0x0D, 2);
        Pumpe(() => Von(A.TasteHoch).Count() == 2);
        // The two UTF-16 halves arrive as separate WM_CHAR messages and must merge into one code
        // point above 0xFFFF.
        Win32.PostMessageW(f.Hwnd, Win32.WM_CHAR, 0xD83D, 0);
        Win32.PostMessageW(f.Hwnd, Win32.WM_CHAR, 0xDE00, 0);
        Pumpe(() => _l[^1].Zeichen.Value > 0xFFFF);
        // The WM_CHAR that TranslateMessage makes for Enter gives no text event; the text is only
        // "aa" plus the emoji.
        Assert.Equal([(Key.A, false), (Key.A, true), (Key.Eingabe, false)], Von(A.TasteNieder).Select(e => (e.Tastenkennung, e.Wiederholung)));
        Assert.Equal([(Key.A, false), (Key.Eingabe, false)], Von(A.TasteHoch).Select(e => (e.Tastenkennung, e.Wiederholung)));
        Assert.Equal("aa😀", string.Concat(Von(A.Text).Select(e => e.Zeichen)));
    });

    [Fact]
    public void ImeKomponiertAmCaretUndSchaltetAb() => ImFenster((_, f) =>
    {
        // The caret rectangle is at 30,20 and is 2 wide and 16 high.
        f.SetzeTexteingabe(new TexteingabeZustand(true, true, new Rect(30, 20, 2, 16)));
        var k = Win32.ImmGetContext(f.Hwnd);
        Win32.COMPOSITIONFORM lage = default; Win32.CANDIDATEFORM wahl = default;
        ImmGetCompositionWindow(k, &lage); ImmGetCandidateWindow(k, 0, &wahl);
        // The composition window starts at the caret's top-left; the candidate window excludes the
        // caret area, whose bottom is 20 + 16 = 36.
        Assert.Equal((Win32.CFS_POINT, 30, 20, Win32.CFS_EXCLUDE, 30, 36),
            (lage.DwStyle, lage.PtCurrentPos.X, lage.PtCurrentPos.Y, wahl.DwStyle, wahl.PtCurrentPos.X, wahl.RcArea.Bottom));
        ImmSetOpenStatus(k, 1);
        // The length is in bytes: two UTF-16 characters.
        ImmSetCompositionStringW(k, 9, "ab", 4, 0, 0); // SCS_SETSTR
        ImmNotifyIME(k, 0x15, 1, 0); // NI_COMPOSITIONSTR, CPS_COMPLETE
        Win32.ImmReleaseContext(f.Hwnd, k);
        // The events are checked without pumping, so the IME delivers them while these calls run;
        // a cursor of -1 means no position was reported.
        Assert.Equal([(A.KompositionStart, "", -1), (A.KompositionAktualisierung, "ab", 2), (A.KompositionEnde, "ab", -1)],
            _l.Select(e => (e.Art, e.Kompositionstext, e.Cursor)));
        f.SetzeTexteingabe(new TexteingabeZustand(true, false, default));
        // With the second flag false, the window has no input context at all.
        Assert.Equal(0, Win32.ImmGetContext(f.Hwnd));
        f.Loese();
        // After Loese the window has a context again, which can be released.
        Assert.True(Win32.ImmReleaseContext(f.Hwnd, Win32.ImmGetContext(f.Hwnd)));
    });

    [Fact]
    public void CursorAusArtUndBild() => ImFenster((h, f) =>
    {
        f.SetzeCursor(new Cursor(CursorArt.Hand));
        Assert.Equal(Win32.LoadCursorW(0, Win32.IDC_HAND), GetCursor());
        // A 16 x 16 image with hotspot 5,7.
        f.SetzeCursor(new Cursor(CursorArt.Pfeil, Bild(0x80404040), 5, 7));
        Assert.True(WindowsZeiger.LiesBild(GetCursor(), out _, out var x, out var y, out _, out _, out var pixel));
        // The pixel read back from the cursor is 0x80808080, not the value passed in.
        Assert.Equal((5, 7, 0x80808080u), (x, y, pixel[0]));
    });

    [Fact]
    public void ZeigerBehaeltHoechstens32()
    {
        // Fills MaxBilder distinct images, then adds one more. The overflow leaves only the cursor
        // shown before it and the new one, so two remain and the first is destroyed.
        using var zeiger = new WindowsZeiger();
        var erster = zeiger.Setze(new Cursor(CursorArt.Pfeil, Bild(1)));
        for (uint i = 2; i <= WindowsZeiger.MaxBilder; i++) zeiger.Setze(new Cursor(CursorArt.Pfeil, Bild(i)));
        var aktuell = zeiger.Aktuell;
        zeiger.Setze(new Cursor(CursorArt.Pfeil, Bild(0)));
        Assert.Equal((2, true, false), (zeiger.AnzahlBilder, Lebt(aktuell), Lebt(erster)));
    }

    [Fact]
    public void ZwischenablageUndZuLangerText() => ImFenster((_, f) =>
    {
        Assert.True(f.SchreibeText("Grüße 😀"));
        Assert.Equal("Grüße 😀", f.LeseText());
        // 12 bytes hold "fremd" plus its terminator in UTF-16.
        var speicher = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, 12);
        "fremd\0".CopyTo(new Span<char>((void*)Win32.GlobalLock(speicher), 6));
        Win32.GlobalUnlock(speicher);
        // Written with no owner window, so LeseText must read data it did not write.
        Assert.True(Win32.OpenClipboard(0) && Win32.EmptyClipboard() && Win32.SetClipboardData(Win32.CF_UNICODETEXT, speicher) != 0);
        Win32.CloseClipboard();
        Assert.Equal("fremd", f.LeseText());
        // A text one character over 16 Mi is refused, and the earlier clipboard content stays.
        Assert.False(f.SchreibeText(new string('x', 16 * 1024 * 1024 + 1)));
        Assert.Equal("fremd", f.LeseText());
    });

    /// <summary>
    /// Shift's side comes from the scan code in lParam bits 16 to 23 (0x36 right, 0x2A left);
    /// Ctrl's side comes from the extended bit 24. A key with no mapping gives Unbekannt.
    /// </summary>
    [Theory]
    [InlineData(0x39, 0, Key.Ziffer9)]
    [InlineData(0x5A, 0, Key.Z)]
    [InlineData(0x69, 0, Key.Ziffernblock9)]
    [InlineData(0x87, 0, Key.F24)]
    [InlineData(0x10, 0x36 << 16, Key.RechterUmschalter)]
    [InlineData(0x10, 0x2A << 16, Key.LinkerUmschalter)]
    [InlineData(0x11, 1 << 24, Key.RechtsStrg)]
    [InlineData(0xE7, 0, Key.Unbekannt)]
    public void TastenFolgenUndSeiten(uint vk, int lParam, Key erwartet) => Assert.Equal(erwartet, Uebersetzer.Taste(vk, lParam));

    /// <summary>
    /// Change kinds 3 and 4 press and release the pen's right button. Flags 0x8010 on a touch
    /// message cancel instead of pressing. A mouse-type release carries no button.
    /// </summary>
    [Theory]
    [InlineData(0x245, 3, 0x20, 3, A.Druecken, ZeigerArt.Stift, ZT.Rechts)]
    [InlineData(0x245, 3, 0, 4, A.Loslassen, ZeigerArt.Stift, ZT.Rechts)]
    [InlineData(0x246, 2, 0x8010, 1, A.AbbruchGeste, ZeigerArt.Beruehrung, ZT.Links)]
    [InlineData(0x247, 2, 0, 0, A.Loslassen, ZeigerArt.Beruehrung, ZT.Links)]
    [InlineData(0x247, 4, 0, 0, A.Loslassen, ZeigerArt.Maus, ZT.Keine)]
    public void ZeigerWechselUndAbbruch(uint msg, uint typ, uint flags, int wechsel, A art, ZeigerArt zeiger, ZT taste)
    {
        // 9 is the pointer id; the method returns whether the message produced an event.
        Assert.True(Uebersetzer.Zeiger(msg, 9, typ, flags, wechsel, default, 1, 0, 0, 0, out var e));
        Assert.Equal((art, zeiger, taste), (e.Art, e.ZeigerArt, e.GeaenderteTaste));
    }

    [Fact]
    public void Ime()
    {
        // laeuft carries the running composition across calls. Three slots are needed because one
        // composition message can yield end, start and update.
        var laeuft = false;
        var z = new EingabeEreignis[3];
        string Schritt(uint msg, nint maske) => string.Join(",", z[..Uebersetzer.Ime(msg, maske, new Leser(), ref laeuft, 0, z)]
            .Select(e => $"{e.Art}:{e.Kompositionstext}:{e.Cursor}")).Replace("Komposition", "");
        // A second start while one is running adds nothing.
        Assert.Equal("Start::-1", Schritt(0x10D, 0));
        Assert.Equal("", Schritt(0x10D, 0));
        // 0x88 asks for the composition string and its cursor, so Leser gives "k" at cursor 1.
        Assert.Equal("Aktualisierung:k:1", Schritt(0x10F, 0x88));
        // The result flag (0x800) ends the running composition with "e". The composition flag then
        // opens a new one and updates it to "k"; without the cursor flag the cursor stays -1.
        Assert.Equal("Ende:e:-1,Start::-1,Aktualisierung:k:-1", Schritt(0x10F, 0x808));
        // Only a running composition can end, so the repeated end is empty.
        Assert.Equal("Ende::-1", Schritt(0x10E, 0));
        Assert.Equal("", Schritt(0x10E, 0));
    }

    /// <summary>
    /// With mask bit 1, pressure/1024 is used and clamped: 512 gives 0.5, 2000 gives 1. Without it,
    /// contact alone gives 0.5 and no contact 0.
    /// </summary>
    [Theory]
    [InlineData(1u, 512u, true, 0.5f)]
    [InlineData(1u, 2000u, false, 1f)]
    [InlineData(0u, 700u, true, 0.5f)]
    [InlineData(0u, 700u, false, 0f)]
    public void Stiftdruck(uint maske, uint druck, bool kontakt, float erwartet) => Assert.Equal(erwartet, Uebersetzer.Stiftdruck(maske, druck, kontakt));

    [Fact]
    public void KompositionsText()
    {
        // A trailing unpaired high surrogate is dropped, a negative number gives an empty string,
        // and numbers past the end are cut to the text.
        Assert.Equal("a", Uebersetzer.KompositionsText("a\uD83D", 2, 2));
        Assert.Equal("", Uebersetzer.KompositionsText("ab", -1, 2));
        Assert.Equal("ab", Uebersetzer.KompositionsText("ab", 5, 9));
    }

    /// <summary>
    /// The low word 5 is x; the high word 0xFFFE is sign-extended to -2, so points left of or above
    /// the client area stay negative.
    /// </summary>
    [Fact]
    public void LageAusLParamNegativ() => Assert.Equal(new Point(5, -2), Uebersetzer.LageAusLParam(unchecked((nint)0xFFFE0005L)));

    [Fact]
    public void ZeichenpufferUngepaarteSurrogate()
    {
        // Trace: a lone high surrogate followed by 'a' gives U+FFFD and 'a'. A lone low surrogate
        // gives U+FFFD. A high surrogate followed by another gives U+FFFD for the first, and the
        // second pairs with the low one into the emoji. The last high surrogate is flushed as
        // U+FFFD by the tab, which itself adds nothing.
        var puffer = new Zeichenpuffer();
        var text = new StringBuilder();
        foreach (var c in "\uD83Da\uDE00\uD83D\uD83D\uDE00\uD83D\t")
        {
            var n = puffer.Nimm(c, out var a, out var b);
            // Nimm returns how many of a and b hold characters, from 0 to 2.
            foreach (var r in new[] { a, b }.Take(n)) text.Append(r);
        }
        Assert.Equal("\uFFFDa\uFFFD\uFFFD😀\uFFFD", text.ToString());
    }

    private sealed class Leser : IImeLeser
    {
        public string Lese(uint art) => art == 0x800 ? "e" : "k"; // GCS_RESULTSTR : GCS_COMPSTR
        /// <summary>
        /// A fixed cursor position, which the Ime test sees as 1.
        /// </summary>
        public int Cursor() => 1;
    }

    private IEnumerable<EingabeEreignis> Von(A art) => _l.Where(e => e.Art == art);

    /// <summary>
    /// LiesBild fails for a destroyed cursor handle, which makes it a liveness probe.
    /// </summary>
    private static bool Lebt(nint zeiger) => WindowsZeiger.LiesBild(zeiger, out _, out _, out _, out _, out _, out _);

    private static BitmapSource Bild(uint farbe) => new(16, 16, Enumerable.Repeat(farbe, 256).ToArray());

    /// <summary>
    /// Opens a window, records its events into _l, places the cursor inside it, runs the test body
    /// and disposes the window even when the body throws.
    /// </summary>
    private void ImFenster(Action<WindowsHost, WindowsFenster> koerper) => Sta.Laufe(() =>
    {
        var host = new WindowsHost();
        host.Starte(() =>
        {
            var f = (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("Eingabe", 200, 150));
            f.Eingabe += _l.Add;
            f.Zeige();
            Win32.SetForegroundWindow(f.Hwnd);
            var p = new Win32.POINT { X = 50, Y = 40 };
            Win32.ClientToScreen(f.Hwnd, ref p);
            // Moving one pixel off first makes a real move happen even if the cursor already sits
            // at the target.
            SetCursorPos(p.X + 1, p.Y);
            SetCursorPos(p.X, p.Y);
            // Waits until the window has seen the cursor at x = 50, then clears the list so each
            // test starts empty.
            Pumpe(() => Von(A.Bewegen).Any(e => e.Position.X == 50 / f.Skalierung));
            _l.Clear();
            try { koerper(host, f); }
            finally { f.Dispose(); }
        });
    });

    private static void Pumpe(Func<bool> bis)
    {
        // Dispatches queued messages (flag 1 removes them) every 5 ms until the condition holds or
        // 3 s pass. A timeout does not throw; the next assertion fails instead.
        for (var ende = Environment.TickCount64 + 3000; !bis() && Environment.TickCount64 < ende; Thread.Sleep(5))
            while (Win32.PeekMessageW(out var m, 0, 0, 0, 1)) { Win32.TranslateMessage(in m); Win32.DispatchMessageW(in m); }
    }

    private static void Maus(uint flags, int daten = 0) => mouse_event(flags, 0, 0, daten, 0);
    private static void Taste(byte vk, uint flags = 0) => keybd_event(vk, 0, flags, 0);

    [LibraryImport("user32.dll")] private static partial void mouse_event(uint flags, int x, int y, int daten, nint extra);
    [LibraryImport("user32.dll")] private static partial void keybd_event(byte vk, byte scan, uint flags, nint extra);
    [LibraryImport("user32.dll")] private static partial nint GetCursor();
    [LibraryImport("user32.dll")] private static partial nint GetCapture();
    [LibraryImport("user32.dll")] private static partial int SetCursorPos(int x, int y);
    [LibraryImport("imm32.dll")] private static partial int ImmSetOpenStatus(nint k, int an);
    [LibraryImport("imm32.dll")] private static partial int ImmGetCompositionWindow(nint k, Win32.COMPOSITIONFORM* f);
    [LibraryImport("imm32.dll")] private static partial int ImmGetCandidateWindow(nint k, uint i, Win32.CANDIDATEFORM* f);
    [LibraryImport("imm32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial int ImmSetCompositionStringW(nint k, uint i, string s, uint n, nint l, uint ln);
    [LibraryImport("imm32.dll")] private static partial int ImmNotifyIME(nint k, uint aktion, uint index, uint wert);
}
