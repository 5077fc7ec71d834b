using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>Liest angebotene OLE-Datenobjekte und merkt sich das eine, das gerade hinaus gezogen wird.</summary>
internal static class Oledaten
{
    internal const ushort CfHdrop = 15;
    internal const uint TymedHglobal = 1, DvaspectInhalt = 1;

    /// <summary>Das private Format, unter dem ein Datenobjekt dieses Prozesses seine Kennung anbietet.</summary>
    internal static readonly ushort Kennungsformat = (ushort)OleNativ.RegisterClipboardFormatW("Wellavik.UI.Kennung");

    private static DataObject? _eigene;
    private static long _kennung;

    /// <summary>Merkt sich das hinaus gezogene DataObject und gibt seine neue Kennung zurück.</summary>
    public static long MerkeEigene(DataObject daten)
    {
        _eigene = daten;
        return ++_kennung;
    }

    /// <summary>Vergisst das hinaus gezogene DataObject.</summary>
    public static void VergissEigene() => _eigene = null;

    /// <summary>
    /// Liest ein angebotenes IDataObject: das eigene DataObject, wenn es dessen Kennung trägt,
    /// sonst ein neues mit den Dateien aus CF_HDROP.
    /// </summary>
    public static DataObject Lies(nint datenobjekt)
    {
        if (_eigene is { } eigene && LiesKennung(datenobjekt) == _kennung) return eigene;
        var pfade = LiesDateien(datenobjekt);
        var daten = new DataObject();
        daten.SetFiles(pfade);
        // As in Uebersetzer.Ablage, only fully qualified paths become file entries.
        daten.SetDateien(new ResultList<Datei>(pfade.Where(Path.IsPathFullyQualified).Select(pfad => (Datei)new Pfaddatei(pfad))));
        return daten;
    }

    /// <summary>Ein Format im globalen Speicher, wie es das Datenobjekt anbietet und liest.</summary>
    internal static FORMATETC Format(ushort format) =>
        new() { Format = format, Aspekt = DvaspectInhalt, Index = -1, Traeger = TymedHglobal };

    /// <summary>Ruft IDataObject::GetData für ein Format im globalen Speicher.</summary>
    private static unsafe int HoleDaten(nint datenobjekt, ushort format, STGMEDIUM* medium)
    {
        var anfrage = Format(format);
        // GetData is slot 3 of the vtable, after QueryInterface, AddRef and Release.
        var getData = (delegate* unmanaged[Stdcall]<nint, FORMATETC*, STGMEDIUM*, int>)(*(nint**)datenobjekt)[3];
        return getData(datenobjekt, &anfrage, medium);
    }

    private static unsafe long LiesKennung(nint datenobjekt)
    {
        var medium = new STGMEDIUM();
        if (HoleDaten(datenobjekt, Kennungsformat, &medium) < 0) return 0;
        try
        {
            var zeiger = (long*)Win32.GlobalLock(medium.Inhalt);
            if (zeiger == null) return 0;
            var kennung = *zeiger;
            Win32.GlobalUnlock(medium.Inhalt);
            return kennung;
        }
        finally { OleNativ.ReleaseStgMedium(&medium); }
    }

    private static unsafe List<string> LiesDateien(nint datenobjekt)
    {
        var pfade = new List<string>();
        var medium = new STGMEDIUM();
        if (HoleDaten(datenobjekt, CfHdrop, &medium) < 0) return pfade;
        try
        {
            // The same limits as WindowsFenster's WM_DROPFILES path: at most MaxAblageDateien
            // files, and empty entries or entries longer than 32767 characters are skipped.
            var anzahl = Win32.DragQueryFileW(medium.Inhalt, uint.MaxValue, null, 0);
            for (uint i = 0; i < anzahl && i < WindowsFenster.MaxAblageDateien; i++)
            {
                var laenge = Win32.DragQueryFileW(medium.Inhalt, i, null, 0);
                if (laenge == 0 || laenge > 32767) continue;
                var puffer = new char[laenge + 1];
                fixed (char* zeiger = puffer)
                    laenge = Win32.DragQueryFileW(medium.Inhalt, i, zeiger, (uint)puffer.Length);
                if (laenge > 0)
                    pfade.Add(new string(puffer, 0, (int)Math.Min(laenge, (uint)(puffer.Length - 1))));
            }
        }
        finally { OleNativ.ReleaseStgMedium(&medium); }
        return pfade;
    }
}
