namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Was ein Hilfsmittel an einem Knoten tun lässt; die Bedeutung von Zahl, zweiter Zahl und Text steht je Aktion.</summary>
public enum BarriereAktion
{
    /// <summary>Den Tastaturfokus auf den Knoten setzen.</summary>
    Fokus,

    /// <summary>Den Knoten auslösen.</summary>
    Aufrufen,

    /// <summary>Den Schalter weiterschalten.</summary>
    Umschalten,

    /// <summary>Aufklappen.</summary>
    Aufklappen,

    /// <summary>Zuklappen.</summary>
    Zuklappen,

    /// <summary>Nur diesen Eintrag wählen.</summary>
    Waehlen,

    /// <summary>Den Eintrag zur Auswahl hinzufügen.</summary>
    ZurAuswahlHinzufuegen,

    /// <summary>Den Eintrag aus der Auswahl nehmen.</summary>
    AusAuswahlEntfernen,

    /// <summary>Den Wert auf den Text setzen.</summary>
    WertSetzen,

    /// <summary>Den Zahlenwert auf die Zahl setzen.</summary>
    BereichswertSetzen,

    /// <summary>
    /// Um Schritte rollen; Zahl waagrecht, zweite Zahl senkrecht, gezählt wie UIAs ScrollAmount
    /// (0 Seite zurück, 1 Schritt zurück, 2 nicht, 3 Seite vor, 4 Schritt vor).
    /// </summary>
    BildlaufEinheiten,

    /// <summary>Auf Prozent rollen; Zahl waagrecht, zweite Zahl senkrecht, -1 lässt eine Richtung wie sie ist.</summary>
    BildlaufProzent,

    /// <summary>Den Knoten in den sichtbaren Bereich rollen.</summary>
    InSichtlageBringen,

    /// <summary>Den Knoten verschieben; Zahl und zweite Zahl sind die neue Lage im Client-Bereich, in Einheiten.</summary>
    Verschieben,

    /// <summary>Die Textauswahl setzen; Zahl ist der Anfang, zweite Zahl die Länge.</summary>
    Textauswahl,

    /// <summary>Einen Textabschnitt in den sichtbaren Bereich rollen; Zahl ist der Anfang, zweite Zahl die Länge.</summary>
    TextInSichtlageBringen,
}
