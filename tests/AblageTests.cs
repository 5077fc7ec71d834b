/*
 * Tests the Windows drag-and-drop paths end to end: the window's registered OLE drop target called
 * through its raw vtable, the WM_DROPFILES route on a thread that is not STA, dragging out through
 * the replaceable ZiehenDurchfuehren call, and a real mouse drag between two windows driven by
 * SendInput. Most tests share Fenster, whose handler grants Copy|Link while hovering and Move|Link
 * on drop, so each reported effect is that mask ANDed with what the caller allowed. Dateien makes
 * real empty files, and Pumpe keeps dispatching messages while a test waits.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Hosts.Windows.Ziehen;
using Wellavik.UI.Media;
using Xunit;
using A = Wellavik.UI.Eingabe.EingabeArt;
using E = Wellavik.UI.Eingabe.DragDropEffects;
using M = Wellavik.UI.Eingabe.ModifierKeys;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed unsafe partial class AblageTests
{
    [LibraryImport("user32.dll")] private static partial nint SendMessageW(nint hwnd, uint msg, nuint w, nint l);
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial nint GetPropW(nint hwnd, string name);
    [LibraryImport("user32.dll")] private static partial uint SendInput(uint anzahl, Maus* eingaben, int groesse);
    [LibraryImport("user32.dll")] private static partial int SetCursorPos(int x, int y);

    /// <summary>
    /// Mirrors the Win32 INPUT record for a mouse event: Art stays 0 (INPUT_MOUSE), and Luecke pads
    /// the 4-byte type so X lands at offset 8, where the 64-bit union starts.
    /// </summary>
    private struct Maus { public uint Art, Luecke; public int X, Y; public uint Daten, Flags, Zeit; public nint Extra; }

    /// <summary>
    /// With X and Y at 0 and no move flag, the button event happens at the current cursor position;
    /// callers pass 2 for left down and 4 for left up.
    /// </summary>
    private static void Taste(uint flags) { var m = new Maus { Flags = flags }; SendInput(1, &m, sizeof(Maus)); }

    private static DataObject Dateien()
    {
        var ordner = Directory.CreateTempSubdirectory("ablage").FullName;
        // The second name contains a space, so the file lists carry more than plain names.
        string[] pfade = [Path.Combine(ordner, "a.txt"), Path.Combine(ordner, "b c.txt")];
        foreach (var pfad in pfade) File.WriteAllText(pfad, "");
        var daten = new DataObject();
        daten.SetFiles(pfade);
        return daten;
    }

    private static void Pumpe(Func<bool> fertig)
    {
        // Each pass drains the whole queue and then sleeps 5 ms; the condition is checked before
        // every pass, and after 5000 ms the loop gives up and the assert below fails.
        for (var ende = Environment.TickCount64 + 5000; Environment.TickCount64 < ende && !fertig(); Thread.Sleep(5))
            while (Win32.PeekMessageW(out var msg, 0, 0, 0, Win32.PmRemove)) Win32.DispatchMessageW(msg);
        Assert.True(fertig());
    }

    private static Win32.POINT AufSchirm(WindowsFenster fenster, int x, int y)
    {
        var p = new Win32.POINT { X = x, Y = y };
        Win32.ClientToScreen(fenster.Hwnd, ref p);
        return p;
    }

    private static WindowsFenster Fenster(List<EingabeEreignis> ereignisse)
    {
        var fenster = new WindowsFenster(new FensterOptionen("Ablage", 200, 150));
        fenster.Eingabe += ereignisse.Add;
        // Enter and over answer with Copy|Link masked by the allowed effects, drop with Move|Link:
        // allowed 3 (Copy|Move) gives Copy on enter and Move on drop.
        fenster.SetzeAblageziel(new EingabeVerwaltung { AblageWirkung = E.Copy | E.Link, AblageErgebnis = E.Move | E.Link });
        return fenster;
    }

    [Fact]
    public void RegistriertesOleZielMeldetAblageUndGibtDieMaskierteWirkungZurueck() => Sta.Laufe(() =>
    {
        List<EingabeEreignis> ereignisse = [];
        using var fenster = Fenster(ereignisse);
        // RegisterDragDrop keeps the IDropTarget pointer in this window property; the test calls
        // its vtable as OLE would, with slot 3 DragEnter, 4 DragOver, 5 DragLeave and 6 Drop after
        // the three IUnknown slots.
        var ziel = GetPropW(fenster.Hwnd, "OleDropTargetInterface");
        var t = *(nint**)ziel;
        var daten = Dateien();
        var quelle = (nint)ComInterfaceMarshaller<IOleDatenobjekt>.ConvertToUnmanaged(new WindowsDatenobjekt(daten, 0));
        var p = AufSchirm(fenster, 12, 34);
        var lage = new Bildschirmpunkt(p.X, p.Y);
        // DragEnter and Drop share the signature (data object, key state, point, in/out effect),
        // so one helper serves slots 3 and 6 and returns the effect written back.
        uint Mit(int slot, uint tasten, uint w) { ((delegate* unmanaged[Stdcall]<nint, nint, uint, Bildschirmpunkt, uint*, int>)t[slot])(ziel, quelle, tasten, lage, &w); return w; }
        uint ueber = 7;
        // Key state 1|4 is the left button plus MK_SHIFT; allowed 3 masked by Copy|Link leaves
        // Copy.
        Assert.Equal(E.Copy, (E)Mit(3, 1 | 4, 3));
        ((delegate* unmanaged[Stdcall]<nint, uint, Bildschirmpunkt, uint*, int>)t[4])(ziel, 0x20, lage, &ueber);
        ((delegate* unmanaged[Stdcall]<nint, int>)t[5])(ziel);
        // DragLeave cleared the stored data, so a new enter is needed before the drop can report
        // the files.
        Mit(3, 0, 3);
        // Drop with MK_CONTROL (8) and allowed 3 yields Move from Move|Link; the earlier DragOver
        // with allowed 7 left Copy|Link in ueber.
        Assert.Equal((E.Move, E.Copy | E.Link), ((E)Mit(6, 8, 3), (E)ueber));
        fenster.SetzeAblageziel(null);
        // Without a handler the enter is still reported as an event, but the effect comes back as
        // 0.
        Assert.Equal(0u, Mit(3, 0, 3));
        WindowsFenster.WirfAusstehende();   // exceptions in the OLE calls surface here
        ComInterfaceMarshaller<IOleDatenobjekt>.Free((void*)quelle);
        // Six events: enter, over, leave, enter, drop, and the last enter made after the handler
        // was removed.
        Assert.Equal([A.AblageBetreten, A.AblageUeber, A.AblageVerlassen, A.AblageBetreten, A.Ablegen, A.AblageBetreten], ereignisse.Select(e => e.Art));
        // Events 0, 1 and 4 carry the modifiers from key states 4 (MK_SHIFT), 0x20 (MK_ALT) and 8
        // (MK_CONTROL).
        Assert.Equal([M.Umschalt, M.Alternativ, M.Strg], new[] { 0, 1, 4 }.Select(i => ereignisse[i].Modifikatoren));
        // The drop point arrives in screen pixels and is reported in client units, so client pixel
        // (12, 34) becomes 12 and 34 divided by the window's scale.
        Assert.Equal(new Point(12 / fenster.Skalierung, 34 / fenster.Skalierung), ereignisse[4].Position);
        Assert.Equal(daten.GetFiles(), ereignisse[4].Daten!.GetFiles());
    });

    [Fact]
    public void OhneStaKommenDateienPerWmDropfilesUndZiehenHinausWirdAbgelehnt()
    {
        List<EingabeEreignis> ereignisse = [];
        var daten = Dateien();
        // Task.Run puts the window on a pool thread, which is not STA, so files come in through
        // WM_DROPFILES rather than OLE; Wait(10000) bounds the run, and a failed assertion inside
        // surfaces through Wait.
        Assert.True(Task.Run(() =>
        {
            using var fenster = Fenster(ereignisse);
            // Joining with NUL and appending two more terminates the last path and then the whole
            // list, giving the double-NUL UTF-16 list DROPFILES expects.
            var text = string.Join('\0', daten.GetFiles()) + "\0\0";
            // 20 bytes for the DROPFILES header plus 2 bytes per UTF-16 character.
            var hdrop = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)(20 + text.Length * 2));
            var kopf = (int*)Win32.GlobalLock(hdrop);
            // pFiles 20 points just past the header, and fNC 0 makes (7, 9) a client-area point.
            kopf[0] = 20; kopf[1] = 7; kopf[2] = 9; kopf[3] = 0; kopf[4] = 1;   // DROPFILES, wide
            text.CopyTo(new Span<char>(kopf + 5, text.Length));
            Win32.GlobalUnlock(hdrop);
            SendMessageW(fenster.Hwnd, Win32.WM_DROPFILES, (nuint)hdrop, 0);
            // Index -20 is GWL_EXSTYLE, confirming the window registered for file drops.
            Assert.NotEqual(0, Win32.GetWindowLongPtrW(fenster.Hwnd, -20) & 0x10);   // WS_EX_ACCEPTFILES
            // Dragging out needs OLE, so off STA the call is refused.
            Abgelehnt(fenster);
        }).Wait(10000));
        // One WM_DROPFILES yields a drop followed by a leave, and the drop carries the point from
        // the header.
        Assert.Equal([A.Ablegen, A.AblageVerlassen], ereignisse.Select(e => e.Art));
        Assert.Equal(new Point(7, 9), ereignisse[0].Position);
        Assert.Equal(daten.GetFiles(), ereignisse[0].Daten!.GetFiles());
    }

    [Theory]
    [InlineData(0x40100, E.Move | E.Link, E.Move)]
    [InlineData(0x40101, E.Copy, E.None)]
    public void ZiehenHinausBietetCfHdropUndEndetMitMaskierterWirkung(int antwort, E gewaehlt, E erwartet)
    {
        var daten = Dateien();
        IReadOnlyList<string> angeboten = [];
        var erlaubtBeiOle = 0u;
        ushort erstesFormat = 0;
        // ZiehenDurchfuehren is static and shared by every window, so the old value is saved here
        // and put back in finally.
        var vorher = WindowsFenster.ZiehenDurchfuehren;
        // The hook gets the OLE data object, the source and the allowed effects, inspects the
        // object as a drop target would, and answers with the test's chosen effect and return
        // code.
        WindowsFenster.ZiehenDurchfuehren = (nint obj, nint quelle, uint erlaubt, out uint wirkung) =>
        {
            erlaubtBeiOle = erlaubt;
            Oledaten.VergissEigene();   // so Lies reads the offered CF_HDROP
            angeboten = Oledaten.Lies(obj).GetFiles();
            // A target that lists the formats (IDataObject::EnumFormatEtc, slot 8) finds CF_HDROP first.
            nint liste;
            Assert.Equal(0, ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(nint**)obj)[8])(obj, 1, &liste));
            FORMATETC erstes;
            ((delegate* unmanaged[Stdcall]<nint, uint, FORMATETC*, uint*, int>)(*(nint**)liste)[3])(liste, 1, &erstes, null);
            // The enumerator from slot 8 came with its own reference, so it is released once its
            // Next (slot 3) has filled erstes.
            Marshal.Release(liste);
            erstesFormat = erstes.Format;
            wirkung = (uint)gewaehlt;
            // 0x40100 is DRAGDROP_S_DROP and 0x40101 DRAGDROP_S_CANCEL, the codes
            // WindowsZiehquelle returns.
            return antwort;
        };
        try
        {
            Sta.Laufe(() =>
            {
                List<EingabeEreignis> ereignisse = [];
                using var fenster = Fenster(ereignisse);
                // Bit 8 is not passed on, so OLE sees Copy|Move; on DROP with Move|Link chosen the
                // result is Move, while CANCEL gives None even though Copy was chosen.
                var aufgabe = fenster.ZieheHinausAsync(daten, E.Copy | E.Move | (E)8);
                Pumpe(() => aufgabe.IsCompleted);
                Assert.Equal((erwartet, E.Copy | E.Move), (aufgabe.Result, (E)erlaubtBeiOle));
                Assert.Equal(daten.GetFiles(), angeboten);
                Assert.Equal(Oledaten.CfHdrop, erstesFormat);
                // The release the drag swallowed is reported afterwards.
                Assert.Equal((A.Loslassen, ZeigerTasten.Links), (ereignisse[0].Art, ereignisse[0].GeaenderteTaste));
            });
        }
        finally { WindowsFenster.ZiehenDurchfuehren = vorher; }
    }

    [Fact]
    public void EchtesZiehenAufEinAnderesFensterFindetDasUrspruenglicheDataObject() => Sta.Laufe(() =>
    {
        List<EingabeEreignis> ereignisse = [], vonQuelle = [];
        using var quelle = Fenster(vonQuelle);
        using var ziel = Fenster(ereignisse);
        quelle.Zeige();
        ziel.Zeige();
        // The windows sit side by side without overlap, so the cursor leaves the source before it
        // reaches the target.
        Win32.SetWindowPos(quelle.Hwnd, 0, 50, 50, 250, 200, 0);
        Win32.SetWindowPos(ziel.Hwnd, 0, 400, 50, 250, 200, 0);
        var (von, nach) = (AufSchirm(quelle, 50, 50), AufSchirm(ziel, 60, 70));
        SetCursorPos(von.X, von.Y);
        Taste(2);   // left down
        // WindowsZiehquelle drops as soon as the left button is up, so the press must be seen
        // before the drag starts.
        Pumpe(() => vonQuelle.Any(e => e.Art == A.Druecken));
        using var betreten = new ManualResetEventSlim();
        // The source is itself a drop target under the cursor, so its AblageBetreten shows OLE's
        // drag loop is running.
        quelle.Eingabe += e => { if (e.Art == A.AblageBetreten) betreten.Set(); };
        // Once DoDragDrop's loop runs (the source sees the drag enter), move to the target and let go.
        var hand = Task.Run(() =>
        {
            // The helper moves and releases while the test thread pumps; the pause gives OLE time
            // to see the cursor over the target before the release.
            if (betreten.Wait(5000)) SetCursorPos(nach.X, nach.Y);
            Thread.Sleep(200);
            Taste(4);   // left up
        });
        var daten = Dateien();
        var aufgabe = quelle.ZieheHinausAsync(daten, E.Copy | E.Move);
        Pumpe(() => aufgabe.IsCompleted);
        hand.Wait(5000);
        var ablage = Assert.Single(ereignisse, e => e.Art == A.Ablegen);
        // The target gets the very same DataObject, found through the identifier the data object
        // offers besides CF_HDROP, not one rebuilt from the file list.
        Assert.Same(daten, ablage.Daten);
        // The target grants Move|Link on drop, masked by Copy|Move to Move, and the point is
        // client (60, 70) in units.
        Assert.Equal((E.Move, new Point(60 / ziel.Skalierung, 70 / ziel.Skalierung)), (aufgabe.Result, ablage.Position));
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NurVollQualifiziertePfadeWerdenDateien(bool ueberOle) => Sta.Laufe(() =>
    {
        var daten = new DataObject();
        // Only the drive-absolute and the UNC path are fully qualified; the relative,
        // root-relative and drive-relative ones stay strings but do not become files.
        daten.SetFiles(["C:\\a.txt", "relativ.txt", "\\wurzel.txt", "C:laufwerk.txt", "\\\\server\\teil\\c.txt"]);
        var obj = ComInterfaceMarshaller<IOleDatenobjekt>.ConvertToUnmanaged(new WindowsDatenobjekt(daten, 0));
        // Both routes are checked: reading the CF_HDROP that WindowsDatenobjekt offers, and
        // Uebersetzer.Ablage fed the path list directly.
        var gelesen = ueberOle ? Oledaten.Lies((nint)obj) : Uebersetzer.Ablage(daten.GetFiles(), default, 1, M.Keine, 0).Item1.Daten!;
        ComInterfaceMarshaller<IOleDatenobjekt>.Free(obj);
        Assert.Equal(daten.GetFiles(), gelesen.GetFiles());
        // GetFiles keeps all five strings, while GetDateien holds only the two fully qualified
        // paths.
        Assert.Equal(["C:\\a.txt", "\\\\server\\teil\\c.txt"], gelesen.GetDateien()!.Select(d => ((Pfaddatei)d).Pfad));
    });

    [Fact]
    public void ZweitesZiehenWirdAbgelehntUndDasErsteEndetMitDemFenster() => Sta.Laufe(() =>
    {
        var fenster = Fenster([]);
        var aufgabe = fenster.ZieheHinausAsync(Dateien(), E.Copy);
        // The harmless mistake: a second drag while one is pending.
        Abgelehnt(fenster);
        // Disposing the window ends the pending drag with None instead of leaving its task open.
        fenster.Dispose();
        Assert.True(aufgabe.IsCompleted);
        Assert.Equal(E.None, aufgabe.Result);
    });

    /// <summary>
    /// ThrowsAsync must complete within one second; a rejection that never arrives fails the outer
    /// assert.
    /// </summary>
    private static void Abgelehnt(WindowsFenster fenster) =>
        Assert.True(Assert.ThrowsAsync<InvalidOperationException>(() => fenster.ZieheHinausAsync(Dateien(), E.Copy)).Wait(1000));
}
