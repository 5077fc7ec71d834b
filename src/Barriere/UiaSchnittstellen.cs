/*
 * Declares the UI Automation provider COM interfaces and their value types for source-generated
 * COM interop, so provider classes such as UiaTextBereich can implement them and UIA can call them
 * through a vtable. Slot order is the binary contract, so inserting, removing or reordering a
 * method shifts every later slot. A method that hands out a SAFEARRAY is typed nint, and the
 * implementer builds the array itself, for example through UiaNativ.Zahlen or
 * UiaNativ.Schnittstellen.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Wellavik.UI.Hosts.Windows.Barriere;

// The UIA provider interfaces of UIAutomationCore.h. Methods stand in vtable order; a property
// getter get_X is the method GetX, whose return value is the [out, retval] parameter.

/// <summary>Die Art eines Anbieters (<c>ProviderOptions</c>).</summary>
[Flags]
internal enum ProviderOptions
{
    /// <summary>
    /// The only flag declared here. Its value must match the native ProviderOptions bit, because
    /// the enum crosses the COM boundary as its integer value.
    /// </summary>
    ServerSideProvider = 0x2,
}

/// <summary>Die Richtungen von <c>IRawElementProviderFragment::Navigate</c>.</summary>
internal enum NavigateDirection
{
    /// <summary>
    /// These numbers are those of the native enumeration and reach the provider unchanged, so they
    /// must not be renumbered.
    /// </summary>
    Parent = 0,
    NextSibling = 1,
    PreviousSibling = 2,
    FirstChild = 3,
    LastChild = 4,
}

/// <summary>Ein Rechteck in Bildschirmpixeln (<c>UiaRect</c>).</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct UiaRect(double Left, double Top, double Width, double Height);

/// <summary>Ein Punkt in Bildschirmpixeln (<c>UiaPoint</c>).</summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct UiaPoint(double X, double Y);

[GeneratedComInterface]
[Guid("d6dd68d1-86fd-4332-8666-9abedea2d24c")]
internal partial interface IRawElementProviderSimple
{
    ProviderOptions GetProviderOptions();

    // IUnknown*
    nint GetPatternProvider(int patternId);

    /// <summary>
    /// The result crosses as a VARIANT. UiaUebersetzung.Wert answers Variante.Leer for any property
    /// id it does not map: 30005 gives the node's name, while 30001 falls to Leer.
    /// </summary>
    Variante GetPropertyValue(int propertyId);

    // IRawElementProviderSimple*
    nint GetHostRawElementProvider();
}

[GeneratedComInterface]
[Guid("f7063da8-8359-439c-9297-bbc5299a7d87")]
internal partial interface IRawElementProviderFragment
{
    /// <summary>
    /// A null result reaches UIA as a null pointer, which means there is no element in that
    /// direction.
    /// </summary>
    IRawElementProviderFragment? Navigate(NavigateDirection direction);

    // SAFEARRAY(int)*
    nint GetRuntimeId();

    /// <summary>
    /// The rectangle is in screen pixels, not layout units. UiaUebersetzung.Bildschirm scales and
    /// offsets it, so X 10 at scale 1.5 with client origin 100 becomes Left 115.
    /// </summary>
    UiaRect GetBoundingRectangle();

    // SAFEARRAY(IRawElementProviderFragmentRoot)*
    nint GetEmbeddedFragmentRoots();

    void SetFocus();

    IRawElementProviderFragmentRoot GetFragmentRoot();
}

[GeneratedComInterface]
[Guid("620ce2a5-ab8f-40a9-86cb-de3c75599b58")]
internal partial interface IRawElementProviderFragmentRoot
{
    /// <summary>
    /// x and y arrive in screen pixels. UiaUebersetzung.Einheiten reverses the mapping, so 115 with
    /// origin 100 and scale 1.5 gives 10 units.
    /// </summary>
    IRawElementProviderFragment? ElementProviderFromPoint(double x, double y);

    IRawElementProviderFragment? GetFocus();
}

/// <summary><c>IInvokeProvider</c>.</summary>
[GeneratedComInterface]
[Guid("54fcb24b-e18e-47a2-b4d3-eccbe77599a2")]
internal partial interface IUiaInvoke
{
    void Invoke();
}

/// <summary><c>IToggleProvider</c>.</summary>
[GeneratedComInterface]
[Guid("56d00bd0-c4f4-433c-a836-1a52a57e0892")]
internal partial interface IUiaToggle
{
    void Toggle();

    int GetToggleState();
}

/// <summary><c>IExpandCollapseProvider</c>.</summary>
[GeneratedComInterface]
[Guid("d847d3a5-cab0-4a98-8c32-ecb45c59ad24")]
internal partial interface IUiaExpandCollapse
{
    void Expand();

    void Collapse();

    int GetExpandCollapseState();
}

/// <summary><c>ISelectionProvider</c>.</summary>
[GeneratedComInterface]
[Guid("fb8b03af-3bdf-48d4-bd36-1a65793be168")]
internal partial interface IUiaSelection
{
    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetSelection();

    /// <summary>
    /// Each bool result is marshalled as a four-byte Win32 BOOL, matching the native signature.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetCanSelectMultiple();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetIsSelectionRequired();
}

/// <summary><c>ISelectionItemProvider</c>.</summary>
[GeneratedComInterface]
[Guid("2acad808-b2d4-452d-a407-91ff1ad167b2")]
internal partial interface IUiaSelectionItem
{
    void Select();

    void AddToSelection();

    void RemoveFromSelection();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetIsSelected();

    IRawElementProviderSimple? GetSelectionContainer();
}

/// <summary><c>IValueProvider</c>.</summary>
[GeneratedComInterface]
[Guid("c7935180-6fb3-4201-b174-7df73adbf64a")]
internal partial interface IUiaValue
{
    // SetValue takes an LPCWSTR, not a BSTR.
    void SetValue([MarshalAs(UnmanagedType.LPWStr)] string? val);

    /// <summary>
    /// The result is allocated as a BSTR, which the caller takes over and frees.
    /// </summary>
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetValue();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetIsReadOnly();
}

/// <summary><c>IRangeValueProvider</c>.</summary>
[GeneratedComInterface]
[Guid("36dc7aef-33e6-4691-afe1-2be7274b3d33")]
internal partial interface IUiaRangeValue
{
    void SetValue(double val);

    double GetValue();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetIsReadOnly();

    double GetMaximum();

    double GetMinimum();

    double GetLargeChange();

    double GetSmallChange();
}

/// <summary><c>IScrollProvider</c>.</summary>
[GeneratedComInterface]
[Guid("b38b8077-1fc3-42a5-8cae-d40c2215055a")]
internal partial interface IUiaScroll
{
    // ScrollAmount horizontalAmount, ScrollAmount verticalAmount
    void Scroll(int horizontalAmount, int verticalAmount);

    void SetScrollPercent(double horizontalPercent, double verticalPercent);

    double GetHorizontalScrollPercent();

    double GetVerticalScrollPercent();

    double GetHorizontalViewSize();

    double GetVerticalViewSize();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetHorizontallyScrollable();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetVerticallyScrollable();
}

/// <summary><c>IScrollItemProvider</c>.</summary>
[GeneratedComInterface]
[Guid("2360c714-4bf1-4b26-ba65-9b21316127eb")]
internal partial interface IUiaScrollItem
{
    void ScrollIntoView();
}

/// <summary><c>ITransformProvider</c>.</summary>
[GeneratedComInterface]
[Guid("6829ddc4-4f91-4ffa-b86f-bd3e2987cb4c")]
internal partial interface IUiaTransform
{
    void Move(double x, double y);

    void Resize(double width, double height);

    void Rotate(double degrees);

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetCanMove();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetCanResize();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool GetCanRotate();
}

/// <summary><c>IGridProvider</c>.</summary>
[GeneratedComInterface]
[Guid("b17d6187-0907-464b-a168-0ef17a1572b1")]
internal partial interface IUiaGrid
{
    IRawElementProviderSimple? GetItem(int row, int column);

    int GetRowCount();

    int GetColumnCount();
}

/// <summary><c>IGridItemProvider</c>.</summary>
[GeneratedComInterface]
[Guid("d02541f1-fb81-4d64-ae32-f520f8a6dbd1")]
internal partial interface IUiaGridItem
{
    int GetRow();

    int GetColumn();

    int GetRowSpan();

    int GetColumnSpan();

    IRawElementProviderSimple? GetContainingGrid();
}

/// <summary><c>ITableProvider</c>.</summary>
// In UIAutomationCore.h ITableProvider derives from IUnknown, not from IGridProvider.
[GeneratedComInterface]
[Guid("9c860395-97b3-490a-b52a-858cc22af166")]
internal partial interface IUiaTable
{
    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetRowHeaders();

    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetColumnHeaders();

    // RowOrColumnMajor
    int GetRowOrColumnMajor();
}

/// <summary><c>ITableItemProvider</c>.</summary>
// Derives from IUnknown, not from IGridItemProvider.
[GeneratedComInterface]
[Guid("b9734fa6-771f-4d78-9c90-2517999349cd")]
internal partial interface IUiaTableItem
{
    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetRowHeaderItems();

    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetColumnHeaderItems();
}

/// <summary><c>ITextProvider</c>.</summary>
[GeneratedComInterface]
[Guid("3589c92c-63f3-4367-99bb-ada653b77cf2")]
internal partial interface IUiaText
{
    // SAFEARRAY(ITextRangeProvider)*
    nint GetSelection();

    // SAFEARRAY(ITextRangeProvider)*
    nint GetVisibleRanges();

    IUiaTextRange RangeFromChild(IRawElementProviderSimple childElement);

    /// <summary>
    /// The point is passed by value as two doubles in screen pixels, which is why UiaPoint has
    /// sequential layout.
    /// </summary>
    IUiaTextRange RangeFromPoint(UiaPoint point);

    IUiaTextRange GetDocumentRange();

    // SupportedTextSelection
    int GetSupportedTextSelection();
}

/// <summary><c>ITextRangeProvider</c>.</summary>
// Endpoints are TextPatternRangeEndpoint values, units TextUnit values.
[GeneratedComInterface]
[Guid("5347ad7b-c355-46f8-aff5-909033582f63")]
internal partial interface IUiaTextRange
{
    /// <summary>
    /// UiaTextBereich answers with a new range over the same element and the same two offsets, so a
    /// later move of either range leaves the other unchanged.
    /// </summary>
    IUiaTextRange Clone();

    [return: MarshalAs(UnmanagedType.Bool)]
    bool Compare(IUiaTextRange range);

    /// <summary>
    /// UiaTextBereich returns the difference of the two offsets. Its start at 3 against a target
    /// end at 7 gives -4, and a negative value means this endpoint lies before the target.
    /// </summary>
    int CompareEndpoints(int endpoint, IUiaTextRange targetRange, int targetEndpoint);

    void ExpandToEnclosingUnit(int unit);

    /// <summary>
    /// Null means no match. UiaTextBereich knows only IsReadOnly, which covers its whole text, so a
    /// match returns a clone of the searched range.
    /// </summary>
    IUiaTextRange? FindAttribute(int attributeId, Variante val, [MarshalAs(UnmanagedType.Bool)] bool backward);

    /// <summary>
    /// UiaTextBereich searches only inside the range, comparing ordinally. It returns null when
    /// nothing matches or the search string is empty.
    /// </summary>
    IUiaTextRange? FindText(
        [MarshalAs(UnmanagedType.BStr)] string text,
        [MarshalAs(UnmanagedType.Bool)] bool backward,
        [MarshalAs(UnmanagedType.Bool)] bool ignoreCase);

    /// <summary>
    /// For an attribute it does not know, UiaTextBereich returns the value from
    /// UiaGetReservedNotSupportedValue, wrapped as an interface VARIANT.
    /// </summary>
    Variante GetAttributeValue(int attributeId);

    // SAFEARRAY(double)*
    nint GetBoundingRectangles();

    IRawElementProviderSimple GetEnclosingElement();

    /// <summary>
    /// In UiaTextBereich a negative maxLength returns the whole range, and otherwise at most
    /// maxLength characters: a range of 10 with maxLength 4 gives 4.
    /// </summary>
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetText(int maxLength);

    /// <summary>
    /// Returns how many units the range actually moved, which can be fewer than count at either end
    /// of the text.
    /// </summary>
    int Move(int unit, int count);

    int MoveEndpointByUnit(int endpoint, int unit, int count);

    void MoveEndpointByRange(int endpoint, IUiaTextRange targetRange, int targetEndpoint);

    void Select();

    void AddToSelection();

    void RemoveFromSelection();

    void ScrollIntoView([MarshalAs(UnmanagedType.Bool)] bool alignToTop);

    // SAFEARRAY(IRawElementProviderSimple)*
    nint GetChildren();
}
