using System.Runtime.InteropServices;

namespace WellaZa.Core;

/// <summary>
/// The notification-area icon (Shell_NotifyIcon). The window procedure is wrapped to receive the icon's
/// callback message: a left click asks to show the window, a right click opens a menu whose texts
/// come from the callback each time, so they follow the connection state and the language.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    public enum Command { Show, Toggle, Exit }

    public event Action<Command>? Invoked;

    private const int WmCallback = 0x8000 + 1;   // WM_APP + 1
    private const int GwlpWndProc = -4;
    private const int WmLButtonUp = 0x0202, WmRButtonUp = 0x0205;
    private const int NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const int NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifInfo = 0x10;
    private const uint TpmRightButton = 0x2, TpmReturnCmd = 0x100;
    private const uint MfString = 0x0, MfSeparator = 0x800;

    private readonly IntPtr _hwnd;
    private readonly IntPtr _icon;
    private readonly bool _ownsIcon;
    private readonly Func<(string Show, string Toggle, string Exit)> _menuText;
    private readonly WindowProc _proc;   // kept alive for as long as it wraps the window's procedure
    private readonly IntPtr _previousProc;
    private bool _disposed;

    public TrayIcon(IntPtr hwnd, string iconPath, Func<(string Show, string Toggle, string Exit)> menuText)
    {
        _hwnd = hwnd;
        _menuText = menuText;
        _icon = File.Exists(iconPath) ? LoadImage(IntPtr.Zero, iconPath, 1, 0, 0, 0x10 | 0x40) : IntPtr.Zero;
        _ownsIcon = _icon != IntPtr.Zero;
        if (!_ownsIcon) _icon = LoadIcon(IntPtr.Zero, (IntPtr)32512);   // IDI_APPLICATION
        _proc = WndProc;
        var data = Data(NifMessage | NifIcon | NifTip);
        data.szTip = "MeldaRel";
        if (!Shell_NotifyIcon(NimAdd, ref data))
            throw new InvalidOperationException("Could not add the tray icon.");
        _previousProc = SetWindowLongPtr(hwnd, GwlpWndProc, Marshal.GetFunctionPointerForDelegate(_proc));
        if (_previousProc == IntPtr.Zero)
        {
            Shell_NotifyIcon(NimDelete, ref data);
            throw new InvalidOperationException("Could not hook the window for the tray icon.");
        }
    }

    public void ShowBalloon(string title, string text)
    {
        var data = Data(NifInfo);
        data.szInfoTitle = Clip(title, 63);
        data.szInfo = Clip(text, 255);
        Shell_NotifyIcon(NimModify, ref data);
    }

    public void SetTooltip(string text)
    {
        var data = Data(NifTip);
        data.szTip = Clip(text, 127);
        Shell_NotifyIcon(NimModify, ref data);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var data = Data(0);
        Shell_NotifyIcon(NimDelete, ref data);
        SetWindowLongPtr(_hwnd, GwlpWndProc, _previousProc);
        if (_ownsIcon) DestroyIcon(_icon);
    }

    private IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WmCallback)
        {
            switch ((int)lParam & 0xFFFF)
            {
                case WmLButtonUp: Invoked?.Invoke(Command.Show); break;
                case WmRButtonUp: ShowMenu(); break;
            }
            return IntPtr.Zero;
        }
        return CallWindowProc(_previousProc, hwnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var (show, toggle, exit) = _menuText();
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, MfString, 1 + (int)Command.Show, show);
            AppendMenu(menu, MfString, 1 + (int)Command.Toggle, toggle);
            AppendMenu(menu, MfSeparator, 0, null);
            AppendMenu(menu, MfString, 1 + (int)Command.Exit, exit);
            GetCursorPos(out var pt);
            // Without this the menu does not close when the user clicks elsewhere.
            SetForegroundWindow(_hwnd);
            int chosen = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCmd, pt.X, pt.Y, _hwnd, IntPtr.Zero);
            if (chosen > 0) Invoked?.Invoke((Command)(chosen - 1));
        }
        finally { DestroyMenu(menu); }
    }

    private NotifyIconData Data(int flags) => new()
    {
        cbSize = Marshal.SizeOf<NotifyIconData>(),
        hWnd = _hwnd,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WmCallback,
        hIcon = _icon,
    };

    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int X, Y; }

    private delegate IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
    private static extern IntPtr CallWindowProc(IntPtr previous, IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadImageW")]
    private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int cx, int cy, uint load);
    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    private static extern bool AppendMenu(IntPtr menu, uint flags, int id, string? text);
    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hwnd, IntPtr tpm);
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
