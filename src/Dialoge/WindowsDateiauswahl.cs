/*
 * Runs each open, save or folder dialog on its own background STA thread and hands back the chosen
 * paths as a task. Each public method validates its options, builds a Dialogplan and passes a
 * dialog factory to Laufe. Laufe creates, configures and shows the dialog, then completes a
 * TaskCompletionSource from that thread. Cancellation is checked before and after showing. A
 * registered callback closes the thread's visible windows, so a blocking Zeige returns.
 */
namespace Wellavik.UI.Hosts.Windows.Dialoge;

using System.Runtime.InteropServices;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Windows;

/// <summary>windows implementierung der dateiauswahl, jede anrufung laeuft im eigenen sta-faden.</summary>
internal sealed partial class WindowsDateiauswahl : IDateiauswahl
{
    private nint besitzerFenster;

    public WindowsDateiauswahl(nint besitzer) => besitzerFenster = besitzer;

    public bool KannOeffnen => true;
    public bool KannSpeichern => true;
    public bool KannOrdnerWaehlen => true;

    public async Task<IReadOnlyList<Datei>> OeffneAsync(DateiOeffnenOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        var pfade = await Laufe(Comdialog.ErzeugeOeffnen, Dateidialogplan.Oeffnen(o), o.Mehrfach, abbruch).ConfigureAwait(true);

        return [.. pfade.Select(p => new Pfaddatei(p))];
    }

    public async Task<Datei?> SpeichereAsync(DateiSpeichernOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        var pfade = await Laufe(Comdialog.ErzeugeSpeichern, Dateidialogplan.Speichern(o), false, abbruch).ConfigureAwait(true);
        // Only the first returned path is used, and an empty list yields null.
        return pfade.Count > 0 ? new Pfaddatei(pfade[0]) : null;
    }

    public async Task<IReadOnlyList<Ordner>> WaehleOrdnerAsync(OrdnerOptionen optionen, CancellationToken abbruch = default)
    {
        var o = optionen.Geprueft();
        var pfade = await Laufe(Comdialog.ErzeugeOeffnen, Dateidialogplan.Ordner(o), o.Mehrfach, abbruch).ConfigureAwait(true);

        return [.. pfade.Select(p => new Pfadordner(p))];
    }

    private Task<List<string>> Laufe(Func<Comdialog> erzeuge, Dialogplan plan, bool mehrere, CancellationToken abbruch)
    {
        if (abbruch.IsCancellationRequested)
            return Task.FromCanceled<List<string>>(abbruch);

        // RunContinuationsAsynchronously keeps awaiting code from continuing on the dialog thread
        // when the result is set there.
        var ergebnis = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var fadenId = 0u;

        var faden = new Thread(() =>
        {
            DialogNativ.CoInitializeEx(0, 2u); // sta
            // fadenId stays 0 until the thread records it here. The cancellation callback closes
            // nothing while it is 0, so a cancel that arrives this early only takes effect at the
            // checks inside the thread.
            fadenId = DialogNativ.GetCurrentThreadId();

            try
            {
                using var d = erzeuge();
                d.Stelle(plan);

                if (abbruch.IsCancellationRequested)
                    ergebnis.TrySetCanceled(abbruch);
                else
                {
                    var pfade = d.Zeige(besitzerFenster, mehrere);
                    if (abbruch.IsCancellationRequested)
                        ergebnis.TrySetCanceled(abbruch);
                    else
                        ergebnis.TrySetResult(pfade);
                }
            }
            catch (Exception fehler) when (fehler is COMException or ArgumentException or InvalidOperationException)
            {
                ergebnis.TrySetException(fehler);
            }
            finally
            {
                // This sits in finally so that every CoInitializeEx on this thread is paired, even
                // when creating or showing the dialog throws.
                DialogNativ.CoUninitialize();
            }
        })
        {
            IsBackground = true,
            Name = "Wellavik.UI Dateidialog"
        };

        if (OperatingSystem.IsWindows())
            faden.SetApartmentState(ApartmentState.STA);
        faden.Start();

        if (abbruch.CanBeCanceled)
        {
            var anmeldung = abbruch.Register(() => { if (fadenId != 0) SchliesseFenster(fadenId); });
            // The registration is disposed once the task ends in any state, so the callback no
            // longer stays attached to the token.
            ergebnis.Task.ContinueWith(_ => anmeldung.Dispose(), TaskScheduler.Default);
        }

        return ergebnis.Task;
    }

    /// <summary>
    /// Callback for EnumThreadWindows, usable as a function pointer through UnmanagedCallersOnly.
    /// It posts WM_CLOSE to a visible window and returns 1, so enumeration continues over all of
    /// the thread's windows.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int Schliesse(nint fenster, nint zusatz)
    {
        if (DialogNativ.IsWindowVisible(fenster))
            DialogNativ.PostMessageW(fenster, 16u, 0, 0); // WM_CLOSE
        return 1;
    }

    /// <summary>Schickt den sichtbaren Fenstern des Dialogfadens WM_CLOSE.</summary>
    private static unsafe void SchliesseFenster(uint fadenId) => DialogNativ.EnumThreadWindows(fadenId, &Schliesse, 0);
}
