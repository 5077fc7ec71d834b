using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Wellavik.UI.Hosts.Barriere;

namespace Wellavik.UI.Hosts.Windows.Barriere;

/// <summary>Ein Abschnitt im Text eines Knotens (<c>ITextRangeProvider</c>), von Anfang bis vor Ende.</summary>
[GeneratedComClass]
internal sealed partial class UiaTextBereich : IUiaTextRange
{
    // TextUnit: Character, Format, Word, Line, Paragraph, Page, Document
    private const int Zeichen = 0;
    private const int Wort = 2;
    private const int Zeile = 3;
    private const int Dokument = 6;

    // TextPatternRangeEndpoint_Start; End is 1.
    private const int Anfangspunkt = 0;

    // UIA_IsReadOnlyAttributeId
    private const int NurLesenAttribut = 40015;

    // UIA_E_INVALIDOPERATION, UIA_E_ELEMENTNOTENABLED, E_INVALIDARG
    private const int UiaEUngueltigeOperation = unchecked((int)0x80131509);
    private const int UiaEElementNichtAktiv = unchecked((int)0x80040200);
    private const int EUngueltigesArgument = unchecked((int)0x80070057);

    private readonly UiaElement _element;
    private readonly UiaBruecke _bruecke;
    private int _anfang;
    private int _ende;

    public UiaTextBereich(UiaElement element, UiaBruecke bruecke, int anfang, int ende)
    {
        _element = element;
        _bruecke = bruecke;
        _anfang = anfang;
        _ende = ende;
    }

    /// <summary>Der jetzige Text; die Endpunkte werden auf ihn beschränkt, da er seit dem Anlegen kürzer sein kann.</summary>
    private string Inhalt()
    {
        BarriereKnoten knoten = _element.Knoten;
        string inhalt = knoten.Text.Inhalt;
        _anfang = Math.Clamp(_anfang, 0, inhalt.Length);
        _ende = Math.Clamp(_ende, _anfang, inhalt.Length);
        // A password's characters are not given out; its text reads as dots of the same length.
        return knoten.Kennwort ? new string('\u2022', inhalt.Length) : inhalt;
    }

    private int Punkt(int endpunkt)
    {
        return endpunkt == Anfangspunkt ? _anfang : _ende;
    }

    private void SetzePunkt(int endpunkt, int stelle)
    {
        // Moving one endpoint past the other drags the other along, so the range never inverts.
        if (endpunkt == Anfangspunkt)
        {
            _anfang = stelle;
            _ende = Math.Max(_ende, stelle);
        }
        else
        {
            _ende = stelle;
            _anfang = Math.Min(_anfang, stelle);
        }
    }

    private static int Einheit(int unit)
    {
        // An unsupported unit falls to the next larger supported one: Format to Word, Paragraph to
        // Line (a line here ends at '\n', which is also a paragraph's end), Page to Document.
        return unit switch
        {
            Zeichen => Zeichen,
            1 or Wort => Wort,
            Zeile or 4 => Zeile,
            _ => Dokument,
        };
    }

    private static bool IstGrenze(string text, int stelle, int einheit)
    {
        if (stelle <= 0 || stelle >= text.Length)
        {
            return true;
        }

        return einheit switch
        {
            // Never between the two halves of a surrogate pair.
            Zeichen => !char.IsLowSurrogate(text[stelle]),
            // A word starts where a non-space follows a space, so a word unit carries its trailing spaces.
            Wort => char.IsWhiteSpace(text[stelle - 1]) && !char.IsWhiteSpace(text[stelle]),
            Zeile => text[stelle - 1] == '\n',
            _ => false,
        };
    }

    private static int Vorige(string text, int stelle, int einheit)
    {
        do
        {
            stelle--;
        }
        while (!IstGrenze(text, stelle, einheit));

        return stelle;
    }

    private static int Naechste(string text, int stelle, int einheit)
    {
        do
        {
            stelle++;
        }
        while (!IstGrenze(text, stelle, einheit));

        return stelle;
    }

    private UiaTextBereich Andere(IUiaTextRange bereich)
    {
        return bereich as UiaTextBereich
            ?? throw new COMException("Der Bereich stammt nicht aus diesem Text.", EUngueltigesArgument);
    }

    private void Fuehre(BarriereAktion aktion)
    {
        // As for the element: a refused action is an error only when the node is inactive.
        if (!_bruecke.Baum.FuehreAus(_element.Id, aktion, _anfang, _ende - _anfang, null)
            && (_element.Knoten.Zustand & BarriereZustand.Aktiv) == 0)
        {
            throw new COMException("Das Element ist nicht aktiv.", UiaEElementNichtAktiv);
        }
    }

    public IUiaTextRange Clone()
    {
        return new UiaTextBereich(_element, _bruecke, _anfang, _ende);
    }

    public bool Compare(IUiaTextRange range)
    {
        return range is UiaTextBereich andere
            && andere._element.Id == _element.Id
            && andere._anfang == _anfang
            && andere._ende == _ende;
    }

    public int CompareEndpoints(int endpoint, IUiaTextRange targetRange, int targetEndpoint)
    {
        return Punkt(endpoint) - Andere(targetRange).Punkt(targetEndpoint);
    }

