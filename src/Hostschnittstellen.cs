using System.Runtime.InteropServices;
using Wellavik.UI.Raster;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>Liest Kompositionstext und Cursor des laufenden IME.</summary>
internal interface IImeLeser
{
    /// <summary>Der Text der GCS_-Art (Komposition oder Ergebnis); leer, wenn keiner vorliegt.</summary>
    string Lese(uint art);

    /// <summary>Die Cursorlage in der Komposition; -1, wenn keine vorliegt.</summary>
    int Cursor();
}

/// <summary>Die GDI-Aufrufe des Druckens.</summary>
internal interface IGdiDruck
{
    /// <summary>Beginnt ein Dokument (StartDocW); die Auftragsnummer, nicht positiv bei Fehler.</summary>
    int StartDoc(nint dc, string titel);

    /// <summary>Beginnt eine Seite; nicht positiv bei Fehler.</summary>
    int StartPage(nint dc);

    /// <summary>Schließt eine Seite ab; nicht positiv bei Fehler.</summary>
    int EndPage(nint dc);

    /// <summary>Schließt das Dokument ab.</summary>
    int EndDoc(nint dc);

    /// <summary>Verwirft das Dokument.</summary>
    int AbortDoc(nint dc);

    /// <summary>Eine Gerätefähigkeit (GetDeviceCaps).</summary>
    int Faehigkeit(nint dc, int index);

    /// <summary>Zeichnet die Fläche gestreckt in das Zielrechteck (Gerätepixel); false bei Fehler.</summary>
    bool Zeichne(nint dc, PixelFlaeche bild, int x, int y, int breite, int hoehe);
}

/// <summary>Der Bildschirm für die Pipette: globaler Maushaken und Pixel lesen.</summary>
internal interface IBildschirmZugriff
{
    /// <summary>Hängt den Maushaken ein; <paramref name="maus"/> bekommt Nachricht und Bildschirmpunkt und
    /// verschluckt die Nachricht mit true. False, wenn der Haken nicht eingehängt werden konnte.</summary>
    bool Haken(Func<uint, int, int, bool> maus);

    /// <summary>Hängt den Haken aus.</summary>
    void Loese();

    /// <summary>Die Farbe am Bildschirmpunkt als COLORREF; uint.MaxValue, wenn sie nicht lesbar ist.</summary>
    uint Pixel(int x, int y);
}

/// <summary>Die Meldebereichssymbole der Shell (Shell_NotifyIconW).</summary>
internal interface IShellSymbole
{
    /// <summary>Schickt eine NIM_-Nachricht mit den Daten an die Shell; true bei Erfolg.</summary>
    bool Rufe(uint nachricht, ref NOTIFYICONDATAW daten);
}

/// <summary>Die native NOTIFYICONDATAW in voller Länge.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NOTIFYICONDATAW
{
    public uint CbSize;
    public nint Hwnd;
    public uint Id;
    public uint Flags;
    public uint Rueckruf;
    public nint Icon;
    public fixed char Tip[128];
    public uint Zustand;
    public uint Zustandsmaske;
    public fixed char Info[256];
    /// <summary>Die Vereinigung aus uTimeout und uVersion.</summary>
    public uint Version;
    public fixed char Infotitel[64];
    public uint Infoflags;
    public Guid Kennung;
    public nint Sprechblasensymbol;
}
