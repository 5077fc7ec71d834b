/*
 * Creates native windows and counts how many are still open, and runs a loop that alternates
 * dispatcher work with draining the Win32 message queue. Starte prepares the process, registers a
 * taskbar service, takes a first reading of the system appearance and calls the start callback
 * before looping. The loop ends on WM_QUIT, which is posted once the count of open windows falls
 * back to zero. Window events and the cached reading in _darstellung let the host raise its change
 * event only when the appearance really differs. Systemdarstellung gathers accent colour, dark
 * mode, high contrast, font and animations from DWM, the registry and system parameters.
 */
using System.Runtime.Versioning;

using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts;
using Wellavik.UI.Hosts.Plattform;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Der Windows-Host: erzeugt Fenster, betreibt die Nachrichtenschleife neben dem Dispatcher und liest die
/// Systemdarstellung. Schaltet beim Start die DPI-Wahrnehmung pro Monitor (V2).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHost : IWellavikHost, IFensterHost {
    /// <summary>
    /// Incremented per created window and decremented on its close event; zero both posts WM_QUIT
    /// and stops the loop in Starte, so a start callback that opens no window skips the loop
    /// entirely.
    /// </summary>
    private int _offen;
    private SystemDarstellung _darstellung;

    /// <summary>Die Systemdarstellung hat sich geändert.</summary>
    public event Action<SystemDarstellung>? SystemDarstellungGeaendert;

    /// <inheritdoc />
    public IHostWindow ErzeugeFenster(FensterOptionen optionen) {
        WindowsFenster fenster = new(optionen);
        _offen++;
        fenster.SystemGeaendert += PruefeSystemDarstellung;
        fenster.Geaendert += aenderung => {
            if (aenderung.Art == FensterAenderungsArt.Geschlossen) {
                // With two windows, the first close leaves 1; the second leaves 0 and posts the
                // quit message.
                if (--_offen == 0) {
                    Win32.PostQuitMessage(0);
                }
            }
            if (aenderung.Art == FensterAenderungsArt.Farben) {
                PruefeSystemDarstellung();
            }
        };
        return fenster;
    }

    /// <inheritdoc />
    public SystemDarstellung LeseSystemDarstellung() => _darstellung = Systemdarstellung.Lies();

    /// <inheritdoc />
    public void Starte(Action anwendungsStart) {
        ArgumentNullException.ThrowIfNull(anwendungsStart);
        Win32.SetProcessDpiAwarenessContext(Win32.PerMonitorAwareV2);
        Win32.EnableMouseInPointer(true);

        // Only a dispatcher created here is disposed in the finally block; an existing one stays
        // with its owner.
        Dispatcher? eigenerDispatcher = Dispatcher.Aktuell is null ? Dispatcher.Erzeuge() : null;
        Dispatcher dispatcher = Dispatcher.Aktuell!;
        WindowsTaskleiste? taskleiste = null;
        try {
            taskleiste = new WindowsTaskleiste();
            TrayIcon.Dienst = taskleiste;
            // Sets the baseline that PruefeSystemDarstellung compares against, so the first window
            // event does not report a change from the default value.
            _darstellung = Systemdarstellung.Lies();
            anwendungsStart();
            WindowsFenster.WirfAusstehende();

            // The dispatcher's wait handle is passed to MsgWaitForMultipleObjectsEx, so newly
            // queued work wakes the sleeping loop as input does.
            IntPtr signal = dispatcher.Signal.SafeWaitHandle.DangerousGetHandle();
            while (_offen > 0 && EineRunde(dispatcher, signal)) { }
        } finally {
            // Nur zurücksetzen, wenn der Dienst noch der eigene ist.
            if (ReferenceEquals(TrayIcon.Dienst, taskleiste)) {
                TrayIcon.Dienst = null;
            }
            taskleiste?.Dispose();
            eigenerDispatcher?.Dispose();
        }
    }

    /// <summary>Eine Runde der Schleife: Dispatcher, anstehende Nachrichten, dann Warten auf Arbeit.</summary>
    internal unsafe bool EineRunde(Dispatcher dispatcher, IntPtr signal) {
        // Queued dispatcher work runs before any window message in each round.
        dispatcher.Abarbeiten();
        WindowsFenster.WirfAusstehende();

        // PmRemove drains messages without blocking; waiting happens only after the queue is
        // empty.
        while (Win32.PeekMessageW(out Win32.MSG msg, 0, 0, 0, Win32.PmRemove)) {
            if (msg.Message == Win32.WmQuit) {
                WindowsFenster.WirfAusstehende();
                return false;
            }
            Win32.TranslateMessage(in msg);
            _ = Win32.DispatchMessageW(in msg);
            WindowsFenster.WirfAusstehende();
            // Nach dem Zeichnen zuerst wieder die Queue.
            if (msg.Message == 0x000F) { // WM_PAINT
                return true;
            }
        }

        // Schlafen, bis die Queue oder eine Nachricht Arbeit bringt.
        if (dispatcher.Anzahl == 0 && _offen > 0 && Win32.MsgWaitForMultipleObjectsEx(
                1, &signal, uint.MaxValue, 0x1CFF /* QS_ALLINPUT */, Win32.MwmoInputAvailable) == uint.MaxValue) {
            // uint.MaxValue is the wait's failure result; the last P/Invoke error becomes the
            // exception code.
            throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
        }
        return true;
    }

    /// <summary>Liest die Systemdarstellung neu und meldet sie, wenn sie sich geändert hat.</summary>
    private void PruefeSystemDarstellung() {
        SystemDarstellung neu = Systemdarstellung.Lies();
        if (neu == _darstellung) {
            return;
        }
        _darstellung = neu;
        Ausnahmefalle.Rufe(SystemDarstellungGeaendert, neu);
    }
}

