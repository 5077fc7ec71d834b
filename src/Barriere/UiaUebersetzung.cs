using Wellavik.UI.Automation;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows.Barriere;

/// <summary>Übersetzt zwischen dem Barrierebaum und den Zahlen von UI Automation.</summary>
internal static class UiaUebersetzung
{
    /// <summary>Ein Rechteck in Einheiten des Client-Bereichs als Rechteck in Bildschirmpixeln.</summary>
    public static UiaRect Bildschirm(Rect einheiten, double skalierung, int ursprungX, int ursprungY)
    {
        return new UiaRect(
            ursprungX + einheiten.X * skalierung,
            ursprungY + einheiten.Y * skalierung,
            einheiten.Width * skalierung,
            einheiten.Height * skalierung);
    }

    /// <summary>Ein Bildschirmpunkt in Pixeln als Punkt in Einheiten des Client-Bereichs.</summary>
    public static Point Einheiten(double x, double y, double skalierung, int ursprungX, int ursprungY)
    {
        return new Point((x - ursprungX) / skalierung, (y - ursprungY) / skalierung);
    }

    /// <summary>Der Wert einer UIA-Eigenschaft des Knotens; <see cref="Variante.Leer"/> für alle anderen.</summary>
    public static Variante Wert(BarriereKnoten knoten, int propertyId, bool fokussiert, Rect wurzelRechteck)
    {
        return propertyId switch
        {
            // ControlType
            30003 => Variante.Ganz(Steuerart(knoten.Rolle)),
            // Name
            30005 => Variante.Text(knoten.Name),
            // HasKeyboardFocus
            30008 => Variante.Wahr(fokussiert),
            // IsKeyboardFocusable
            30009 => Variante.Wahr((knoten.Zustand & BarriereZustand.Fokussierbar) != 0),
            // IsEnabled
            30010 => Variante.Wahr((knoten.Zustand & BarriereZustand.Aktiv) != 0),
            // IsPassword
            30019 => Variante.Wahr(knoten.Kennwort),
            // IsOffscreen
            30022 => Variante.Wahr(Ausserhalb(knoten.Rechteck, wurzelRechteck)),
            // ValueValue; a password is never given out
            30045 when (knoten.Muster & BarriereMuster.WertSchnittstelle) != 0
                => Variante.Text(knoten.Kennwort ? "" : knoten.Wert),
            _ => Variante.Leer,
        };
    }

    /// <summary>Das Muster zu einer UIA-Musterkennung, <see cref="BarriereMuster.Keines"/> für unbekannte.</summary>
    public static BarriereMuster Muster(int patternId)
    {
        return patternId switch
        {
            10000 => BarriereMuster.Aufruf,
            10001 => BarriereMuster.Auswahl,
            10002 => BarriereMuster.WertSchnittstelle,
            10003 => BarriereMuster.BereichswertSchnittstelle,
            10004 => BarriereMuster.Bildlauf,
            10005 => BarriereMuster.AufklappenZuklappen,
            10006 => BarriereMuster.Gitter,
            10007 => BarriereMuster.Gittereintrag,
            10010 => BarriereMuster.Auswahleintrag,
            10012 => BarriereMuster.Tabelle,
            10013 => BarriereMuster.Tabelleneintrag,
            10014 => BarriereMuster.Text,
            10015 => BarriereMuster.Umschalten,
            10016 => BarriereMuster.Positionieren,
            10017 => BarriereMuster.Bildlaufeintrag,
            _ => BarriereMuster.Keines,
        };
    }

    /// <summary>Die UIA-Eigenschaftskennung zu einer gemeldeten Eigenschaft.</summary>
    public static int Eigenschaft(BarriereEigenschaft eigenschaft)
    {
        return eigenschaft switch
        {
            BarriereEigenschaft.Name => 30005,
            BarriereEigenschaft.Wert => 30045,
            BarriereEigenschaft.Bereichswert => 30047,
            BarriereEigenschaft.Umschaltzustand => 30086,
            BarriereEigenschaft.Klappzustand => 30070,
            BarriereEigenschaft.Ausgewaehlt => 30079,
            BarriereEigenschaft.Aktiv => 30010,
            _ => throw new ArgumentOutOfRangeException(nameof(eigenschaft)),
        };
    }

    /// <summary>Die <c>NotificationProcessing</c> einer Ansage.</summary>
    public static int Verarbeitung(AutomationLiveSetting dringlichkeit)
    {
        // Assertive interrupts and keeps every announcement (ImportantAll = 0), Polite waits its turn
        // and keeps every announcement (All = 2), Off waits and keeps only the latest (MostRecent = 3).
        return dringlichkeit switch
        {
            AutomationLiveSetting.Assertive => 0,
            AutomationLiveSetting.Polite => 2,
            _ => 3,
        };
    }

    private static bool Ausserhalb(Rect knoten, Rect wurzel)
    {
        // An empty root rectangle means the window's extent is unknown (the host window supplies the
        // root's bounds), and then nothing is reported as off screen.
        if (wurzel.Width <= 0 || wurzel.Height <= 0)
        {
            return false;
        }

        return knoten.Right <= wurzel.X || knoten.X >= wurzel.Right
            || knoten.Bottom <= wurzel.Y || knoten.Y >= wurzel.Bottom;
    }

    private static int Steuerart(BarriereRolle rolle)
    {
        // UIA_*ControlTypeId
        return rolle switch
        {
            BarriereRolle.Fenster => 50032,
            BarriereRolle.Bereich => 50033,
            BarriereRolle.Gruppe => 50026,
            BarriereRolle.Text => 50020,
            BarriereRolle.Bild => 50006,
            BarriereRolle.Schaltflaeche => 50000,
            BarriereRolle.Verweis => 50005,
            BarriereRolle.Kontrollkaestchen => 50002,
            BarriereRolle.Optionsfeld => 50013,
            BarriereRolle.Eingabefeld => 50004,
            BarriereRolle.Dokument => 50030,
            BarriereRolle.Klappliste => 50003,
            BarriereRolle.Liste => 50008,
            BarriereRolle.Listeneintrag => 50007,
            BarriereRolle.Baum => 50023,
            BarriereRolle.Baumeintrag => 50024,
            BarriereRolle.Menueleiste => 50010,
            BarriereRolle.Menue => 50009,
            BarriereRolle.Menueeintrag => 50011,
            BarriereRolle.Werkzeugleiste => 50021,
            BarriereRolle.Statusleiste => 50017,
            BarriereRolle.Registerleiste => 50018,
            BarriereRolle.Registerkarte => 50019,
            BarriereRolle.Schieberegler => 50015,
            BarriereRolle.Drehfeld => 50016,
            BarriereRolle.Fortschrittsanzeige => 50012,
            BarriereRolle.Bildlaufleiste => 50014,
            BarriereRolle.Tabelle => 50036,
            BarriereRolle.Tabellenzeile => 50029,
            BarriereRolle.Kopfzeile => 50034,
            BarriereRolle.Spaltenkopf => 50035,
            BarriereRolle.Trennlinie => 50038,
            BarriereRolle.Kurzinfo => 50022,
            _ => 50025,
        };
    }
}
