using Wellavik.UI.Controls;
using Wellavik.UI.Hosts.Drucken;
using Wellavik.UI.Media;

namespace Wellavik.UI.Dienste;

/// <summary>Die Zwischenablage für Text.</summary>
public interface IZwischenablage
{
    /// <summary>Der Text der Zwischenablage, oder null, wenn keiner darin liegt.</summary>
    string? LeseText();

    /// <summary>Legt den Text in die Zwischenablage; false, wenn das nicht ging.</summary>
    bool SchreibeText(ReadOnlySpan<char> text);
}

/// <summary>Drucken über den Druckdialog des Systems.</summary>
public interface IDruckdienst
{
    /// <summary>Ob gedruckt werden kann.</summary>
    bool KannDrucken { get; }

    /// <summary>Zeigt den Druckdialog und druckt den Auftrag; false, wenn nicht gedruckt wurde.</summary>
    Task<bool> DruckeAsync(Druckauftrag auftrag, CancellationToken abbruch);
}

/// <summary>Wählt eine Farbe vom Bildschirm.</summary>
public interface IPipette
{
    /// <summary>Ob gewählt werden kann.</summary>
    bool KannWaehlen { get; }

    /// <summary>Die Farbe unter dem nächsten Klick, oder null bei Abbruch.</summary>
    Task<Color?> WaehleAsync(CancellationToken abbruch);
}

/// <summary>Symbole im Meldebereich der Taskleiste.</summary>
public interface ITaskleistendienst
{
    /// <summary>Ob Symbole gezeigt werden können.</summary>
    bool KannSymbole { get; }

    /// <summary>Zeigt das Symbol oder frischt es auf.</summary>
    void Zeige(TrayIcon symbol);

    /// <summary>Entfernt das Symbol.</summary>
    void Entferne(TrayIcon symbol);
}
