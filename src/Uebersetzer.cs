using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Übersetzt Windows-Eingabeinformationen in rasterneutrale Eingabeereignisse.
/// </summary>
internal static class Uebersetzer
{
    /// <summary>
    /// Zeiger-Id der Maus.
    /// </summary>
    public const uint MausId = 1;

    /// <summary>
    /// Wandelt die Windows-DPI in den Ausgangsfaktor aus Pixeln in Einheiten um.
    /// </summary>
    /// <param name="dpi">Die vom Fenster oder vom Monitor gelieferte DPI.</param>
    /// <returns>Der Skalierungsfaktor zwischen 0,25 und 16; 1, wenn keine DPI vorliegt.</returns>
    public static double SkalierungAusDpi(uint dpi)
    {
        // A DPI of 0 means none was reported and yields 1; others map linearly to 96 DPI, so 144
        // gives 1.5 and 24 gives 0.25, with results clamped to 0.25..16.
        return dpi == 0 ? 1 : Math.Clamp(dpi / 96.0, 0.25, 16.0);
    }

    /// <summary>
    /// Übersetzt die nutzbare Fenstergröße aus WM_SIZE.
    /// </summary>
    /// <param name="lParam">LOWORD/HIWORD sind die Pixelbreite/-höhe des Client-Bereichs.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <returns>Die Client-Größe in Einheiten.</returns>
    public static Size GroesseAusWmSize(nint lParam, double skalierung)
    {
        // Width and height are read as unsigned 16-bit values, so sizes never turn negative; at a
        // factor of 1.5, 1920×1080 px becomes 1280×720 units.
        return new Size((ushort)(lParam & 0xFFFF) / Teiler(skalierung), (ushort)(lParam >> 16 & 0xFFFF) / Teiler(skalierung));
    }

    /// <summary>
    /// Rechnet eine logische Größe in Pixel um.
    /// </summary>
    /// <param name="einheiten">Logische Größe in Einheiten.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <returns>Mindestens 1×1 px, auf ganze Zahlen gerundet.</returns>
    public static (int Breite, int Hoehe) InPixel(Size einheiten, double skalierung)
    {
        // Each axis is rounded and kept between 1 and short.MaxValue, so a zero or negative size
        // still yields at least 1×1 px.
        return (Pixel(einheiten.Width * skalierung), Pixel(einheiten.Height * skalierung));
    }

    private static Point InEinheiten(Point pixel, double skalierung)
    {
        // Invalid or non-positive factors divide by 1, so positions stay finite.
        return new Point(pixel.X / Teiler(skalierung), pixel.Y / Teiler(skalierung));
    }

    /// <summary>
    /// Liest die Zeigerposition aus lParam.
    /// </summary>
    /// <param name="lParam">LOWORD/HIWORD als vorzeichenbehaftete client-px.</param>
    /// <returns>Der Client-Punkt in Pixeln.</returns>
    public static Point LageAusLParam(nint lParam)
    {
        // The words are cast to short because client coordinates can be negative when the pointer
        // is left of or above the client area, such as during capture; 0xFFFF reads as -1, not
        // 65535.
        return new Point((short)(lParam & 0xFFFF), (short)(lParam >> 16 & 0xFFFF));
    }

