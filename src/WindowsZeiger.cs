/*
 * Maps Cursor objects to Windows cursor handles. Cursors without a bitmap load a shared system
 * cursor for their kind. Cursors with a bitmap are converted from premultiplied to straight-alpha
 * BGRA, turned into a handle with CreateIconIndirect and cached per Cursor up to a fixed limit.
 * The tray code uses the same conversion for notification icons. LiesBild goes the other way and
 * reads the kind, hotspot and 32-bit pixels back out of an existing handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Wellavik.UI;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Mausgrafiken des Windows-Hosts: Systemzeiger wie <c>IDC_ARROW</c> und zwischengespeicherte Zeiger aus
/// eigenen vorgemultiplizierten BGRA-Bildern.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsZeiger : IDisposable
{
   public const int MaxBilder = 32;

   /// <summary>
   /// Owns every handle it holds. They are destroyed on eviction or in Dispose, whereas system
   /// cursors from LoadCursorW are shared and never stored here.
   /// </summary>
   private readonly Dictionary<Cursor, nint> _bilder = [];

   /// <summary>Setzt den aktuellen Zeiger auf den des Cursors.</summary>
   public nint Setze(Cursor cursor) => Aktuell = Handle(cursor);

   /// <summary>
   /// Zeigerhandle des Cursors (ohne Bild der Systemzeiger seiner Art; unbekannte Arten → der Pfeil).
   /// </summary>
   public nint Handle(Cursor cursor)
   {
      ArgumentNullException.ThrowIfNull(cursor);
      if (cursor.Bild is null)
         return Standard(cursor.Art);
      // A repeated request for the same Cursor returns the cached handle without building a new
      // one.
      if (_bilder.TryGetValue(cursor, out nint zeiger))
         return zeiger;
      // When the cache is full, every entry except the one in use is destroyed. With 32 entries,
      // 31 go, and after adding the new cursor the cache holds 2.
      if (_bilder.Count >= MaxBilder)
      {
         // Der aktuell gesetzte Zeiger ist noch in Gebrauch und bleibt erhalten.
         foreach ((Cursor alt, nint gecacht) in _bilder)
         {
            if (gecacht == Aktuell)
               continue;
            DestroyIcon(gecacht);
            _bilder.Remove(alt);
         }
      }
      zeiger = ErzeugeBild(cursor.Bild, false, (uint)cursor.HotspotX, (uint)cursor.HotspotY);
      // A failed conversion falls back to the system cursor and is not cached, so it is tried
      // again next time.
      if (zeiger == 0)
         return Standard(cursor.Art);
      _bilder[cursor] = zeiger;
      return zeiger;
   }

   public nint Aktuell { get; private set; } = Standard(CursorArt.Pfeil);

   public void Dispose()
   {
      foreach (nint zeiger in _bilder.Values)
         DestroyIcon(zeiger);
      _bilder.Clear();
      // Reset to the arrow so Aktuell never refers to a destroyed handle.
      Aktuell = Standard(CursorArt.Pfeil);
   }

   public int AnzahlBilder => _bilder.Count;

   /// <summary>Systemzeiger einer Art; <c>0</c>, wenn die Art keinen Systemzeiger hat (unbekannte Arten liefern den Pfeil).</summary>
   public static nint Standard(CursorArt art)
   {
      int kennung = Idc(art);
      // 0 for CursorArt.Keine, meaning no cursor. Otherwise LoadCursorW with a null instance loads
      // the shared system cursor.
      return kennung == 0 ? 0 : Win32.LoadCursorW(0, kennung);
   }

   public static int Idc(CursorArt art) => art switch
   {
      CursorArt.Text => Win32.IDC_IBEAM,
      CursorArt.WartenNebenbei => Win32.IDC_APPSTARTING,
      CursorArt.WartenStandard => Win32.IDC_WAIT,
      CursorArt.Kreuz => Win32.IDC_CROSS,
      CursorArt.OstWest => Win32.IDC_SIZEWE,
      CursorArt.NordOst => Win32.IDC_SIZENESW,
      CursorArt.NordSued => Win32.IDC_SIZENS,
      CursorArt.NordWest => Win32.IDC_SIZENWSE,
      CursorArt.Verschieben => Win32.IDC_SIZEALL,
      CursorArt.NichtErlaubt => Win32.IDC_NO,
      CursorArt.Hand => Win32.IDC_HAND,
      CursorArt.Hilfe => Win32.IDC_HELP,
      CursorArt.Keine => 0,
      _ => Win32.IDC_ARROW,
   };

   /// <summary>Ein vorgemultipliziertes Bild als Symbol oder Zeiger (Hotspot bei Zeigern).</summary>
   internal static unsafe nint ErzeugeBild(BitmapSource bild, bool istIcon, uint hotspotX, uint hotspotY)
   {
      int breite = bild.PixelWidth;
      int hoehe = bild.PixelHeight;
      var kopf = new BITMAPINFO { Kopf = WindowsFenster.DibKopf(breite, hoehe) };
      // The DIB's pixel memory is returned in bits, and the converted pixels are written straight
      // into it.
      nint dib = CreateDIBSection(0, &kopf, 0, out nint bits, 0, 0);
      if (dib == 0)
         return 0;
      nint maske = CreateBitmap(breite, hoehe, 1, 1, null); // wird ignoriert; Farbe liegt mit Alpha im DIB
      try
      {
         if (maske == 0)
            return 0;
         var quelle = bild.Pixels;
         // Index i walks source and target in the same order, breite times hoehe pixels.
         Span<uint> ziel = new((void*)bits, breite * hoehe);
         for (int i = 0; i < ziel.Length; i++)
            ziel[i] = Entmultipliziere(quelle[i]);
         var info = new ICONINFO { IstIcon = istIcon ? 1 : 0, HotspotX = hotspotX, HotspotY = hotspotY, Maske = maske, Farbe = dib };
         // CreateIconIndirect makes its own copies of the bitmaps, so both are deleted in the
         // finally block whether or not it succeeds.
         return CreateIconIndirect(&info);
      }
      finally
      {
         DeleteObject(dib);
         if (maske != 0)
            DeleteObject(maske);
      }
   }

   internal static uint Entmultipliziere(uint p)
   {
      uint a = p >> 24;
      // Fully transparent pixels become 0 whatever their colour. Opaque pixels need no conversion.
      if (a is 0 or 255)
         return a == 0 ? 0 : p;
      // Each channel is divided by alpha with rounding. Example for 0x80402010 (a=128): red
      // (64*255+64)/128=128, green (32*255+64)/128=64, blue (16*255+64)/128=32, giving 0x80804020.
      // Math.Min caps channels that exceed alpha at 255.
      uint r = Math.Min(255, (((p >> 16) & 0xFF) * 255 + a / 2) / a);
      uint gruen = Math.Min(255, (((p >> 8) & 0xFF) * 255 + a / 2) / a);
      uint blau = Math.Min(255, ((p & 0xFF) * 255 + a / 2) / a);
      return (a << 24) | (r << 16) | (gruen << 8) | blau;
   }

   /// <summary>Liest Art, Hotspot und BGRA-Pixel eines Windows-Symbols/-Zeigers aus.</summary>
   internal static unsafe bool LiesBild(nint zeiger, out bool istIcon, out int hotspotX, out int hotspotY,
      out int breite, out int hoehe, out uint[] pixel)
   {
      // The out values are set first so that every false return leaves them defined.
      istIcon = false;
      hotspotX = hotspotY = breite = hoehe = 0;
      pixel = [];
      ICONINFO info;
      // GetIconInfo creates bitmaps that the caller owns, which is why the finally block deletes
      // them.
      if (zeiger == 0 || GetIconInfo(zeiger, &info) == 0)
         return false;
      try
      {
         istIcon = info.IstIcon != 0;
         hotspotX = (int)info.HotspotX;
         hotspotY = (int)info.HotspotY;
         if (info.Farbe == 0)
            return false; // monochrome Symbole ohne Farbbild
         BITMAP kopfZiel;
         if (GetObjectW(info.Farbe, sizeof(BITMAP), &kopfZiel) == 0)
            return false;
         breite = kopfZiel.Breite;
         hoehe = kopfZiel.Hoehe;
         // The long multiplication keeps the product from overflowing in 32-bit arithmetic.
         pixel = new uint[(long)breite * hoehe];
         var kopf = new BITMAPINFO { Kopf = WindowsFenster.DibKopf(breite, hoehe) };
         nint dc = Win32.GetDC(0);
         try
         {
            fixed (uint* ziel = pixel)
               return GetDIBits(dc, info.Farbe, 0, (uint)hoehe, ziel, &kopf, 0) == hoehe;
         }
         finally
         {
            Win32.ReleaseDC(0, dc);
         }
      }
      finally
      {
         if (info.Farbe != 0) DeleteObject(info.Farbe);
         if (info.Maske != 0) DeleteObject(info.Maske);
      }
   }

   [StructLayout(LayoutKind.Sequential)]
   private struct ICONINFO
   {
      public int IstIcon;
      public uint HotspotX;
      public uint HotspotY;
      public nint Maske;
      public nint Farbe;
   }

   [StructLayout(LayoutKind.Sequential)]
   private struct BITMAP
   {
      public int Typ;
      public int Breite;
      public int Hoehe;
      public int Zeilenbytes;
      public ushort Ebenen;
      public ushort BitsJePixel;
      public nint Bits;
   }

   [StructLayout(LayoutKind.Sequential)]
   private struct BITMAPINFO
   {
      public Win32.BITMAPINFOHEADER Kopf;
      public uint Farben;
   }

   [LibraryImport("user32.dll")]
   private static unsafe partial nint CreateIconIndirect(ICONINFO* info);

   [LibraryImport("user32.dll")]
   internal static partial int DestroyIcon(nint zeiger);

   [LibraryImport("user32.dll")]
   private static unsafe partial int GetIconInfo(nint zeiger, ICONINFO* info);

   [LibraryImport("user32.dll")]
   internal static partial nint SetCursor(nint zeiger);

   [LibraryImport("gdi32.dll")]
   private static unsafe partial nint CreateBitmap(int breite, int hoehe, uint ebenen, uint bitsJePixel, void* bits);

   [LibraryImport("gdi32.dll")]
   private static partial int DeleteObject(nint objekt);

   [LibraryImport("gdi32.dll")]
   private static unsafe partial int GetObjectW(nint objekt, int groesse, void* ziel);

   [LibraryImport("gdi32.dll")]
   private static unsafe partial int GetDIBits(nint hdc, nint bitmap, uint erste, uint zeilen, void* bits, BITMAPINFO* info, uint verwendung);

   [LibraryImport("gdi32.dll")]
   private static unsafe partial nint CreateDIBSection(nint hdc, BITMAPINFO* info, uint verwendung, out nint bits, nint abschnitt, uint versatz);
}