/// <summary>Liest Akzentfarbe, Hell/Dunkel, hohen Kontrast, Schrift und Animationen des Systems.</summary>
[SupportedOSPlatform("windows")]
internal static class Systemdarstellung {
    private const uint RrfRtRegDword = 0x0000_0010;
    private static readonly nint HkeyCurrentUser = unchecked((nint)0x8000_0001);

    public static SystemDarstellung Lies() {
        // On success the colour's bytes 16, 8 and 0 become red, green and blue, so 0xC4336699
        // gives 0x33, 0x66, 0x99 and the top byte is dropped; on failure a fixed colour is used.
        Color akzent = Win32.DwmGetColorizationColor(out uint wert, out _) == 0
            ? Color.FromRgb((byte)(wert >> 16), (byte)(wert >> 8), (byte)wert)
            : Color.FromRgb(0x00, 0x78, 0xD4);

        // Buffer size in bytes for one DWORD, passed by reference as the call requires.
        uint groesse = 4;
        // Dark only when the value is read and equals 0; a missing value or failed read means
        // light.
        bool dunkel = Win32.RegGetValueW(
            HkeyCurrentUser,
            "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize",
            "AppsUseLightTheme", RrfRtRegDword, out _, out uint daten, ref groesse) == 0 && daten == 0;

        // The structure size must be set before the call or the query fails.
        Win32.HIGHCONTRASTW hc = new() { CbSize = (uint)System.Runtime.CompilerServices.Unsafe.SizeOf<Win32.HIGHCONTRASTW>() };
        bool kontrast = Win32.SystemParametersInfoW(Win32.SpiGetHighContrast, hc.CbSize, ref hc, 0)
            && (hc.DwFlags & Win32.HcfHighContrastOn) != 0;

        string schrift = Environment.OSVersion.Version.Build >= 22000 ? "Segoe UI Variable" : "Segoe UI";
        global::Wellavik.UI.Themes.Systemfarben? systemfarben = kontrast
            ? Kontrastfarben(Win32.GetSysColor)
            : null;
        bool animationen = Win32.SystemParametersInfoBool(Win32.SpiGetClientAreaAnimation, 0, out bool an, 0) && an;
        // In high contrast the palette's own dark flag overrides the registry setting.
        return new SystemDarstellung(akzent, systemfarben?.IstDunkel ?? dunkel, kontrast, schrift, systemfarben, animationen);
    }

    /// <summary>Die Systemfarbe-zu-Palette-Zuordnung an der einen Stelle, die sie braucht.</summary>
    internal static global::Wellavik.UI.Themes.Systemfarben Kontrastfarben(Func<int, uint> systemfarbe) => new(
        Fenster: AusColorref(systemfarbe(Win32.ColorWindow)),
        Text: AusColorref(systemfarbe(Win32.ColorWindowtext)),
        Markierung: AusColorref(systemfarbe(Win32.ColorHighlight)),
        MarkierungsText: AusColorref(systemfarbe(Win32.ColorHighlighttext)),
        Knopf: AusColorref(systemfarbe(Win32.ColorBtnface)),
        KnopfUmrandung: AusColorref(systemfarbe(Win32.ColorBtnText)),
        Hyperlink: AusColorref(systemfarbe(Win32.ColorHotlight)),
        GesperrterText: AusColorref(systemfarbe(Win32.ColorGraytext)));

    /// <summary>
    /// COLORREF keeps red in the low byte, the reverse of the colorization order: 0x00996633 gives
    /// 0x33, 0x66, 0x99.
    /// </summary>
    internal static Color AusColorref(uint wert) => Color.FromRgb((byte)wert, (byte)(wert >> 8), (byte)(wert >> 16));
}
