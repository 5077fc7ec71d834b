namespace Wellavik.UI.Reaktiv;

/// <summary>Ein Meldebereich je Thread: darin geht nur die erste Ausnahme an die Anwendung.</summary>
public static class SignalArgs
{
    [ThreadStatic] private static int _tiefe;
    [ThreadStatic] private static bool _gemeldet;

    /// <summary>Betritt einen Meldebereich; verschachtelte zählen zum äußersten.</summary>
    public static void Betrete()
    {
        if (_tiefe++ == 0) _gemeldet = false;
    }

    /// <summary>Verlässt den Meldebereich.</summary>
    public static void Verlasse()
    {
        if (_tiefe > 0) _tiefe--;
    }

    /// <summary>Gibt die Ausnahme an <see cref="Anwendung.MeldeAusnahme"/>, im Bereich nur die erste.</summary>
    public static void MeldeEinmal(Exception e)
    {
        if (_tiefe > 0)
        {
            if (_gemeldet) return;
            _gemeldet = true;
        }
        Anwendung.MeldeAusnahme(e);
    }
}
