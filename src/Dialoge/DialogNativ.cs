/*
 * Declares the Win32 and COM entry points the file dialogs call: creating COM objects, turning
 * paths into shell items, freeing shell-allocated strings, plus thread, window and message
 * helpers; each returns the raw native result.
 */
namespace Wellavik.UI.Hosts.Windows.Dialoge;

using System.Runtime.InteropServices;

/// <summary>Native Aufrufe der Dateidialoge.</summary>
internal static partial class DialogNativ
{
    [LibraryImport("ole32")]
    internal static partial int CoInitializeEx(nint reserviert, uint art);

    [LibraryImport("ole32")]
    internal static partial void CoUninitialize();

    /// <summary>
    /// A negative HRESULT means failure; on success the caller owns one reference on the out
    /// pointer, which Comdialog.Huelle releases after wrapping it.
    /// </summary>
    [LibraryImport("ole32")]
    internal static partial int CoCreateInstance(in Guid klasse, nint aussen, uint kontext, in Guid schnittstelle, out nint objekt);

    /// <summary>
    /// Comdialog.Pfad frees the path string from GetDisplayName here.
    /// </summary>
    [LibraryImport("ole32")]
    internal static partial void CoTaskMemFree(nint speicher);

    [LibraryImport("shell32", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial int SHCreateItemFromParsingName(string pfad, nint bindung, in Guid schnittstelle, out nint element);

    [LibraryImport("kernel32")]
    internal static partial uint GetCurrentThreadId();

    [LibraryImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool IsWindowVisible(nint fenster);

    [LibraryImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool PostMessageW(nint fenster, uint nachricht, nuint w, nint l);

    /// <summary>
    /// The callback must be an UnmanagedCallersOnly static method; returning nonzero continues the
    /// enumeration.
    /// </summary>
    [LibraryImport("user32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static unsafe partial bool EnumThreadWindows(uint faden, delegate* unmanaged<nint, nint, int> rueckruf, nint zusatz);
}
