using System.Runtime.Versioning;
using System.Runtime.InteropServices;

using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Die Pipette als <c>WH_MOUSE_LL</c>-Haken: der nächste Linksklick liest die Farbe des Bildschirmpunkts,
/// ein Rechtsklick bricht ab.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsPipette {
    public const uint WmLButtonDown = 0x0201;
    public const uint WmLButtonUp = 0x0202;
    public const uint WmRButtonDown = 0x0204;
    public const uint WmRButtonUp = 0x0205;

    private readonly IBildschirmZugriff _zugriff;
    private TaskCompletionSource<Color?>? _offen;
    /// <summary>
    /// The release message still to swallow after a handled click; 0 when none is pending.
    /// </summary>
    private uint _schlucke;

    /// <param name="zugriff">Der Bildschirmzugriff; ohne Angabe der echte über Win32.</param>
    public WindowsPipette(IBildschirmZugriff? zugriff = null) =>
        _zugriff = zugriff ?? new EchterZugriff();

    /// <summary>Läuft gerade eine Wahl?</summary>
    public bool Aktiv => _offen is not null;

    /// <summary>Wählt die Farbe unter dem nächsten Klick auf den Bildschirm.</summary>
    public Task<Color?> WaehleAsync(CancellationToken abbruch) {
        if (abbruch.IsCancellationRequested) {
            return Task.FromCanceled<Color?>(abbruch);
        }
        if (_offen is not null) {
            // Es läuft schon eine Wahl.
            return Task.FromResult<Color?>(null);
        }

        TaskCompletionSource<Color?> offen = new();
        // Set before the hook is installed, because the hook callback reads _offen.
        _offen = offen;
        if (!_zugriff.Haken(Maus)) {
            _offen = null;
            return Task.FromException<Color?>(
                new InvalidOperationException($"Der Maushaken liess sich nicht einhängen (Fehler {Marshal.GetLastPInvokeError()})."));
        }

        if (abbruch.CanBeCanceled) {
            // The hook and its state belong to the thread that started the choice; a token
            // cancelled on another thread posts the cancellation to that thread's context.
            SynchronizationContext? faden = SynchronizationContext.Current;
            void Abbruch() {
                // Ignores a late cancellation after this choice already ended or a newer one
                // started.
                if (!ReferenceEquals(_offen, offen)) {
                    return;
                }
                Beende();
                _ = offen.TrySetCanceled(abbruch);
            }
            CancellationTokenRegistration anmeldung = abbruch.Register(() => {
                if (faden is null || faden == SynchronizationContext.Current) {
                    Abbruch();
                } else {
                    faden.Post(_ => Abbruch(), null);
                }
            });
            // Disposes the registration whenever the task finishes, on any path.
            _ = offen.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }
        return offen.Task;
    }

    /// <summary>Bricht eine laufende Wahl von außen ab.</summary>
    public bool Abbrechen() {
        TaskCompletionSource<Color?>? offen = _offen;
        if (offen is null) {
            return false;
        }
        Beende();
        _ = offen.TrySetResult(null);
        return true;
    }

    /// <summary>Der Haken: linke Taste wählt, rechte bricht ab, der Rest gehört dem Programm.</summary>
    private bool Maus(uint nachricht, int x, int y) {
        // The matching button-up is swallowed too, so the application never sees a lone release.
        // The hook stays installed until then and is removed here once no choice is open.
        if (nachricht == _schlucke) {
            // Das Loslassen zum verschluckten Klick gehört noch der Wahl; danach darf der Haken gehen.
            _schlucke = 0;
            if (_offen is null) {
                _zugriff.Loese();
            }
            return true;
        }
        TaskCompletionSource<Color?>? offen = _offen;
        if (offen is null) {
            return false;
        }
        switch (nachricht) {
            case WmLButtonDown: {
                uint farbe = _zugriff.Pixel(x, y);
                _schlucke = WmLButtonUp;
                _offen = null;
                // GetPixel returns a COLORREF (red in the low byte); uint.MaxValue means no device
                // context or CLR_INVALID, which gives null.
                _ = offen.TrySetResult(farbe == uint.MaxValue ? null : Color.FromRgb((byte)farbe, (byte)(farbe >> 8), (byte)(farbe >> 16)));
                return true;
            }
            case WmRButtonDown:
                _schlucke = WmRButtonUp;
                _offen = null;
                _ = offen.TrySetResult(null);
                return true;
            default:
                return false;
        }
    }

    private void Beende() {
        _offen = null;
        // While a release is still pending the hook must stay so it can swallow it; Maus removes
        // it afterwards.
        if (_schlucke == 0) {
            _zugriff.Loese();
        }
    }

    /// <summary>Der echte Zugriff über Win32.</summary>
    private sealed partial class EchterZugriff : IBildschirmZugriff {
        private const int WhMouseLl = 14;

        /// <summary>
        /// Per thread, because the static hook procedure has no instance; low-level hooks call back
        /// on the installing thread.
        /// </summary>
        [ThreadStatic]
        private static Func<uint, int, int, bool>? _beiMaus;

        private nint _haken;

        [LibraryImport("user32.dll")]
        private static partial int UnhookWindowsHookEx(nint haken);

        [LibraryImport("user32.dll")]
        private static partial nint CallNextHookEx(nint haken, int code, nuint wParam, nint lParam);

        [LibraryImport("gdi32.dll")]
        private static partial uint GetPixel(nint dc, int x, int y);

        [LibraryImport("user32.dll", SetLastError = true)]
        private static partial nint SetWindowsHookExW(int art, nint prozedur, nint modul, uint thread);

        public unsafe bool Haken(Func<uint, int, int, bool> maus) {
            // An installed hook only gets the new callback.
            if (_haken == 0) {
                _haken = SetWindowsHookExW(WhMouseLl, (nint)(delegate* unmanaged<int, nuint, nint, nint>)&Hakenprozedur,
                    Win32.GetModuleHandleW(null), 0);
                if (_haken == 0) {
                    return false;
                }
            }
            _beiMaus = maus;
            return true;
        }

        public void Loese() {
            if (_haken == 0) {
                return;
            }
            _ = UnhookWindowsHookEx(_haken);
            _haken = 0;
            _beiMaus = null;
        }

        public uint Pixel(int x, int y) {
            nint dc = Win32.GetDC(0);
            if (dc == 0) {
                return uint.MaxValue;
            }
            try {
                return GetPixel(dc, x, y);
            } finally {
                _ = Win32.ReleaseDC(0, dc);
            }
        }

        [UnmanagedCallersOnly]
        private static unsafe nint Hakenprozedur(int code, nuint wParam, nint lParam) {
            try {
                if (code >= 0 && _beiMaus is { } maus) {
                    int* punkt = (int*)lParam; // MSLLHOOKSTRUCT: der Punkt als erstes Feld
                    // Returning nonzero keeps the message from the next hooks and the target
                    // window.
                    if (maus((uint)wParam, punkt[0], punkt[1])) {
                        return 1;
                    }
                }
            } catch (Exception ausnahme) {
                // An exception must not cross the unmanaged boundary; it is stored and rethrown
                // later from the loop.
                WindowsFenster.MerkeAusnahme(ausnahme);
            }
            return CallNextHookEx(0, code, wParam, lParam);
        }
    }
}