    /// <summary>
    /// Übersetzt Maus-Meldungen.
    /// </summary>
    /// <param name="msg">Die WM_* der Maus.</param>
    /// <param name="wParam">Tastenzustand in MK_*; bei den X-Tasten steht die auslösende Taste im HIWORD.</param>
    /// <param name="lParam">Client-Pixel-Position in LOWORD/HIWORD.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <param name="alt">Tastaturmodifizierer, die zusätzlich dabei bleiben.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <param name="e">Erzeugtes Zeigerereignis auf maus-id <see cref="MausId"/>.</param>
    /// <returns>False bei nicht unterstützter Meldung.</returns>
    public static bool Maus(uint msg, nuint wParam, nint lParam, double skalierung, ModifierKeys alt, long zeit, out EingabeEreignis e)
    {
        // For the X buttons, HIWORD 2 means the second X button; any other value is treated as the
        // first.
        var tasten = msg switch
        {
            0x201 or 0x202 => ZeigerTasten.Links,
            0x204 or 0x205 => ZeigerTasten.Rechts,
            0x207 or 0x208 => ZeigerTasten.Mitte,
            0x20B or 0x20C => ((nint)wParam >> 16 & 0xFFFF) == 2 ? ZeigerTasten.X2 : ZeigerTasten.X1,
            _ => ZeigerTasten.Keine
        };
        // Only move, press, release and leave messages produce an event; double clicks and other
        // messages return false.
        var art = msg switch
        {
            0x200 => EingabeArt.Bewegen,
            0x201 or 0x204 or 0x207 or 0x20B => EingabeArt.Druecken,
            0x202 or 0x205 or 0x208 or 0x20C => EingabeArt.Loslassen,
            0x2A3 => EingabeArt.Verlassen,
            _ => (EingabeArt?)null
        };
        if (art is null)
        {
            e = default;
            return false;
        }
        var flags = (uint)((nint)wParam & 0xFFFF);
        var mausTasten = ZeigerTasten.Keine;
        if ((flags & 0x01) != 0) mausTasten |= ZeigerTasten.Links;
        if ((flags & 0x02) != 0) mausTasten |= ZeigerTasten.Rechts;
        if ((flags & 0x10) != 0) mausTasten |= ZeigerTasten.Mitte;
        if ((flags & 0x20) != 0) mausTasten |= ZeigerTasten.X1;
        if ((flags & 0x40) != 0) mausTasten |= ZeigerTasten.X2;
        // Only Alt and Windows are taken from the passed state; Control and Shift come from
        // MK_CONTROL and MK_SHIFT in wParam, so they match the moment the message was posted.
        var mod = alt & (ModifierKeys.Alternativ | ModifierKeys.Logo);
        if ((flags & 0x04) != 0) mod |= ModifierKeys.Umschalt;
        if ((flags & 0x08) != 0) mod |= ModifierKeys.Strg;
        // Die gemeldete Koordinate gehört zu Client-Pixel; die logische Seite liegt im Ereignis als Einheitenraum.
        var position = InEinheiten(LageAusLParam(lParam), skalierung);
        // With no button held the pressure is 0, otherwise a fixed 0.5, since mouse messages
        // report no pressure.
        e = EingabeEreignis.Zeiger(art.Value, MausId, ZeigerArt.Maus, position,
            mausTasten, tasten, mod, zeit, mausTasten == ZeigerTasten.Keine ? 0f : 0.5f);
        return true;
    }

    /// <summary>
    /// Übersetzt senkrechtes und waagerechtes Raddrehen; ein Schritt von 120 ergibt 1.
    /// </summary>
    /// <param name="msg">WM_MOUSEWHEEL, WM_MOUSEHWHEEL, WM_POINTERWHEEL oder WM_POINTERHWHEEL.</param>
    /// <param name="wParam">HIWORD ist das vorzeichenbehaftete Raddelta.</param>
    /// <param name="clientPixel">Client-Zeigerposition in Pixeln; wird in Einheiten umgerechnet.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <param name="mod">Tastaturmodifizierer aus dem Tastaturstand.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <param name="e">Rad-Ereignis auf maus-id <see cref="MausId"/>.</param>
    /// <returns>False bei unbekannter Meldung.</returns>
    public static bool Rad(uint msg, nuint wParam, Point clientPixel, double skalierung, ModifierKeys mod, long zeit, out EingabeEreignis e)
    {
        // HIWORD is a signed delta in steps of 120; -240 gives -2, and partial deltas from
        // fine-grained wheels give fractions such as 0.25.
        var v = (short)((nint)wParam >> 16 & 0xFFFF) / 120.0;
        switch (msg)
        {
            case 0x20A:
            case 0x24E:
                // The vertical wheel fills only the second delta and the horizontal wheel only the
                // first.
                e = EingabeEreignis.Rad(MausId, InEinheiten(clientPixel, skalierung), 0, v, mod, zeit);
                return true;
            case 0x20E:
            case 0x24F:
                e = EingabeEreignis.Rad(MausId, InEinheiten(clientPixel, skalierung), v, 0, mod, zeit);
                return true;
            default:
                e = default;
                return false;
        }
    }

