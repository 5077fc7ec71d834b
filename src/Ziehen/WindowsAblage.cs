using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>Das OLE-Ablageziel eines Fensters: meldet Betreten, Überfahren, Verlassen und Ablegen.</summary>
[GeneratedComClass]
internal sealed partial class WindowsAblage(WindowsFenster fenster) : IOleAblageziel
{
    private DataObject? _daten;

    public void DragEnter(nint datenobjekt, uint tasten, Bildschirmpunkt punkt, ref uint wirkung)
    {
        _daten = Oledaten.Lies(datenobjekt);
        wirkung = Melde(EingabeArt.AblageBetreten, tasten, punkt, wirkung);
    }

    public void DragOver(uint tasten, Bildschirmpunkt punkt, ref uint wirkung)
    {
        wirkung = Melde(EingabeArt.AblageUeber, tasten, punkt, wirkung);
    }

    public void DragLeave()
    {
        Melde(EingabeArt.AblageVerlassen, 0, default, 0);
        _daten = null;
    }

    public void Drop(nint datenobjekt, uint tasten, Bildschirmpunkt punkt, ref uint wirkung)
    {
        wirkung = Melde(EingabeArt.Ablegen, tasten, punkt, wirkung);
        _daten = null;
    }

    /// <summary>Meldet dem Fenster einen Schritt der Ablage und gibt die Wirkung zurück.</summary>
    private uint Melde(EingabeArt art, uint tasten, Bildschirmpunkt punkt, uint erlaubt)
    {
        // OLE only calls over, leave and drop after a successful enter, so the data is set here.
        // An exception would become a lost HRESULT; like in the window procedure it is kept for
        // WirfAusstehende, and the step reports no effect.
        try
        {
            return (uint)fenster.MeldeAblage(art, _daten!, tasten, punkt, (DragDropEffects)erlaubt);
        }
        catch (Exception e)
        {
            WindowsFenster.MerkeAusnahme(e);
            return 0;
        }
    }
}
