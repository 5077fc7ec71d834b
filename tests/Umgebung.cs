using Xunit;

// Windows, the clipboard and the foreground are shared by the whole process; the tests run one
// after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wellavik.UI.Hosts.Windows.Tests;

/// <summary>Führt einen Testkörper auf einem eigenen STA-Faden aus, wie ein Programm seinen UI-Faden.</summary>
internal static class Sta
{
    public static void Laufe(Action koerper)
    {
        Exception? fehler = null;
        var faden = new Thread(() =>
        {
            try { koerper(); }
            catch (Exception e) { fehler = e; }
        });
        faden.SetApartmentState(ApartmentState.STA);
        faden.Start();
        if (!faden.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("Der STA-Faden hängt.");
        if (fehler is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fehler).Throw();
    }
}
