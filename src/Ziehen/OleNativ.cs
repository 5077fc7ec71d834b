/*
 * Declares the ole32, shell32 and user32 calls that drag and drop uses: OLE setup, drop target
 * registration, outgoing drags and format helpers.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Windows.Ziehen;

/// <summary>Die OLE-Funktionen für Ablegen und Ziehen.</summary>
internal static partial class OleNativ
{
    /// <summary>
    /// OLE must be initialized on the calling thread before RegisterDragDrop or DoDragDrop; each
    /// successful OleInitialize is balanced by OleUninitialize.
    /// </summary>
    [LibraryImport("ole32.dll")]
    internal static partial int OleInitialize(nint reserviert);

    [LibraryImport("ole32.dll")]
    internal static partial void OleUninitialize();

    [LibraryImport("ole32.dll")]
    internal static partial int RegisterDragDrop(nint hwnd, nint ablageziel);

    [LibraryImport("ole32.dll")]
    internal static partial int RevokeDragDrop(nint hwnd);

    [LibraryImport("ole32.dll")]
    internal static partial int DoDragDrop(nint daten, nint quelle, uint erlaubt, out uint wirkung);

    [LibraryImport("ole32.dll")]
    internal static unsafe partial void ReleaseStgMedium(STGMEDIUM* medium);

    [LibraryImport("shell32.dll")]
    internal static unsafe partial int SHCreateStdEnumFmtEtc(uint anzahl, FORMATETC* formate, nint* aufzaehler);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial uint RegisterClipboardFormatW(string name);
}