    public void ExpandToEnclosingUnit(int unit)
    {
        string text = Inhalt();
        int einheit = Einheit(unit);
        int anfang = _anfang;
        // A range at the very end encloses the last unit; elsewhere the unit the start lies in.
        if (anfang == text.Length ? anfang > 0 : !IstGrenze(text, anfang, einheit))
        {
            anfang = Vorige(text, anfang, einheit);
        }

        _anfang = anfang;
        _ende = anfang < text.Length ? Naechste(text, anfang, einheit) : anfang;
    }

    public IUiaTextRange? FindAttribute(int attributeId, Variante val, bool backward)
    {
        // IsReadOnly is the one attribute known, and it holds for the whole text.
        return attributeId == NurLesenAttribut
            && val.Art == Variante.VtBool
            && val.AlsWahr == _element.Knoten.WertNurLesen
            ? Clone()
            : null;
    }

    public IUiaTextRange? FindText(string text, bool backward, bool ignoreCase)
    {
        string inhalt = Inhalt();
        ReadOnlySpan<char> bereich = inhalt.AsSpan(_anfang, _ende - _anfang);
        StringComparison vergleich = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        int stelle = backward ? bereich.LastIndexOf(text, vergleich) : bereich.IndexOf(text, vergleich);
        return stelle < 0 || text.Length == 0
            ? null
            : new UiaTextBereich(_element, _bruecke, _anfang + stelle, _anfang + stelle + text.Length);
    }

    public Variante GetAttributeValue(int attributeId)
    {
        if (attributeId == NurLesenAttribut)
        {
            return Variante.Wahr(_element.Knoten.WertNurLesen);
        }

        Marshal.ThrowExceptionForHR(UiaNativ.UiaGetReservedNotSupportedValue(out nint nichtUnterstuetzt));
        return Variante.Schnittstelle(nichtUnterstuetzt);
    }

    public nint GetBoundingRectangles()
    {
        Inhalt();
        if (_anfang == _ende)
        {
            return UiaNativ.Zahlen([]);
        }

        // Without glyph positions the node's rectangle is the one bound the tree knows for its text.
        UiaRect rechteck = _bruecke.Bildschirm(_element.Knoten.Rechteck);
        return UiaNativ.Zahlen([rechteck.Left, rechteck.Top, rechteck.Width, rechteck.Height]);
    }

    public IRawElementProviderSimple GetEnclosingElement()
    {
        return _element;
    }

    public string GetText(int maxLength)
    {
        string text = Inhalt();
        int laenge = _ende - _anfang;
        // A negative maxLength means no limit.
        return text.Substring(_anfang, maxLength >= 0 ? Math.Min(laenge, maxLength) : laenge);
    }

    public int Move(int unit, int count)
    {
        string text = Inhalt();
        int einheit = Einheit(unit);
        bool leer = _anfang == _ende;
        int stelle = _anfang;
        if (count == 0)
        {
            return 0;
        }

        // A non-empty range first snaps to the start of its unit and afterwards covers one unit,
        // so it can only move to a unit start that has a unit after it.
        if (!leer && !IstGrenze(text, stelle, einheit))
        {
            stelle = Vorige(text, stelle, einheit);
        }

        int bewegt = 0;
        while (bewegt < count && stelle < text.Length)
        {
            int naechste = Naechste(text, stelle, einheit);
            if (!leer && naechste >= text.Length)
            {
                break;
            }

            stelle = naechste;
            bewegt++;
        }

        while (bewegt > count && stelle > 0)
        {
            stelle = Vorige(text, stelle, einheit);
            bewegt--;
        }

        _anfang = stelle;
        _ende = leer || stelle >= text.Length ? stelle : Naechste(text, stelle, einheit);
        return bewegt;
    }

    public int MoveEndpointByUnit(int endpoint, int unit, int count)
    {
        string text = Inhalt();
        int einheit = Einheit(unit);
        int stelle = Punkt(endpoint);
        int bewegt = 0;
        while (bewegt < count && stelle < text.Length)
        {
            stelle = Naechste(text, stelle, einheit);
            bewegt++;
        }

        while (bewegt > count && stelle > 0)
        {
            stelle = Vorige(text, stelle, einheit);
            bewegt--;
        }

        SetzePunkt(endpoint, stelle);
        return bewegt;
    }

    public void MoveEndpointByRange(int endpoint, IUiaTextRange targetRange, int targetEndpoint)
    {
        SetzePunkt(endpoint, Andere(targetRange).Punkt(targetEndpoint));
    }

    public void Select()
    {
        Inhalt();
        Fuehre(BarriereAktion.Textauswahl);
    }

    public void AddToSelection()
    {
        // The text offers a single selection only (SupportedTextSelection_Single).
        throw new COMException("Der Text kennt nur eine Auswahl.", UiaEUngueltigeOperation);
    }

    public void RemoveFromSelection()
    {
        throw new COMException("Der Text kennt nur eine Auswahl.", UiaEUngueltigeOperation);
    }

    public void ScrollIntoView(bool alignToTop)
    {
        Inhalt();
        Fuehre(BarriereAktion.TextInSichtlageBringen);
    }

    public nint GetChildren()
    {
        return UiaNativ.Schnittstellen([]);
    }
}
