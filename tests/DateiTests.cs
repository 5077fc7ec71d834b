/*
 * Tests the Windows file dialogs: real open, save and folder dialogs shown for a host window and
 * answered from a pool thread the way a user would, by finding the dialog by title, typing into
 * its name field and clicking a button. Other tests check Dateidialogplan's flags, filters and
 * default extension, and the ArgumentException raised for bad options. MitFenster runs each body
 * inside WindowsHost.Starte on an STA thread and hands back its result or rethrows its failure on
 * the test thread.
 */
using System.Runtime.InteropServices;
using Wellavik.UI.Dienste;
using Wellavik.UI.Hosts.Windows.Dialoge;
using Xunit;

namespace Wellavik.UI.Hosts.Windows.Tests;

public sealed partial class DateiTests
{
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial nint FindWindowW(string? klasse, string titel);
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial nint FindWindowExW(nint eltern, nint nach, string? klasse, string? titel);
    /// <summary>
    /// Overload taking the string as lParam, used for WM_SETTEXT.
    /// </summary>
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)] private static partial nint SendMessageW(nint fenster, uint nachricht, nuint w, string l);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static partial bool IsWindow(nint fenster);
    [LibraryImport("user32.dll")] private static partial nint GetDlgItem(nint dialog, int id);
    [LibraryImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)] private static partial bool IsWindowVisible(nint fenster);

    /// <summary>Wartet, bis der Dialog mit dem Titel sichtbar ist, und gibt ihn zurück.</summary>
    private static nint Warte(string titel)
    {
        // Polls every 50 ms for up to 30 seconds, matching any top-level window by title alone and
        // returning it once visible.
        var ende = Environment.TickCount64 + 30000;
        for (nint dialog; Environment.TickCount64 < ende; Thread.Sleep(50))
            if ((dialog = FindWindowW(null, titel)) != 0 && IsWindowVisible(dialog)) return dialog;
        throw new TimeoutException($"Kein Dialog '{titel}'.");
    }

    /// <summary>Führt den Körper mit einem gezeigten Fenster in WindowsHost.Starte aus.</summary>
    private static T MitFenster<T>(Func<IDateiauswahl, Task<T>> koerper)
    {
        // Set by the async body on the UI thread and read after Sta.Laufe returns.
        T ergebnis = default!;
        Exception? fehler = null;
        Sta.Laufe(() =>
        {
            var host = new WindowsHost();
            host.Starte(() =>
            {
                var fenster = (WindowsFenster)host.ErzeugeFenster(new FensterOptionen("Dateien", 200, 100));
                fenster.Zeige();
                // The task can be dropped because Lauf catches every exception into fehler, and
                // its finally disposes the window even when the body fails.
                _ = Lauf();

                async Task Lauf()
                {
                    try { ergebnis = await koerper(fenster); }
                    catch (Exception e) { fehler = e; }
                    finally { fenster.Dispose(); }
                }
            });
        });
        // Rethrows with the original stack trace instead of wrapping the exception.
        if (fehler is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fehler).Throw();
        return ergebnis;
    }

    /// <summary>Tippt den Namen in das Namensfeld des Dialogs und klickt den Knopf, wie ein Nutzer.</summary>
    private static Task<nint> Antworte(string titel, string? name, int knopf = 1) => Task.Run(() =>
    {
        // Runs on a pool thread so the UI thread stays free to run the modal dialog.
        var dialog = Warte(titel);
        if (name is not null)
            SendMessageW(FindWindowExW(dialog, 0, "Edit", null), 0x000C /* WM_SETTEXT */, 0, name);
        // Button 1 is IDOK and 2 IDCANCEL; posting queues the click for the dialog's thread
        // without waiting for it.
        Win32.PostMessageW(GetDlgItem(dialog, knopf), 0x00F5 /* BM_CLICK */, 0, 0);
        return dialog;
    });

    [Theory]
    [InlineData(false, "wahl.txt")]
    [InlineData(true, "\"wahl.txt\" \"zwei.txt\"")]
    public void OeffnenGibtDieGetipptenDateienAufDemUiFadenZurueck(bool mehrfach, string getippt)
    {
        var ordner = Directory.CreateTempSubdirectory("dateien").FullName;
        foreach (var name in new[] { "wahl.txt", "zwei.txt", "drei.txt" }) File.WriteAllText(Path.Combine(ordner, name), name);
        var (dateien, faden, ui) = MitFenster(async auswahl =>
        {
            var ui = Environment.CurrentManagedThreadId;
            // Started first, so the answerer is already polling when the dialog appears.
            var antwort = Antworte("Öffnen-Test", getippt);
            var faden = 0;
            // With Mehrfach set, quoted names separated by a space select both files.
            var aufgabe = auswahl.OeffneAsync(new DateiOeffnenOptionen { Titel = "Öffnen-Test", Mehrfach = mehrfach, Startpfad = ordner });
            // The task ends on the thread that ran OeffneAsync's own continuation.
            _ = aufgabe.ContinueWith(_ => faden = Environment.CurrentManagedThreadId, TaskContinuationOptions.ExecuteSynchronously);
            var dateien = await aufgabe;
            await antwort;
            return (dateien, faden, ui);
        });
        // The task must have completed on the UI thread the body started on.
        Assert.Equal(ui, faden);
        string[] erwartet = mehrfach ? ["wahl.txt", "zwei.txt"] : ["wahl.txt"];
        // The order of a multiple selection is not relied on: paths are sorted and compared
        // ignoring case.
        Assert.Equal(erwartet.Select(n => Path.Combine(ordner, n)), dateien.Select(d => ((Pfaddatei)d).Pfad).Order(), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void SpeichernGibtDenVorschlagMitStandardendungImStartordnerZurueck()
    {
        var ordner = Directory.CreateTempSubdirectory("dateien").FullName;
        var datei = MitFenster(async auswahl =>
        {
            // Nothing is typed, so OK accepts the suggested name "bericht", which gets the default
            // extension txt in the start folder.
            var antwort = Antworte("Speichern-Test", null);
            var datei = await auswahl.SpeichereAsync(new DateiSpeichernOptionen
            {
                Titel = "Speichern-Test", Vorschlag = "bericht", Standardendung = "txt", Startpfad = ordner
            });
            await antwort;
            return datei;
        });
        Assert.Equal(Path.Combine(ordner, "bericht.txt"), ((Pfaddatei)datei!).Pfad, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void OrdnerwahlGibtDenGetipptenOrdnerZurueck()
    {
        var ordner = Directory.CreateTempSubdirectory("dateien").FullName;
        Directory.CreateDirectory(Path.Combine(ordner, "unter"));
        var gewaehlt = MitFenster(async auswahl =>
        {
            // Typing the subfolder's name and pressing OK selects that folder, returned as the
            // single Pfadordner.
            var antwort = Antworte("Ordner-Test", "unter");
            var gewaehlt = await auswahl.WaehleOrdnerAsync(new OrdnerOptionen { Titel = "Ordner-Test", Startpfad = ordner });
            await antwort;
            return gewaehlt;
        });
        Assert.Equal(Path.Combine(ordner, "unter"), ((Pfadordner)Assert.Single(gewaehlt)).Pfad, StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void AbbrechenImDialogGibtEinLeeresErgebnis()
    {
        var dateien = MitFenster(async auswahl =>
        {
            // Button 2 (IDCANCEL) closes the dialog even though a name was typed.
            var antwort = Antworte("Abbrechen-Test", "egal.txt", 2 /* IDCANCEL */);
            var dateien = await auswahl.OeffneAsync(new DateiOeffnenOptionen { Titel = "Abbrechen-Test" });
            await antwort;
            return dateien;
        });
        // Cancelling in the dialog yields an empty list, not an exception or a cancelled task.
        Assert.Empty(dateien);
    }

    [Fact]
    public void AbgebrochenesTokenSchliesstDenOffenenDialogUndDieAufgabeEndetAbgebrochen()
    {
        var (aufgabe, dialog) = MitFenster(async auswahl =>
        {
            using var abbruch = new CancellationTokenSource();
            var aufgabe = auswahl.OeffneAsync(new DateiOeffnenOptionen { Titel = "Token-Test" }, abbruch.Token);
            // The token is cancelled only once the dialog is visible, so the test covers closing a
            // dialog that is already open.
            var dialog = await Task.Run(() => Warte("Token-Test"));
            abbruch.Cancel();
            // WaitAsync bounds the wait to 30 seconds, so a dialog that stays open fails the test
            // instead of hanging it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => aufgabe.WaitAsync(TimeSpan.FromSeconds(30)));
            return (aufgabe, dialog);
        });
        Assert.True(aufgabe.IsCanceled);
        // The dialog window no longer exists after cancellation.
        Assert.False(IsWindow(dialog));
    }

    [Fact]
    public void PlaeneSetzenFlagsUndFilterDerDialogart()
    {
        // Each type has a name, patterns and extensions; the patterns of one type are joined with
        // ';' into a single filter.
        Dateityp[] typen = [new("Bilder", ["*.png", "*.jpg"], ["png"]), new("Text", ["*.txt"], ["txt"])];
        var oeffnen = Dateidialogplan.Oeffnen(new DateiOeffnenOptionen { Dateitypen = typen, Mehrfach = true });
        // FOS_PATHMUSTEXIST | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR, plus FILEMUSTEXIST and ALLOWMULTISELECT.
        Assert.Equal(0x848u | 0x1000u | 0x200u, oeffnen.Flags);
        Assert.Equal([("Bilder", "*.png;*.jpg"), ("Text", "*.txt")], oeffnen.Filter);
        // 0x848 is 0x8 | 0x40 | 0x800; saving adds FOS_OVERWRITEPROMPT (0x2) unless
        // UeberschreibenFragen is false, and choosing a folder adds FOS_PICKFOLDERS (0x20).
        Assert.Equal(0x848u | 0x2u, Dateidialogplan.Speichern(new DateiSpeichernOptionen()).Flags);
        Assert.Equal(0x848u, Dateidialogplan.Speichern(new DateiSpeichernOptionen { UeberschreibenFragen = false }).Flags);
        Assert.Equal(0x848u | 0x20u, Dateidialogplan.Ordner(new OrdnerOptionen()).Flags);
    }

    [Theory]
    [InlineData("", "md", "md")]
    [InlineData("txt", "md", "txt")]
    [InlineData("", null, null)]
    [InlineData("", "", null)]
    public void StandardendungKommtAusDerOptionSonstAusDemErstenDateityp(string standardendung, string? ersteEndung, string? erwartet)
    {
        // A set option wins; otherwise the first extension of the first type is used, and no types
        // at all or a first type without extensions give none.
        Dateityp[] typen = ersteEndung switch
        {
            null => [],
            "" => [new("Alle", ["*.*"], [])],
            _ => [new("Notizen", ["*." + ersteEndung], [ersteEndung, "txt"])],
        };
        var plan = Dateidialogplan.Speichern(new() { Standardendung = standardendung, Dateitypen = typen });
        Assert.Equal(erwartet, plan.Standardendung);
    }

    [Theory]
    [InlineData("relativ", "Startpfad")]
    [InlineData("muster", "Dateitypen")]
    [InlineData("ohne-name", "Dateitypen")]
    [InlineData("endung", "Standardendung")]
    [InlineData("nul", "Vorschlag")]
    [InlineData("fehlt", "plan")]
    public async Task FalscheOptionenEndenMitArgumentException(string fall, string parameter)
    {
        // No window or message loop is set up; each case must fail with an ArgumentException
        // naming the offending parameter.
        IDateiauswahl auswahl = new WindowsDateiauswahl(0);
        // Cases: a relative start path, a pattern containing ';' (the filter separator), a type
        // without a name, an extension with a leading dot, a NUL inside the suggested name, and a
        // start folder that does not exist, reported against plan.
        Task aufgabe = fall switch
        {
            "relativ" => auswahl.OeffneAsync(new DateiOeffnenOptionen { Startpfad = "dateien\\unter" }),
            "muster" => auswahl.OeffneAsync(new DateiOeffnenOptionen { Dateitypen = [new("Text", ["*.txt;*.md"], [])] }),
            "ohne-name" => auswahl.OeffneAsync(new DateiOeffnenOptionen { Dateitypen = [new("", ["*.txt"], [])] }),
            "endung" => auswahl.SpeichereAsync(new DateiSpeichernOptionen { Standardendung = ".txt" }),
            "nul" => auswahl.SpeichereAsync(new DateiSpeichernOptionen { Vorschlag = "a\0b" }),
            _ => auswahl.WaehleOrdnerAsync(new OrdnerOptionen { Startpfad = Path.Combine(Path.GetTempPath(), "fehlt-" + Guid.NewGuid()) }),
        };
        // The error comes through the returned task, awaited within 30 seconds.
        var fehler = await Assert.ThrowsAsync<ArgumentException>(() => aufgabe.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(parameter, fehler.ParamName);
    }
}
