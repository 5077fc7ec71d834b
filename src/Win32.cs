/*
 * Declares the native Windows calls the host makes, from user32, gdi32, kernel32, shell32, imm32,
 * dwmapi and advapi32, along with the constants they take and the structures they fill. Each entry
 * is a partial method whose marshalling stub is generated from LibraryImport. Win32 BOOL results
 * are mapped to bool through explicit MarshalAs attributes, and strings go out as UTF-16 where
 * StringMarshalling says so. Every structure uses sequential layout, so its field order and widths
 * must stay exactly as the native ones, with nint and nuint keeping handles, WPARAM and LPARAM the
 * right width on 32 and 64 bit.
 */
using System.Runtime.InteropServices;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>Die nativen Aufrufe, Konstanten und Strukturen des Windows-Hosts.</summary>
internal static partial class Win32
{
    // Nachrichten
    public const uint WM_DESTROY = 0x0002, WM_MOVE = 0x0003, WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007, WM_KILLFOCUS = 0x0008,
        WM_PAINT = 0x000F, WM_CLOSE = 0x0010, WM_ERASEBKGND = 0x0014, WM_SETTINGCHANGE = 0x001A, WM_NCCREATE = 0x0081,
        WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102, WM_SYSKEYDOWN = 0x0104, WM_SYSKEYUP = 0x0105,
        WM_IME_STARTCOMPOSITION = 0x010D, WM_IME_ENDCOMPOSITION = 0x010E, WM_IME_COMPOSITION = 0x010F,
        WM_SYSCOMMAND = 0x0112, WM_INITMENUPOPUP = 0x0117,
        WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205,
        WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208, WM_MOUSEWHEEL = 0x020A, WM_XBUTTONDOWN = 0x020B, WM_XBUTTONUP = 0x020C,
        WM_MOUSEHWHEEL = 0x020E, WM_DROPFILES = 0x0233,
        WM_POINTERUPDATE = 0x0245, WM_POINTERDOWN = 0x0246, WM_POINTERUP = 0x0247, WM_POINTERLEAVE = 0x024A,
        WM_POINTERCAPTURECHANGED = 0x024C, WM_POINTERWHEEL = 0x024E, WM_POINTERHWHEEL = 0x024F,
        WM_IME_SETCONTEXT = 0x0281, WM_MOUSELEAVE = 0x02A3, WM_DPICHANGED = 0x02E0, WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320,
        WmQuit = 0x0012;

    // Fensterstile, Klasse, Lage
    public const uint WS_OVERLAPPEDWINDOW = 0x00CF0000, WS_EX_TOOLWINDOW = 0x00000080, WS_EX_APPWINDOW = 0x00040000;
    /// <summary>
    /// Class styles that invalidate the whole client area whenever a move or resize changes the
    /// width or height, rather than only the newly exposed strip.
    /// </summary>
    public const uint CS_VREDRAW = 0x0001, CS_HREDRAW = 0x0002;
    /// <summary>
    /// Indices for Get/SetWindowLongPtrW: GWLP_USERDATA is a pointer-sized slot each window carries
    /// for the program, GWLP_HWNDPARENT sets a top-level window's owner, and GWL_STYLE holds the
    /// WS_ bits.
    /// </summary>
    public const int GWLP_HWNDPARENT = -8, GWL_STYLE = -16, GWLP_USERDATA = -21;
    /// <summary>
    /// Flags for SetWindowPos; SWP_FRAMECHANGED makes Windows recalculate the non-client frame,
    /// which a style change through GWL_STYLE needs before it shows.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010,
        SWP_FRAMECHANGED = 0x0020, SWP_NOOWNERZORDER = 0x0200;
    /// <summary>
    /// Show commands for ShowWindow and for WINDOWPLACEMENT.ShowCmd.
    /// </summary>
    public const int SW_HIDE = 0, SW_SHOWMINIMIZED = 2, SW_MAXIMIZE = 3, SW_SHOW = 5, SW_RESTORE = 9;
    /// <summary>
    /// Values WM_SIZE carries in wParam; the new client size is in lParam, with the width in the
    /// low word and the height in the high word.
    /// </summary>
    public const int SIZE_MINIMIZED = 1, SIZE_MAXIMIZED = 2;
    /// <summary>
    /// With this flag MonitorFromWindow returns the nearest monitor instead of null when the window
    /// lies on none, so the result can go straight to GetMonitorInfoW.
    /// </summary>
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// A DPI awareness context is a pseudo-handle, hence nint; SetProcessDpiAwarenessContext only
    /// accepts it while the process awareness is not yet fixed, so the call belongs before any
    /// window is created.
    /// </summary>
    public const nint PerMonitorAwareV2 = -4;

