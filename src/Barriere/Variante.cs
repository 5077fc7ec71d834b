/*
 * Mirrors the native VARIANT layout so values can be passed to UI Automation: a type tag, three
 * reserved shorts, then two pointer-sized payload words. Factory methods set the tag and the
 * payload. Text and Feld carry native memory, which Freigeben releases through VariantClear.
 */
using Wellavik.UI.Hosts.Barriere;
using System.Buffers;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Windows.Barriere;

/// <summary>Das Abbild einer <c>VARIANT</c> für die Automatisierung.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Variante
{
    public const ushort VtEmpty = 0;
    public const ushort VtI4 = 3;
    public const ushort VtR8 = 5;
    public const ushort VtBstr = 8;
    public const ushort VtUnknown = 13;
    public const ushort VtBool = 11;
    public const ushort VtArray = 0x2000;

    public ushort Art;
    private readonly ushort _r1;
    private readonly ushort _r2;
    private readonly ushort _r3;
    /// <summary>
    /// This is the start of the payload. Integers, pointers, booleans and the bits of a double are
    /// stored from here.
    /// </summary>
    public nint Wert;
    private readonly nint _wert2;

    public static Variante Leer => default;

    public static Variante Ganz(int wert) => new() { Art = VtI4, Wert = wert };

    /// <summary>
    /// 0xFFFF is VARIANT_TRUE, the all-ones 16-bit boolean.
    /// </summary>
    public static Variante Wahr(bool wert) => new() { Art = VtBool, Wert = wert ? 0xFFFF : 0 };

    public static unsafe Variante Zahl(double wert)
    {
        var v = new Variante { Art = VtR8 };
        *(double*)&v.Wert = wert;
        return v;
    }

    public static Variante Text(string wert) => new() { Art = VtBstr, Wert = Marshal.StringToBSTR(wert ?? "") };

    /// <summary>Ein <c>SAFEARRAY</c> der Art <paramref name="elementArt"/>.</summary>
    public static Variante Feld(ushort elementArt, nint safeArray) =>
        new() { Art = (ushort)(VtArray | elementArt), Wert = safeArray };

    public static Variante Schnittstelle(nint unbekannt) => new() { Art = VtUnknown, Wert = unbekannt };

    public readonly unsafe double AlsZahl()
    {
        // Copies to a local, because a readonly member cannot take the address of its own field.
        var v = this;
        return *(double*)&v.Wert;
    }

    /// <summary>
    /// Only the low 16 bits count, matching the 0xFFFF written by Wahr.
    /// </summary>
    public readonly bool AlsWahr => ((nuint)Wert & 0xFFFF) != 0;

    public readonly string? AlsText => Art == VtBstr ? Marshal.PtrToStringBSTR(Wert) : null;

    public void Freigeben() => UiaNativ.VariantClear(ref this);
}
