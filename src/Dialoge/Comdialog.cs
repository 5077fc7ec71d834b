namespace Wellavik.UI.Hosts.Windows.Dialoge;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

/// <summary>Der Öffnen- oder Speichern-Dialog des Systems, auf dem Dialogfaden erzeugt und gezeigt.</summary>
internal sealed class Comdialog : IDisposable
{
    private const uint ClsctxInprocServer = 1u;
    private const uint SigdnDateisystempfad = 0x80058000u;
    private const int Abgebrochen = unchecked((int)0x800704C7); // HRESULT_FROM_WIN32(ERROR_CANCELLED)

    private static readonly Guid ClsidOeffnen = new("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7");
    private static readonly Guid ClsidSpeichern = new("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B");
    private static readonly StrategyBasedComWrappers Huellen = new();

    private readonly IFileDialog _dialog;

    private Comdialog(IFileDialog dialog) => _dialog = dialog;

    /// <summary>Erzeugt den Öffnen-Dialog.</summary>
    public static Comdialog ErzeugeOeffnen() => new(Erzeuge(ClsidOeffnen));

    /// <summary>Erzeugt den Speichern-Dialog.</summary>
    public static Comdialog ErzeugeSpeichern() => new(Erzeuge(ClsidSpeichern));

    /// <summary>Setzt Optionen, Titel, Filter, Standardendung, Dateiname und Startordner des Plans.</summary>
    public unsafe void Stelle(Dialogplan plan)
    {
        // The plan holds the whole option set, so the save dialog's default overwrite prompt stays
        // off unless the plan asks for it.
        _dialog.SetOptions(plan.Flags);
        if (plan.Titel.Length > 0)
            _dialog.SetTitle(plan.Titel);

        if (plan.Filter.Count > 0)
        {
            // COMDLG_FILTERSPEC is two string pointers (name, pattern); the strings live until the call returns.
            var spezifikation = new nint[plan.Filter.Count * 2];
            try
            {
                for (var i = 0; i < plan.Filter.Count; i++)
                {
                    spezifikation[2 * i] = Marshal.StringToCoTaskMemUni(plan.Filter[i].Bezeichnung);
                    spezifikation[2 * i + 1] = Marshal.StringToCoTaskMemUni(plan.Filter[i].Muster);
                }
                fixed (nint* zeiger = spezifikation)
                    _dialog.SetFileTypes((uint)plan.Filter.Count, (nint)zeiger);
            }
            finally
            {
                foreach (var text in spezifikation)
                    Marshal.FreeCoTaskMem(text);
            }
        }

        if (plan.Standardendung is not null)
            _dialog.SetDefaultExtension(plan.Standardendung);
        if (plan.Dateiname is not null)
            _dialog.SetFileName(plan.Dateiname);

        if (plan.Startpfad is not null)
        {
            var hr = DialogNativ.SHCreateItemFromParsingName(plan.Startpfad, 0, typeof(IShellItem).GUID, out var zeiger);
            if (hr < 0)
                throw new ArgumentException($"Der Startordner '{plan.Startpfad}' ist ungültig.", nameof(plan), new COMException(null, hr));
            var ordner = Huelle<IShellItem>(zeiger);
            try
            {
                _dialog.SetFolder(ordner);
            }
            finally
            {
                ((ComObject)(object)ordner).FinalRelease();
            }
        }
    }

    /// <summary>Zeigt den Dialog und gibt die gewählten Dateisystempfade zurück, keine bei Abbruch.</summary>
    public List<string> Zeige(nint besitzer, bool mehrere)
    {
        var hr = _dialog.Show(besitzer);
        if (hr == Abgebrochen)
            return [];
        if (hr < 0)
            throw new COMException(null, hr);

        if (!mehrere)
            return [Pfad(_dialog.GetResult())];

        var liste = ((IFileOpenDialog)_dialog).GetResults();
        var pfade = new List<string>();
        for (var i = 0u; i < liste.GetCount(); i++)
            pfade.Add(Pfad(liste.GetItemAt(i)));
        return pfade;
    }

    public void Dispose() => ((ComObject)(object)_dialog).FinalRelease();

    private static string Pfad(IShellItem element)
    {
        var text = element.GetDisplayName(SigdnDateisystempfad);
        try
        {
            return Marshal.PtrToStringUni(text)!;
        }
        finally
        {
            DialogNativ.CoTaskMemFree(text);
        }
    }

    private static IFileDialog Erzeuge(Guid klasse)
    {
        var hr = DialogNativ.CoCreateInstance(klasse, 0, ClsctxInprocServer, typeof(IFileDialog).GUID, out var zeiger);
        if (hr < 0)
            throw new COMException(null, hr);
        return Huelle<IFileDialog>(zeiger);
    }

    /// <summary>Hüllt einen Zeiger in ein eigenes Objekt, das FinalRelease sofort freigibt, und gibt den Zeiger ab.</summary>
    private static T Huelle<T>(nint zeiger)
    {
        try
        {
            return (T)Huellen.GetOrCreateObjectForComInstance(zeiger, CreateObjectFlags.UniqueInstance);
        }
        finally
        {
            Marshal.Release(zeiger);
        }
    }
}
