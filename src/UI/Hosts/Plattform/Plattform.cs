using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Hosts.Plattform;

/// <summary>Die Darstellung des Systems: Akzentfarbe, Hell/Dunkel, hoher Kontrast, Schrift, Kontrastfarben, Animationen.</summary>
public sealed record SystemDarstellung(Color Akzent, bool Dunkel, bool HoherKontrast, string Schrift,
    Systemfarben? Systemfarben, bool Animationen);

/// <summary>Der Host einer Plattform: betreibt die Anwendung und liest die Systemdarstellung.</summary>
public interface IWellavikHost
{
    /// <summary>Ruft den Anwendungsstart und betreibt die Schleife, bis das letzte Fenster zu ist.</summary>
    void Starte(Action anwendungsStart);

    /// <summary>Liest die aktuelle Systemdarstellung.</summary>
    SystemDarstellung LeseSystemDarstellung();
}

/// <summary>Ein Host, der native Fenster erzeugt.</summary>
public interface IFensterHost
{
    /// <summary>Erzeugt ein Fenster; es bleibt verborgen, bis es gezeigt wird.</summary>
    IHostWindow ErzeugeFenster(FensterOptionen optionen);
}