    /// <summary>
    /// Übersetzt WM_POINTER*-Meldungen von Berührung, Stift und anderen Zeigern.
    /// </summary>
    /// <param name="msg">Die WM_POINTER*-Meldung.</param>
    /// <param name="zeigerId">Native Id des Zeigers.</param>
    /// <param name="typ">PT_TOUCH, PT_PEN oder ein anderer Zeigertyp.</param>
    /// <param name="flags">POINTER_FLAG_*-Maske für Tasten und Abbruch.</param>
    /// <param name="tastenWechsel">POINTER_BUTTON_CHANGE_TYPE; 1 bis 10 für Drücken/Loslassen der ersten bis fünften Taste.</param>
    /// <param name="clientPixel">Client-Pixel-Position.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <param name="mod">Aktive Modifizierer.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <param name="druck">Normalisierter Kontaktdruck.</param>
    /// <param name="e">Zeigerereignis.</param>
    /// <returns>False auf einer nicht passenden Meldung.</returns>
    public static bool Zeiger(uint msg, uint zeigerId, uint typ, uint flags, int tastenWechsel, Point clientPixel, double skalierung,
        ModifierKeys mod, long zeit, float druck, out EingabeEreignis e)
    {
        var art = msg switch
        {
            0x245 => EingabeArt.Bewegen,
            0x246 => EingabeArt.Druecken,
            0x247 => EingabeArt.Loslassen,
            0x24A => EingabeArt.Verlassen,
            0x24C => EingabeArt.AbbruchGeste,
            _ => (EingabeArt?)null
        };
        if (art is null)
        {
            e = default;
            return false;
        }
        // Odd change types are presses and even ones releases; each pair maps to one button.
        var turnedOn = tastenWechsel switch
        {
            1 or 2 => ZeigerTasten.Links,
            3 or 4 => ZeigerTasten.Rechts,
            5 or 6 => ZeigerTasten.Mitte,
            7 or 8 => ZeigerTasten.X1,
            9 or 10 => ZeigerTasten.X2,
            _ => ZeigerTasten.Keine
        };
        var toggled = turnedOn != ZeigerTasten.Keine;
        // A button change overrides the message kind, so a pen barrel button changing during an
        // update is reported as a press or release.
        if (toggled && art is EingabeArt.Druecken or EingabeArt.Bewegen or EingabeArt.Loslassen)
        {
            art = (tastenWechsel & 1) == 1 ? EingabeArt.Druecken : EingabeArt.Loslassen;
        }

        // The cancel flag wins over every other kind, including one derived from a button change.
        if ((flags & 0x8000) != 0)
        {
            art = EingabeArt.AbbruchGeste;
        }

        var tasten = ZeigerTasten.Keine;
        if ((flags & 0x10) != 0) tasten |= ZeigerTasten.Links;
        if ((flags & 0x20) != 0) tasten |= ZeigerTasten.Rechts;
        if ((flags & 0x40) != 0) tasten |= ZeigerTasten.Mitte;
        if ((flags & 0x80) != 0) tasten |= ZeigerTasten.X1;
        if ((flags & 0x100) != 0) tasten |= ZeigerTasten.X2;

        // Type 2 is touch and 3 is pen; every other type is reported as a mouse pointer.
        var zeiger = typ switch
        {
            2 => ZeigerArt.Beruehrung,
            3 => ZeigerArt.Stift,
            _ => ZeigerArt.Maus
        };
        // Touch and pen contacts that report no button change still press or release the left
        // button, so consumers see a primary button.
        if (zeiger != ZeigerArt.Maus && turnedOn == ZeigerTasten.Keine && art is EingabeArt.Druecken or EingabeArt.Loslassen)
        {
            turnedOn = ZeigerTasten.Links;
        }

        e = EingabeEreignis.Zeiger(art.Value, zeigerId, zeiger, InEinheiten(clientPixel, skalierung), tasten, turnedOn, mod, zeit, druck);
        return true;
    }

