using Wellavik.UI.Automation;

namespace Wellavik.UI.Hosts.Barriere;

/// <summary>Eine Änderung, die mit einem neuen Stand gemeldet wird.</summary>
/// <param name="Art">Was geschah.</param>
/// <param name="Id">Der betroffene Knoten; bei <see cref="BarriereEreignisArt.KindEntfernt"/> der entfernte.</param>
/// <param name="Argument">Bei <see cref="BarriereEreignisArt.KindEntfernt"/> der frühere Elternknoten.</param>
/// <param name="Eigenschaft">Bei <see cref="BarriereEreignisArt.Eigenschaft"/> die geänderte Eigenschaft.</param>
/// <param name="Text">Bei <see cref="BarriereEreignisArt.Ansage"/> der anzusagende Text.</param>
/// <param name="Live">Bei <see cref="BarriereEreignisArt.Ansage"/> die Dringlichkeit.</param>
public readonly record struct BarriereEreignis(
    BarriereEreignisArt Art,
    int Id,
    int Argument = 0,
    BarriereEigenschaft Eigenschaft = BarriereEigenschaft.Name,
    string? Text = null,
    AutomationLiveSetting Live = AutomationLiveSetting.Polite);

/// <summary>Die Arten von Änderungen.</summary>
public enum BarriereEreignisArt
{
    /// <summary>Der Knoten hat den Tastaturfokus bekommen.</summary>
    Fokus,

    /// <summary>Der Knoten wurde ausgelöst.</summary>
    Aufgerufen,

    /// <summary>Der Eintrag wurde gewählt.</summary>
    Gewaehlt,

    /// <summary>Die Textauswahl oder Einfügemarke des Knotens hat sich bewegt.</summary>
    Textauswahl,

    /// <summary>Der Text des Knotens hat sich geändert.</summary>
    TextGeaendert,

    /// <summary>Eine Eigenschaft des Knotens hat sich geändert.</summary>
    Eigenschaft,

    /// <summary>Der Knoten ist neu im Baum.</summary>
    KindHinzugefuegt,

    /// <summary>Der Knoten ist nicht mehr im Baum; sein früherer Elternknoten steht im Argument.</summary>
    KindEntfernt,

    /// <summary>Die Kinder des Knotens haben sich weitgehend geändert.</summary>
    KinderGeaendert,

    /// <summary>Ein Text soll angesagt werden.</summary>
    Ansage,
}

/// <summary>Die Eigenschaften, deren Änderung gemeldet werden kann.</summary>
public enum BarriereEigenschaft
{
    Name,
    Wert,
    Bereichswert,
    Umschaltzustand,
    Klappzustand,
    Ausgewaehlt,
    Aktiv,
}
