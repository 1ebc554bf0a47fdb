/*
 * Registers a hidden window class whose static procedure forwards messages to the one live
 * TrayIcon held in _current. The constructor creates the window before adding the icon, because
 * the icon's data names that window as the target for its events. With version 4 set, icon events
 * arrive as CallbackMessage: a click or keyboard selection toggles the tray panel, a double click
 * shows the main window, and a context request opens a popup menu tracked on the same window.
 * Dispose removes the icon, then destroys the window and the loaded icon handle.
 */
using System.Runtime.InteropServices;
using CaldeTo.Core.Localization;
using CaldeTo.Views.MenuBar;
using CaldeTo.Views.Settings;

namespace CaldeTo.Shell;

/// <summary>
/// The notification-area icon, the way back to the app once its window is closed: a click opens
/// the tray panel beside it, a double click the main window, and its menu opens, configures or
/// quits. A hidden window receives its messages on the UI thread; the icon is added again when
/// Explorer restarts.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// The shell delivers every icon event to the hidden window as this message, and OnMessage
    /// unpacks it.
    /// </summary>
    private const int CallbackMessage = 0x8000 + 1; // WM_APP + 1
    private const int WM_CONTEXTMENU = 0x007B, WM_LBUTTONDBLCLK = 0x0203, WM_NULL = 0;
    private const int NIN_SELECT = 0x0400, NIN_KEYSELECT = 0x0401;
    private const int NIM_ADD = 0, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const int NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_SHOWTIP = 0x80;
    /// <summary>
    /// TrackPopupMenuEx returns 0 when the menu is dismissed, so the command ids start at 1.
    /// </summary>
    private const int CmdOpen = 1, CmdSettings = 2, CmdQuit = 3;

    /// <summary>Held so the delegate outlives every message the window may still receive.</summary>
    private static readonly WndProc Proc = OnMessage;
    /// <summary>
    /// The only instance OnMessage forwards to. A newer TrayIcon replaces it, and Dispose clears it
    /// only while it still points to the disposed one.
    /// </summary>
    private static TrayIcon? _current;

    private readonly nint _hwnd;
    private readonly nint _icon;
    /// <summary>
    /// The system-assigned id for the TaskbarCreated broadcast, which the shell sends when it
    /// restarts; OnMessage adds the icon again on it.
    /// </summary>
    private readonly uint _taskbarCreated;
    private bool _disposed;

    public TrayIcon()
    {
        // Set before the window exists, but messages sent during CreateWindowEx still reach only
        // DefWindowProc, because _hwnd is zero until the call returns.
        _current = this;
        var instance = GetModuleHandle(null);
        var wc = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
            hInstance = instance,
            lpszClassName = "CaldeTo.TrayIcon",
        };
        RegisterClassEx(ref wc);
        // A top-level window with no style or size, never shown. It is not message-only, because
        // message-only windows miss broadcasts such as TaskbarCreated.
        _hwnd = CreateWindowEx(0, wc.lpszClassName, "CaldeTo", 0, 0, 0, 0, 0, 0, 0, instance, 0);
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        // With 0 width and height, LR_DEFAULTSIZE loads the system icon size. If the file fails to
        // load, _icon stays 0 and Dispose skips DestroyIcon.
        _icon = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"), 1 /*IMAGE_ICON*/, 0, 0, 0x10 | 0x40 /*LR_LOADFROMFILE | LR_DEFAULTSIZE*/);
        Add();
    }

    /// <summary>
    /// Sends the full data on every call, because after a shell restart the new taskbar knows
    /// nothing of the earlier icon.
    /// </summary>
    private void Add()
    {
        var data = Data();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = _icon;
        data.szTip = "CaldeTo";
        Shell_NotifyIcon(NIM_ADD, ref data);
        // Version 4 sends the anchor point with each event and a NIN_SELECT for a click.
        data.uVersion = 4;
        Shell_NotifyIcon(NIM_SETVERSION, ref data);
    }

    /// <summary>
    /// The window handle together with uID 1 identifies the icon, so NIM_DELETE in Dispose removes
    /// exactly what Add created.
    /// </summary>
    private NOTIFYICONDATA Data() => new() { cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = _hwnd, uID = 1 };

    public void Dispose()
    {
        // Guards against a second call destroying the window and icon handles twice.
        if (_disposed) return;
        _disposed = true;
        var data = Data();
        Shell_NotifyIcon(NIM_DELETE, ref data);
        DestroyWindow(_hwnd);
        if (_icon != 0) DestroyIcon(_icon);
        if (_current == this) _current = null;
    }

    /// <summary>
    /// With version 4, the low word of lParam is the event and the low and high words of wParam are
    /// the anchor point. The short casts keep negative coordinates: wParam 0xFFF60064 gives x = 100
    /// and y = -10.
    /// </summary>
    private static nint OnMessage(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        var tray = _current;
        if (tray is not null && hwnd == tray._hwnd)
        {
            if (msg == tray._taskbarCreated) tray.Add();
            else if (msg == CallbackMessage) tray.OnIconEvent((int)(lParam & 0xFFFF), (short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF));
        }
        // Every message still goes on to DefWindowProc, including the ones handled above.
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void OnIconEvent(int evt, int x, int y)
    {
        switch (evt)
        {
            case NIN_SELECT or NIN_KEYSELECT: TrayPanel.Toggle(x, y); break;
            case WM_LBUTTONDBLCLK: App.Current.ShowMainWindow(); break;
            case WM_CONTEXTMENU: ShowMenu(x, y); break;
        }
    }

    private void ShowMenu(int x, int y)
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, 0, CmdOpen, Loc.T("Abrir CaldeTo"));
        AppendMenu(menu, 0, CmdSettings, Loc.T("Configuración"));
        AppendMenu(menu, 0x800 /*MF_SEPARATOR*/, 0, null);
        AppendMenu(menu, 0, CmdQuit, Loc.T("Salir"));
        // The menu closes on a click elsewhere only while its window is in the foreground.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND, so the
        // switch below acts on it. A dismissed menu returns 0 and matches no case.
        var cmd = TrackPopupMenuEx(menu, 0x0100 | 0x0002 /*TPM_RETURNCMD | TPM_RIGHTBUTTON*/, x, y, _hwnd, 0);
        // The empty message after tracking goes with the SetForegroundWindow call above, so the
        // next popup again closes on an outside click.
        PostMessage(_hwnd, WM_NULL, 0, 0);
        // The menu can be freed first because the switch needs only the returned integer.
        DestroyMenu(menu);
        switch (cmd)
        {
            case CmdOpen: App.Current.ShowMainWindow(); break;
            case CmdSettings: SettingsWindow.ShowSingleton(); break;
            case CmdQuit: App.Current.Quit(); break;
        }
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Field order mirrors the Win32 structure; with the Unicode charset, the class name marshals
    /// as a UTF-16 pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// cbSize taken from this full layout tells the shell which structure version it gets. The
    /// ByValTStr sizes fix the inline buffers, so a tip longer than 127 characters is cut.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(int exStyle, string className, string title, int style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint LoadImage(nint instance, string name, int type, int cx, int cy, int flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(nint menu, int flags, nint id, string? text);
    [DllImport("user32.dll")] private static extern int TrackPopupMenuEx(nint menu, int flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);
}
