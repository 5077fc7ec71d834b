using System.Text;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Verarbeitet UTF-16-Einheiten aus WM_CHAR zu vollständigen Runen; einzelne Surrogate gehen nie an das Ereignis.
/// </summary>
internal sealed class Zeichenpuffer
{
    /// <summary>
    /// Holds a pending high surrogate; '\0' means none.
    /// </summary>
    private char _hoch;

    /// <summary>
    /// Nimmt die nächste Eingabeeinheit an.
    /// </summary>
    /// <param name="einheit">Eine UTF-16-Einheit.</param>
    /// <param name="erstes">Die erste fertige Rune.</param>
    /// <param name="zweites">Die zweite fertige Rune.</param>
    /// <returns>Die Anzahl der fertigen Runen (0 bis 2).</returns>
    public int Nimm(char einheit, out Rune erstes, out Rune zweites)
    {
        int n = 0;
        erstes = zweites = new Rune();
        if (_hoch != 0)
        {
            var h = _hoch;
            _hoch = '\0';
            // A matching low surrogate completes the pair and is the only rune returned.
            if (char.IsLowSurrogate(einheit))
            {
                erstes = new Rune(h, einheit);
                return 1;
            }
            // An unpaired high surrogate becomes U+FFFD, and the current unit is then processed on
            // its own, so up to two runes can result.
            erstes = Rune.ReplacementChar;
            n = 1; // Die aktuelle Einheit wird als eigene Rune behandelt.
        }
        if (char.IsHighSurrogate(einheit))
        {
            _hoch = einheit;
            return n; // Das hohe Surrogat wartet auf sein Gegenstück.
        }
        // Control characters below space and DEL produce no rune, but a pending replacement is
        // still returned.
        if (einheit < ' ' || einheit == 0x7F) return n; // Steuerzeichen.
        // A lone low surrogate cannot form a rune and is replaced with U+FFFD.
        var r = char.IsLowSurrogate(einheit) ? Rune.ReplacementChar : new Rune(einheit);
        if (n == 0) erstes = r;
        else zweites = r;
        return n + 1;
    }
}