    // Schleife, Maus, Zeiger
    public const uint PmRemove = 0x0001, MwmoInputAvailable = 0x0004, TME_LEAVE = 0x00000002;
    /// <summary>
    /// PT_PEN is compared with POINTER_INFO.PointerType; POINTER_FLAG_INCONTACT is a bit of
    /// PointerFlags that is set while the pen touches the surface, so a hovering pen arrives
    /// without it.
    /// </summary>
    public const uint PT_PEN = 3, POINTER_FLAG_INCONTACT = 0x00000004;
    /// <summary>
    /// System cursor identifiers; LoadCursorW takes one cast to nint as its name, with instance 0,
    /// and returns a shared cursor that is not destroyed.
    /// </summary>
    public const int IDC_ARROW = 32512, IDC_IBEAM = 32513, IDC_WAIT = 32514, IDC_CROSS = 32515, IDC_SIZENWSE = 32642,
        IDC_SIZENESW = 32643, IDC_SIZEWE = 32644, IDC_SIZENS = 32645, IDC_SIZEALL = 32646, IDC_NO = 32648,
        IDC_HAND = 32649, IDC_APPSTARTING = 32650, IDC_HELP = 32651;

    // Zwischenablage, IME, Zeichnen
    public const uint CF_UNICODETEXT = 13, GMEM_MOVEABLE = 0x0002;
    /// <summary>
    /// IACE_DEFAULT makes ImmAssociateContextEx restore the window's default input context;
    /// GCS_CURSORPOS makes ImmGetCompositionStringW return the caret position as its result;
    /// CFS_POINT and CFS_EXCLUDE are DwStyle values of the IME form structures.
    /// </summary>
    public const uint IACE_DEFAULT = 0x0010, GCS_CURSORPOS = 0x0080, CFS_POINT = 0x0002, CFS_EXCLUDE = 0x0080;
    /// <summary>
    /// With BI_RGB and 32 bits per pixel the bits are uncompressed and no color table follows the
    /// header.
    /// </summary>
    public const uint BI_RGB = 0, DIB_RGB_COLORS = 0;

