using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Ein Symbol im Meldebereich der Taskleiste mit Tooltip, Kontextmenü und Klick.</summary>
public sealed class TrayIcon
{
    /// <summary>Der Dienst des Hosts, der die Symbole zeigt; null ohne Host.</summary>
    public static ITaskleistendienst? Dienst { get; set; }

    /// <summary>Das Bild des Symbols.</summary>
    public BitmapSource? Icon { get; set; }

    /// <summary>Der Tooltip.</summary>
    public string ToolTipText { get; set; } = "";

    /// <summary>Die Einträge des Kontextmenüs.</summary>
    public List<MenuItem> Menu { get; } = [];

    /// <summary>Das Symbol wurde angeklickt oder per Tastatur gewählt.</summary>
    public event Action? Click;

    /// <summary>Meldet einen Klick auf das Symbol.</summary>
    public void MeldeKlick() => Click?.Invoke();
}

/// <summary>Ein Menüeintrag: Text, Kürzel, Zustand, Untereinträge und die Aktion bei Wahl.</summary>
public sealed class MenuItem
{
    /// <summary>Der Text; '_' markiert die Zugriffstaste, "__" steht für einen Unterstrich.</summary>
    public string Header { get; set; } = "";

    /// <summary>Der Text des Tastenkürzels, etwa „Strg+S".</summary>
    public string InputGestureText { get; set; } = "";

    /// <summary>Ob der Eintrag wählbar ist.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Ob der Eintrag ein Häkchen trägt.</summary>
    public bool IsChecked { get; set; }

    /// <summary>Die Untereinträge.</summary>
    public List<MenuItem> Items { get; } = [];

    /// <summary>Die Aktion, wenn der Eintrag gewählt wird.</summary>
    public Action? Command { get; set; }
}
