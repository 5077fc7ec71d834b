using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>
/// Das OLE-Datenobjekt eines Ziehens hinaus: bietet die Dateien als CF_HDROP und die Kennung,
/// unter der dieser Prozess das ursprüngliche DataObject wiederfindet.
/// </summary>
[GeneratedComClass]
internal sealed unsafe partial class WindowsDatenobjekt(DataObject daten, long kennung) : IOleDatenobjekt
{
    private const int ENotImpl = unchecked((int)0x80004001), EOutOfMemory = unchecked((int)0x8007000E);
    private const int DvEFormatetc = unchecked((int)0x80040064), OleEAdviseNotSupported = unchecked((int)0x80040003);

    // Size of the DROPFILES header: pFiles, pt.x, pt.y, fNC, fWide.
    private const int Kopfgroesse = 20;

    public int GetData(FORMATETC* format, STGMEDIUM* medium)
    {
        var antwort = QueryGetData(format);
        if (antwort != 0) return antwort;
        var speicher = format->Format == Oledaten.CfHdrop ? ErzeugeDateiliste() : ErzeugeKennung();
        if (speicher == 0) return EOutOfMemory;
        // Without pUnkForRelease the receiver frees the memory with ReleaseStgMedium.
        *medium = new STGMEDIUM { Traeger = Oledaten.TymedHglobal, Inhalt = speicher };
        return 0;
    }

    public int GetDataHere(FORMATETC* format, STGMEDIUM* medium) => ENotImpl;

    public int QueryGetData(FORMATETC* format)
    {
        var angeboten = format->Format == Oledaten.Kennungsformat
            || format->Format == Oledaten.CfHdrop && daten.GetFiles().Count > 0;
        return angeboten && format->Aspekt == Oledaten.DvaspectInhalt && (format->Traeger & Oledaten.TymedHglobal) != 0
            ? 0
            : DvEFormatetc;
    }

    public int GetCanonicalFormatEtc(FORMATETC* format, FORMATETC* ergebnis)
    {
        ergebnis->Zielgeraet = 0;
        return ENotImpl;
    }

    public int SetData(FORMATETC* format, STGMEDIUM* medium, int freigeben) => ENotImpl;

    public int EnumFormatEtc(uint richtung, nint* aufzaehler)
    {
        *aufzaehler = 0;
        // Drop targets that list the offered formats ask for DATADIR_GET (1); setting is not offered.
        if (richtung != 1) return ENotImpl;
        var formate = stackalloc FORMATETC[2];
        var anzahl = 0;
        if (daten.GetFiles().Count > 0) formate[anzahl++] = Oledaten.Format(Oledaten.CfHdrop);
        formate[anzahl++] = Oledaten.Format(Oledaten.Kennungsformat);
        return OleNativ.SHCreateStdEnumFmtEtc((uint)anzahl, formate, aufzaehler);
    }

    public int DAdvise(FORMATETC* format, uint art, nint senke, uint* verbindung) => OleEAdviseNotSupported;

    public int DUnadvise(uint verbindung) => OleEAdviseNotSupported;

    public int EnumDAdvise(nint* aufzaehler)
    {
        *aufzaehler = 0;
        return OleEAdviseNotSupported;
    }

    /// <summary>Legt die Dateien als DROPFILES mit doppelt nullterminierter UTF-16-Liste an.</summary>
    private nint ErzeugeDateiliste()
    {
        var pfade = daten.GetFiles();
        var zeichen = pfade.Sum(pfad => pfad.Length + 1) + 1;
        var speicher = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)(Kopfgroesse + zeichen * sizeof(char)));
        if (speicher == 0) return 0;
        var zeiger = (byte*)Win32.GlobalLock(speicher);
        if (zeiger == null) { Win32.GlobalFree(speicher); return 0; }
        // pFiles points past the header, the drop point stays 0 and fWide = 1 marks UTF-16.
        var kopf = new Span<uint>(zeiger, Kopfgroesse / sizeof(uint));
        kopf.Clear();
        kopf[0] = Kopfgroesse;
        kopf[4] = 1;
        var liste = new Span<char>(zeiger + Kopfgroesse, zeichen);
        var stelle = 0;
        foreach (var pfad in pfade)
        {
            pfad.CopyTo(liste[stelle..]);
            stelle += pfad.Length;
            liste[stelle++] = '\0';
        }
        liste[stelle] = '\0';
        Win32.GlobalUnlock(speicher);
        return speicher;
    }

    /// <summary>Legt die Kennung als kleinen Speicherblock an.</summary>
    private nint ErzeugeKennung()
    {
        var speicher = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, sizeof(long));
        if (speicher == 0) return 0;
        var zeiger = (long*)Win32.GlobalLock(speicher);
        if (zeiger == null) { Win32.GlobalFree(speicher); return 0; }
        *zeiger = kennung;
        Win32.GlobalUnlock(speicher);
        return speicher;
    }
}