    /// <summary>
    /// Übersetzt Taste-Nieder, -Hoch oder Systemtaste anhand von vk + scanCode + extended.
    /// </summary>
    /// <param name="msg">WM_KEYDOWN, WM_KEYUP, WM_SYSKEYDOWN oder WM_SYSKEYUP.</param>
    /// <param name="wParam">Virtueller Tastencode in LOWORD.</param>
    /// <param name="lParam">Windows-Tastenstatus in bit16-23, bit24 und bit30.</param>
    /// <param name="mod">Aktive Modifizierer aus dem Windows-Tastaturstand.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <param name="e">Taste-Ereignis.</param>
    /// <returns>False bei nicht unterstützten Meldungen.</returns>
    public static bool Tastatur(uint msg, nuint wParam, nint lParam, ModifierKeys mod, long zeit, out EingabeEreignis e)
    {
        var nieder = msg is 0x100 or 0x104;
        if (!nieder && msg is not (0x101 or 0x105))
        {
            e = default;
            return false;
        }
        // Bit 30 of lParam is set when the key was already down; on a key-down that marks
        // auto-repeat, on a key-up it is always set, so only a key-down can be a repeat.
        e = EingabeEreignis.Taste(nieder, Taste((uint)((nint)wParam & 0xFFFF), lParam), mod, nieder && ((nuint)(lParam >> 30) & 1) > 0, zeit);
        return true;
    }

    /// <summary>
    /// Wandelt vk + scanCode + extended in eine virtuelle Taste; unbekannte Tasten ergeben <see cref="Key.Unbekannt"/>.
    /// </summary>
    /// <param name="vk">Virtueller Tastencode.</param>
    /// <param name="lParam">Scancode in Bit 16–23 und Erweiterungsbit 24.</param>
    /// <returns>Die Taste oder <see cref="Key.Unbekannt"/>.</returns>
    public static Key Taste(uint vk, nint lParam)
    {
        // extended ist Bit 24 in lParam.
        var erweitert = ((nuint)(lParam >> 24) & 1) > 0;
        // For generic Shift, scancode 0x36 marks the right key; Control and Alt use the extended
        // bit instead.
        return vk switch
        {
            0x08 => Key.Rueckschritt,
            0x09 => Key.Tab,
            0x0D => Key.Eingabe,
            0x10 => (lParam >> 16 & 0xFF) == 0x36 ? Key.RechterUmschalter : Key.LinkerUmschalter,
            0x11 => erweitert ? Key.RechtsStrg : Key.LinksStrg,
            0x12 => erweitert ? Key.RechtsAlt : Key.LinksAlt,
            0x13 => Key.Pause,
            0x14 => Key.Feststell,
            0x1B => Key.Escape,
            0x20 => Key.Leertaste,
            0x21 => Key.PageUp,
            0x22 => Key.PageDown,
            0x23 => Key.Ende,
            0x24 => Key.Pos1,
            0x25 => Key.PfeilLinks,
            0x26 => Key.PfeilHoch,
            0x27 => Key.PfeilRechts,
            0x28 => Key.PfeilRunter,
            0x2C => Key.Drucken,
            0x2D => Key.Einfuegen,
            0x2E => Key.Entfernen,
            var k when k is >= 0x30 and <= 0x39 => (Key)((uint)Key.Ziffer0 + (k - 0x30)),
            var k when k is >= 0x41 and <= 0x5A => (Key)((uint)Key.A + (k - 0x41)),
            0x5B => Key.LinksWin,
            0x5C => Key.RechtsWin,
            0x5D => Key.Kontextmenue,
            var k when k is >= 0x60 and <= 0x69 => (Key)((uint)Key.Ziffernblock0 + (k - 0x60)),
            0x6A => Key.Stern,
            0x6B => Key.Plus,
            0x6C => Key.Komma,
            0x6D => Key.Minus,
            0x6E => Key.Punkt,
            0x6F => Key.Schraegstrich,
            var k when k is >= 0x70 and <= 0x87 => (Key)((uint)Key.F1 + (k - 0x70)),
            0x90 => Key.Numerisch,
            0x91 => Key.Rollen,
            0xA0 => Key.LinkerUmschalter,
            0xA1 => Key.RechterUmschalter,
            0xA2 => Key.LinksStrg,
            0xA3 => Key.RechtsStrg,
            0xA4 => Key.LinksAlt,
            0xA5 => Key.RechtsAlt,
            0xBA => Key.Semikolon,
            0xBB => Key.Gleich,
            0xBC => Key.OemKomma,
            0xBD => Key.OemMinus,
            0xBE => Key.OemPunkt,
            0xBF => Key.OemSchraegstrich,
            0xC0 => Key.Gravis,
            0xDB => Key.EckigeKlammerAuf,
            0xDC => Key.Rueckstrich,
            0xDD => Key.EckigeKlammerZu,
            0xDE => Key.Hochkomma,
            0xDF => Key.Oem8,
            0xE2 => Key.Oem102,
            _ => Key.Unbekannt
        };
    }