    // Systemdarstellung
    public const uint SpiGetHighContrast = 0x0042, SpiGetClientAreaAnimation = 0x1042, HcfHighContrastOn = 0x00000001;
    /// <summary>
    /// Indices for GetSysColor, which answers a COLORREF laid out 0x00BBGGRR: red is the low byte,
    /// so 0x000000FF is pure red and the bytes must be swapped to build an RGB color.
    /// </summary>
    public const int ColorWindow = 5, ColorWindowtext = 8, ColorHighlight = 13, ColorHighlighttext = 14, ColorBtnface = 15,
        ColorGraytext = 17, ColorBtnText = 18, ColorHotlight = 26;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Field order and widths follow the native MSG; Hwnd, WParam and LParam are pointer-sized so
    /// the layout holds on both 32 and 64 bit, and Punkt is in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Zeit;
        public POINT Punkt;
        public uint Privat;
    }

    /// <summary>
    /// Groesse must hold the struct's own size before RegisterClassExW reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct WNDCLASSEXW
    {
        public uint Groesse, Stil;
        /// <summary>
        /// A raw unmanaged function pointer, so the window procedure must be a static method marked
        /// UnmanagedCallersOnly; a managed delegate cannot be stored here.
        /// </summary>
        public delegate* unmanaged<nint, uint, nuint, nint, nint> Prozedur;
        public int KlassenExtra, FensterExtra;
        public nint Instanz, Symbol, Zeiger, Hintergrund;
        /// <summary>
        /// Raw UTF-16 pointers: the strings must be null-terminated and stay pinned at least until
        /// RegisterClassExW returns.
        /// </summary>
        public char* Menuename, Klassenname;
        public nint KleinesSymbol;
    }

    /// <summary>
    /// Laenge must be set to the struct size before GetWindowPlacement or SetWindowPlacement;
    /// NormaleLage keeps the restored bounds even while the window is minimized or maximized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public uint Laenge, Flags, ShowCmd;
        public POINT MinLage, MaxLage;
        public RECT NormaleLage;
    }

    /// <summary>
    /// Groesse must equal the struct size before GetMonitorInfoW; Arbeitsbereich is the monitor
    /// area minus taskbars, in virtual-screen coordinates like Monitor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public uint Groesse;
        public RECT Monitor, Arbeitsbereich;
        public uint Flags;
    }

    /// <summary>
    /// Filled by BeginPaint and handed back unchanged to EndPaint; RcPaint bounds the area to
    /// repaint, in client coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct PAINTSTRUCT
    {
        public nint Hdc;
        public int Loeschen;
        public RECT RcPaint;
        public int Wiederherstellen, Aktualisieren;
        /// <summary>
        /// A fixed buffer reproduces the 32 reserved native bytes, so the struct needs unsafe but
        /// keeps its native size.
        /// </summary>
        public fixed byte Reserviert[32];
    }

    /// <summary>
    /// CbSize must be the struct size; with TME_LEAVE one WM_MOUSELEAVE is posted and tracking then
    /// ends, so TrackMouseEvent must be called again once the pointer is back.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        public uint CbSize, DwFlags;
        public nint HwndTrack;
        public uint DwHoverTime;
    }

    /// <summary>
    /// Native enum fields appear as uint or int, matching their 4-byte width, so the offsets of all
    /// later fields stay as in the native POINTER_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_INFO
    {
        public uint PointerType, PointerId, FrameId, PointerFlags;
        public nint SourceDevice, HwndTarget;
        public POINT PtPixelLocation, PtHimetricLocation, PtPixelLocationRaw, PtHimetricLocationRaw;
        public uint DwTime, HistoryCount;
        public int InputData;
        public uint DwKeyStates;
        public ulong PerformanceCount;
        public int ButtonChangeType;
    }

    /// <summary>
    /// Begins with a whole POINTER_INFO, so GetPointerPenInfo returns the common data and the pen
    /// values in one call; PenMask says which of pressure, rotation and tilt are valid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_PEN_INFO
    {
        public POINTER_INFO PointerInfo;
        public uint PenFlags, PenMask, Pressure, Rotation;
        public int TiltX, TiltY;
    }

    /// <summary>
    /// CbSize must be set and the same size passed as the param of SystemParametersInfoW;
    /// HcfHighContrastOn is tested in DwFlags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HIGHCONTRASTW
    {
        public uint CbSize, DwFlags;
        public nint LpszDefaultScheme;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COMPOSITIONFORM
    {
        public uint DwStyle;
        public POINT PtCurrentPos;
        public RECT RcArea;
    }

    /// <summary>
    /// With CFS_EXCLUDE the candidate list is placed near PtCurrentPos but kept out of RcArea, so
    /// it does not cover the text being composed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CANDIDATEFORM
    {
        public uint DwIndex, DwStyle;
        public POINT PtCurrentPos;
        public RECT RcArea;
    }

    /// <summary>
    /// BiSize must be 40; with 32 bits per pixel each pixel is the bytes B, G, R, unused, which is
    /// how a little-endian uint 0xAARRGGBB lies in memory, so PixelFlaeche.Pixel fits
    /// SetDIBitsToDevice as is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint BiSize;
        /// <summary>
        /// A negative BiHeight declares top-down rows, the order PixelFlaeche keeps; a positive one
        /// would turn the image upside down.
        /// </summary>
        public int BiWidth, BiHeight;
        public ushort BiPlanes, BiBitCount;
        public uint BiCompression, BiSizeImage;
        public int BiXPelsPerMeter, BiYPelsPerMeter;
        public uint BiClrUsed, BiClrImportant;
    }

    // user32: Fenster und Klasse
    [LibraryImport("user32.dll", SetLastError = true)]
    public static partial ushort RegisterClassExW(in WNDCLASSEXW klasse);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool UnregisterClassW(string klasse, nint instanz);

    /// <summary>
    /// Returns 0 on failure, with the error kept for Marshal.GetLastPInvokeError; parameter reaches
    /// the window procedure inside the CREATESTRUCT of WM_NCCREATE.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateWindowExW(uint exStil, string klasse, string titel, uint stil, int x, int y,
        int breite, int hoehe, nint eltern, nint menue, nint instanz, nint parameter);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DestroyWindow(nint hwnd);

    [LibraryImport("user32.dll")]
    public static partial nint DefWindowProcW(nint hwnd, uint msg, nuint wParam, nint lParam);

    [LibraryImport("user32.dll")]
    public static partial nint GetWindowLongPtrW(nint hwnd, int index);

    [LibraryImport("user32.dll")]
    public static partial nint SetWindowLongPtrW(nint hwnd, int index, nint wert);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowTextW(nint hwnd, string text);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ShowWindow(nint hwnd, int befehl);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool IsWindowVisible(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnableWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool an);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetForegroundWindow(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowPos(nint hwnd, nint danach, int x, int y, int breite, int hoehe, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetWindowRect(nint hwnd, out RECT rechteck);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetClientRect(nint hwnd, out RECT rechteck);

    /// <summary>
    /// Grows a client rectangle to the outer window rectangle for the given styles at that DPI, so
    /// a wanted 800 by 600 client area comes back larger by frame and caption.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool AdjustWindowRectExForDpi(ref RECT rechteck, uint stil,
        [MarshalAs(UnmanagedType.Bool)] bool menue, uint exStil, uint dpi);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT platz);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT platz);

    [LibraryImport("user32.dll")]
    public static partial nint MonitorFromWindow(nint hwnd, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorInfoW(nint monitor, ref MONITORINFO info);

    [LibraryImport("user32.dll")]
    public static partial uint GetDpiForWindow(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetProcessDpiAwarenessContext(nint kontext);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ClientToScreen(nint hwnd, ref POINT punkt);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ScreenToClient(nint hwnd, ref POINT punkt);

    // user32: Nachrichten
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PeekMessageW(out MSG msg, nint hwnd, uint von, uint bis, uint entfernen);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool TranslateMessage(in MSG msg);

    [LibraryImport("user32.dll")]
    public static partial nint DispatchMessageW(in MSG msg);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostMessageW(nint hwnd, uint msg, nuint wParam, nint lParam);

    [LibraryImport("user32.dll")]
    public static partial void PostQuitMessage(int code);

    /// <summary>
    /// Waits on the handles and the message queue at once, so handles must point to pinned or stack
    /// memory; with MwmoInputAvailable it also returns for input PeekMessageW has already seen.
    /// </summary>
    [LibraryImport("user32.dll", SetLastError = true)]
    public static unsafe partial uint MsgWaitForMultipleObjectsEx(uint anzahl, nint* handles, uint millisekunden,
        uint maske, uint flags);

    // user32: Zeichnen
    [LibraryImport("user32.dll")]
    public static partial nint BeginPaint(nint hwnd, out PAINTSTRUCT malzeug);

    /// <summary>
    /// Each BeginPaint must be matched by EndPaint with the same PAINTSTRUCT, which releases the
    /// device context BeginPaint handed out.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EndPaint(nint hwnd, in PAINTSTRUCT malzeug);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool InvalidateRect(nint hwnd, nint rechteck, [MarshalAs(UnmanagedType.Bool)] bool loeschen);

    /// <summary>
    /// A device context from GetDC must be given back with ReleaseDC for the same window.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint GetDC(nint hwnd);

    [LibraryImport("user32.dll")]
    public static partial int ReleaseDC(nint hwnd, nint dc);

    // user32: Eingabe
    [LibraryImport("user32.dll")]
    public static partial short GetKeyState(int taste);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(out POINT punkt);

    [LibraryImport("user32.dll")]
    public static partial nint SetCapture(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ReleaseCapture();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool TrackMouseEvent(ref TRACKMOUSEEVENT anforderung);

    /// <summary>
    /// With true, mouse input arrives as WM_POINTER messages instead of the WM_MOUSE ones, so one
    /// handler covers mouse and pen.
    /// </summary>
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnableMouseInPointer([MarshalAs(UnmanagedType.Bool)] bool an);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetPointerInfo(uint zeiger, out POINTER_INFO info);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetPointerPenInfo(uint zeiger, out POINTER_PEN_INFO info);

    [LibraryImport("user32.dll")]
    public static partial nint LoadCursorW(nint instanz, nint name);

    // user32: Zwischenablage
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenClipboard(nint hwnd);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseClipboard();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EmptyClipboard();

    [LibraryImport("user32.dll")]
    public static partial nint GetClipboardData(uint format);

    /// <summary>
    /// Valid only while the clipboard is open; on success the system owns the handle and it must
    /// not be freed, while on failure it stays with the caller.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial nint SetClipboardData(uint format, nint daten);

    // user32: Systemdarstellung
    [LibraryImport("user32.dll")]
    public static partial uint GetSysColor(int index);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SystemParametersInfoW(uint aktion, uint param, ref HIGHCONTRASTW wert, uint ini);

    /// <summary>
    /// A second binding of the same export, chosen through EntryPoint, for actions such as
    /// SpiGetClientAreaAnimation that write a BOOL through the pointer argument.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SystemParametersInfoBool(uint aktion, uint param,
        [MarshalAs(UnmanagedType.Bool)] out bool wert, uint ini);

    // gdi32
    [LibraryImport("gdi32.dll")]
    public static unsafe partial int SetDIBitsToDevice(nint dc, int zielX, int zielY, uint breite, uint hoehe,
        int quelleX, int quelleY, uint ersteZeile, uint zeilen, void* bits, BITMAPINFOHEADER* kopf, uint verwendung);

    // kernel32
    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint GetModuleHandleW(string? name);

    /// <summary>
    /// With GMEM_MOVEABLE the result is a handle, not an address; GlobalLock turns it into a
    /// pointer until GlobalUnlock.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial nint GlobalAlloc(uint flags, nuint groesse);

    [LibraryImport("kernel32.dll")]
    public static partial nint GlobalFree(nint speicher);

    [LibraryImport("kernel32.dll")]
    public static partial nint GlobalLock(nint speicher);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GlobalUnlock(nint speicher);

    /// <summary>
    /// The block can be larger than requested, so text read from it should end at its first null
    /// character rather than at this size.
    /// </summary>
    [LibraryImport("kernel32.dll")]
    public static partial nuint GlobalSize(nint speicher);

    // shell32
    [LibraryImport("shell32.dll")]
    public static partial void DragAcceptFiles(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool annehmen);

    /// <summary>
    /// With index uint.MaxValue it returns the file count; with a null buffer it returns a path
    /// length in characters without the terminator, so a 10-character path needs a buffer of 11.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static unsafe partial uint DragQueryFileW(nint ablage, uint index, char* puffer, uint laenge);

    [LibraryImport("shell32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DragQueryPoint(nint ablage, out POINT punkt);

    /// <summary>
    /// Frees the HDROP that WM_DROPFILES delivers; the handle must not be queried afterwards.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static partial void DragFinish(nint ablage);

    // imm32
    [LibraryImport("imm32.dll")]
    public static partial nint ImmGetContext(nint hwnd);

    /// <summary>
    /// Each ImmGetContext must be matched by ImmReleaseContext for the same window.
    /// </summary>
    [LibraryImport("imm32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ImmReleaseContext(nint hwnd, nint kontext);

    [LibraryImport("imm32.dll")]
    public static partial nint ImmAssociateContext(nint hwnd, nint kontext);

    [LibraryImport("imm32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ImmAssociateContextEx(nint hwnd, nint kontext, uint flags);

    /// <summary>
    /// For strings the return value and laenge count bytes, not characters: a composition of 3
    /// characters reports 6; a negative result is an IMM error.
    /// </summary>
    [LibraryImport("imm32.dll")]
    public static unsafe partial int ImmGetCompositionStringW(nint kontext, uint art, char* puffer, uint laenge);

    [LibraryImport("imm32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ImmSetCompositionWindow(nint kontext, ref COMPOSITIONFORM lage);

    [LibraryImport("imm32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ImmSetCandidateWindow(nint kontext, ref CANDIDATEFORM lage);

    // dwmapi
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmFlush();

    /// <summary>
    /// Returns an HRESULT; farbe is laid out 0xAARRGGBB, unlike a GetSysColor COLORREF.
    /// </summary>
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmGetColorizationColor(out uint farbe, [MarshalAs(UnmanagedType.Bool)] out bool deckend);

    // advapi32
    [LibraryImport("advapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    public static partial int RegGetValueW(nint schluessel, string unterschluessel, string wert, uint flags,
        out uint typ, out uint daten, ref uint groesse);
}
