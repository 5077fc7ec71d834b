/*
 * Exposes the current state of a Barrierebaum to Windows UI Automation and answers the window's
 * query for its UIA root. Elements are created lazily per node id through Element, cached in a
 * concurrent dictionary, and disconnected from UIA when their node leaves the state or when Trenne
 * shuts the bridge down. Tree events reach Melde, which the constructor subscribes, and are raised
 * as UIA automation, property, structure and notification events. While Protokoll is set, those
 * events are only recorded and no UIA call is made. Rectangles and points are converted between
 * units and screen pixels using the scale factor and the window's client origin.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows.Barriere;

// Die Windows-Barrierebrücke: der Barrierebaum als UIA-Struktur.
internal sealed partial class UiaBruecke
{
    /// <summary>
    /// Once the cache holds more than this many elements, Element first prunes those whose nodes
    /// are gone; elements for live nodes stay, so the count can remain above the limit.
    /// </summary>
    public const int MaxProvider = 20_000;

    /// <summary>
    /// Keyed by node id, so repeated lookups for one node return the same element object.
    /// </summary>
    private readonly ConcurrentDictionary<int, UiaElement> _elemente = new();
    private readonly nint _hwnd;
    private readonly Func<double> _skalierung;
    private readonly Func<bool> _zuhoerer;
    /// <summary>
    /// Cleared in Melde's finally block, so its contents last only for one batch of events.
    /// </summary>
    private readonly Dictionary<int, int> _entfernteEltern = [];

    // Die Kreuzgangtabelle, neu aufgebaut, sobald der Stand des Baums ein anderer ist.
    private BarriereStand? _zellenStand;
    /// <summary>
    /// Maps (grid, row, column) to a node id; it is valid only for the state held in _zellenStand.
    /// </summary>
    private Dictionary<(int Gitter, int Zeile, int Spalte), int>? _zellen;
    private readonly object _zellenSperre = new();

    public UiaBruecke(
        nint hwnd,
        Barrierebaum baum,
        Func<double> skalierung,
        Func<bool>? zuhoerer = null)
    {
        _hwnd = hwnd;
        Baum = baum;
        _skalierung = skalierung;
        // Without an explicit check, the native query for whether any UIA clients are listening is
        // used.
        _zuhoerer = zuhoerer ?? UiaNativ.UiaClientsAreListening;
        // The subscription holds this bridge alive from the tree until Trenne removes it.
        baum.Ereignisse += Melde;
    }

    public Barrierebaum Baum { get; }
    public BarriereStand Stand => Baum.Stand;

    // Wie oft die Kreuzgangtabelle aufgebaut wurde.
    internal int ZellenDurchlaeufe { get; private set; }

    // Welches Element steht im jetzigen Stand an (gitterId, zeile, spalte)?
    internal int? Zelle(int gitterId, int zeile, int spalte)
    {
        BarriereStand? stand = Stand;
        if (stand is null)
        {
            return null;
        }

        lock (_zellenSperre)
        {
            // The comparison is by reference, so any new state object triggers a rebuild. Two
            // lookups against the same state build the table once and raise ZellenDurchlaeufe by
            // one.
            if (!ReferenceEquals(_zellenStand, stand) || _zellen is null)
            {
                Dictionary<(int, int, int), int> zellen = [];
                foreach (int id in stand.Kennungen)
                {
                    BarriereKnoten? knoten = stand.Knoten(id);
                    // Nodes with grid id 0 or a negative row or column are not cells. When two
                    // nodes share coordinates, TryAdd keeps the first id seen.
                    if (knoten is { GitterId: not 0, Zeile: >= 0, Spalte: >= 0 })
                    {
                        zellen.TryAdd((knoten.GitterId, knoten.Zeile, knoten.Spalte), id);
                    }
                }

                _zellen = zellen;
                _zellenStand = stand;
                ZellenDurchlaeufe++;
            }

            return _zellen.TryGetValue((gitterId, zeile, spalte), out int zelle)
                ? zelle
                : null;
        }
    }

    internal int ElementAnzahl => _elemente.Count;
    public List<(string Wie, int Id, int Argument)>? Protokoll { get; set; }

    // Die Wurzel des Fensters, wie die Brücke sie bei einer Abfrage nach der Wurzel anbietet.
    public UiaElement? Wurzel
    {
        get
        {
            BarriereStand? stand = Stand;
            return stand is null ? null : Element(stand.Wurzel.Id);
        }
    }

    // Das Element zu einer Kennung; es bleibt dasselbe, solange sein Knoten im Stand besteht.
    public UiaElement? Element(int id)
    {
        BarriereStand? stand;
        // Id 0 never yields an element, and neither does an id whose node is missing from the
        // current state.
        if (id == 0 || (stand = Stand) is null || stand.Knoten(id) is null)
        {
            return null;
        }
        if (_elemente.Count > MaxProvider)
        {
            Raeume(stand);
        }
        // The static lambda receives the bridge and state as an argument instead of capturing
        // them. Whether the element is the root, and its parent id, are fixed at creation.
        return _elemente.GetOrAdd(id, static (i, s) => new UiaElement(
            s.Brücke,
            i,
            i == s.Stand.Wurzel.Id,
            s.Stand.Knoten(i)?.ElternId ?? 0), (Brücke: this, Stand: stand));
    }

    // Die Antwort auf die Abfrage des Fensters nach seiner UIA-Wurzel.
    public nint Antworte(nuint wParam, nint lParam)
    {
        // Only the UIA root object request is answered; any other object id returns 0.
        if ((int)lParam != UiaNativ.UiaRootObjectId)
        {
            return 0;
        }
        Baum.Aktiviere();
        UiaElement? wurzel = Wurzel;
        if (wurzel is null)
        {
            return 0;
        }
        // The pointer from Zeiger carries a reference that the caller owns, which is why every use
        // is paired with Marshal.Release in a finally block.
        nint provider = UiaNativ.Zeiger<IRawElementProviderSimple>(wurzel);
        try
        {
            return UiaNativ.UiaReturnRawElementProvider(_hwnd, wParam, lParam, provider);
        }
        finally
        {
            _ = Marshal.Release(provider);
        }
    }

    // Das Fenster verabschiedet sich: alle Elemente werden vom Client getrennt.
    public void Trenne()
    {
        // Unsubscribing first keeps events from arriving for elements that are being disconnected.
        Baum.Ereignisse -= Melde;

        foreach (UiaElement element in _elemente.Values)
        {
            Trenne(element);
        }
        _elemente.Clear();
        if (_hwnd != 0)
        {
            // A call with zero for wParam, lParam and provider tells UIA the window is going away;
            // it comes after every cached element has been disconnected.
            _ = UiaNativ.UiaReturnRawElementProvider(_hwnd, 0, 0, 0);
        }
    }

    private void Trenne(UiaElement element)
    {
        if (_hwnd == 0)
        {
            return;
        }
        nint zeiger = UiaNativ.Zeiger<IRawElementProviderSimple>(element);
        try
        {
            _ = UiaNativ.UiaDisconnectProvider(zeiger);
        }
        finally
        {
            _ = Marshal.Release(zeiger);
        }
    }

    // Trennt die Elemente, deren Knoten im Stand nicht mehr vorkommen.
    private void Raeume(BarriereStand stand)
    {
        foreach (int id in _elemente.Keys)
        {
            // TryRemove ensures that only the caller that actually removed an element disconnects
            // it.
            if (stand.Knoten(id) is null && _elemente.TryRemove(id, out UiaElement? element))
            {
                Trenne(element);
            }
        }
    }

    internal nint HostProvider()
    {
        if (_hwnd == 0)
        {
            return 0;
        }
        int ergebnis = UiaNativ.UiaHostProviderFromHwnd(_hwnd, out nint provider);
        // A failing HRESULT becomes an exception; without a window the method returns 0 instead.
        Marshal.ThrowExceptionForHR(ergebnis);
        return provider;
    }

    internal UiaRect Bildschirm(Rect einheiten)
    {
        (int x, int y) = Ursprung();
        // The scale factor is read on every call, so a change in scaling takes effect immediately.
        return UiaUebersetzung.Bildschirm(einheiten, _skalierung(), x, y);
    }

    internal Point Einheiten(double x, double y)
    {
        (int ursprungX, int ursprungY) = Ursprung();
        return UiaUebersetzung.Einheiten(x, y, _skalierung(), ursprungX, ursprungY);
    }

    private (int X, int Y) Ursprung()
    {
        if (_hwnd == 0)
        {
            return (0, 0);
        }
        Win32.POINT punkt = new();
        // The return value is ignored; if the call fails, the point stays at (0, 0).
        _ = Win32.ClientToScreen(_hwnd, ref punkt);
        return (punkt.X, punkt.Y);
    }

    // Den Stand verarbeiten

    private void Melde(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        // An exception is swallowed only when Anwendung.MeldeAusnahme returns true; otherwise it
        // propagates to the tree.
        try
        {
            MeldeAlle(stand, ereignisse);
        }
        catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
        {
        }
        finally
        {
            // Runs even after an exception, so no entries carry over into the next batch.
            _entfernteEltern.Clear();
        }
    }

    private void Ereignis(int id, int ereignis)
    {
        // The entry is recorded before the lookup, so it appears even for ids without a node;
        // Element still runs and can add to the cache.
        Protokoll?.Add(("Ereignis", id, ereignis));
        UiaElement? element = Element(id);
        if (element is null || Protokoll is not null)
        {
            return;
        }
        nint zeiger = UiaNativ.Zeiger<IRawElementProviderSimple>(element);
        try
        {
            _ = UiaNativ.UiaRaiseAutomationEvent(zeiger, ereignis);
        }
        finally
        {
            _ = Marshal.Release(zeiger);
        }
    }

    private void Eigenschaft(BarriereKnoten knoten, int eigenschaft, bool fokussiert)
    {
        Protokoll?.Add(("Eigenschaft", knoten.Id, eigenschaft));
        UiaElement? element = Element(knoten.Id);
        if (element is null || Protokoll is not null)
        {
            return;
        }
        // Five properties are read directly from the node; every other property goes through
        // UiaUebersetzung.Wert with an empty rectangle. The old value is always sent as
        // Variante.Leer.
        Variante neu = eigenschaft switch
        {
            // ValueValue
            30045 => Variante.Text(knoten.Wert),
            // RangeValueValue
            30047 => Variante.Zahl(knoten.Bereich.Wert),
            // ToggleToggleState
            30086 => Variante.Ganz((int)knoten.Umschaltzustand),
            // ExpandCollapseExpandCollapseState
            30070 => Variante.Ganz((int)knoten.Klappzustand),
            // SelectionItemIsSelected
            30079 => Variante.Wahr((knoten.Zustand & BarriereZustand.Ausgewaehlt) != 0),
            _ => UiaUebersetzung.Wert(knoten, eigenschaft, fokussiert, default(Rect)),
        };
        nint zeiger = UiaNativ.Zeiger<IRawElementProviderSimple>(element);
        try
        {
            _ = UiaNativ.UiaRaiseAutomationPropertyChangedEvent(zeiger, eigenschaft, Variante.Leer, neu);
        }
        finally
        {
            _ = Marshal.Release(zeiger);
            // The new value is freed only after the event has been raised with it.
            neu.Freigeben();
        }
    }

    private unsafe void Struktur(int id, int art, int betroffen)
    {
        Protokoll?.Add(("Struktur", id, art));
        UiaElement? element = Element(id);
        if (element is null || Protokoll is not null)
        {
            return;
        }
        nint zeiger = UiaNativ.Zeiger<IRawElementProviderSimple>(element);
        // The two-int runtime id lives on the stack for the duration of the call; it names the
        // affected element, betroffen, not the sender, id.
        int* laufzeitId = stackalloc int[2];
        // UiaAppendRuntimeId, gefolgt von der Kennung des betroffenen Elements
        laufzeitId[0] = 3;
        laufzeitId[1] = betroffen;
        try
        {
            _ = UiaNativ.UiaRaiseStructureChangedEvent(zeiger, art, laufzeitId, 2);
        }
        finally
        {
            _ = Marshal.Release(zeiger);
        }
    }

    private void Ansage(int id, string text, AutomationLiveSetting dringlichkeit)
    {
        Protokoll?.Add(("Ansage", id, UiaUebersetzung.Verarbeitung(dringlichkeit)));
        // If the node is gone, the announcement is raised on the root instead, so it is not lost.
        UiaElement? element = Element(id) ?? Wurzel;
        if (element is null || Protokoll is not null)
        {
            return;
        }
        nint zeiger = UiaNativ.Zeiger<IRawElementProviderSimple>(element);
        // Both BSTRs are allocated before the try block and freed in its finally block together
        // with the element pointer.
        nint textZeiger = Marshal.StringToBSTR(text);
        nint aktivitaet = Marshal.StringToBSTR("Wellavik.UI.Ansage");
        try
        {
            // NotificationKind_Other
            _ = UiaNativ.UiaRaiseNotificationEvent(
                zeiger,
                4,
                UiaUebersetzung.Verarbeitung(dringlichkeit),
                textZeiger,
                aktivitaet);
        }
        finally
        {
            _ = Marshal.Release(zeiger);
            Marshal.FreeBSTR(textZeiger);
            Marshal.FreeBSTR(aktivitaet);
        }
    }
}
