namespace Wellavik.UI.Dienste;

/// <summary>Eine unveränderliche Liste von Ergebnissen; hält eine Kopie der übergebenen Einträge.</summary>
public sealed class ResultList<T>(IEnumerable<T> eintraege) : IReadOnlyList<T>
{
    private readonly T[] _eintraege = [.. eintraege];

    /// <summary>Der Eintrag an der Stelle.</summary>
    public T this[int index] => _eintraege[index];

    /// <summary>Die Zahl der Einträge.</summary>
    public int Count => _eintraege.Length;

    /// <inheritdoc />
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_eintraege).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
