/*
 * Tests the UI Automation bridge from both sides: a real UIA client created through COM on a pool
 * thread reads a window's accessibility tree, calls patterns and sees elements vanish, while other
 * tests drive UiaBruecke directly for navigation, grid lookup, focus, event logging, coordinate
 * conversion and text ranges. The client interfaces declare only the slots they use, with
 * placeholder methods keeping vtable positions. Knoten is the shared tree: a root with a button, a
 * range value and a value field, and MitFenster loads it only when the bridge reports activation,
 * with the button focused.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Windows.Barriere;
using Wellavik.UI.Media;
using Xunit;
using A = Wellavik.UI.Hosts.Barriere.BarriereEreignisArt;
using N = Wellavik.UI.Hosts.Windows.Barriere.NavigateDirection;

namespace Wellavik.UI.Hosts.Windows.Tests;

// Wine 10's UIA client stubs GetCurrentPropertyValue, the view walkers and GetCurrentPattern(As), so the client reads
// through GetCurrentPropertyValueEx and CreateTreeWalker, and patterns are called through the providers' COM pointers.
public sealed partial class BarriereTests
{
    /// <summary>
    /// E_INVALIDARG, UIA_E_ELEMENTNOTENABLED and UIA_E_ELEMENTNOTAVAILABLE, as the client sees them
    /// in exception HResults.
    /// </summary>
    private const int EInvalidArg = unchecked((int)0x80070057), NichtAktiv = unchecked((int)0x80040200), Weg = unchecked((int)0x80040201);

    [GeneratedComInterface, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
    internal partial interface IUia
    {
        /// <summary>
        /// Slots start at 3 after IUnknown; the placeholders are never called and only put
        /// ElementFromHandle at 6, CreateTreeWalker at 13 and RawViewCondition at 17 of
        /// IUIAutomation.
        /// </summary>
        void P3(); void P4(); void P5();
        IUiaElement ElementFromHandle(nint hwnd);
        void P7(); void P8(); void P9(); void P10(); void P11(); void P12();
        IUiaWalker CreateTreeWalker(nint bedingung);
        void P14(); void P15(); void P16();
        nint RawViewCondition();
    }

    [GeneratedComInterface, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
    internal unsafe partial interface IUiaElement
    {
        /// <summary>
        /// Eight placeholders put GetCurrentPropertyValueEx at slot 11 of IUIAutomationElement.
        /// </summary>
        void P3(); void P4(); void P5(); void P6(); void P7(); void P8(); void P9(); void P10();
        void GetCurrentPropertyValueEx(int id, int ohneVorgabe, Variante* wert);
    }

    [GeneratedComInterface, Guid("4042c624-389c-4afc-a630-9df854a541fc")]
    internal partial interface IUiaWalker
    {
        /// <summary>
        /// Parent, first child, last child (placeholder) and next sibling of
        /// IUIAutomationTreeWalker; a null return means there is no such element.
        /// </summary>
        IUiaElement? Parent(IUiaElement e);
        IUiaElement? FirstChild(IUiaElement e);
        void P5();
        IUiaElement? Next(IUiaElement e);
    }

    /// <summary>
    /// Returns the HRESULT, which the caller turns into an exception.
    /// </summary>
    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint aussen, int kontext, in Guid iid, out IUia uia);

    [LibraryImport("user32.dll")]
    private static partial nint SendMessageW(nint hwnd, uint msg, nint w, nint l);

    /// <summary>
    /// Reads one property through the Ex call with ignoreDefaultValue 0 and converts the VARIANT to
    /// a managed value; a null element reads as null.
    /// </summary>
    private static unsafe object? Wert(IUiaElement? e, int id)
    {
        if (e is null) return null;
        Variante v;
        e.GetCurrentPropertyValueEx(id, 0, &v);
        // BSTR, I4, BOOL, R8 | ARRAY (the SAFEARRAY's data pointer lies 16 bytes in)
        object? wert = v.Art switch { 8 => v.AlsText, 3 => (int)v.Wert, 11 => v.AlsWahr, 0x2005 => new Span<double>(*(void**)(v.Wert + 16), 4).ToArray(), _ => null };
        // Freed only after the text or array has been copied into wert.
        v.Freigeben();
        return wert;
    }

    private static int Fehler(Action a)
    {
        // COM failures arrive as exceptions whose HResult is the returned code, so 0 means
        // success.
        try { a(); return 0; } catch (Exception e) { return e.HResult; }
    }

    // A pattern as UIA gets it: GetPatternProvider on the element's COM pointer, then the pattern's own pointer.
    private static T Muster<T>(UiaElement element, int muster)
    {
        // Com takes over the reference it is handed: the wrapper holds its own, and the passed one
        // is released even if wrapping fails.
        static object Com(nint p) { try { return new StrategyBasedComWrappers().GetOrCreateObjectForComInstance(p, 0); } finally { Marshal.Release(p); } }
        // Pattern ids used below: 10000 Invoke, 10002 Value, 10003 RangeValue.
        return (T)Com(((IRawElementProviderSimple)Com(UiaNativ.Zeiger<IRawElementProviderSimple>(element))).GetPatternProvider(muster));
    }

    private static BarriereKnoten K(int id, int eltern = 0, params int[] kinder) => new() { Id = id, ElternId = eltern, Kinder = kinder };

    /// <summary>
    /// Node 4 has Zustand Keiner, and the client test reads its IsEnabled as false.
    /// </summary>
    private static List<BarriereKnoten> Knoten() =>
    [
        new() { Id = 1, Name = "Fenster", Kinder = [2, 3, 4] },
        new() { Id = 2, ElternId = 1, Name = "Knopf", Rolle = BarriereRolle.Schaltflaeche, Rechteck = new(10, 20, 80, 30), Muster = BarriereMuster.Aufruf },
        new() { Id = 3, ElternId = 1, Name = "Regler", Muster = BarriereMuster.BereichswertSchnittstelle, Bereich = new(50, 0, 100, 1, 10) },
        new() { Id = 4, ElternId = 1, Name = "Feld", Zustand = BarriereZustand.Keiner, Muster = BarriereMuster.WertSchnittstelle },
    ];

    private static UiaBruecke Bruecke(IEnumerable<BarriereKnoten> knoten, int fokus = 0)
    {
        var baum = new Barrierebaum();
        baum.Setze(new(knoten, fokus));
        // The last callback decides whether events are raised; here it always answers true.
        return new(0, baum, () => 1, () => true);
    }

    // The client runs on a pool (MTA) thread while the window's thread pumps.
    private static void MitFenster(Barrierebaum baum, Action<WindowsFenster, IUia, IUiaElement> klient)
    {
        // The tree is filled only when the bridge is activated, with node 2 focused, so the client
        // sees the button's HasKeyboardFocus as true.
        baum.Aktiviert += () => baum.Setze(new(Knoten(), 2));
        Task? lauf = null;
        var host = new WindowsHost();
        // The window's thread runs inside host.Starte and keeps pumping while the client works on
        // the pool thread.
        Sta.Laufe(() => host.Starte(() =>
        {
            var fenster = (WindowsFenster)host.ErzeugeFenster(new("Uia", 300, 200));
            var hwnd = fenster.Hwnd;
            fenster.SetzeBarriere(baum);
            fenster.Zeige();
            lauf = Task.Run(() =>
            {
                try
                {
                    // The GUID is the CUIAutomation class, and context 1 is CLSCTX_INPROC_SERVER.
                    Marshal.ThrowExceptionForHR(CoCreateInstance(new("ff48dba4-60ef-4201-aa87-54103eef594e"), 0, 1, typeof(IUia).GUID, out var uia));
                    klient(fenster, uia, uia.ElementFromHandle(hwnd));
                }
                finally { Win32.PostMessageW(hwnd, Win32.WM_CLOSE, 0, 0); }
            });
        }));
        // Rethrows the client's failure on the test thread.
        lauf!.GetAwaiter().GetResult();
    }

    [Fact]
    public void ClientLaeuftDenBaumUndLiestEigenschaften() => MitFenster(new(), (fenster, uia, wurzel) =>
    {
        // The raw view condition lets the walker see every element the provider exposes.
        var lauf = uia.CreateTreeWalker(uia.RawViewCondition());
        var knopf = lauf.FirstChild(wurzel)!;
        // Two next-sibling steps skip the range value and reach the field, whose own next sibling
        // is null because it is the last child.
        var feld = lauf.Next(lauf.Next(knopf)!)!;
        // Property 30005 is Name.
        Assert.Equal(["Fenster", "Knopf", "Feld", "Fenster", null], new[] { wurzel, knopf, feld, lauf.Parent(feld), lauf.Next(feld) }.Select(e => Wert(e, 30005)));
        // ControlType, HasKeyboardFocus, IsEnabled; the bounding rectangle in screen pixels
        Assert.Equal([50000, true, true, false, false], [Wert(knopf, 30003), Wert(knopf, 30008), Wert(knopf, 30010), Wert(feld, 30008), Wert(feld, 30010)]);
        Win32.POINT p = new();
        Win32.ClientToScreen(fenster.Hwnd, ref p);
        // The rectangle comes as left, top, width and height in screen pixels, offset by the
        // client origin from node 2's (10, 20, 80, 30).
        Assert.Equal([p.X + 10, p.Y + 20, 80, 30], (double[])Wert(knopf, 30001)!);
    });

    [Fact]
    public void MusterErreichenFuehreAus()
    {
        var aktionen = new List<(int, BarriereAktion, double)>();
        // The owner records each action and refuses those on node 4 by returning false.
        MitFenster(new((id, aktion, zahl, _, _) => { aktionen.Add((id, aktion, zahl)); return id != 4; }), (fenster, _, _) =>
        {
            var b = fenster.Bruecke!;
            Muster<IUiaInvoke>(b.Element(2)!, 10000).Invoke();
            var regler = Muster<IUiaRangeValue>(b.Element(3)!, 10003);
            // Both ends of the 0 to 100 range are accepted.
            regler.SetValue(0);
            regler.SetValue(100);
            // The harmless mistake: a value beyond the range is refused before it reaches the owner.
            Assert.Equal([EInvalidArg, EInvalidArg], [Fehler(() => regler.SetValue(100.5)), Fehler(() => regler.SetValue(double.NaN))]);
            // Unlike the range checks, this call reaches the owner, which returns false, and the
            // client gets UIA_E_ELEMENTNOTENABLED.
            Assert.Equal(NichtAktiv, Fehler(() => Muster<IUiaValue>(b.Element(4)!, 10002).SetValue("x")));
        });
        // The two refused values never reach the owner, so only four actions are recorded.
        Assert.Equal([(2, BarriereAktion.Aufrufen, 0), (3, BarriereAktion.BereichswertSetzen, 0), (3, BarriereAktion.BereichswertSetzen, 100), (4, BarriereAktion.WertSetzen, 0)], aktionen);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void TrennenLaesstDieElementeVerschwinden(bool schliessen) => MitFenster(new(), (fenster, uia, wurzel) =>
    {
        var knopf = uia.CreateTreeWalker(uia.RawViewCondition()).FirstChild(wurzel)!;
        Assert.Equal("Knopf", Wert(knopf, 30005));
        // Closing the window or removing the barrier both detach the tree, and an element fetched
        // before then fails with UIA_E_ELEMENTNOTAVAILABLE.
        if (schliessen) SendMessageW(fenster.Hwnd, Win32.WM_CLOSE, 0, 0);
        else fenster.SetzeBarriere(null);
        Assert.Equal(Weg, Fehler(() => Wert(knopf, 30005)));
    });

    [Fact]
    public void MeldeAlleMeldetJedeArtUndEinenEntferntenZweigEinmal()
    {
        // While the listening callback answers false, state changes log nothing.
        var zuhoeren = false;
        var baum = new Barrierebaum();
        baum.Setze(new([K(1, 0, 2, 3), K(2, 1, 4), K(3, 1), K(4, 2)]));
        var b = new UiaBruecke(0, baum, () => 1, () => zuhoeren) { Protokoll = [] };
        // The new state drops node 2 and its child 4, leaving root 1 with child 3, which is
        // focused.
        var neu = new BarriereStand([K(1, 0, 3), K(3, 1)], 3);
        baum.Setze(neu, new BarriereEreignis(A.Fokus, 3));
        Assert.Empty(b.Protokoll);
        zuhoeren = true;
        baum.Setze(neu, new(A.Fokus, 3), new(A.Eigenschaft, 3, Eigenschaft: BarriereEigenschaft.Wert), new(A.Eigenschaft, 2),
            new(A.KindEntfernt, 4, 2), new(A.KindEntfernt, 2, 1), new(A.KindHinzugefuegt, 3), new(A.Ansage, 9, Text: "x", Live: AutomationLiveSetting.Assertive));
        // Focus on 3 logs event 20005; the value property logs 30045; the change on node 2, gone
        // from the state, logs nothing; removing 4 under 2 and 2 under 1 collapses into one
        // ChildRemoved (1) on root 1; the addition logs ChildAdded (0) on 3; the announcement logs
        // with id 9 though no node has it.
        Assert.Equal([("Ereignis", 3, 20005), ("Eigenschaft", 3, 30045), ("Struktur", 1, 1), ("Struktur", 3, 0), ("Ansage", 9, 0)], b.Protokoll);
    }

    // Directions: 0 Parent, 1 Next, 2 Previous, 3 FirstChild. 5 is not among its parent's children, 6's parent is missing.
    [Theory, InlineData(1, 0, 0), InlineData(1, 1, 0), InlineData(2, 3, 0), InlineData(2, 2, 0), InlineData(4, 1, 0), InlineData(3, 2, 2), InlineData(5, 1, 0), InlineData(6, 2, 0)]
    public void NavigateAnDenRaendern(int id, int richtung, int erwartet) =>
        Assert.Equal(erwartet, (Bruecke([.. Knoten(), K(5, 1), K(6, 9)]).Element(id)!.Navigate((N)richtung) as UiaElement)?.Id ?? 0);

    [Fact]
    public void VeralteteStelleWirdNeuGesucht()
    {
        // A bridge over Knoten with no focus.
        var b = Bruecke(Knoten());
        // regler is node 3, reached as the button's next sibling, while feld is node 4.
        var (regler, feld) = ((UiaElement)b.Element(2)!.Navigate(N.NextSibling)!, b.Element(4)!);
        // The new state reorders the root's children to 3 then 2 and drops node 4.
        b.Baum.Setze(new([K(1, 0, 3, 2), .. Knoten()[1..3]]));
        // regler answers from the new order: its next sibling is now 2 and it has no previous one.
        Assert.Equal(2, ((UiaElement)regler.Navigate(N.NextSibling)!).Id);
        Assert.Null(regler.Navigate(N.PreviousSibling));
        // A node gone from the state answers UIA_E_ELEMENTNOTAVAILABLE.
        Assert.Equal(Weg, Fehler(() => feld.Navigate(N.Parent)));
    }

    [Fact]
    public void ZelleFolgtDemStand()
    {
        // Cell 11 sits at row 0 in the given column and cell 12 at (1, 1), in a 2 by 2 grid.
        static List<BarriereKnoten> Gitter(int spalte) =>
        [
            new() { Id = 10, Kinder = [11, 12], Muster = BarriereMuster.Gitter, ZeilenAnzahl = 2, SpaltenAnzahl = 2 },
            new() { Id = 11, GitterId = 10, Zeile = 0, Spalte = spalte },
            new() { Id = 12, GitterId = 10, Zeile = 1, Spalte = 1 },
        ];
        var b = Bruecke(Gitter(0));
        var gitter = (IUiaGrid)b.Wurzel!;
        int? Id(int zeile, int spalte) => (gitter.GetItem(zeile, spalte) as UiaElement)?.Id;
        // An empty cell inside the grid yields null, and row 2 lies past the two rows, failing
        // with E_INVALIDARG.
        Assert.Equal([11, 12, null], [Id(0, 0), Id(1, 1), Id(0, 1)]);
        Assert.Equal(EInvalidArg, Fehler(() => gitter.GetItem(2, 0)));
        b.Baum.Setze(new(Gitter(1)));
        // After the state moves cell 11 to column 1, the lookup follows it.
        Assert.Equal([null, 11], [Id(0, 0), Id(0, 1)]);
        // Six GetItem calls over two states leave the pass counter at 2.
        Assert.Equal(2, b.ZellenDurchlaeufe);
    }

    /// <summary>
    /// Focus 0 means none and 9 names no node, so both give null; focus on the root itself also
    /// gives null, while focus 3 returns that element.
    /// </summary>
    [Theory, InlineData(0, 0), InlineData(1, 0), InlineData(3, 3), InlineData(9, 0)]
    public void GetFocusDerWurzel(int fokus, int erwartet) =>
        Assert.Equal(erwartet, (Bruecke(Knoten(), fokus).Wurzel!.GetFocus() as UiaElement)?.Id ?? 0);

    [Fact]
    public void PixelUndEinheitenRechnenMitSkalierungUndUrsprung()
    {
        // Units to pixels: 10 × 1.5 + 100 = 115 and 20 × 1.5 + 200 = 230, while sizes only scale,
        // 30 × 1.5 = 45 and 40 × 1.5 = 60.
        Assert.Equal(new UiaRect(115, 230, 45, 60), UiaUebersetzung.Bildschirm(new(10, 20, 30, 40), 1.5, 100, 200));
        // And back: (115 − 100) / 1.5 = 10 and (230 − 200) / 1.5 = 20.
        Assert.Equal(new Point(10, 20), UiaUebersetzung.Einheiten(115, 230, 1.5, 100, 200));
    }

    [Fact]
    public void TextbereichBewegtSichNachEinheiten()
    {
        // The 14-character text has words starting at 0, 5 and 10.
        var b = Bruecke([new() { Id = 1, Muster = BarriereMuster.Text, Text = new("eins zwei\ndrei") }]);
        // Ranges: empty at 0, "eins " (0 to 5), "drei" (10 to 14) and the whole text.
        var r = new[] { (0, 0), (0, 5), (10, 14), (0, 14) }.Select(x => new UiaTextBereich(b.Wurzel!, b, x.Item1, x.Item2)).ToArray();
        // Units: 0 Character, 2 Word. An empty range moves to a boundary, a word range keeps a whole word.
        Assert.Equal([2, 2, -1, -2], [r[0].Move(2, 2), r[1].Move(2, 5), r[2].Move(2, -1), r[3].MoveEndpointByUnit(1, 0, -2)]);
        r[0].ExpandToEnclosingUnit(2);
        // Traced: the empty range moves two words to 10 and expands to "drei"; "eins " can move
        // only two of five words and ends on "drei"; "drei" moved back one word becomes "zwei\n";
        // the whole range's end (endpoint 1) moved back two characters leaves "eins zwei\ndr".
        // GetText(-1) sets no length limit.
        Assert.Equal(["drei", "drei", "zwei\n", "eins zwei\ndr"], r.Select(x => x.GetText(-1)));
    }
}
