using System.Collections.Concurrent;

namespace Wellavik.UI.Threading;

/// <summary>
/// Die Arbeitsschlange eines UI-Threads und dessen SynchronizationContext: Arbeit kommt von jedem
/// Thread und läuft auf dem eigenen, wenn die Schleife <see cref="Abarbeiten"/> ruft.
/// </summary>
public sealed class Dispatcher : SynchronizationContext, IDisposable
{
    [ThreadStatic] private static Dispatcher? _aktuell;

    private readonly ConcurrentQueue<(SendOrPostCallback Rueckruf, object? Zustand)> _schlange = new();
    private readonly AutoResetEvent _signal = new(false);

    private Dispatcher()
    {
    }

    /// <summary>Der Dispatcher dieses Threads, oder null.</summary>
    public static Dispatcher? Aktuell => _aktuell;

    /// <summary>Wird gesetzt, sobald Arbeit eingereiht wird.</summary>
    public WaitHandle Signal => _signal;

    /// <summary>Die Zahl der wartenden Arbeiten.</summary>
    public int Anzahl => _schlange.Count;

    /// <summary>Erzeugt den Dispatcher dieses Threads und macht ihn zu seinem SynchronizationContext.</summary>
    public static Dispatcher Erzeuge()
    {
        var dispatcher = new Dispatcher();
        _aktuell = dispatcher;
        SetSynchronizationContext(dispatcher);
        return dispatcher;
    }

    /// <summary>Reiht Arbeit ein; von jedem Thread aus.</summary>
    public void Post(Action arbeit) => Post(static zustand => ((Action)zustand!)(), arbeit);

    /// <inheritdoc />
    public override void Post(SendOrPostCallback d, object? state)
    {
        _schlange.Enqueue((d, state));
        _signal.Set();
    }

    /// <summary>Führt aus, was jetzt wartet; was dabei eingereiht wird, läuft beim nächsten Aufruf.</summary>
    public void Abarbeiten()
    {
        for (var rest = _schlange.Count; rest > 0 && _schlange.TryDequeue(out var arbeit); rest--)
            arbeit.Rueckruf(arbeit.Zustand);
    }

    /// <summary>Löst den Dispatcher vom Thread und gibt das Signal frei.</summary>
    public void Dispose()
    {
        if (Current == this) SetSynchronizationContext(null);
        if (_aktuell == this) _aktuell = null;
        _signal.Dispose();
    }
}
