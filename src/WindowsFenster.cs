/*
 * Wraps a single native Win32 window and serves as its host for drawing, input, clipboard, file
 * dialogs, printing, drag and drop, accessibility and the system menu. The shared static window
 * procedure finds the instance through a GCHandle stored in the window's user data. It passes each
 * message to Behandle, which turns it into Eingabe, Geaendert or BildTakt events, or returns false
 * so DefWindowProcW handles it. Drawing happens through FordereBildAn, then WM_PAINT, Male, the
 * BildTakt handler and ZeigeBereiche, in that order. Public members must be called on the thread
 * that created the window; PruefeThread enforces this. A static counter shared across instances
 * decides when the window class is registered and unregistered.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Hosts.Windows.Barriere;
using Wellavik.UI.Hosts.Windows.Ziehen;
using Wellavik.UI.Media;
using Wellavik.UI.Raster;
using Wellavik.UI.Reaktiv;
using Wellavik.UI.Hosts.Windows.Dialoge;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>Ein natives Fenster unter Windows: Lage, Größe, Eingabe, Bildtakt.</summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsFenster : IHostWindow, IDisposable, IZwischenablage, IHostTexteingabe, IHostBarriere,
    IHostCursor, IDateiauswahl, IDruckdienst, IPipette, IHostSystemmenue, IHostAblage, IHostZiehen,
    IHostLage
{
    /// <summary>
    /// Matches the signature of OleNativ.DoDragDrop, so the call made by FuehreZiehenHinausAus can
    /// be swapped through ZiehenDurchfuehren.
    /// </summary>
    internal delegate int OleZiehen(nint daten, nint quelle, uint erlaubt, out uint wirkung);

    /// <summary>
    /// Message numbers and the hit-test code that ZeigerFuer checks for WM_SETCURSOR; HtClient is
    /// the only hit-test result for which this window picks the cursor.
    /// </summary>
    private const uint WmGetObject = 61, WmSetCursor = 32; private const int HtClient = 1;
    /// <summary>
    /// Accessibility bridge; SetzeBarriere disconnects and replaces it, and Schliesse disconnects
    /// it.
    /// </summary>
    private UiaBruecke? _uia;

    private const string Klassenname = "Wellavik.UI.Fenster";
    /// <summary>
    /// Character cap applied both when reading clipboard text and when writing it.
    /// </summary>
    private const int MaxZwischenablage = 16777216;
    private const uint WmCaptureChanged = 533;
    /// <summary>
    /// Upper bound on the files read from one WM_DROPFILES; any further names are ignored.
    /// </summary>
    public const int MaxAblageDateien = 10000;
    /// <summary>
    /// Private message that ZieheHinausAsync posts to itself so the drag starts from the message
    /// loop instead of inside the caller.
    /// </summary>
    internal const uint WmZiehenHinaus = 0x8051;

    /// <summary>
    /// Composition flag that Uebersetzer.Ime reads and updates by reference across IME messages.
    /// </summary>
    private bool _komponiert;
    /// <summary>
    /// True while the IME context is detached from the window; SetzeTexteingabe and Loese make
    /// native calls only when this value has to change.
    /// </summary>
    private bool _imeAus;
    /// <summary>
    /// Handle that keeps this object reachable from native code; it travels as the creation
    /// parameter, is stored in GWLP_USERDATA and is freed once in Schliesse.
    /// </summary>
    private GCHandle _selbst;
    private nint _hwnd;
    /// <summary>
    /// Nonzero only while Male runs between BeginPaint and EndPaint, so ZeigeBereiche can draw into
    /// the paint DC during a frame.
    /// </summary>
    private nint _paintDc;
    /// <summary>
    /// Guards ZaehleAb so the constructor's failure path and Schliesse together decrement the class
    /// count at most once per instance.
    /// </summary>
    private bool _abgezaehlt;
    /// <summary>
    /// Merges frame requests: after the first FordereBildAn, further calls do nothing until Male
    /// clears the flag.
    /// </summary>
    private bool _angefordert;
    /// <summary>
    /// True while TrackMouseEvent leave tracking is armed, which also means the mouse was last seen
    /// inside the client area.
    /// </summary>
    private bool _verfolgtMaus;
    private bool _geschlossen;
    /// <summary>
    /// Set when a button press made this window capture the mouse; a capture loss then ends the
    /// gesture.
    /// </summary>
    private bool _fangMaus;
    /// <summary>
    /// _zustand is the state Windows last reported; _gewuenscht is the requested state, applied by
    /// Zeige and returned by Zustand while the window is hidden.
    /// </summary>
    private WindowState _zustand;
    private WindowState _gewuenscht;
    private bool _vollbild;
    private Func<IReadOnlyList<NativerMenueeintrag>>? _systemQuelle;
    /// <summary>
    /// Placement saved on entering fullscreen, restored by VerlasseVollbild.
    /// </summary>
    private Win32.WINDOWPLACEMENT _vorVollbild;
    /// <summary>
    /// Last surface passed to ZeigeBereiche; Male repaints damaged areas from it when no frame is
    /// pending.
    /// </summary>
    private PixelFlaeche? _letzte;
    private Point _letzteMaus;
    private readonly uint _exStil;
    private WindowsDateiauswahl? _auswahl;
    private WindowsAblage? _ablage;
    private EingabeVerwaltung? _ablageziel;
    /// <summary>
    /// The pending drag-out job; at most one exists, and it stays set only between ZieheHinausAsync
    /// and the posted message.
    /// </summary>
    private (DataObject Daten, DragDropEffects Erlaubt, TaskCompletionSource<DragDropEffects> Ergebnis)? _hinaus;
    private WindowsPipette? _pipette;

    private readonly WindowsZeiger _zeiger = new();
    private readonly Zeichenpuffer _zeichen = new();
    private readonly ImeLeser _ime = new();
    /// <summary>
    /// Reusable buffer for the up to three events one IME message can produce.
    /// </summary>
    private readonly EingabeEreignis[] _imeEreignisse = new EingabeEreignis[3];
    private readonly int _thread = Environment.CurrentManagedThreadId;
    private IReadOnlyList<NativerMenueeintrag> _systemPlan = [];
    /// <summary>
    /// Number of items the native system menu has before its first fill; -1 until that first fill.
    /// </summary>
    private int _systemGrund = -1;

    /// <summary>
    /// Replaceable drag entry point; it defaults to the real OLE call.
    /// </summary>
    internal static OleZiehen ZiehenDurchfuehren = OleNativ.DoDragDrop;

    public double Skalierung { get; private set; } = 1;

    /// <summary>
    /// Registers the class if needed, creates the window, registers a drop target, and then sizes
    /// the client area using the window's DPI.
    /// </summary>
    public WindowsFenster(FensterOptionen optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        ReserviereKlasse();
        // The handle must exist before CreateWindowExW, because WM_NCCREATE already arrives during
        // that call and needs it.
        _selbst = GCHandle.Alloc(this);
        var modul = Win32.GetModuleHandleW(null);
        _exStil = (uint)(optionen.ImTaskleiste ? Win32.WS_EX_APPWINDOW : Win32.WS_EX_TOOLWINDOW);
        _hwnd = Win32.CreateWindowExW(_exStil, Klassenname, optionen.Titel, Win32.WS_OVERLAPPEDWINDOW,
            int.MinValue, int.MinValue, int.MinValue, int.MinValue, 0, 0, modul, GCHandle.ToIntPtr(_selbst));
        // On failure no WM_DESTROY follows, so the handle, the class count and the class are
        // released here by hand.
        if (_hwnd == 0)
        {
            var fehler = Marshal.GetLastPInvokeError();
            if (_selbst.IsAllocated) _selbst.Free();
            ZaehleAb();
            GibKlasseFrei();
            throw new InvalidOperationException($"CreateWindowExW ist gescheitert (Fehler {fehler}).");
        }
        // The OLE drop target is preferred; without it, the older WM_DROPFILES path is switched
        // on.
        if (!RegistriereAblage()) Win32.DragAcceptFiles(_hwnd, true);
        try
        {
            // The scale is read first, because SetzeClientGroesse converts units to pixels with
            // it.
            Skalierung = Uebersetzer.SkalierungAusDpi(Win32.GetDpiForWindow(_hwnd));
            SetzeClientGroesse(optionen.BegrenzteGroesse);
        }
        catch
        {
            // Dispose destroys the window, so WM_DESTROY runs Schliesse and frees the handle
            // before the error is rethrown.
            Dispose();
            throw;
        }
    }

    public Size Groesse { get; private set; }

    public nint Hwnd => _hwnd;

    internal UiaBruecke? Bruecke => _uia;

    public void SetzeBarriere(Barrierebaum? baum)
    {
        _uia?.Trenne();
        _uia = baum is null ? null : new UiaBruecke(_hwnd, baum, () => Skalierung, null);
    }

    public event Action<EingabeEreignis>? Eingabe;
    public event Action<FensterAenderung>? Geaendert;
    public event Action<long>? BildTakt;
    public event Action<CancelEventArgs>? SchliessenAngefragt;

    /// <summary>
    /// While the window is hidden, the requested state is returned, because Windows has not
    /// reported a real one yet.
    /// </summary>
    public WindowState Zustand => _hwnd == 0 || Win32.IsWindowVisible(_hwnd) ? _zustand : _gewuenscht;

    /// <summary>Die Lage des Inhaltsbereichs auf dem Bildschirm, in Einheiten.</summary>
    public Point Lage
    {
        get
        {
            // The client origin (0,0), converted to screen pixels, gives the content area's
            // position on screen.
            var p = new Win32.POINT();
            Win32.ClientToScreen(_hwnd, ref p);
            return new Point(p.X / Skalierung, p.Y / Skalierung);
        }
    }

    /// <summary>
    /// Moves the whole window so that its content area ends up at the given point. Example: at
    /// scale 1.5, X=100 is 150 px; if the client origin is 8 px to the right of the window's left
    /// edge, the window's left edge goes to 142.
    /// </summary>
    public void SetzeLage(Point lage)
    {
        var p = new Win32.POINT();
        Win32.ClientToScreen(_hwnd, ref p);
        Win32.RECT rechteck;
        Win32.GetWindowRect(_hwnd, out rechteck);
        // The clamp keeps extreme or huge values inside int range before rounding.
        var dx = (int)Math.Round(Math.Clamp(lage.X * Skalierung, -1e7, 1e7)) - (p.X - rechteck.Left);
        var dy = (int)Math.Round(Math.Clamp(lage.Y * Skalierung, -1e7, 1e7)) - (p.Y - rechteck.Top);
        Win32.SetWindowPos(_hwnd, 0, dx, dy, 0, 0,
            Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Returns null if the clipboard cannot be opened, holds no Unicode text, or cannot be locked;
    /// the clipboard is always closed again.
    /// </summary>
    public unsafe string? LeseText()
    {
        PruefeThread();
        if (!Win32.OpenClipboard(_hwnd)) return null;
        try
        {
            var daten = Win32.GetClipboardData(Win32.CF_UNICODETEXT);
            if (daten == 0) return null;
            var zeiger = (char*)Win32.GlobalLock(daten);
            if (zeiger == null) return null;
            try
            {
                // GlobalSize counts bytes, so it is halved to get characters and capped at
                // MaxZwischenablage; the text then ends at the first NUL, if there is one.
                var vorhanden = (int)Math.Min(Win32.GlobalSize(daten) / sizeof(char), MaxZwischenablage);
                var roh = new ReadOnlySpan<char>(zeiger, vorhanden);
                var ende = roh.IndexOf('\0');
                return new string(ende < 0 ? roh : roh[..ende]);
            }
            finally { Win32.GlobalUnlock(daten); }
        }
        finally { Win32.CloseClipboard(); }
    }

    /// <summary>
    /// Allocates length+1 characters of movable global memory and writes a trailing NUL; it returns
    /// 0 on any failure and frees a block it could not lock. The caller owns the result.
    /// </summary>
    internal static unsafe nint ErzeugeZwischenablagetext(ReadOnlySpan<char> text)
    {
        var bestimmung = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE,
            ((nuint)(text.Length + 1)) * sizeof(char));
        if (bestimmung == 0) return 0;
        var zeiger = (char*)Win32.GlobalLock(bestimmung);
        if (zeiger == null) { Win32.GlobalFree(bestimmung); return 0; }
        text.CopyTo(new Span<char>(zeiger, text.Length));
        zeiger[text.Length] = '\0';
        Win32.GlobalUnlock(bestimmung);
        return bestimmung;
    }

    /// <summary>
    /// Reads up to the first NUL without a length cap, so the block must hold a terminated string.
    /// </summary>
    internal static unsafe string? LeseZwischenablagetext(nint daten)
    {
        var zeiger = (char*)Win32.GlobalLock(daten);
        if (zeiger == null) return null;
        try { return new string(zeiger); }
        finally { Win32.GlobalUnlock(daten); }
    }

    /// <summary>
    /// Returns false if the text is longer than the cap, the clipboard is busy, or allocation
    /// fails.
    /// </summary>
    public bool SchreibeText(ReadOnlySpan<char> text)
    {
        PruefeThread();
        if (text.Length > MaxZwischenablage || !Win32.OpenClipboard(_hwnd)) return false;
        try
        {
            // The memory is allocated before EmptyClipboard, so a failed allocation leaves the
            // clipboard's old content in place.
            var bestimmung = ErzeugeZwischenablagetext(text);
            if (bestimmung == 0) return false;
            Win32.EmptyClipboard();
            // Once SetClipboardData succeeds, the system owns the block; only on failure is it
            // freed here.
            if (Win32.SetClipboardData(Win32.CF_UNICODETEXT, bestimmung) != 0)
                return true;
            Win32.GlobalFree(bestimmung);
            return false;
        }
        finally { Win32.CloseClipboard(); }
    }

    public void Zeige()
    {
        PruefeThread();
        if (_hwnd == 0) return;
        // Shows the window in the requested state, so a state set while it was hidden takes effect
        // at this point.
        Win32.ShowWindow(_hwnd, Befehl(_gewuenscht));
    }

    public void SetzeTitel(string titel)
    {
        PruefeThread();
        if (_hwnd != 0) Win32.SetWindowTextW(_hwnd, titel ?? "");
    }

    public void SetzeGroesse(Size groesse)
    {
        PruefeThread();
        // The size is passed through FensterOptionen only to get its bounded size; the empty title
        // is not used.
        if (_hwnd != 0) SetzeClientGroesse(new FensterOptionen("", groesse.Width, groesse.Height).BegrenzteGroesse);
    }

    public void SetzeZustand(WindowState zustand)
    {
        PruefeThread();
        // Values beyond Vollbild are ignored.
        if (_hwnd == 0 || (int)zustand > (int)WindowState.Vollbild) return;
        if (zustand == WindowState.Vollbild) { BetreteVollbild(); return; }
        VerlasseVollbild();
        _gewuenscht = zustand;
        // Restore is used for Normal so that a maximized or minimized window goes back; a hidden
        // window only stores the request for Zeige.
        if (Win32.IsWindowVisible(_hwnd))
            Win32.ShowWindow(_hwnd, zustand == WindowState.Normal ? Win32.SW_RESTORE : Befehl(zustand));
    }

    /// <summary>
    /// Saves the placement, removes the frame styles, and covers the whole monitor nearest the
    /// window; a second call while in fullscreen does nothing.
    /// </summary>
    private void BetreteVollbild()
    {
        if (_vollbild) return;
        var sichtbar = Win32.IsWindowVisible(_hwnd);
        // A minimized window is restored first, so that placement and repositioning act on a
        // normal window.
        if (sichtbar && _zustand == WindowState.Minimiert)
            Win32.ShowWindow(_hwnd, Win32.SW_RESTORE);
        _vorVollbild = new Win32.WINDOWPLACEMENT
        {
            Laenge = (uint)Marshal.SizeOf<Win32.WINDOWPLACEMENT>(),
        };
        Win32.GetWindowPlacement(_hwnd, ref _vorVollbild);
        var info = new Win32.MONITORINFO { Groesse = (uint)Marshal.SizeOf<Win32.MONITORINFO>() };
        // If monitor info is unavailable, nothing changes and the window stays out of fullscreen.
        if (!Win32.GetMonitorInfoW(Win32.MonitorFromWindow(_hwnd, Win32.MONITOR_DEFAULTTONEAREST), ref info))
            return;
        _vollbild = true;
        var stil = Win32.GetWindowLongPtrW(_hwnd, Win32.GWL_STYLE);
        Win32.SetWindowLongPtrW(_hwnd, Win32.GWL_STYLE,
            stil & ~(nint)Win32.WS_OVERLAPPEDWINDOW);
        var feld = info.Monitor;
        Win32.SetWindowPos(_hwnd, 0, feld.Left, feld.Top,
            feld.Right - feld.Left, feld.Bottom - feld.Top,
            Win32.SWP_FRAMECHANGED | Win32.SWP_NOOWNERZORDER | (sichtbar ? 0 : Win32.SWP_NOACTIVATE));
        // The event fires only on a real state change, since WM_SIZE may already have reported
        // Vollbild while the styles were being changed.
        if (_zustand == WindowState.Vollbild) return;
        _zustand = _gewuenscht = WindowState.Vollbild;
        Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Zustand, Groesse, Skalierung));
    }

    /// <summary>
    /// Puts back the frame styles and the saved placement; on a hidden window the placement is
    /// applied with SW_HIDE so that the window does not appear.
    /// </summary>
    private void VerlasseVollbild()
    {
        if (!_vollbild) return;
        _vollbild = false;
        var sichtbar = Win32.IsWindowVisible(_hwnd);
        var stil = Win32.GetWindowLongPtrW(_hwnd, Win32.GWL_STYLE);
        Win32.SetWindowLongPtrW(_hwnd, Win32.GWL_STYLE,
            stil | (nint)Win32.WS_OVERLAPPEDWINDOW);
        var platz = _vorVollbild;
        if (!sichtbar) platz.ShowCmd = Win32.SW_HIDE;
        Win32.SetWindowPlacement(_hwnd, ref platz);
        // Only forces the frame to be recalculated after the style change; position and size come
        // from the restored placement.
        Win32.SetWindowPos(_hwnd, 0, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED | Win32.SWP_NOOWNERZORDER);
        if (_zustand != WindowState.Vollbild) return;
        _zustand = _gewuenscht = WindowState.Normal;
        Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Wiederhergestellt, Groesse, Skalierung));
    }

    public void SetzeSystemmenue(Func<IReadOnlyList<NativerMenueeintrag>> eintraege)
    {
        PruefeThread();
        _systemQuelle = eintraege;
    }

    internal event Action? SystemGeaendert;

    /// <summary>
    /// Acts only on this window's own system menu. It removes the items added last time, down to
    /// the recorded base count, and then appends a separator followed by the entries the source
    /// currently returns.
    /// </summary>
    private void FuelleSystemmenue(nint menue)
    {
        if (menue == 0 || menue != WindowsTaskleiste.GetSystemMenu(_hwnd, false)) return;
        // Deletion runs from the end toward the base count, so the positions still to be deleted
        // do not shift.
        if (_systemGrund < 0) _systemGrund = WindowsTaskleiste.GetMenuItemCount(menue);
        for (var i = WindowsTaskleiste.GetMenuItemCount(menue); i > _systemGrund; i--)
            WindowsTaskleiste.DeleteMenu(menue, (uint)(i - 1), WindowsTaskleiste.MF_BYPOSITION);
        _systemPlan = _systemQuelle?.Invoke() ?? [];
        if (_systemPlan.Count == 0) return;
        WindowsTaskleiste.FuegeAn(menue, [NativesMenue.Trenner, .. _systemPlan], 4);
    }

    /// <summary>
    /// A non-WindowsFenster owner, or null, clears the owner.
    /// </summary>
    public void SetzeBesitzer(IHostWindow? besitzer)
    {
        PruefeThread();
        if (_hwnd != 0) Win32.SetWindowLongPtrW(_hwnd, Win32.GWLP_HWNDPARENT,
            besitzer is WindowsFenster w ? w._hwnd : 0);
    }

    public void Sperre(bool gesperrt)
    {
        PruefeThread();
        if (_hwnd != 0) Win32.EnableWindow(_hwnd, !gesperrt);
    }

    public void Aktiviere()
    {
        PruefeThread();
        if (_hwnd != 0 && Win32.IsWindowVisible(_hwnd)) Win32.SetForegroundWindow(_hwnd);
    }

    private static int Befehl(WindowState zustand) => zustand switch
    {
        WindowState.Minimiert => Win32.SW_SHOWMINIMIZED,
        WindowState.Maximiert => Win32.SW_MAXIMIZE,
        _ => Win32.SW_SHOW,
    };

    /// <summary>
    /// The invalidation makes Windows send WM_PAINT; Male then raises BildTakt.
    /// </summary>
    public void FordereBildAn()
    {
        PruefeThread();
        if (_angefordert || _hwnd == 0) return;
        _angefordert = true;
        Win32.InvalidateRect(_hwnd, 0, false);
    }

    /// <summary>
    /// The surface is stored even when the window is already gone. Outside WM_PAINT, a DC is
    /// borrowed with GetDC and given back afterwards.
    /// </summary>
    public void ZeigeBereiche(ReadOnlySpan<PixelRechteck> geaendert, PixelFlaeche flaeche)
    {
        ArgumentNullException.ThrowIfNull(flaeche);
        PruefeThread();
        _letzte = flaeche;
        if (_hwnd == 0) return;
        var dc = _paintDc != 0 ? _paintDc : Win32.GetDC(_hwnd);
        try
        {
            foreach (var bereich in geaendert)
                Blitte(dc, flaeche, bereich);
        }
        finally
        {
            if (_paintDc == 0) Win32.ReleaseDC(_hwnd, dc);
        }
    }

    /// <summary>
    /// Detaches the IME when input is inactive or the IME is not allowed; otherwise it places the
    /// composition window at the caret and keeps the candidate list off the caret rectangle.
    /// </summary>
    public void SetzeTexteingabe(TexteingabeZustand zustand)
    {
        PruefeThread();
        if (_hwnd == 0) return;
        // The native association changes only when this value differs from the stored one.
        var aus = !zustand.Aktiv || !zustand.ImeErlaubt;
        if (aus != _imeAus)
        {
            if (aus) Win32.ImmAssociateContext(_hwnd, 0);
            else Win32.ImmAssociateContextEx(_hwnd, 0, Win32.IACE_DEFAULT);
            _imeAus = aus;
        }
        if (aus) return;
        var kontext = Win32.ImmGetContext(_hwnd);
        if (kontext == 0) return;
        try
        {
            var z = zustand.Caret;
            var punkt = new Win32.POINT { X = Pixel(z.X), Y = Pixel(z.Y) };
            var feld = new Win32.RECT { Left = punkt.X, Top = punkt.Y, Right = Pixel(z.Right), Bottom = Pixel(z.Bottom) };
            var lage = new Win32.COMPOSITIONFORM
            {
                DwStyle = Win32.CFS_POINT,
                PtCurrentPos = punkt,
                RcArea = feld,
            };
            Win32.ImmSetCompositionWindow(kontext, ref lage);
            var bewerber = new Win32.CANDIDATEFORM
            {
                DwIndex = 0,
                DwStyle = Win32.CFS_EXCLUDE,
                PtCurrentPos = punkt,
                RcArea = feld,
            };
            Win32.ImmSetCandidateWindow(kontext, ref bewerber);
        }
        finally { Win32.ImmReleaseContext(_hwnd, kontext); }
    }

    public void Loese()
    {
        PruefeThread();
        // Reattaches the default IME context if SetzeTexteingabe had detached it.
        if (_hwnd != 0 && _imeAus) Win32.ImmAssociateContextEx(_hwnd, 0, Win32.IACE_DEFAULT);
        _imeAus = false;
    }

    /// <summary>
    /// Converts units to device pixels: NaN or infinity gives 0, and the result is clamped to the
    /// short range. Example: 10.3 units at scale 1.25 is 12.875, which becomes 13.
    /// </summary>
    private int Pixel(double einheiten)
    {
        var pixel = einheiten * Skalierung;
        return !double.IsFinite(pixel) ? 0 : (int)Math.Clamp(Math.Round(pixel), short.MinValue, short.MaxValue);
    }

    /// <summary>
    /// Created on first use with the handle the window has at that time.
    /// </summary>
    private WindowsDateiauswahl Auswahl => _auswahl ??= new WindowsDateiauswahl(_hwnd);

    bool IDateiauswahl.KannOeffnen => true;
    bool IDateiauswahl.KannSpeichern => true;
    bool IDateiauswahl.KannOrdnerWaehlen => true;

    Task<IReadOnlyList<Datei>> IDateiauswahl.OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch)
        => Auswahl.OeffneAsync(optionen, abbruch);

    Task<Datei?> IDateiauswahl.SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch)
        => Auswahl.SpeichereAsync(optionen, abbruch);

    Task<IReadOnlyList<Ordner>> IDateiauswahl.WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch)
        => Auswahl.WaehleOrdnerAsync(optionen, abbruch);

    /// <summary>
    /// DestroyWindow triggers WM_DESTROY, so Schliesse clears _hwnd; a second Dispose then returns
    /// early.
    /// </summary>
    public void Dispose()
    {
        PruefeThread();
        if (_hwnd == 0) return;
        Win32.DestroyWindow(_hwnd);
        GibKlasseFrei();
    }

    private void PruefeThread()
    {
        if (Environment.CurrentManagedThreadId != _thread)
            throw new InvalidOperationException("Ein Fenster gehört dem Thread, der es erzeugt hat.");
    }

    /// <summary>Zeichnet einen Bereich der Pixelfläche ins Fenster, ohne Umrechnung.
    /// Die negative Höhe im Kopf lässt SetDIBitsToDevice die Zeilen von oben lesen.</summary>
    internal static unsafe void Blitte(nint hdc, PixelFlaeche flaeche, PixelRechteck bereich)
    {
        // The region is clipped to the surface first; an empty region draws nothing.
        bereich = bereich.Schnitt(flaeche.Gesamt);
        if (bereich.IstLeer) return;
        // The header describes only the region's rows, at full surface width; the pixel pointer is
        // moved forward to the region's first row. Example: width 800 and Y=100 give an offset of
        // 100*800*4 = 320000 bytes.
        var kopf = DibKopf(flaeche.Breite, bereich.Hoehe);
        fixed (uint* pixel = flaeche.Pixel)
        {
            // The source Y is 0 because the pointer already starts at the region's top row; the
            // source X selects the column.
            Win32.SetDIBitsToDevice(hdc,
                bereich.X, bereich.Y, (uint)bereich.Breite, (uint)bereich.Hoehe,
                bereich.X, 0, 0, (uint)bereich.Hoehe,
                (byte*)pixel + ((long)bereich.Y * flaeche.Breite) * sizeof(int),
                &kopf, Win32.DIB_RGB_COLORS);
        }
    }

    internal static unsafe Win32.BITMAPINFOHEADER DibKopf(int breite, int zeilen) => new()
    {
        BiSize = (uint)sizeof(Win32.BITMAPINFOHEADER),
        BiWidth = breite, BiHeight = -zeilen, BiPlanes = 1, BiBitCount = 32, BiCompression = Win32.BI_RGB,
    };

    /// <summary>Die Größe gilt dem Inhaltsbereich; Rahmen und Titelleiste kommen
    /// für die Fenstergröße noch dazu.</summary>
    private void SetzeClientGroesse(Size einheiten)
    {
        (var b, var h) = Uebersetzer.InPixel(einheiten, Skalierung);
        var rahmen = new Win32.RECT { Right = b, Bottom = h };
        Win32.AdjustWindowRectExForDpi(ref rahmen, Win32.WS_OVERLAPPEDWINDOW, false,
            _exStil, Win32.GetDpiForWindow(_hwnd));
        Win32.SetWindowPos(_hwnd, 0, 0, 0,
            rahmen.Right - rahmen.Left, rahmen.Bottom - rahmen.Top,
            Win32.SWP_NOMOVE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        // The client size is read back after the call, because Windows may not apply the requested
        // size exactly; Groesse reflects the result.
        Win32.RECT kund;
        Win32.GetClientRect(_hwnd, out kund);
        Groesse = new Size((kund.Right - kund.Left) / Skalierung, (kund.Bottom - kund.Top) / Skalierung);
    }

    /// <summary>
    /// The lock guards the registration flag and the count of live windows, which all instances
    /// share.
    /// </summary>
    private static readonly object KlassenSperre = new();
    private static int _fensterZahl;
    private static bool _klasseRegistriert;

    /// <summary>
    /// Registers the class once and counts each window being created, so the class stays registered
    /// while any window uses it.
    /// </summary>
    private static void ReserviereKlasse()
    {
        lock (KlassenSperre)
        {
            if (!_klasseRegistriert) RegistriereKlasse();
            _fensterZahl++;
        }
    }

    /// <summary>Registriert die Fensterklasse mit der Fensterprozedur; läuft unter der Klassensperre.</summary>
    private static unsafe void RegistriereKlasse()
    {
        fixed (char* name = Klassenname)
        {
            var klasse = new Win32.WNDCLASSEXW
            {
                Groesse = (uint)sizeof(Win32.WNDCLASSEXW),
                Stil = Win32.CS_HREDRAW | Win32.CS_VREDRAW,
                Prozedur = &Fensterprozedur,
                Instanz = Win32.GetModuleHandleW(null),
                Zeiger = Win32.LoadCursorW(0, Win32.IDC_ARROW),
                Klassenname = name,
            };
            if (Win32.RegisterClassExW(in klasse) == 0)
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        _klasseRegistriert = true;
    }

    /// <summary>
    /// Decrements the shared count once per instance, however many release paths run.
    /// </summary>
    private void ZaehleAb()
    {
        lock (KlassenSperre)
        {
            if (_abgezaehlt) return;
            _abgezaehlt = true;
            _fensterZahl--;
        }
    }

    /// <summary>
    /// Unregisters the class only when no window is counted and the class is registered.
    /// </summary>
    private static void GibKlasseFrei()
    {
        lock (KlassenSperre)
        {
            if (_fensterZahl > 0 || !_klasseRegistriert) return;
            Win32.UnregisterClassW(Klassenname, Win32.GetModuleHandleW(null));
            _klasseRegistriert = false;
        }
    }

    /// <summary>
    /// Native code calls this directly, and exceptions must not cross that boundary; they are
    /// stored through MerkeAusnahme, and the message then goes to DefWindowProcW.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe nint Fensterprozedur(nint handle, uint msg, nuint wParam, nint lParam)
    {
        try
        {
            if (msg == Win32.WM_NCCREATE)
            {
                // WM_NCCREATE kommt noch während CreateWindowExW; das Handle hier schon merken.
                var halt = *(nint*)lParam;
                Win32.SetWindowLongPtrW(handle, Win32.GWLP_USERDATA, halt);
                ((WindowsFenster)GCHandle.FromIntPtr(halt).Target!)._hwnd = handle;
            }
            // After Schliesse clears the user data, the value is 0 and every later message goes
            // straight to DefWindowProcW.
            var referenz = Win32.GetWindowLongPtrW(handle, Win32.GWLP_USERDATA);
            if (referenz != 0 && GCHandle.FromIntPtr(referenz).Target is WindowsFenster fenster
                && fenster.Behandle(msg, wParam, lParam, out var ergebnis))
                return ergebnis;
        }
        catch (Exception e) { MerkeAusnahme(e); }
        return Win32.DefWindowProcW(handle, msg, wParam, lParam);
    }

    internal bool OleAblage => _ablage is not null;

    internal WindowsAblage? Ablage => _ablage;

    public void SetzeAblageziel(EingabeVerwaltung? ziel) => _ablageziel = ziel;

    /// <summary>
    /// Needs an STA thread and a successful OleInitialize. A failed registration balances OLE with
    /// OleUninitialize and returns false, so the constructor falls back to WM_DROPFILES.
    /// </summary>
    private unsafe bool RegistriereAblage()
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA || OleNativ.OleInitialize(0) < 0)
            return false;
        var ablage = new WindowsAblage(this);
        var ziel = ComInterfaceMarshaller<IOleAblageziel>.ConvertToUnmanaged(ablage);
        try
        {
            if (OleNativ.RegisterDragDrop(_hwnd, (nint)ziel) >= 0)
            {
                _ablage = ablage;
                return true;
            }
        }
        finally { ComInterfaceMarshaller<IOleAblageziel>.Free(ziel); }
        OleNativ.OleUninitialize();
        return false;
    }

    /// <summary>
    /// Revokes the drop target and balances the OleInitialize from RegistriereAblage; it does
    /// nothing when OLE was not used.
    /// </summary>
    private void GibAblageFrei()
    {
        if (_ablage is null) return;
        _ablage = null;
        OleNativ.RevokeDragDrop(_hwnd);
        OleNativ.OleUninitialize();
    }

    /// <summary>
    /// Turns an OLE drop callback into an Ablage input event and returns the drop target's effect
    /// masked by the allowed effects. The result is None on leave or when there is no target.
    /// </summary>
    internal DragDropEffects MeldeAblage(EingabeArt art, DataObject daten, uint tasten, Bildschirmpunkt lage, DragDropEffects erlaubt)
    {
        var punkt = new Win32.POINT { X = lage.X, Y = lage.Y };
        // Leave events carry no usable position, so the point is not converted.
        if (art != EingabeArt.AblageVerlassen) Win32.ScreenToClient(_hwnd, ref punkt);
        // An unusable scale falls back to 1, so the division cannot produce infinity or NaN.
        var skalierung = double.IsFinite(Skalierung) && Skalierung > 0 ? Skalierung : 1;
        var modifikatoren = ModifierKeys.Keine;
        // The bits of the OLE key state are mapped to modifiers.
        if ((tasten & 0x04) != 0) modifikatoren |= ModifierKeys.Umschalt;
        if ((tasten & 0x08) != 0) modifikatoren |= ModifierKeys.Strg;
        if ((tasten & 0x20) != 0) modifikatoren |= ModifierKeys.Alternativ;
        Eingabe?.Invoke(EingabeEreignis.Ablage(art, new Point(punkt.X / skalierung, punkt.Y / skalierung),
            daten, erlaubt, modifikatoren, Environment.TickCount64));
        var ziel = _ablageziel;
        if (ziel is null || art == EingabeArt.AblageVerlassen) return DragDropEffects.None;
        return (art == EingabeArt.Ablegen ? ziel.AblageErgebnis : ziel.AblageWirkung) & erlaubt;
    }

    public bool KannZiehenHinaus => _ablage is not null;

    /// <summary>
    /// Queues one outward drag and returns a task that completes once the drag ends.
    /// </summary>
    public Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt)
    {
        ArgumentNullException.ThrowIfNull(daten);
        PruefeThread();
        if (_ablage is null)
            throw new InvalidOperationException("Ziehen hinaus braucht OLE (einen STA-Faden).");
        if (_hinaus is not null)
            throw new InvalidOperationException("Es wird schon hinaus gezogen.");
        // Continuations run asynchronously, so they do not execute inside the window procedure
        // that completes the task.
        var ergebnis = new TaskCompletionSource<DragDropEffects>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the copy, move and link bits are kept.
        _hinaus = (daten, erlaubt & (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link), ergebnis);
        Win32.PostMessageW(_hwnd, WmZiehenHinaus, 0, 0);
        return ergebnis.Task;
    }

    /// <summary>
    /// Runs the modal OLE drag for the queued job and completes its task: with the masked effect on
    /// the success code, with None otherwise, or with the exception.
    /// </summary>
    internal unsafe void FuehreZiehenHinausAus()
    {
        const int DragDropGelungen = 0x40100;
        if (_hinaus is not { } auftrag) return;
        // The job is cleared before the drag, so a new request can be accepted afterwards.
        _hinaus = null;
        var kennung = Oledaten.MerkeEigene(auftrag.Daten);
        void* daten = null;
        void* quelle = null;
        try
        {
            daten = ComInterfaceMarshaller<IOleDatenobjekt>.ConvertToUnmanaged(new WindowsDatenobjekt(auftrag.Daten, kennung));
            quelle = ComInterfaceMarshaller<IOleZiehquelle>.ConvertToUnmanaged(new WindowsZiehquelle());
            // Mouse capture is released so the drag loop can follow the mouse.
            Win32.ReleaseCapture();
            var ergebnis = ZiehenDurchfuehren((nint)daten, (nint)quelle, (uint)auftrag.Erlaubt, out var wirkung);
            auftrag.Ergebnis.TrySetResult(ergebnis == DragDropGelungen
                ? (DragDropEffects)wirkung & auftrag.Erlaubt
                : DragDropEffects.None);
        }
        catch (Exception e) { auftrag.Ergebnis.TrySetException(e); }
        finally
        {
            // The COM wrappers are released and the data registration is undone even when the drag
            // throws.
            if (daten != null) ComInterfaceMarshaller<IOleDatenobjekt>.Free(daten);
            if (quelle != null) ComInterfaceMarshaller<IOleZiehquelle>.Free(quelle);
            Oledaten.VergissEigene();
        }
        // Das Loslassen der Taste geht im Ziehen unter; hier nachreichen.
        Win32.GetCursorPos(out var punkt);
        Win32.ScreenToClient(_hwnd, ref punkt);
        Eingabe?.Invoke(EingabeEreignis.Zeiger(EingabeArt.Loslassen, 1, ZeigerArt.Maus,
            new Point(punkt.X / Skalierung, punkt.Y / Skalierung), ZeigerTasten.Keine, ZeigerTasten.Links,
            Modifikatoren(), Environment.TickCount64, 0.5f));
    }

    /// <summary>
    /// Reads the dropped paths and their client-pixel drop point, always calls DragFinish, and
    /// sends an entry event followed by a drop event.
    /// </summary>
    private unsafe void VerarbeiteDateiablage(nint hdrop, long zeit)
    {
        var pfade = new List<string>();
        var punkt = new Win32.POINT();
        try
        {
            // The index uint.MaxValue asks for the number of files.
            var anzahl = Win32.DragQueryFileW(hdrop, uint.MaxValue, null, 0);
            Win32.DragQueryPoint(hdrop, out punkt);
            for (uint i = 0; i < anzahl && i < MaxAblageDateien; i++)
            {
                var laenge = Win32.DragQueryFileW(hdrop, i, null, 0);
                // Names that are empty or longer than 32767 characters are skipped; the buffer has
                // one extra slot for the NUL.
                if (laenge == 0 || laenge > 32767) continue;
                var puffer = new char[laenge + 1];
                fixed (char* zeiger = puffer)
                    laenge = Win32.DragQueryFileW(hdrop, i, zeiger, (uint)puffer.Length);
                if (laenge > 0)
                    pfade.Add(new string(puffer, 0, (int)Math.Min(laenge, (uint)(puffer.Length - 1))));
            }
        }
        finally { Win32.DragFinish(hdrop); }
        // A drop with no readable path raises no events.
        if (pfade.Count == 0) return;
        var (eintritt, ablage) = Uebersetzer.Ablage(pfade, new Point(punkt.X, punkt.Y), Skalierung, Modifikatoren(), zeit);
        Eingabe?.Invoke(eintritt);
        Eingabe?.Invoke(ablage);
    }

    /// <summary>
    /// Exceptions stored per thread while native code was calling in; WirfAusstehende rethrows them
    /// once control is back in managed code.
    /// </summary>
    [ThreadStatic] private static ExceptionDispatchInfo? _ausstehend;

    /// <summary>
    /// Rethrows the stored exception with its original stack and clears it, so each exception is
    /// thrown at most once.
    /// </summary>
    public static void WirfAusstehende()
    {
        var ausstehend = _ausstehend;
        _ausstehend = null;
        ausstehend?.Throw();
    }

    /// <summary>
    /// Keeps only the first exception for rethrowing; later ones go to SignalArgs, and any failure
    /// while reporting them is swallowed.
    /// </summary>
    internal static void MerkeAusnahme(Exception e)
    {
        if (_ausstehend is null) { _ausstehend = ExceptionDispatchInfo.Capture(e); return; }
        SignalArgs.Betrete();
        try { SignalArgs.MeldeEinmal(e); }
        catch { } finally { SignalArgs.Verlasse(); }
    }

    /// <summary>
    /// Returning true means the message is handled and ergebnis is the reply; false hands it on to
    /// DefWindowProcW.
    /// </summary>
    private bool Behandle(uint msg, nuint wParam, nint lParam, out nint ergebnis)
    {
        ergebnis = 0;
        var zeit = Environment.TickCount64;
        switch (msg)
        {
            case Win32.WM_PAINT:
                Male(zeit); return true;
            case Win32.WM_ERASEBKGND:
                ergebnis = 1; return true;   // das Bild deckt den ganzen Bereich
            case Win32.WM_SIZE:
                VerarbeiteGroesse((int)wParam, lParam); return true;
            case Win32.WM_MOVE:
                // Returns false so default processing still runs after the event.
                Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Lage, Groesse, Skalierung)); return false;
            case Win32.WM_DPICHANGED:
                if (lParam == 0) return true;
                // Die Skalierung vor der Rückmeldung setzen, damit Geaendert schon die
                // neue liest; die vorgeschlagene Lage gilt auch, wenn die Rückmeldung wirft.
                Skalierung = Uebersetzer.SkalierungAusDpi((uint)((nint)wParam & 65535));
                var vorschlag = Marshal.PtrToStructure<Win32.RECT>(lParam);
                try { Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Skalierung, Groesse, Skalierung)); }
                finally
                {
                    Win32.SetWindowPos(_hwnd, 0, vorschlag.Left, vorschlag.Top,
                        vorschlag.Right - vorschlag.Left, vorschlag.Bottom - vorschlag.Top,
                        Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
                }
                return true;
            case Win32.WM_DROPFILES:
                VerarbeiteDateiablage((nint)wParam, zeit); return true;
            case Win32.WM_SETFOCUS:
            case Win32.WM_KILLFOCUS:
                Geaendert?.Invoke(new FensterAenderung(msg == Win32.WM_SETFOCUS ? FensterAenderungsArt.Fokus : FensterAenderungsArt.Fokusverlust, Groesse, Skalierung)); return false;
            // Cancel from any handler keeps the window. Otherwise it is destroyed even when a
            // handler throws; returning true stops the default close.
            case Win32.WM_CLOSE:
                var antwort = new CancelEventArgs();
                try { SchliessenAngefragt?.Invoke(antwort); }
                finally
                {
                    if (!antwort.Cancel)
                    {
                        // Ohne Einspruch zerstören; WM_DESTROY gibt Halt und Objekt frei.
                        Win32.DestroyWindow(_hwnd);
                        GibKlasseFrei();
                    }
                }
                return true;
            case WmZiehenHinaus:
                FuehreZiehenHinausAus(); return true;
            case Win32.WM_DESTROY:
                // Ein noch ausstehendes Ziehen hinaus endet mit dem Fenster ohne
                // Wirkung, sonst wartete seine Aufgabe für immer.
                var ausstehendDrin = _hinaus;
                if (ausstehendDrin is not null) ausstehendDrin.Value.Ergebnis.TrySetResult(DragDropEffects.None);
                _hinaus = null;
                GibAblageFrei();
                // Returns false so the default destroy handling still runs after cleanup.
                Schliesse(); return false;
            case WmSetCursor:
                // The hit-test code is in the low word of lParam; outside the client area the
                // default cursor handling applies.
                var gewaehlt = ZeigerFuer((short)((long)lParam & 0xFFFF));
                if (gewaehlt is null) return false;
                WindowsZeiger.SetCursor(gewaehlt.Value);
                ergebnis = 1; return true;
            case WmGetObject:
                var bruecke = _uia;
                if (bruecke is null) return false;
                ergebnis = bruecke.Antworte(wParam, lParam);
                // A zero reply from the bridge lets the default handler answer.
                return ergebnis != 0;
            case Win32.WM_KEYDOWN:
            case Win32.WM_KEYUP:
            case Win32.WM_SYSKEYDOWN:
            case Win32.WM_SYSKEYUP:
                // While the pipette is active, a key-down with this key code cancels it and is not
                // passed on as input.
                if (msg == Win32.WM_KEYDOWN && wParam == 0x1B && _pipette is { Aktiv: true })
                {
                    _pipette.Abbrechen();
                    return true;
                }
                if (Uebersetzer.Tastatur(msg, wParam, lParam, Modifikatoren(), zeit, out var tasteneingabe))
                    Eingabe?.Invoke(tasteneingabe);
                // System keys are still passed to default handling, so the system's own keyboard
                // handling keeps working.
                return msg is Win32.WM_KEYDOWN or Win32.WM_KEYUP;
            case Win32.WM_IME_SETCONTEXT:
                // Die Komposition zeigt die Anwendung selbst; Windows soll sein Fenster dafür nicht zeigen.
                ergebnis = Win32.DefWindowProcW(_hwnd, msg, wParam, (nint)(lParam & ~0x80000000L));
                return true;
            case Win32.WM_IME_STARTCOMPOSITION:
            case Win32.WM_IME_COMPOSITION:
            case Win32.WM_IME_ENDCOMPOSITION:
                VerarbeiteIme(msg, lParam, zeit); return true;
            case Win32.WM_CHAR:
                // The buffer joins a UTF-16 surrogate pair; it returns how many text events to
                // send: 0, 1 or 2.
                var einheiten = _zeichen.Nimm((char)wParam, out var vorn, out var hinten);
                if (einheiten >= 1) Eingabe?.Invoke(EingabeEreignis.Text(vorn, Modifikatoren(), zeit));
                if (einheiten == 2) Eingabe?.Invoke(EingabeEreignis.Text(hinten, Modifikatoren(), zeit));
                return true;
            case Win32.WM_POINTERUPDATE:
            case Win32.WM_POINTERDOWN:
            case Win32.WM_POINTERUP:
            case Win32.WM_POINTERLEAVE:
            case Win32.WM_POINTERCAPTURECHANGED:
                return VerarbeiteZeiger(msg, wParam, zeit);
            case Win32.WM_MOUSEWHEEL:
            case Win32.WM_MOUSEHWHEEL:
            case Win32.WM_POINTERWHEEL:
            case Win32.WM_POINTERHWHEEL:
                // Das Rad kommt mit Bildschirmkoordinaten.
                var punkt = new Win32.POINT { X = (short)((long)lParam & 0xFFFF), Y = (short)((long)lParam >> 16 & 0xFFFF) };
                Win32.ScreenToClient(_hwnd, ref punkt);
                if (Uebersetzer.Rad(msg, wParam, new Point(punkt.X, punkt.Y), Skalierung, Modifikatoren(), zeit, out var radereignis))
                    Eingabe?.Invoke(radereignis);
                return true;
            case Win32.WM_MOUSEMOVE:
            case Win32.WM_LBUTTONDOWN:
            case Win32.WM_LBUTTONUP:
            case Win32.WM_RBUTTONDOWN:
            case Win32.WM_RBUTTONUP:
            case Win32.WM_MBUTTONDOWN:
            case Win32.WM_MBUTTONUP:
            case Win32.WM_XBUTTONDOWN:
            case Win32.WM_XBUTTONUP:
            case Win32.WM_MOUSELEAVE:
                VerarbeiteMaus(msg, wParam, lParam, zeit);
                // X-button messages also go to default handling.
                return msg is not (Win32.WM_XBUTTONDOWN or Win32.WM_XBUTTONUP);
            case Win32.WM_DWMCOLORIZATIONCOLORCHANGED:
            case Win32.WM_SETTINGCHANGE:
                SystemGeaendert?.Invoke(); return false;
            case Win32.WM_INITMENUPOPUP:
                // A nonzero high word of lParam marks the system menu.
                if ((short)(((long)lParam & 0xFFFF0000) >> 16) != 0) FuelleSystemmenue((nint)wParam);
                return false;
            case Win32.WM_SYSCOMMAND:
                // IDs at or above 0xF000 are the system's own commands, and the low four bits must
                // be zero; the remaining bits, shifted by four, give the entry ID. Example: 0x0050
                // gives entry 5.
                if (((nint)wParam & 0x0F) == 0 && wParam < 0xF000)
                {
                    var eintrag = NativesMenue.Finde(_systemPlan, (int)(wParam >> 4));
                    if (eintrag is not null) { eintrag.Waehle(); return true; }
                }
                return false;
            case WmCaptureChanged:
                // Ein anderes Fenster hat die Maus gefangen; die Geste endet an der
                // zuletzt gemerkten Lage.
                // lParam is the new capture owner: a second button's SetCapture on this window
                // names this window itself and ends nothing.
                if (_fangMaus && lParam != _hwnd) { _fangMaus = false; Eingabe?.Invoke(EingabeEreignis.Zeiger(EingabeArt.AbbruchGeste, 1, ZeigerArt.Maus, _letzteMaus, ZeigerTasten.Keine, ZeigerTasten.Keine, Modifikatoren(), zeit, 0)); }
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Paints once per WM_PAINT. EndPaint and resetting the paint DC happen even if the frame
    /// callback throws.
    /// </summary>
    private void Male(long zeit)
    {
        var malzeug = new Win32.PAINTSTRUCT();
        _paintDc = Win32.BeginPaint(_hwnd, out malzeug);
        try
        {
            // Steht ein Bild an, zeichnet der Takt über ZeigeBereiche in diesen DC;
            // fordert er gleich das nächste an, auf die Komposition warten. Sonst
            // füllt die letzte Fläche den verlangten Bereich.
            if (_angefordert)
            {
                _angefordert = false;
                BildTakt?.Invoke(zeit);
                // A new request made during the callback has already invalidated the window again,
                // so another WM_PAINT follows; DwmFlush paces the loop.
                if (_angefordert) { Win32.DwmFlush(); return; }
            }
            else if (_letzte is { } flaeche)
            {
                // The update rectangle from BeginPaint is redrawn from the last surface without a
                // new frame.
                var rechteck = malzeug.RcPaint;
                Blitte(_paintDc, flaeche, new PixelRechteck(rechteck.Left, rechteck.Top, rechteck.Right - rechteck.Left, rechteck.Bottom - rechteck.Top));
            }
        }
        finally
        {
            Win32.EndPaint(_hwnd, in malzeug);
            _paintDc = 0;
        }
    }

    /// <summary>
    /// Updates the state and the client size from WM_SIZE and reports the change. Minimizing keeps
    /// the previous Groesse.
    /// </summary>
    private void VerarbeiteGroesse(int art, nint lParam)
    {
        var vorher = _zustand;
        if (art == Win32.SIZE_MINIMIZED)
        {
            _zustand = WindowState.Minimiert;
            // The requested state follows only real state changes, so a plain resize does not
            // overwrite a request.
            if (_zustand != vorher) _gewuenscht = _zustand;
            Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Minimiert, Groesse, Skalierung));
            return;
        }
        Groesse = Uebersetzer.GroesseAusWmSize(lParam, Skalierung);
        _zustand = _vollbild ? WindowState.Vollbild
            : art == Win32.SIZE_MAXIMIZED ? WindowState.Maximiert : WindowState.Normal;
        if (_zustand != vorher) _gewuenscht = _zustand;
        // Example: moving from Normal to SIZE_MAXIMIZED reports Maximiert; a resize in an
        // unchanged state reports Groesse.
        var was = _zustand == vorher ? FensterAenderungsArt.Groesse
            : _zustand == WindowState.Maximiert ? FensterAenderungsArt.Maximiert
            : _zustand == WindowState.Vollbild ? FensterAenderungsArt.Zustand
            : FensterAenderungsArt.Wiederhergestellt;
        Geaendert?.Invoke(new FensterAenderung(was, Groesse, Skalierung));
    }

    /// <summary>
    /// Translates one IME message into at most three events. The IME context is held only for
    /// WM_IME_COMPOSITION and only during the translation.
    /// </summary>
    private void VerarbeiteIme(uint msg, nint lParam, long zeit)
    {
        var ereignisse = _imeEreignisse;
        var kontext = msg == Win32.WM_IME_COMPOSITION ? Win32.ImmGetContext(_hwnd) : 0;
        int anzahl;
        try
        {
            _ime.Kontext = kontext;
            anzahl = Uebersetzer.Ime(msg, lParam, _ime, ref _komponiert, zeit, ereignisse);
        }
        finally
        {
            _ime.Kontext = 0;
            if (kontext != 0) Win32.ImmReleaseContext(_hwnd, kontext);
        }
        ExceptionDispatchInfo? ausstehendWurf = null;
        // Every event is dispatched even if a handler throws; the first exception is rethrown
        // afterwards, and later ones are stored.
        for (var i = 0; i < anzahl; i++)
        try { Eingabe?.Invoke(ereignisse[i]); }
        catch (Exception e) { if (ausstehendWurf is null) ausstehendWurf = ExceptionDispatchInfo.Capture(e); else MerkeAusnahme(e); }
        ausstehendWurf?.Throw();
    }

    /// <summary>Alles, was den Zeiger ausmacht, kommt aus der Pointer-API; der Druck
    /// eines Stifts aus seiner Stiftinfo.</summary>
    private bool VerarbeiteZeiger(uint msg, nuint wParam, long zeit)
    {
        // The pointer ID is in the low word of wParam.
        var zeiger = (uint)((nint)wParam & 0xFFFF);
        if (!Win32.GetPointerInfo(zeiger, out var info))
        {
            // Verlassen und Fangverlust müssen auch ohne Zeigerinfo ankommen.
            if (msg is not (Win32.WM_POINTERLEAVE or Win32.WM_POINTERCAPTURECHANGED)) return false;
            info = new Win32.POINTER_INFO();
        }
        var punkt = info.PtPixelLocation;
        Win32.ScreenToClient(_hwnd, ref punkt);
        var beruehrung = (info.PointerFlags & Win32.POINTER_FLAG_INCONTACT) != 0;
        // Without pen data, pressure is 0.5 in contact and 0 when hovering.
        var druck = beruehrung ? 0.5f : 0f;
        if (info.PointerType == Win32.PT_PEN && Win32.GetPointerPenInfo(zeiger, out var stift))
            druck = Uebersetzer.Stiftdruck(stift.PenMask, stift.Pressure, beruehrung);
        if (Uebersetzer.Zeiger(msg, zeiger, info.PointerType, info.PointerFlags, info.ButtonChangeType,
            new Point(punkt.X, punkt.Y), Skalierung, Modifikatoren(), zeit, druck, out var ereignis))
            Eingabe?.Invoke(ereignis);
        return true;
    }

    /// <summary>
    /// Keeps leave tracking armed, updates mouse capture for gestures, and raises the translated
    /// mouse event.
    /// </summary>
    private unsafe void VerarbeiteMaus(uint msg, nuint wParam, nint lParam, long zeit)
    {
        if (msg == Win32.WM_MOUSELEAVE) _verfolgtMaus = false;
        else if (!_verfolgtMaus)
        {
            // Windows meldet das Verlassen nur einmal; danach neu anfordern.
            var anforderung = new Win32.TRACKMOUSEEVENT
            {
                CbSize = (uint)sizeof(Win32.TRACKMOUSEEVENT),
                DwFlags = Win32.TME_LEAVE,
                HwndTrack = _hwnd,
            };
            _verfolgtMaus = Win32.TrackMouseEvent(ref anforderung);
        }
        if (!Uebersetzer.Maus(msg, wParam, lParam, Skalierung, Modifikatoren(), zeit, out var mausereignis)) return;
        // This is the position a later capture loss reports as the end of the gesture.
        _letzteMaus = mausereignis.Position;
        // Beim Drücken die Maus fangen, damit die Geste auch außerhalb des Fensters
        // ankommt; erst wenn keine Taste mehr gedrückt ist, wieder freigeben.
        if (mausereignis.Art == EingabeArt.Druecken) { _fangMaus = true; Win32.SetCapture(_hwnd); }
        else if (mausereignis.Art == EingabeArt.Loslassen && mausereignis.Tasten == ZeigerTasten.Keine
            && _fangMaus) { _fangMaus = false; Win32.ReleaseCapture(); }
        Eingabe?.Invoke(mausereignis);
    }

    public void SetzeCursor(Cursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        PruefeThread();
        if (_hwnd == 0) return;
        // Setze stores the cursor and returns the native handle that WM_SETCURSOR will use from
        // now on.
        var aktuell = _zeiger.Setze(cursor);
        // Liegt die Maus im Fenster, gleich setzen; sonst übernimmt WM_SETCURSOR.
        if (_verfolgtMaus) WindowsZeiger.SetCursor(aktuell);
    }

    /// <summary>
    /// Read only when the pipette is first created; setting it afterwards does not affect an
    /// existing pipette.
    /// </summary>
    internal IBildschirmZugriff? PipettenZugriff { get; set; }
    private WindowsPipette Pipettenweg => _pipette ??= new WindowsPipette(PipettenZugriff);

    bool IPipette.KannWaehlen => _hwnd != 0;

    Task<Color?> IPipette.WaehleAsync(CancellationToken abbruch)
        => _hwnd != 0 ? Pipettenweg.WaehleAsync(abbruch) : Task.FromResult<Color?>(null);

    bool IDruckdienst.KannDrucken => _hwnd != 0;

    /// <summary>
    /// Works synchronously and returns a completed task. A cancellation before the dialog gives a
    /// cancelled task; false means no window or a cancelled dialog.
    /// </summary>
    Task<bool> IDruckdienst.DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch)
    {
        ArgumentNullException.ThrowIfNull(auftrag); if (abbruch.IsCancellationRequested) return Task.FromCanceled<bool>(abbruch);
        PruefeThread();
        if (_hwnd == 0) return Task.FromResult(false);
        var dc = WindowsDruckdialog.Zeige(_hwnd);
        if (dc == 0) return Task.FromResult(false);
        try { return Task.FromResult(WindowsDrucker.Drucke(auftrag, dc, new WindowsGdiDruck(), abbruch)); }
        catch (OperationCanceledException) { return Task.FromCanceled<bool>(abbruch.IsCancellationRequested ? abbruch : new CancellationToken(true)); }
        catch (Exception e) { return Task.FromException<bool>(e); }
        finally { WindowsGdiDruck.DeleteDC(dc); }
    }

    /// <summary>Der Zeiger gilt nur im Inhaltsbereich, den das Trefferergebnis nennt.</summary>
    internal nint? ZeigerFuer(int trefferTest) => trefferTest == HtClient ? _zeiger.Aktuell : null;

    /// <summary>
    /// Runs once, from WM_DESTROY. It disconnects the bridge, releases the class count, detaches
    /// the window procedure from this object, frees the handle and finally reports Geschlossen.
    /// </summary>
    private void Schliesse()
    {
        if (_geschlossen) return;
        _geschlossen = true;
        _zeiger.Dispose();
        _uia?.Trenne(); _uia = null;
        ZaehleAb();
        Win32.SetWindowLongPtrW(_hwnd, Win32.GWLP_USERDATA, 0);
        _hwnd = 0;
        _selbst.Free();
        Geaendert?.Invoke(new FensterAenderung(FensterAenderungsArt.Geschlossen, Groesse, Skalierung));
    }

    /// <summary>Die Umschalttasten, wie sie zur laufenden Nachricht standen.</summary>
    private static ModifierKeys Modifikatoren()
    {
        var erg = ModifierKeys.Keine;
        // A negative GetKeyState value means the key was down when the current message was
        // generated.
        if (Win32.GetKeyState(16) < 0) erg |= ModifierKeys.Umschalt;
        if (Win32.GetKeyState(17) < 0) erg |= ModifierKeys.Strg;
        if (Win32.GetKeyState(18) < 0) erg |= ModifierKeys.Alternativ;
        if (Win32.GetKeyState(91) < 0 || Win32.GetKeyState(92) < 0) erg |= ModifierKeys.Logo;
        return erg;
    }

    /// <summary>
    /// Reads composition strings from the IME context that VerarbeiteIme sets for the duration of a
    /// translation.
    /// </summary>
    private sealed class ImeLeser : IImeLeser
    {
        public nint Kontext { get; set; }

        public unsafe string Lese(uint art)
        {
            if (Kontext == 0) return "";
            // The first call asks for the size in bytes, which is converted to characters and
            // capped at the 4096-character stack buffer.
            var bytes = Win32.ImmGetCompositionStringW(Kontext, art, null, 0);
            if (bytes <= 0) return "";
            var einheiten = Math.Min(bytes / sizeof(char), 4096);
            var roh = stackalloc char[4096];
            bytes = Win32.ImmGetCompositionStringW(Kontext, art, roh, (uint)(einheiten * sizeof(char)));
            // The capped span is passed along with the full character count, so KompositionsText
            // can see that the string was cut.
            return bytes > 0 ? Uebersetzer.KompositionsText(new ReadOnlySpan<char>(roh, einheiten), bytes / sizeof(char), einheiten) : "";
        }

        /// <summary>
        /// Returns -1 when no context is set.
        /// </summary>
        public unsafe int Cursor()
            => Kontext == 0 ? -1 : Win32.ImmGetCompositionStringW(Kontext, Win32.GCS_CURSORPOS, null, 0);
    }
}
