/*
 * Opens one window through WindowsHost, prints every input and change event to the console, and
 * paints a moving colour gradient on each frame tick. The handlers are attached before the window
 * is shown and the first frame is requested, and every change other than closing asks for another
 * frame.
 */
using System.Globalization;
using Wellavik.UI.Hosts;
using Wellavik.UI.Hosts.Windows;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Beispiel;

/// <summary>
/// Ein Fenster, das Bilder zeichnet und jede Eingabe und Änderung ausgibt.
/// Aufruf: Beispiel [breite hoehe [sekunden]]; nach den Sekunden schließt es sich selbst.
/// </summary>
internal static class Programm
{
    [STAThread]
    private static void Main(string[] argumente)
    {
        // Reads argument i with the invariant culture, so a fraction must use a dot, as in 480.5.
        // A missing argument gives the default, and a malformed one makes double.Parse throw.
        double Zahl(int i, double vorgabe) =>
            argumente.Length > i ? double.Parse(argumente[i], CultureInfo.InvariantCulture) : vorgabe;
        var host = new WindowsHost();
        host.Starte(() =>
        {
            var fenster = host.ErzeugeFenster(new FensterOptionen("Wellavik Beispiel", Zahl(0, 480), Zahl(1, 320)));
            var flaeche = new PixelFlaeche(1, 1);
            long bilder = 0;
            fenster.Eingabe += e => Console.WriteLine($"Eingabe {e.Art} {e.Position} {e.Tasten} {e.Tastenkennung} {e.Zeichen} {e.Modifikatoren}");
            fenster.Geaendert += a =>
            {
                Console.WriteLine($"Geaendert {a.Art} {a.Groesse.Width:0.##}x{a.Groesse.Height:0.##} Skalierung {a.Skalierung}");
                if (a.Art != FensterAenderungsArt.Geschlossen) fenster.FordereBildAn();
            };
            fenster.BildTakt += zeit =>
            {
                // Logical size times scale, rounded up. For example, 480 by 320 at scale 1.25
                // gives 600 by 400 pixels.
                var (breite, hoehe) = ((int)Math.Ceiling(fenster.Groesse.Width * fenster.Skalierung),
                    (int)Math.Ceiling(fenster.Groesse.Height * fenster.Skalierung));
                if (flaeche.Breite != breite || flaeche.Hoehe != hoehe) flaeche = new PixelFlaeche(Math.Max(1, breite), Math.Max(1, hoehe));
                // Ein Verlauf, der sich mit jedem Bild verschiebt.
                bilder++;
                // Alpha is 0xFF, red comes from x shifted by the frame count, green from y, and
                // blue stays at 0x80. For example, x 10 in frame 3 at row 300 gives red 13 and
                // green 44.
                for (var y = 0; y < flaeche.Hoehe; y++)
                    for (var x = 0; x < flaeche.Breite; x++)
                        flaeche.Pixel[y * flaeche.Breite + x] = 0xFF000000u | (uint)((x + bilder) & 0xFF) << 16 | (uint)(y & 0xFF) << 8 | 0x80;
                fenster.ZeigeBereiche([flaeche.Gesamt], flaeche);
                Console.WriteLine($"Bild {bilder} {flaeche.Breite}x{flaeche.Hoehe}");
            };
            fenster.Zeige();
            fenster.FordereBildAn();
            if (argumente.Length > 2)
            {
                // The dispatcher is captured here because the delay continuation runs on a thread
                // pool thread, and Post hands Dispose back to it.
                var dispatcher = Wellavik.UI.Threading.Dispatcher.Aktuell!;
                _ = Task.Delay(TimeSpan.FromSeconds(Zahl(2, 0))).ContinueWith(_ => dispatcher.Post(fenster.Dispose));
            }
        });
        Console.WriteLine("Ende");
    }
}
