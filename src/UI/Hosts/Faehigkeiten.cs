using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Barriere;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts;

/// <summary>Ein Fenster, dessen Lage auf dem Bildschirm sich lesen und setzen lässt.</summary>
public interface IHostLage
{
    /// <summary>Die Lage des Inhaltsbereichs auf dem Bildschirm, in Einheiten.</summary>
    Point Lage { get; }

    /// <summary>Setzt die Lage des Inhaltsbereichs, in Einheiten.</summary>
    void SetzeLage(Point lage);
}

/// <summary>Ein Fenster mit Texteingabe über den IME.</summary>
public interface IHostTexteingabe
{
    /// <summary>Meldet, ob Text eingegeben wird, ob der IME erlaubt ist und wo die Einfügemarke steht.</summary>
    void SetzeTexteingabe(TexteingabeZustand zustand);

    /// <summary>Gibt den IME wieder frei.</summary>
    void Loese();
}

/// <summary>Ein Fenster mit setzbarem Mauszeiger.</summary>
public interface IHostCursor
{
    /// <summary>Setzt den Zeiger über dem Inhaltsbereich.</summary>
    void SetzeCursor(Cursor cursor);
}

/// <summary>Ein Fenster, das seinen Barrierebaum den Hilfsmitteln des Systems zeigt.</summary>
public interface IHostBarriere
{
    /// <summary>Setzt den Baum, oder keinen.</summary>
    void SetzeBarriere(Barrierebaum? baum);
}

/// <summary>Ein Fenster, das Ablagen von außen annimmt.</summary>
public interface IHostAblage
{
    /// <summary>Setzt das Ziel, das die Wirkung einer Ablage beantwortet, oder keines.</summary>
    void SetzeAblageziel(EingabeVerwaltung? ziel);
}

/// <summary>Ein Fenster, aus dem Daten in andere Programme gezogen werden können.</summary>
public interface IHostZiehen
{
    /// <summary>Ob hinaus gezogen werden kann.</summary>
    bool KannZiehenHinaus { get; }

    /// <summary>Zieht die Daten hinaus; ergibt die Wirkung, mit der sie abgelegt wurden.</summary>
    Task<DragDropEffects> ZieheHinausAsync(DataObject daten, DragDropEffects erlaubt);
}

/// <summary>Ein Fenster, dessen Systemmenü eigene Einträge bekommt.</summary>
public interface IHostSystemmenue
{
    /// <summary>Setzt die Quelle der Einträge; sie wird bei jedem Öffnen des Menüs gefragt.</summary>
    void SetzeSystemmenue(Func<IReadOnlyList<NativerMenueeintrag>> eintraege);
}
