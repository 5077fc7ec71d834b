using System.Runtime.InteropServices.Marshalling;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>Die OLE-Ziehquelle: bricht mit Escape ab und legt ab, wenn die linke Taste losgelassen ist.</summary>
[GeneratedComClass]
internal sealed partial class WindowsZiehquelle : IOleZiehquelle
{
    private const int DragdropSDrop = 0x40100, DragdropSCancel = 0x40101, DragdropSUseDefaultCursors = 0x40102;
    private const uint MkLbutton = 1;

    public int QueryContinueDrag(int escapeGedrueckt, uint tasten)
    {
        if (escapeGedrueckt != 0) return DragdropSCancel;
        return (tasten & MkLbutton) == 0 ? DragdropSDrop : 0;
    }

    public int GiveFeedback(uint wirkung) => DragdropSUseDefaultCursors;
}
