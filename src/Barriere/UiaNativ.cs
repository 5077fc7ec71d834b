using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Wellavik.UI.Hosts.Windows.Barriere;

/// <summary>Die Funktionen von UI Automation und die SAFEARRAYs, die ihre Anbieter liefern.</summary>
internal static unsafe partial class UiaNativ
{
    private const string Uia = "uiautomationcore.dll";
    private const string Ole = "oleaut32.dll";

    /// <summary>Die Objektkennung, mit der WM_GETOBJECT nach der UIA-Wurzel fragt.</summary>
    public const int UiaRootObjectId = -25;

    [LibraryImport(Uia)]
    public static partial nint UiaReturnRawElementProvider(nint hwnd, nuint wParam, nint lParam, nint provider);

    [LibraryImport(Uia)]
    public static partial int UiaHostProviderFromHwnd(nint hwnd, out nint provider);

    [LibraryImport(Uia)]
    public static partial int UiaDisconnectProvider(nint provider);

    [LibraryImport(Uia)]
    public static partial int UiaRaiseAutomationEvent(nint provider, int ereignis);

    [LibraryImport(Uia)]
    public static partial int UiaRaiseAutomationPropertyChangedEvent(nint provider, int eigenschaft, Variante alt, Variante neu);

    [LibraryImport(Uia)]
    public static partial int UiaRaiseStructureChangedEvent(nint provider, int art, int* laufzeitId, int laenge);

    [LibraryImport(Uia)]
    public static partial int UiaRaiseNotificationEvent(nint provider, int art, int verarbeitung, nint text, nint aktivitaet);

    [LibraryImport(Uia)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UiaClientsAreListening();

    /// <summary>Der Wert, mit dem ein Textbereich sagt, dass er ein Attribut nicht kennt.</summary>
    [LibraryImport(Uia)]
    public static partial int UiaGetReservedNotSupportedValue(out nint wert);

    [LibraryImport(Ole)]
    public static partial int VariantClear(ref Variante variante);

    [LibraryImport(Ole)]
    private static partial nint SafeArrayCreateVector(ushort art, int untergrenze, uint anzahl);

    [LibraryImport(Ole)]
    private static partial int SafeArrayAccessData(nint feld, out void* daten);

    [LibraryImport(Ole)]
    private static partial int SafeArrayUnaccessData(nint feld);

    /// <summary>Ein COM-Zeiger der Schnittstelle <typeparamref name="T"/> auf das Objekt, mit eigener Referenz.</summary>
    public static nint Zeiger<T>(object obj)
    {
        return (nint)ComInterfaceMarshaller<T>.ConvertToUnmanaged((T)obj);
    }

    /// <summary>Ein SAFEARRAY aus VT_I4.</summary>
    public static nint Ganzzahlen(ReadOnlySpan<int> werte)
    {
        return Feld(Variante.VtI4, werte);
    }

    /// <summary>Ein SAFEARRAY aus VT_R8.</summary>
    public static nint Zahlen(ReadOnlySpan<double> werte)
    {
        return Feld(Variante.VtR8, werte);
    }

    /// <summary>Ein SAFEARRAY aus VT_UNKNOWN, das die Referenzen der Zeiger übernimmt.</summary>
    public static nint Schnittstellen(ReadOnlySpan<nint> zeiger)
    {
        // The pointers are copied straight into the array's data instead of going through
        // SafeArrayPutElement (which would AddRef), so the array owns exactly the references passed in.
        try
        {
            return Feld(Variante.VtUnknown, zeiger);
        }
        catch
        {
            foreach (nint eintrag in zeiger)
            {
                _ = Marshal.Release(eintrag);
            }

            throw;
        }
    }

    private static nint Feld<T>(ushort art, ReadOnlySpan<T> werte)
        where T : unmanaged
    {
        nint feld = SafeArrayCreateVector(art, 0, (uint)werte.Length);
        if (feld == 0)
        {
            throw new OutOfMemoryException();
        }

        Marshal.ThrowExceptionForHR(SafeArrayAccessData(feld, out void* daten));
        werte.CopyTo(new Span<T>(daten, werte.Length));
        _ = SafeArrayUnaccessData(feld);
        return feld;
    }
}
