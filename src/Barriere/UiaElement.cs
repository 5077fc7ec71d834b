/*
 * Exposes one node of the accessibility tree to Windows UI Automation as a COM provider, with the
 * fragment interfaces and all pattern interfaces on this same object. Each call re-reads the
 * current snapshot from the bridge through Lies, so node data is never cached, and an id that has
 * vanished fails with the element-not-available error. Pattern members first pass Mit, which
 * rejects nodes lacking the pattern, then either read a field of the node or hand an action to the
 * tree through Fuehre. Sibling navigation depends on a remembered child index that is passed on to
 * the sibling being returned. Members that return arrays of providers release the pointers they
 * already hold if a later step throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Windows.Barriere;
using Wellavik.UI.Hosts.Windows;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows.Barriere;

/// <summary>Ein <c>IRawElementProviderFragment</c> zu jedem Knoten der UIA-Sicht.</summary>
[GeneratedComClass]
internal sealed partial class UiaElement :
    IRawElementProviderSimple, IRawElementProviderFragment, IRawElementProviderFragmentRoot,
    IUiaInvoke, IUiaToggle, IUiaExpandCollapse, IUiaSelection, IUiaSelectionItem, IUiaValue,
    IUiaRangeValue, IUiaScroll, IUiaScrollItem, IUiaTransform, IUiaGrid, IUiaGridItem,
    IUiaTable, IUiaTableItem, IUiaText
{
    // UIA_E_ELEMENTNOTAVAILABLE
    private const int UiaEElementNichtVerfuegbar = unchecked((int)0x80040201);

    // UIA_E_ELEMENTNOTENABLED
    private const int UiaEElementNichtAktiv = unchecked((int)0x80040200);

    // UIA_E_INVALIDOPERATION
    private const int UiaEUngueltigeOperation = unchecked((int)0x80131509);

    // E_INVALIDARG
    private const int EUngueltigesArgument = unchecked((int)0x80070057);

    private readonly UiaBruecke bruecke;
    /// <summary>
    /// Holds the last parent id seen by Lies. It is accessed only through Volatile reads and
    /// writes, so ElternId returns the most recent value.
    /// </summary>
    private int elternId;
    /// <summary>
    /// Holds the remembered index among the parent's children, where -1 means no hint. The uint
    /// cast in Stelle turns -1 into a huge value, so it always fails the bounds check.
    /// </summary>
    private int stelle = -1;

    internal UiaElement(UiaBruecke bruecke, int id, bool wurzel, int elternId)
    {
        this.bruecke = bruecke;
        this.elternId = elternId;
        Id = id;
        IstWurzel = wurzel;
    }

    public int Id { get; }

    public bool IstWurzel { get; }

    /// <summary>
    /// Throws like Lies when the node no longer exists.
    /// </summary>
    internal BarriereKnoten Knoten => Lies().Knoten;

    /// <summary>
    /// Still answers after the node has vanished, returning the parent from the last successful
    /// Lies.
    /// </summary>
    internal int ElternId => Volatile.Read(ref elternId);

    /// <summary>Der aktuelle Zweig und der Knoten.</summary>
    /// <remarks>
    /// Ein verschwundenes Element antwortet mit <c>UIA_E_ELEMENTNOTAVAILABLE</c>.
    /// </remarks>
    private (BarriereStand Stand, BarriereKnoten Knoten) Lies()
    {
        // Stand is read once into a local, so the node and the snapshot returned together always
        // belong to the same Stand value.
        var stand = bruecke.Stand;
        var knoten = stand?.Knoten(Id)
            ?? throw new COMException("Das Element besteht nicht mehr.", UiaEElementNichtVerfuegbar);
        // Refreshes the cached parent on every read, so ElternId follows any reparenting seen
        // here.
        Volatile.Write(ref elternId, knoten.ElternId);
        return (stand!, knoten);
    }

    /// <summary>Die Stelle in den Kindern des Elternknotens, die dieser Knoten zuletzt hatte.</summary>
    /// <remarks>
    /// Kinder haben weder eine gemeinsame Nummerierung noch Geschwisterzeiger; die gemerkte
    /// Stelle ist nur ein Hinweis und wird bei jeder Geschwisternavigation erneuert.
    /// </remarks>
    internal void MerkeStelle(int stelle)
    {
        Volatile.Write(ref this.stelle, stelle);
    }

    /// <summary>
    /// Returns the remembered index when it still points at this node, and otherwise searches.
    /// Example: if the children were [7, 9, 12] with this Id 9 and hint 1, the fast path returns 1.
    /// After an insert giving [5, 7, 9, 12], index 1 holds 7, so IndexOf finds 2 and stores it.
    /// </summary>
    private int Stelle(ReadOnlySpan<int> kinder)
    {
        var wert = Volatile.Read(ref stelle);
        if ((uint)wert < (uint)kinder.Length && kinder[wert] == Id)
        {
            return wert;
        }

        // IndexOf yields -1 when this node is no longer among the children. That value is stored
        // as well, and Navigate treats a negative result as having no sibling.
        wert = kinder.IndexOf(Id);
        Volatile.Write(ref stelle, wert);
        return wert;
    }

    private BarriereKnoten Mit(BarriereMuster muster)
    {
        return Mit(muster, out _);
    }

    /// <summary>Wie <see cref="Mit(BarriereMuster)"/>, dazu der Stand, aus dem der Knoten stammt.</summary>
    private BarriereKnoten Mit(BarriereMuster muster, out BarriereStand stand)
    {
        (stand, var knoten) = Lies();
        if ((knoten.Muster & muster) == 0)
        {
            throw new COMException("Das Element bietet dieses Muster nicht an.", UiaEUngueltigeOperation);
        }

        return knoten;
    }

    /// <summary>
    /// Decides using the tree's own Stand rather than the bridge's. If the command fails on a node
    /// that is gone or still active, the failure is swallowed and the call returns normally.
    /// </summary>
    private void Fuehre(BarriereAktion aktion, double zahl = 0, double zahl2 = 0, string? text = null)
    {
        // Ein fehlgeschlagenes Kommando ist nur bei einem inaktiven Element ein Fehler.
        if (!bruecke.Baum.FuehreAus(Id, aktion, zahl, zahl2, text)
            && bruecke.Baum.Stand?.Knoten(Id) is { } knoten
            && (knoten.Zustand & BarriereZustand.Aktiv) == 0)
        {
            throw new COMException("Das Element ist nicht aktiv.", UiaEElementNichtAktiv);
        }
    }

    public ProviderOptions GetProviderOptions()
    {
        return ProviderOptions.ServerSideProvider;
    }

    public nint GetPatternProvider(int patternId)
    {
        var muster = UiaUebersetzung.Muster(patternId);
        // A pattern id unknown to the translation maps to Keines. Returning 0 tells UIA that the
        // pattern is unsupported.
        if (muster == BarriereMuster.Keines || (Lies().Knoten.Muster & muster) == 0)
        {
            return 0;
        }

        // This object implements all pattern interfaces itself, so it returns its own pointer and
        // the caller queries the pattern interface from it.
        return UiaNativ.Zeiger<IRawElementProviderSimple>(this);
    }

    public Variante GetPropertyValue(int propertyId)
    {
        var (stand, knoten) = Lies();
        // Focus is decided by comparing the snapshot's focus id with this node. The root rectangle
        // of the same snapshot is passed along.
        return UiaUebersetzung.Wert(knoten, propertyId, stand.FokusId == Id,
            stand.Wurzel.Rechteck);
    }

    public nint GetHostRawElementProvider()
    {
        // Only the root links to the host's provider; every other node returns 0.
        return IstWurzel ? bruecke.HostProvider() : 0;
    }

    public IRawElementProviderFragment? Navigate(NavigateDirection direction)
    {
        var (stand, knoten) = Lies();
        switch (direction)
        {
            case NavigateDirection.Parent:
                // A non-root node's parent comes from the freshly read node. The root has no
                // parent inside this fragment tree.
                return IstWurzel ? null : bruecke.Element(knoten.ElternId);

            case NavigateDirection.FirstChild:
                return knoten.Kinder.Length > 0 ? bruecke.Element(knoten.Kinder[0]) : null;

            case NavigateDirection.LastChild:
                return knoten.Kinder.Length > 0 ? bruecke.Element(knoten.Kinder[^1]) : null;

            case NavigateDirection.NextSibling:
            case NavigateDirection.PreviousSibling:
            {
                // The parent must exist in the same snapshot; without it there is no child list to
                // step through.
                if (IstWurzel || stand.Knoten(knoten.ElternId) is not { } eltern)
                {
                    return null;
                }

                var stelle = Stelle(eltern.Kinder);
                if (stelle < 0)
                {
                    return null;
                }

                // Example: with parent children [4, 8, 15] and this Id 8, Stelle gives 1.
                // NextSibling then yields 2, which is node 15, and PreviousSibling yields 0, which
                // is node 4.
                var neu = stelle + (direction == NavigateDirection.NextSibling ? 1 : -1);
                if (neu < 0 || neu >= eltern.Kinder.Length)
                {
                    return null;
                }

                var geschwister = bruecke.Element(eltern.Kinder[neu]);
                // Giving the new index to the sibling lets its own next step take the fast path in
                // Stelle.
                geschwister?.MerkeStelle(neu);
                return geschwister;
            }

            default:
                return null;
        }
    }

    public nint GetRuntimeId()
    {
        // Die Wurzel übernimmt den Runtime-Identifier des Hosts.
        if (IstWurzel)
        {
            return 0;
        }

        // Pairs a fixed leading value with Id, so each node id gives a distinct runtime id.
        return UiaNativ.Ganzzahlen([3, Id]);
    }

    public UiaRect GetBoundingRectangle()
    {
        // The root returns an empty rectangle. Other nodes convert their rectangle from program
        // units into screen coordinates.
        return IstWurzel ? default : bruecke.Bildschirm(Knoten.Rechteck);
    }

    public nint GetEmbeddedFragmentRoots()
    {
        return 0;
    }

    public void SetFocus()
    {
        Fuehre(BarriereAktion.Fokus);
    }

    public IRawElementProviderFragmentRoot GetFragmentRoot()
    {
        return bruecke.Wurzel;
    }

    public IRawElementProviderFragment? ElementProviderFromPoint(double x, double y)
    {
        if (bruecke.Stand is not { } stand)
        {
            return null;
        }

        // Screen coordinates are converted into program units before the hit test. The id of the
        // node that was hit then goes back through the bridge.
        return bruecke.Element(stand.KnotenBei(bruecke.Einheiten(x, y)).Id);
    }

    public IRawElementProviderFragment? GetFocus()
    {
        // Returns null when there is no focus (id 0) or when the focus is on the root.
        return bruecke.Stand is { FokusId: var fokus, Wurzel.Id: var wurzel } && fokus != 0 && fokus != wurzel
            ? bruecke.Element(fokus) : null;
    }

    void IUiaInvoke.Invoke()
    {
        // Mit is called only for its check: it throws before any action is sent when the node
        // lacks the pattern.
        Mit(BarriereMuster.Aufruf);
        Fuehre(BarriereAktion.Aufrufen);
    }

    void IUiaToggle.Toggle()
    {
        Mit(BarriereMuster.Umschalten);
        Fuehre(BarriereAktion.Umschalten);
    }

    int IUiaToggle.GetToggleState()
    {
        return (int)Mit(BarriereMuster.Umschalten).Umschaltzustand;
    }

    void IUiaExpandCollapse.Expand()
    {
        Mit(BarriereMuster.AufklappenZuklappen);
        Fuehre(BarriereAktion.Aufklappen);
    }

    void IUiaExpandCollapse.Collapse()
    {
        Mit(BarriereMuster.AufklappenZuklappen);
        Fuehre(BarriereAktion.Zuklappen);
    }

    int IUiaExpandCollapse.GetExpandCollapseState()
    {
        return (int)Mit(BarriereMuster.AufklappenZuklappen).Klappzustand;
    }

    nint IUiaSelection.GetSelection()
    {
        var ziele = Mit(BarriereMuster.Auswahl).Gewaehlt;
        // The array is sized for every target, but ids the bridge has no element for are skipped,
        // so only the first geliefert slots are filled. Example: three selected ids with one
        // missing give two pointers.
        var felder = new nint[ziele.Length];
        var geliefert = 0;
        try
        {
            foreach (var ziel in ziele)
            {
                if (bruecke.Element(ziel) is { } eintrag)
                {
                    felder[geliefert++] = UiaNativ.Zeiger<IRawElementProviderSimple>(eintrag);
                }
            }
        }
        catch
        {
            // Releases the pointers obtained so far before rethrowing, so a failure midway does
            // not leave them referenced.
            for (var i = 0; i < geliefert; i++)
            {
                Marshal.Release(felder[i]);
            }

            throw;
        }

        return UiaNativ.Schnittstellen(felder.AsSpan(0, geliefert));
    }

    bool IUiaSelection.GetCanSelectMultiple()
    {
        return Mit(BarriereMuster.Auswahl).Mehrfachauswahl;
    }

    bool IUiaSelection.GetIsSelectionRequired()
    {
        return Mit(BarriereMuster.Auswahl).AuswahlPflicht;
    }

    void IUiaSelectionItem.Select()
    {
        Mit(BarriereMuster.Auswahleintrag);
        Fuehre(BarriereAktion.Waehlen);
    }

    void IUiaSelectionItem.AddToSelection()
    {
        Mit(BarriereMuster.Auswahleintrag);
        Fuehre(BarriereAktion.ZurAuswahlHinzufuegen);
    }

    void IUiaSelectionItem.RemoveFromSelection()
    {
        Mit(BarriereMuster.Auswahleintrag);
        Fuehre(BarriereAktion.AusAuswahlEntfernen);
    }

    bool IUiaSelectionItem.GetIsSelected()
    {
        return Mit(BarriereMuster.Auswahleintrag).Zustand.HasFlag(BarriereZustand.Ausgewaehlt);
    }

    IRawElementProviderSimple? IUiaSelectionItem.GetSelectionContainer()
    {
        var behaelter = Mit(BarriereMuster.Auswahleintrag).AuswahlBehaelterId;
        return bruecke.Element(behaelter);
    }

    void IUiaValue.SetValue(string? val)
    {
        Mit(BarriereMuster.WertSchnittstelle);
        // A null value from the caller is sent as an empty string.
        var text = val ?? "";
        Fuehre(BarriereAktion.WertSetzen, 0, 0, text);
    }

    string IUiaValue.GetValue()
    {
        var knoten = Mit(BarriereMuster.WertSchnittstelle);
        // Nodes flagged Kennwort always report an empty value.
        return knoten.Kennwort ? "" : knoten.Wert;
    }

    bool IUiaValue.GetIsReadOnly()
    {
        return Mit(BarriereMuster.WertSchnittstelle).WertNurLesen;
    }

    void IUiaRangeValue.SetValue(double val)
    {
        var knoten = Mit(BarriereMuster.BereichswertSchnittstelle);
        // Both bounds are inclusive. Example: with Minimum 0 and Maximum 100, the value 100 is
        // accepted, while 150, NaN or infinity are rejected with E_INVALIDARG before any action is
        // sent.
        if (!double.IsFinite(val) || val < knoten.Bereich.Minimum || val > knoten.Bereich.Maximum)
        {
            throw new COMException($"Erlaubt ist {knoten.Bereich.Minimum} bis {knoten.Bereich.Maximum}.",
                EUngueltigesArgument);
        }

        Fuehre(BarriereAktion.BereichswertSetzen, val);
    }

    double IUiaRangeValue.GetValue()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.Wert;
    }

    bool IUiaRangeValue.GetIsReadOnly()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.NurLesen;
    }

    double IUiaRangeValue.GetMaximum()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.Maximum;
    }

    double IUiaRangeValue.GetMinimum()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.Minimum;
    }

    double IUiaRangeValue.GetLargeChange()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.GrosserSchritt;
    }

    double IUiaRangeValue.GetSmallChange()
    {
        return Mit(BarriereMuster.BereichswertSchnittstelle).Bereich.KleinerSchritt;
    }

    void IUiaScroll.Scroll(int horizontalAmount, int verticalAmount)
    {
        Mit(BarriereMuster.Bildlauf);
        // The whole-unit scroll amounts travel as the two number arguments of the action.
        Fuehre(BarriereAktion.BildlaufEinheiten, horizontalAmount, verticalAmount);
    }

    void IUiaScroll.SetScrollPercent(double horizontalPercent, double verticalPercent)
    {
        Mit(BarriereMuster.Bildlauf);
        Fuehre(BarriereAktion.BildlaufProzent, horizontalPercent, verticalPercent);
    }

    double IUiaScroll.GetHorizontalScrollPercent()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.Waagrecht;
    }

    double IUiaScroll.GetVerticalScrollPercent()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.Senkrecht;
    }

    double IUiaScroll.GetHorizontalViewSize()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.SichtWaagrecht;
    }

    double IUiaScroll.GetVerticalViewSize()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.SichtSenkrecht;
    }

    bool IUiaScroll.GetHorizontallyScrollable()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.RolltWaagrecht;
    }

    bool IUiaScroll.GetVerticallyScrollable()
    {
        return Mit(BarriereMuster.Bildlauf).Bildlauf.RolltSenkrecht;
    }

    void IUiaScrollItem.ScrollIntoView()
    {
        Mit(BarriereMuster.Bildlaufeintrag);
        Fuehre(BarriereAktion.InSichtlageBringen);
    }

    void IUiaTransform.Move(double x, double y)
    {
        Mit(BarriereMuster.Positionieren);
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            throw new COMException("Die Lage muss endlich sein.", EUngueltigesArgument);
        }

        // <c>x</c> und <c>y</c> sind Bildschirmeinheiten wie alle UIA-Rechtecke;
        // das Programm rechnet in DIP.
        var lage = bruecke.Einheiten(x, y);
        Fuehre(BarriereAktion.Verschieben, lage.X, lage.Y);
    }

    void IUiaTransform.Resize(double width, double height)
    {
        throw new COMException("Das Element lässt sich nicht in der Grösse ändern.",
            UiaEUngueltigeOperation);
    }

    void IUiaTransform.Rotate(double degrees)
    {
        throw new COMException("Das Element lässt sich nicht drehen.", UiaEUngueltigeOperation);
    }

    bool IUiaTransform.GetCanMove()
    {
        // Moving is reported as possible only while the node is active.
        return Mit(BarriereMuster.Positionieren).Zustand.HasFlag(BarriereZustand.Aktiv);
    }

    bool IUiaTransform.GetCanResize()
    {
        return false;
    }

    bool IUiaTransform.GetCanRotate()
    {
        return false;
    }

    IRawElementProviderSimple? IUiaGrid.GetItem(int row, int column)
    {
        var gitter = Mit(BarriereMuster.Gitter);
        // The uint casts also reject negative values. The column limit is at least 1, so a grid
        // reporting 0 columns still accepts column 0. Example: with 5 rows, (4, 0) passes, while
        // (5, 0) and (-1, 0) are rejected.
        if ((uint)row >= (uint)gitter.ZeilenAnzahl || (uint)column >= (uint)Math.Max(1, gitter.SpaltenAnzahl))
        {
            throw new COMException("Zeile oder Spalte ausserhalb des Gitters.",
                EUngueltigesArgument);
        }

        // An in-range cell for which Zelle finds nothing gives null rather than an error.
        return bruecke.Zelle(Id, row, column) is { } ziel ? bruecke.Element(ziel) : null;
    }

    int IUiaGrid.GetRowCount()
    {
        return Mit(BarriereMuster.Gitter).ZeilenAnzahl;
    }

    int IUiaGrid.GetColumnCount()
    {
        return Mit(BarriereMuster.Gitter).SpaltenAnzahl;
    }

    int IUiaGridItem.GetRow()
    {
        return Mit(BarriereMuster.Gittereintrag).Zeile;
    }

    int IUiaGridItem.GetColumn()
    {
        return Mit(BarriereMuster.Gittereintrag).Spalte;
    }

    int IUiaGridItem.GetRowSpan()
    {
        // Every cell reports a span of exactly one row and one column.
        return 1;
    }

    int IUiaGridItem.GetColumnSpan()
    {
        return 1;
    }

    IRawElementProviderSimple? IUiaGridItem.GetContainingGrid()
    {
        return bruecke.Element(Mit(BarriereMuster.Gittereintrag).GitterId);
    }

    nint IUiaTable.GetColumnHeaders()
    {
        // The out stand keeps the header lookup on the same snapshot the node was read from.
        var knoten = Mit(BarriereMuster.Tabelle, out var stand);
        var koepfe = new List<BarriereKnoten>();
        BarriereTabelle.Koepfe(stand, knoten, koepfe);
        return Provider(koepfe);
    }

    nint IUiaTable.GetRowHeaders()
    {
        // Reports no row headers and makes no pattern check here.
        return Provider(Array.Empty<BarriereKnoten>());
    }

    int IUiaTable.GetRowOrColumnMajor()
    {
        Mit(BarriereMuster.Tabelle);
        // 0 is row-major in UIA's RowOrColumnMajor enumeration.
        return 0;
    }

    nint IUiaTableItem.GetColumnHeaderItems()
    {
        var knoten = Mit(BarriereMuster.Tabelleneintrag, out var stand);
        var kopf = BarriereTabelle.Kopf(stand, knoten);
        // Returns zero or one header item, depending on whether Kopf finds a header.
        return Provider(kopf is { } vorhanden ? [vorhanden] : Array.Empty<BarriereKnoten>());
    }

    nint IUiaTableItem.GetRowHeaderItems()
    {
        Mit(BarriereMuster.Tabelleneintrag);
        return Provider(Array.Empty<BarriereKnoten>());
    }

    /// <summary>
    /// Uses the same collect-and-release scheme as the selection list, over node objects. Nodes the
    /// bridge has no element for are skipped.
    /// </summary>
    private nint Provider(IReadOnlyList<BarriereKnoten> knoten)
    {
        var felder = new nint[knoten.Count];
        var geliefert = 0;
        try
        {
            foreach (var eintrag in knoten)
            {
                if (bruecke.Element(eintrag.Id) is { } anbieter)
                {
                    felder[geliefert++] = UiaNativ.Zeiger<IRawElementProviderSimple>(anbieter);
                }
            }
        }
        catch
        {
            for (var i = 0; i < geliefert; i++)
            {
                Marshal.Release(felder[i]);
            }

            throw;
        }

        return UiaNativ.Schnittstellen(felder.AsSpan(0, geliefert));
    }

    nint IUiaText.GetSelection()
    {
        var text = Mit(BarriereMuster.Text).Text;
        // The range runs from the selection start to start plus length. Example: start 3 and
        // length 4 give 3 to 7; length 0 gives an empty range at the start.
        var auswahl = UiaNativ.Zeiger<IUiaTextRange>(
            new UiaTextBereich(this, bruecke, text.AuswahlAnfang, text.AuswahlAnfang + text.AuswahlLaenge));
        return UiaNativ.Schnittstellen([auswahl]);
    }

    nint IUiaText.GetVisibleRanges()
    {
        // The whole document is reported as the single visible range.
        var dokument = UiaNativ.Zeiger<IUiaTextRange>(Dokument());
        return UiaNativ.Schnittstellen([dokument]);
    }

    IUiaTextRange IUiaText.RangeFromChild(IRawElementProviderSimple childElement)
    {
        throw new COMException("Eingabefelder haben keine Kinder im Text.",
            UiaEUngueltigeOperation);
    }

    IUiaTextRange IUiaText.RangeFromPoint(UiaPoint point)
    {
        // Ignores the point and returns an empty range at the caret.
        return new UiaTextBereich(this, bruecke, Knoten.Text.Caret, Knoten.Text.Caret);
    }

    IUiaTextRange IUiaText.GetDocumentRange()
    {
        return Dokument();
    }

    int IUiaText.GetSupportedTextSelection()
    {
        return 1; // Single
    }

    private UiaTextBereich Dokument()
    {
        var text = Mit(BarriereMuster.Text).Text;
        // Covers the whole text, from 0 to Laenge.
        return new UiaTextBereich(this, bruecke, 0, text.Laenge);
    }
}
