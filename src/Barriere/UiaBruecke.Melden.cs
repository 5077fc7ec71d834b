using Wellavik.UI.Hosts.Barriere;

namespace Wellavik.UI.Hosts.Windows.Barriere;

internal sealed partial class UiaBruecke
{
    // UIA_*EventId
    private const int FokusEreignis = 20005;
    private const int AufgerufenEreignis = 20009;
    private const int GewaehltEreignis = 20012;
    private const int TextauswahlEreignis = 20014;
    private const int TextGeaendertEreignis = 20015;

    // StructureChangeType
    private const int KindHinzu = 0;
    private const int KindWeg = 1;
    private const int KinderUngueltig = 2;

    /// <summary>Meldet die Ereignisse eines neuen Stands an UI Automation, in ihrer Reihenfolge.</summary>
    private void MeldeAlle(BarriereStand stand, ReadOnlySpan<BarriereEreignis> ereignisse)
    {
        if (!_zuhoerer())
        {
            return;
        }

        // The nodes removed in this batch with their former parents. A removed node whose former
        // parent went too is part of a removed subtree, which is reported once, at its root.
        foreach (BarriereEreignis ereignis in ereignisse)
        {
            if (ereignis.Art == BarriereEreignisArt.KindEntfernt)
            {
                _entfernteEltern[ereignis.Id] = ereignis.Argument;
            }
        }

        foreach (BarriereEreignis ereignis in ereignisse)
        {
            switch (ereignis.Art)
            {
                case BarriereEreignisArt.Fokus:
                    Ereignis(ereignis.Id, FokusEreignis);
                    break;
                case BarriereEreignisArt.Aufgerufen:
                    Ereignis(ereignis.Id, AufgerufenEreignis);
                    break;
                case BarriereEreignisArt.Gewaehlt:
                    Ereignis(ereignis.Id, GewaehltEreignis);
                    break;
                case BarriereEreignisArt.Textauswahl:
                    Ereignis(ereignis.Id, TextauswahlEreignis);
                    break;
                case BarriereEreignisArt.TextGeaendert:
                    Ereignis(ereignis.Id, TextGeaendertEreignis);
                    break;
                case BarriereEreignisArt.Eigenschaft when stand.Knoten(ereignis.Id) is { } knoten:
                    Eigenschaft(knoten, UiaUebersetzung.Eigenschaft(ereignis.Eigenschaft), stand.FokusId == ereignis.Id);
                    break;
                // UIA raises ChildAdded on the added element and every other structure change on the
                // container, with the runtime id of the element concerned.
                case BarriereEreignisArt.KindHinzugefuegt:
                    Struktur(ereignis.Id, KindHinzu, ereignis.Id);
                    break;
                case BarriereEreignisArt.KindEntfernt when !_entfernteEltern.ContainsKey(ereignis.Argument):
                    Struktur(ereignis.Argument, KindWeg, ereignis.Id);
                    break;
                case BarriereEreignisArt.KinderGeaendert:
                    Struktur(ereignis.Id, KinderUngueltig, ereignis.Id);
                    break;
                case BarriereEreignisArt.Ansage:
                    Ansage(ereignis.Id, ereignis.Text ?? "", ereignis.Live);
                    break;
            }
        }
    }
}
