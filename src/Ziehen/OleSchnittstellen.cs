using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>Ein OLE-FORMATETC: welches Format in welchem Träger verlangt wird.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FORMATETC
{
    public ushort Format;
    public nint Zielgeraet;
    public uint Aspekt;
    public int Index;
    public uint Traeger;
}

/// <summary>Ein OLE-STGMEDIUM: der Träger und sein Griff.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct STGMEDIUM
{
    public uint Traeger;
    public nint Inhalt;
    public nint Freigabe;
}

/// <summary>IDropTarget: ein Fenster, auf dem abgelegt werden kann.</summary>
[GeneratedComInterface, Guid("00000122-0000-0000-C000-000000000046")]
internal partial interface IOleAblageziel
{
    // POINTL is passed by value as 8 bytes, which Bildschirmpunkt matches.
    void DragEnter(nint datenobjekt, uint tasten, Bildschirmpunkt punkt, ref uint wirkung);
    void DragOver(uint tasten, Bildschirmpunkt punkt, ref uint wirkung);
    void DragLeave();
    void Drop(nint datenobjekt, uint tasten, Bildschirmpunkt punkt, ref uint wirkung);
}

/// <summary>IDataObject: die gezogenen Daten, in vtable-Reihenfolge.</summary>
[GeneratedComInterface, Guid("0000010e-0000-0000-C000-000000000046")]
internal unsafe partial interface IOleDatenobjekt
{
    [PreserveSig] int GetData(FORMATETC* format, STGMEDIUM* medium);
    [PreserveSig] int GetDataHere(FORMATETC* format, STGMEDIUM* medium);
    [PreserveSig] int QueryGetData(FORMATETC* format);
    [PreserveSig] int GetCanonicalFormatEtc(FORMATETC* format, FORMATETC* ergebnis);
    [PreserveSig] int SetData(FORMATETC* format, STGMEDIUM* medium, int freigeben);
    [PreserveSig] int EnumFormatEtc(uint richtung, nint* aufzaehler);
    [PreserveSig] int DAdvise(FORMATETC* format, uint art, nint senke, uint* verbindung);
    [PreserveSig] int DUnadvise(uint verbindung);
    [PreserveSig] int EnumDAdvise(nint* aufzaehler);
}

/// <summary>IDropSource: entscheidet, wann ein Ziehen endet, und wählt den Zeiger.</summary>
[GeneratedComInterface, Guid("00000121-0000-0000-C000-000000000046")]
internal partial interface IOleZiehquelle
{
    [PreserveSig] int QueryContinueDrag(int escapeGedrueckt, uint tasten);
    [PreserveSig] int GiveFeedback(uint wirkung);
}
