namespace Wellavik.UI;

/// <summary>Die Anwendung: nimmt Ausnahmen an, die sonst niemand fängt.</summary>
public static class Anwendung
{
    /// <summary>Der Behandler der Anwendung; true, wenn er die Ausnahme genommen hat.</summary>
    public static Func<Exception, bool>? Ausnahmebehandler { get; set; }

    /// <summary>Gibt die Ausnahme dem Behandler; true, wenn einer sie genommen hat.</summary>
    public static bool MeldeAusnahme(Exception e) => Ausnahmebehandler?.Invoke(e) ?? false;
}