    /// <summary>
    /// Macht aus den WM_IME-Meldungen eine Folge neutraler Kompositionsereignisse: Start, Aktualisierung, Ende.
    /// </summary>
    /// <param name="msg">WM_IME_STARTCOMPOSITION (0x10D), WM_IME_COMPOSITION (0x10F) oder WM_IME_ENDCOMPOSITION (0x10E).</param>
    /// <param name="lParam">GCS_-Maske des IME.</param>
    /// <param name="leser">Liest Kompositionstext und Cursor des IME.</param>
    /// <param name="laeuft">Ob gerade eine Komposition läuft.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <param name="ziel">Nimmt die erzeugten Ereignisse auf.</param>
    /// <returns>Die Anzahl der geschriebenen Ereignisse.</returns>
    public static int Ime(uint msg, nint lParam, IImeLeser leser, ref bool laeuft, long zeit, Span<EingabeEreignis> ziel)
    {
        // ziel must hold up to three events, the most one composition message can write.
        int n = 0;
        switch (msg)
        {
            case 0x10D: // WM_IME_STARTCOMPOSITION
                // A repeated start while one is running sends nothing, so consumers see one start
                // per composition.
                if (!laeuft)
                    ziel[n++] = EingabeEreignis.Komposition(EingabeArt.KompositionStart, "", -1, zeit);
                laeuft = true;
                break;
            case 0x10F: // WM_IME_COMPOSITION
                var mask = (uint)lParam;
                // A result string (0x800) ends the current composition; it is handled before the
                // composition string so that a message holding both ends the old one and starts a
                // new one.
                if ((mask & 0x800) != 0)
                {
                    ziel[n++] = EingabeEreignis.Komposition(EingabeArt.KompositionEnde, leser.Lese(0x800), -1, zeit);
                    laeuft = false;
                }
                if ((mask & 0x8) != 0)
                {
                    // Updates without a prior start first send a start, so every update comes
                    // inside a started composition.
                    if (!laeuft)
                        ziel[n++] = EingabeEreignis.Komposition(EingabeArt.KompositionStart, "", -1, zeit);
                    laeuft = true;
                    // The cursor is read only when the mask reports it (0x80); otherwise -1.
                    var cursor = (mask & 0x80) != 0 ? leser.Cursor() : -1;
                    ziel[n++] = EingabeEreignis.Komposition(EingabeArt.KompositionAktualisierung, leser.Lese(0x8), cursor, zeit);
                }
                break;
            case 0x10E: // WM_IME_ENDCOMPOSITION
                // An end is sent only for a running composition, so a result-triggered end is not
                // doubled.
                if (laeuft)
                    ziel[n++] = EingabeEreignis.Komposition(EingabeArt.KompositionEnde, "", -1, zeit);
                laeuft = false;
                break;
        }
        return n;
    }

