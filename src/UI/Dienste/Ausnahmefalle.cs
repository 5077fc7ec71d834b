using System.Runtime.ExceptionServices;

namespace Wellavik.UI.Dienste;

/// <summary>Ruft Ereignisbehandler so, dass einer, der wirft, die übrigen nicht aufhält.</summary>
public static class Ausnahmefalle
{
    /// <summary>Ruft jeden Behandler des Ereignisses; die erste Ausnahme wird geworfen, nachdem alle gelaufen sind.</summary>
    public static void Rufe<T>(Action<T>? handler, T arg)
    {
        if (handler is null) return;
        ExceptionDispatchInfo? erste = null;
        foreach (var einzeln in handler.GetInvocationList())
        {
            try { ((Action<T>)einzeln)(arg); }
            catch (Exception e) { erste ??= ExceptionDispatchInfo.Capture(e); }
        }
        erste?.Throw();
    }
}
