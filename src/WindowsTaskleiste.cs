/*
 * Shows tray icons in the Windows notification area through Shell_NotifyIconW, using a hidden
 * window created in the constructor as the target of the shell's callback messages. Zeige adds or
 * modifies an icon under an id from a per-instance counter, and Entferne deletes it. The window
 * procedure finds the instance through a GCHandle stored in the window's user data and hands
 * callback and TaskbarCreated messages to Behandle. On a context-menu event a native popup menu is
 * built from the icon's menu entries, shown, destroyed, and the chosen entry is invoked. The
 * static menu helpers work on any HMENU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Wellavik.UI;
using Wellavik.UI.Controls;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;

namespace Wellavik.UI.Hosts.Windows;

/// <summary>
/// Meldebereichssymbole über <c>Shell_NotifyIconW</c> hinter einem eigenen Nachrichtenfenster. Die Windows-Menüs
/// werden erst im Auslösemoment aus den aktuellen Einträgen gebaut. Windows entfernt die Symbole bei einem Neustart
/// der Shell, daher legt das Fenster sie auf die registrierte Nachricht <c>TaskbarCreated</c> hin neu an.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed partial class WindowsTaskleiste : ITaskleistendienst, IDisposable
{
   /// <summary>
   /// WM_APP (0x8000) plus an offset, so the callback id lies in the application-private message
   /// range and cannot clash with system messages.
   /// </summary>
   public const uint Rueckrufnachricht = 0x00008000 + 75;
   public const uint NifMessage = 0x00000001;
   public const uint NifIcon = 0x00000002;
   public const uint NifTip = 0x00000004;
   public const uint NifShowTip = 0x00000080;
   public const uint NimAdd = 0x00000000;
   public const uint NimModify = 0x00000001;
   public const uint NimDelete = 0x00000002;
   public const uint NimSetVersion = 0x00000004;
   public const int NinSelect = 0x0400;
   public const int NinKeySelect = 0x0401;
   public const int WmContextMenu = 0x007B;
   /// <summary>
   /// Zeige silently ignores a new icon once this many are registered. Icons that are already shown
   /// can still be updated.
   /// </summary>
   public const int MaxSymbole = 64;
   /// <summary>
   /// Shifted command ids at or above this limit are left out of the menu.
   /// </summary>
   internal const long MaxBefehl = 0xF000;
   /// <summary>DeleteMenu: the position is an index, not a command ID.</summary>
   internal const uint MF_BYPOSITION = 0x00000400;

   /// <summary>
   /// Registered once per process. The result is 0 if registration fails, and Behandle checks for
   /// that before comparing.
   /// </summary>
   public static readonly uint TaskbarCreated = RegisterWindowMessageW("TaskbarCreated");
   private const string Klassenname = "WellavikUI.Taskleiste";
   /// <summary>
   /// Set only after a successful registration, so a failed attempt is retried by the next
   /// instance.
   /// </summary>
   private static bool _klasse;

   private readonly IShellSymbole _shell;
   private readonly Func<nint, int, int, nint, int> _zeigeMenue;
   /// <summary>
   /// Reference equality keeps two distinct TrayIcon objects apart even if they compare equal.
   /// </summary>
   private readonly Dictionary<TrayIcon, Eintrag> _symbole = new(ReferenceEqualityComparer.Instance);
   /// <summary>
   /// Its pointer is passed as the window's creation parameter, which lets the static window
   /// procedure find this instance.
   /// </summary>
   private GCHandle _selbst;
   private nint _hwnd;
   /// <summary>
   /// Starts at 1 and only counts up, so an id freed by Entferne is never given out again.
   /// </summary>
   private uint _naechste = 1;

   public WindowsTaskleiste(IShellSymbole? shell = null, Func<nint, int, int, nint, int>? zeigeMenue = null)
   {
      _shell = shell ?? new EchteShell();
      _zeigeMenue = zeigeMenue ?? ZeigeMenueEcht;
      _selbst = GCHandle.Alloc(this);
      RegistriereKlasse();
      // Style 0 and no parent give an invisible window. If creation fails, _hwnd stays 0 and Zeige
      // does nothing.
      _hwnd = Win32.CreateWindowExW(0, Klassenname, "", 0, 0, 0, 0, 0, 0, 0,
         Win32.GetModuleHandleW(null), GCHandle.ToIntPtr(_selbst));
   }

   public nint Fenster => _hwnd;

   public bool KannSymbole => _hwnd != 0;

   public void Zeige(TrayIcon symbol)
   {
      ArgumentNullException.ThrowIfNull(symbol);
      if (_hwnd == 0)
         return;
      // The Eintrag keeps the shell id and the icon handle for as long as the TrayIcon stays
      // registered.
      bool neu = !_symbole.TryGetValue(symbol, out Eintrag? e);
      if (neu)
      {
         if (_symbole.Count >= MaxSymbole)
            return;
         e = new Eintrag(_naechste++);
         _symbole[symbol] = e;
      }
      nint alt = 0;
      // The native icon is rebuilt only when a different bitmap object is assigned. A null bitmap
      // gives handle 0.
      if (!ReferenceEquals(e!.Bild, symbol.Icon))
      {
         alt = e.Icon;
         e.Bild = symbol.Icon;
         e.Icon = symbol.Icon is null ? 0 : WindowsZeiger.ErzeugeBild(symbol.Icon, true, 0, 0);
      }
      NOTIFYICONDATAW d = Daten(symbol, e);
      // A new icon goes through NIM_ADD plus the version call. An existing one is only modified.
      if (neu)
         Lege(ref d);
      else
         _shell.Rufe(NimModify, ref d);
      // The previous handle is destroyed only after the shell has switched to the new one, so the
      // shell never holds a destroyed icon.
      if (alt != 0)
         WindowsZeiger.DestroyIcon(alt);
   }

   public void Entferne(TrayIcon symbol)
   {
      ArgumentNullException.ThrowIfNull(symbol);
      if (!_symbole.Remove(symbol, out Eintrag? e))
         return;
      // Deletion needs only the window and id, which identify the icon to the shell.
      NOTIFYICONDATAW d = Leer(e.Id);
      _shell.Rufe(NimDelete, ref d);
      if (e.Icon != 0)
         WindowsZeiger.DestroyIcon(e.Icon);
   }

   private void Lege(ref NOTIFYICONDATAW d)
   {
      // NIM_SETVERSION 4 makes the shell pack the event and icon id into lParam and the
      // coordinates into wParam, which is the layout Behandle decodes.
      _shell.Rufe(NimAdd, ref d);
      NOTIFYICONDATAW v = Leer(d.Id);
      v.Version = 4;
      _shell.Rufe(NimSetVersion, ref v);
   }

   private unsafe NOTIFYICONDATAW Daten(TrayIcon symbol, Eintrag e)
   {
      NOTIFYICONDATAW d = Leer(e.Id);
      d.Flags = NifMessage | NifIcon | NifTip | NifShowTip;
      d.Rueckruf = Rueckrufnachricht;
      d.Icon = e.Icon;
      // At most 127 characters are copied into the 128-char buffer. The rest of the
      // zero-initialized buffer keeps the terminating null, so a 200-character tooltip is cut to
      // its first 127.
      ReadOnlySpan<char> t = symbol.ToolTipText.AsSpan(0, Math.Min(symbol.ToolTipText.Length, 127));
      t.CopyTo(MemoryMarshal.CreateSpan(ref d.Tip[0], 128));
      return d;
   }

   /// <summary>
   /// Every shell call identifies the icon by this window plus id, and cbSize gives the struct size
   /// the shell expects.
   /// </summary>
   private unsafe NOTIFYICONDATAW Leer(uint id) => new()
   {
      CbSize = (uint)sizeof(NOTIFYICONDATAW),
      Hwnd = _hwnd,
      Id = id,
   };

   /// <summary>
   /// Linear search. With at most 64 entries this stays short.
   /// </summary>
   private TrayIcon? Symbol(uint id)
   {
      foreach (var (symbol, e) in _symbole)
         if (e.Id == id)
            return symbol;
      return null;
   }

   private bool Behandle(uint msg, nuint wParam, nint lParam)
   {
      if (msg == Rueckrufnachricht)
      {
         // With version 4, the low word of lParam holds the event and the high word holds the icon
         // id.
         int ereignis = (int)(lParam & 0xFFFF);
         TrayIcon? symbol = Symbol((uint)((lParam >> 16) & 0xFFFF));
         // Callbacks for ids that are no longer registered are swallowed.
         if (symbol is null)
            return true;
         if (ereignis is NinSelect or NinKeySelect)
            symbol.MeldeKlick();
         else if (ereignis == WmContextMenu)
            ZeigeMenue(symbol, (short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
         return true;
      }
      // After an Explorer restart every known icon is added again with its current data. The
      // existing handles are reused.
      if (TaskbarCreated != 0 && msg == TaskbarCreated)
      {
         foreach (var (symbol, e) in _symbole)
         {
            NOTIFYICONDATAW d = Daten(symbol, e);
            Lege(ref d);
         }
         return true;
      }
      return false;
   }

   private void ZeigeMenue(TrayIcon symbol, int x, int y)
   {
      IReadOnlyList<NativerMenueeintrag> eintraege = NativesMenue.Aus(symbol.Menu);
      if (eintraege.Count == 0)
         return;
      // A shift of 0 means the returned command id can be looked up directly by Finde.
      nint menue = BaueMenue(eintraege, 0);
      if (menue == 0)
         return;
      int gewaehlt;
      try
      {
         gewaehlt = _zeigeMenue(menue, x, y, _hwnd);
      }
      finally
      {
         // Destroying the popup also frees its submenus, and the finally block ensures this even
         // if showing the menu throws.
         DestroyMenu(menue);
      }
      // 0 means the menu was dismissed without a choice.
      if (gewaehlt > 0)
         NativesMenue.Finde(eintraege, gewaehlt)?.Waehle();
   }

   private static int ZeigeMenueEcht(nint menue, int x, int y, nint fenster)
   {
      // MSDN: vor TrackPopupMenuEx das Fenster nach vorn holen, danach eine leere Nachricht senden, damit
      // das Menü beim nächsten Klick wirklich schließt.
      Win32.SetForegroundWindow(fenster);
      const uint TPM_RETURNCMD = 0x0100;
      const uint TPM_NONOTIFY = 0x0080;
      const uint TPM_RIGHTBUTTON = 0x0002;
      // TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND, and TPM_NONOTIFY
      // suppresses the notification messages.
      int gewaehlt = TrackPopupMenuEx(menue, TPM_RETURNCMD | TPM_NONOTIFY | TPM_RIGHTBUTTON, x, y, fenster, 0);
      Win32.PostMessageW(fenster, 0, 0, 0);
      return gewaehlt;
   }

   /// <summary>
   /// Baut rekursiv ein Windows-Popup-Menü aus den Einträgen. Alle Untermenüs bekommen denselben Bit-Versatz
   /// für ihre Befehlskennungen.
   /// </summary>
   internal static nint BaueMenue(IReadOnlyList<NativerMenueeintrag> eintraege, int verschiebung = 0)
   {
      nint menue = CreatePopupMenu();
      if (menue == 0)
         return 0;
      FuegeAn(menue, eintraege, verschiebung);
      return menue;
   }

   /// <summary>
   /// Fügt Menüeinträge in ein vorhandenes HMENU ein.
   /// </summary>
   internal static void FuegeAn(nint menue, IReadOnlyList<NativerMenueeintrag> eintraege, int verschiebung = 0)
   {
      foreach (NativerMenueeintrag e in eintraege)
      {
         if (e.IstTrenner)
         {
            // Flag 0x0800 is MF_SEPARATOR, which needs neither an id nor text.
            AppendMenuW(menue, 0x0800, 0, null);
            continue;
         }
         // 1 is MF_GRAYED and 0x0008 is MF_CHECKED.
         uint art = e.IsEnabled ? 0u : 1u;
         if (e.IsChecked)
            art |= 0x0008;
         string text = MenueText(e.Text, e.Kuerzel);
         if (e.Unter.Count > 0)
         {
            nint unter = BaueMenue(e.Unter, verschiebung);
            if (unter != 0)
            {
               // 0x0010 is MF_POPUP, where the id argument carries the submenu handle. If the
               // submenu cannot be created, the entry falls through and is added as a plain
               // command.
               AppendMenuW(menue, art | 0x0010, (nuint)unter, text);
               continue;
            }
         }
         // Example: id 5 with shift 4 gives command 80, which is added. Id 4000 with shift 4 gives
         // 64000, which is at least 0xF000 and is skipped.
         if (((long)e.Id << verschiebung) < MaxBefehl)
            AppendMenuW(menue, art, (nuint)e.Id << verschiebung, text);
      }
   }

   /// <summary>
   /// Der Darstellungstext eines Menüeintrags: der Text mit seinem Tastenkürzel, zwischen Text
   /// und Kürzel ein Tabulator, da Win32-Menüs beide Teile in einem Eintrag trennen.
   /// </summary>
   internal static string MenueText(string text, string kuerzel)
   {
      // Examples: "_Datei" becomes "&Datei", "A&B" becomes "A&&B" (a literal ampersand), "__"
      // becomes "_", and a trailing lone "_" is kept. With shortcut "Strg+S", "_Speichern" becomes
      // "&Speichern\tStrg+S".
      StringBuilder ziel = new(text.Length + kuerzel.Length + 2);
      for (int i = 0; i < text.Length; i++)
      {
         char c = text[i];
         if (c == '_' && i + 1 < text.Length)
         {
            // Der Unterstrich markiert das Zugriffstasten-Zeichen, außer er ist selbst gemeint.
            char zeichen = text[++i];
            ziel.Append(zeichen == '_' ? "_" : "&" + (zeichen == '&' ? "&" : zeichen.ToString()));
         }
         else
         {
            ziel.Append(c == '&' ? "&&" : c.ToString());
         }
      }
      if (kuerzel.Length > 0)
         ziel.Append('\t').Append(kuerzel);
      return ziel.ToString();
   }

   /// <summary>Registriert die Fensterklasse des Nachrichtenfensters einmal im Prozess.</summary>
   private static unsafe void RegistriereKlasse()
   {
      if (_klasse)
         return;
      // The name is pinned only during registration, because RegisterClassExW copies the class
      // name.
      fixed (char* name = Klassenname)
      {
         var klasse = new Win32.WNDCLASSEXW
         {
            Groesse = (uint)sizeof(Win32.WNDCLASSEXW),
            Prozedur = &Fensterprozedur,
            Instanz = Win32.GetModuleHandleW(null),
            Klassenname = name,
         };
         // On failure CreateWindowExW fails too and KannSymbole reports false.
         _klasse = Win32.RegisterClassExW(in klasse) != 0;
      }
   }

   /// <summary>
   /// Exceptions must not leave an UnmanagedCallersOnly method, so they are caught, handed to
   /// WindowsFenster and the message is passed to DefWindowProcW.
   /// </summary>
   [UnmanagedCallersOnly]
   private static nint Fensterprozedur(nint hwnd, uint msg, nuint wParam, nint lParam)
   {
      try
      {
         const int WmNcCreate = 0x0081;
         const int GwlpUser = -21;
         if (msg == WmNcCreate)
            Win32.SetWindowLongPtrW(hwnd, GwlpUser, Marshal.ReadIntPtr(lParam));
         // Messages that arrive before WM_NCCREATE, or after Dispose clears the slot, read 0 and
         // go straight to default handling.
         nint z = Win32.GetWindowLongPtrW(hwnd, GwlpUser);
         if (z != 0 && GCHandle.FromIntPtr(z).Target is WindowsTaskleiste taskleiste && taskleiste.Behandle(msg, wParam, lParam))
            return 0;
      }
      catch (Exception ex)
      {
         WindowsFenster.MerkeAusnahme(ex);
      }
      return Win32.DefWindowProcW(hwnd, msg, wParam, lParam);
   }

   public void Dispose()
   {
      // Icons are removed first, while _hwnd is still valid for the delete calls. The keys are
      // copied because Entferne changes the dictionary.
      foreach (TrayIcon symbol in _symbole.Keys.ToArray())
         Entferne(symbol);
      if (_hwnd != 0)
      {
         // The user-data slot is cleared before the window is destroyed, so messages sent during
         // destruction no longer reach a handle that is freed just below.
         Win32.SetWindowLongPtrW(_hwnd, -21, 0);
         Win32.DestroyWindow(_hwnd);
         _hwnd = 0;
      }
      if (_selbst.IsAllocated)
         _selbst.Free();
   }

   [LibraryImport("user32.dll")]
   internal static partial nint CreatePopupMenu();

   [LibraryImport("user32.dll")]
   internal static partial int DestroyMenu(nint menue);

   [LibraryImport("user32.dll")]
   internal static partial int DeleteMenu(nint menue, uint lage, uint art);

   [LibraryImport("user32.dll")]
   internal static partial int GetMenuItemCount(nint menue);

   [LibraryImport("user32.dll")]
   internal static partial uint GetMenuState(nint menue, uint lage, uint art);

   [LibraryImport("user32.dll")]
   internal static partial uint GetMenuItemID(nint menue, int lage);

   [LibraryImport("user32.dll")]
   internal static partial nint GetSubMenu(nint menue, int lage);

   [LibraryImport("user32.dll")]
   internal static unsafe partial int GetMenuStringW(nint menue, uint lage, char* text, int laenge, uint art);

   [LibraryImport("user32.dll")]
   private static partial int TrackPopupMenuEx(nint menue, uint art, int x, int y, nint fenster, nint parameter);

   [LibraryImport("shell32.dll")]
   private static partial int Shell_NotifyIconW(uint nachricht, ref NOTIFYICONDATAW daten);

   [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
   private static partial uint RegisterWindowMessageW(string name);

   [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
   private static partial int AppendMenuW(nint menue, uint art, nuint id,
      [MarshalAs(UnmanagedType.LPWStr)] string? text);

   [LibraryImport("user32.dll")]
   internal static partial nint GetSystemMenu(nint fenster, [MarshalAs(UnmanagedType.Bool)] bool zuruecksetzen);

   /// <summary>
   /// Bild is the bitmap object the icon was built from and is used only for the reference
   /// comparison in Zeige. Icon is the owned native handle.
   /// </summary>
   private sealed class Eintrag
   {
      public Eintrag(uint id) => Id = id;
      public uint Id { get; }
      public nint Icon { get; set; }
      public BitmapSource? Bild { get; set; }
   }

   private sealed class EchteShell : IShellSymbole
   {
      /// <summary>
      /// Shell_NotifyIconW returns nonzero on success.
      /// </summary>
      public bool Rufe(uint nachricht, ref NOTIFYICONDATAW daten) =>
         Shell_NotifyIconW(nachricht, ref daten) != 0;
   }
}
