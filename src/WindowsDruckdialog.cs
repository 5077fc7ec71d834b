/*
 * Shows the Windows common print dialog through PrintDlgExW and returns a device context for the
 * printer the user chose, or 0 otherwise. Zeige fills a PRINTDLGEXW that asks for a DC, hides the
 * selection, page-range and current-page options, and lets the device mode carry the copy count.
 * It then frees the DEVMODE and DEVNAMES handles the dialog hands back and keeps only the DC. A
 * returned DC belongs to the caller, and on cancel or failure Zeige deletes it through
 * WindowsGdiDruck.DeleteDC.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Windows' eigenes Druckmenü: Drucker, Kopien, Hochkant, der Rest bleibt beim System.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class WindowsDruckdialog
{
    /// <summary>
    /// With this flag the dialog creates a DC for the chosen printer in Dc, which is the value
    /// Zeige returns.
    /// </summary>
    private const uint ReturnDc = 0x00000100;
    private const uint NoSelection = 0x00000004;
    private const uint NoPageNums = 0x00000008;
    private const uint NoCurrentPage = 0x00800000;
    private const uint UseDevmodeCopies = 0x00040000;
    // Das Menü öffnet mit der Seite „Allgemein".
    private const uint StartPageGeneral = 0xFFFFFFFF;
    /// <summary>
    /// Aktion is compared with this value, and any other result action counts as not printing.
    /// </summary>
    private const uint ErgebnisDrucken = 1;

    [LibraryImport("comdlg32.dll")]
    private static unsafe partial int PrintDlgExW(PRINTDLGEXW* dialog);

    [LibraryImport("kernel32.dll")]
    private static partial nint GlobalFree(nint speicher);

    /// <summary>
    /// Exposes the managed size of the struct so it can be compared with the native layout.
    /// </summary>
    internal static unsafe int Groesse => sizeof(PRINTDLGEXW);

    /// <summary>
    /// Zeigt das Druckmenü und gibt das Gerät des gewählten Druckers zurück, 0 bei Abbruch.
    /// </summary>
    public static unsafe nint Zeige(nint fenster)
    {
        var dialog = new PRINTDLGEXW
        {
            Groesse = (uint)sizeof(PRINTDLGEXW),
            Besitzer = fenster,
            Flags = ReturnDc | NoSelection | NoPageNums | NoCurrentPage | UseDevmodeCopies,
            Kopien = 1,
            StartSeite = StartPageGeneral
        };

        // A zero result only says the dialog ran without error, so Aktion still has to be checked
        // to know the user chose to print.
        int ergebnis = PrintDlgExW(&dialog);

        // These global memory handles are freed on every path, because the DC no longer needs them
        // and nothing else keeps them.
        if (dialog.DevMode != 0) GlobalFree(dialog.DevMode);
        if (dialog.DevNames != 0) GlobalFree(dialog.DevNames);

        if (ergebnis == 0 && dialog.Aktion == ErgebnisDrucken)
            return dialog.Dc;

        // A DC the dialog created without a print result would otherwise leak.
        if (dialog.Dc != 0) WindowsGdiDruck.DeleteDC(dialog.Dc);
        return 0;
    }

    /// <summary>Aufbau von <c>PRINTDLGEXW</c> für <c>PrintDlgExW</c>.</summary>
    private struct PRINTDLGEXW
    {
        /// <summary>
        /// Field order and types must follow the native layout that PrintDlgExW reads, and Groesse
        /// carries the struct size.
        /// </summary>
        public uint Groesse;
        public nint Besitzer;
        public nint DevMode;
        public nint DevNames;
        public nint Dc;
        public uint Flags;
        public uint Flags2;
        public uint Ausschluss;
        public uint Bereiche;
        public uint MaxBereiche;
        public nint SeitenBereiche;
        public uint MinSeite;
        public uint MaxSeite;
        public uint Kopien;
        public nint Instanz;
        public nint Vorlage;
        public nint Rueckruf;
        public uint EigenschaftsSeiten;
        public nint EigenschaftsSeitenFeld;
        public uint StartSeite;
        public uint Aktion;
    }
}