    /// <summary>
    /// Normalisiert den Stiftdruck auf 0 bis 1.
    /// </summary>
    /// <param name="maske">Die PEN_MASK_*-Maske; Bit 0 meldet gültigen Druck.</param>
    /// <param name="druck">Der gemeldete Druck von 0 bis 1024.</param>
    /// <param name="kontakt">Ob der Stift aufliegt.</param>
    /// <returns>Der normalisierte Druck; ohne gültigen Druck 0,5 bei Kontakt, sonst 0.</returns>
    public static float Stiftdruck(uint maske, uint druck, bool kontakt)
    {
        // Pressure is capped at 1024, so 512 gives 0.5 and values above 1024 give 1.
        return (maske & 0x1) == 0 ? kontakt ? 0.5f : 0 : (float)Math.Min(druck, 1024) / 1024;
    }

    /// <summary>
    /// Schneidet den gelesenen Kompositionstext aus dem Puffer.
    /// Füllt der Text die erwartete Länge und endet auf einem hohen Surrogat, wird dieses weggelassen.
    /// </summary>
    /// <param name="puffer">Der Lesepuffer.</param>
    /// <param name="gelesen">Anzahl der gelesenen Zeichen.</param>
    /// <param name="laenge">Erwartete Länge des Textes.</param>
    /// <returns>Der Kompositionstext.</returns>
    public static string KompositionsText(ReadOnlySpan<char> puffer, int gelesen, int laenge)
    {
        // The count is kept within 0 and the buffer length, so negative or oversized read counts
        // never slice out of range.
        var n = Math.Clamp(Math.Min(gelesen, laenge), 0, puffer.Length);
        // A high surrogate at the end of a full-length read has lost its low half, so it is
        // dropped rather than passed on alone.
        if (n == laenge && n > 0 && char.IsHighSurrogate(puffer[n - 1])) n--;
        return new string(puffer[..n]);
    }

    private static int Pixel(double wert)
    {
        // NaN or infinite sizes become 1 px instead of an undefined cast.
        if (!double.IsFinite(wert)) return 1;
        return (int)Math.Clamp(Math.Round(wert), 1, short.MaxValue);
    }

    /// <summary>
    /// Liefert den Skalierungsfaktor als Teiler; 1 für ungültige oder nicht positive Werte.
    /// </summary>
    private static double Teiler(double s)
    {
        return double.IsFinite(s) && s > 0 ? s : 1;
    }

    /// <summary>
    /// Übersetzt abgelegte Dateipfade in ein Ablage- und ein Verlassen-Ereignis.
    /// </summary>
    /// <param name="pfade">Die abgelegten Pfade.</param>
    /// <param name="clientPixel">Zielpunkt der Ablage im Client-Pixelraum.</param>
    /// <param name="skalierung">Pixelfaktor des Fensters.</param>
    /// <param name="mod">Aktive Modifizierer.</param>
    /// <param name="zeit">Zeitstempel.</param>
    /// <returns>Das Ablage-Ereignis und das folgende Verlassen-Ereignis.</returns>
    public static (EingabeEreignis, EingabeEreignis) Ablage(IReadOnlyList<string> pfade, Point clientPixel, double skalierung, ModifierKeys mod, long zeit)
    {
        var data = new DataObject();
        data.SetFiles(pfade);
        var dateien = new List<Datei>();
        // Only fully qualified paths become file entries; SetFiles still receives every path.
        dateien.AddRange(pfade.Where(Path.IsPathFullyQualified).Select(pfad => (Datei)new Pfaddatei(pfad)));
        data.SetDateien(new ResultList<Datei>(dateien));
        var p = InEinheiten(clientPixel, skalierung);
        // The drop is followed by a leave at the same point, so consumers end drag state right
        // after the drop.
        return (EingabeEreignis.Ablage(EingabeArt.Ablegen, p, data, DragDropEffects.Copy, mod, zeit),
                EingabeEreignis.Ablage(EingabeArt.AblageVerlassen, p, data, DragDropEffects.Copy, mod, zeit));
    }
}
