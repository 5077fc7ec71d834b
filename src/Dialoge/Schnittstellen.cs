namespace Wellavik.UI.Hosts.Windows.Dialoge;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

/// <summary>Modales Fenster der Shell (IModalWindow).</summary>
[GeneratedComInterface, Guid("b4db1657-70d7-485e-8e3e-6fcb5a5c1802")]
internal partial interface IModalWindow
{
    // Returns HRESULT_FROM_WIN32(ERROR_CANCELLED) when the user cancels, so it must not throw.
    [PreserveSig]
    int Show(nint besitzer);
}

/// <summary>Gemeinsamer Teil des Öffnen- und Speichern-Dialogs (IFileDialog), in der Reihenfolge der Vtable.</summary>
[GeneratedComInterface, Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
internal partial interface IFileDialog : IModalWindow
{
    // Strings go in as UTF-16 per parameter: StringMarshalling on this interface would have to be
    // repeated on IFileOpenDialog and IFileSaveDialog (SYSLIB1090).
    void SetFileTypes(uint anzahl, nint typen);
    void SetFileTypeIndex(uint index);
    uint GetFileTypeIndex();
    uint Advise(nint ereignisse);
    void Unadvise(uint kennung);
    void SetOptions(uint optionen);
    uint GetOptions();
    void SetDefaultFolder(nint element);
    void SetFolder(IShellItem element);
    nint GetFolder();
    nint GetCurrentSelection();
    void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
    nint GetFileName();
    void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string titel);
    void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
    void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
    IShellItem GetResult();
    void AddPlace(nint element, int lage);
    void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string endung);
    void Close(int ergebnis);
    void SetClientGuid(nint kennung);
    void ClearClientData();
    void SetFilter(nint filter);
}

/// <summary>Ein Element des Shell-Namensraums (IShellItem).</summary>
[GeneratedComInterface, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
internal partial interface IShellItem
{
    nint BindToHandler(nint bindung, nint behandler, nint schnittstelle);
    nint GetParent();
    nint GetDisplayName(uint art);
    uint GetAttributes(uint maske);
    int Compare(nint element, uint hinweis);
}

/// <summary>Eine Liste von Shell-Elementen (IShellItemArray).</summary>
[GeneratedComInterface, Guid("b63ea76d-1f85-456f-a19c-48159efa858b")]
internal partial interface IShellItemArray
{
    nint BindToHandler(nint bindung, nint behandler, nint schnittstelle);
    nint GetPropertyStore(int art, nint schnittstelle);
    nint GetPropertyDescriptionList(nint schluessel, nint schnittstelle);
    uint GetAttributes(int art, uint maske);
    uint GetCount();
    IShellItem GetItemAt(uint index);
    nint EnumItems();
}
