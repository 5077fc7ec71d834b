namespace Wellavik.UI.Automation;

/// <summary>Wie dringend Hilfsmittel eine Änderung oder Ansage vorbringen.</summary>
public enum AutomationLiveSetting
{
    /// <summary>Nicht von sich aus ansagen.</summary>
    Off,

    /// <summary>Ansagen, sobald nichts anderes gesprochen wird.</summary>
    Polite,

    /// <summary>Sofort ansagen, auch wenn dafür anderes unterbrochen wird.</summary>
    Assertive,
}
