/*
 * Declares the Win32 constants, structures and P/Invoke signatures for the tray icon, the global
 * hotkeys, GDI screen capture and window subclassing. Structures use sequential layout so their
 * fields match the native structs in order. The tray struct marshals its strings as fixed inline
 * UTF-16 buffers. The imports are bare, and callers check or ignore the return values themselves.
 */
using System.Runtime.InteropServices;

namespace DevDock.Interop;

/// <summary>The Win32 calls of the tray icon, the hotkeys, the screen capture and the editor.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Start of the message range Windows reserves for an app's own messages.
    /// </summary>
    public const uint WM_APP = 0x8000;
    /// <summary>
    /// Sent to the window that registered a hotkey; wParam carries the hotkey id.
    /// </summary>
    public const uint WM_HOTKEY = 0x0312;
    public const uint WM_LBUTTONUP = 0x0202;
    public const uint WM_RBUTTONUP = 0x0205;
    /// <summary>
    /// Arguments to LoadImage for reading an icon from an .ico file on disk.
    /// </summary>
    public const uint IMAGE_ICON = 1;
    public const uint LR_LOADFROMFILE = 0x0010;
    /// <summary>
    /// GetSystemMetrics indexes for the small icon size.
    /// </summary>
    public const int SM_CXSMICON = 49;
    public const int SM_CYSMICON = 50;
    /// <summary>
    /// GetSystemMetrics indexes for the virtual screen's origin and size, read by
    /// ScreenBitmap.VirtualScreen.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;
    /// <summary>
    /// Shell_NotifyIcon commands, followed by NIF flags that tell the shell which NOTIFYICONDATA
    /// fields are filled in.
    /// </summary>
    public const uint NIM_ADD = 0;
    public const uint NIM_MODIFY = 1;
    public const uint NIM_DELETE = 2;
    public const uint NIF_MESSAGE = 0x01;
    public const uint NIF_ICON = 0x02;
    public const uint NIF_TIP = 0x04;
    /// <summary>
    /// Menu item kinds and TrackPopupMenuEx flags; with TPM_RETURNCMD the call returns the chosen
    /// item's id instead of posting a command.
    /// </summary>
    public const uint MF_STRING = 0x0000;
    public const uint MF_SEPARATOR = 0x0800;
    public const uint TPM_RIGHTBUTTON = 0x0002;
    public const uint TPM_RETURNCMD = 0x0100;
    /// <summary>
    /// Stops Windows from repeating WM_HOTKEY while the keys stay held.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Raster operations for BitBlt: a plain pixel copy, plus the flag that also captures layered
    /// windows.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    public const uint CAPTUREBLT = 0x40000000;
    /// <summary>
    /// Attribute id for DwmGetWindowAttribute that returns the window's visible frame rectangle.
    /// </summary>
    public const uint DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    /// <summary>
    /// Callback shape for SetWindowSubclass; the native side keeps only a function pointer, so the
    /// delegate must stay referenced while it is installed.
    /// </summary>
    public delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint idSubclass, nuint refData);

    /// <summary>
    /// Field order and sizes must match the native struct exactly; cbSize tells the shell which
    /// layout it receives.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// Fixed inline strings counted in characters: 128 for the tip, 256 for balloon text and 64
        /// for the balloon title.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// In the native struct this is a union of the balloon timeout and the interface version.
        /// </summary>
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Header passed to GetDIBits; a zero biCompression asks for uncompressed pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        /// <summary>
        /// Negative means top-down rows, positive bottom-up.
        /// </summary>
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Chains a procedure in front of the window's own; DefSubclassProc passes a message on to the
    /// next one in the chain.
    /// </summary>
    [DllImport("comctl32.dll")]
    public static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    public static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

    [DllImport("comctl32.dll")]
    public static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(nint hMenu, uint uFlags, nuint uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint hMenu);

    /// <summary>
    /// With TPM_RETURNCMD the result is the chosen item id, or 0 when the menu is dismissed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(nint hMenu, uint uFlags, int x, int y, nint hWnd, nint lptpm);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(nint hWnd);

    /// <summary>
    /// SetLastError lets a failed registration be read with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, uint dwAttribute, out RECT pvAttribute, int cbAttribute);

    /// <summary>
    /// With handle 0 this returns the DC of the whole screen, which must be given back with
    /// ReleaseDC.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleBitmap(nint hdc, int cx, int cy);

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy, nint hdcSrc, int x1, int y1, uint rop);

    /// <summary>
    /// Copies bitmap rows into lpvBits in the format the header describes; usage 0 asks for RGB
    /// color values.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(nint hdc, nint hbm, uint start, uint cLines, byte[] lpvBits, ref BITMAPINFOHEADER lpbmi, uint usage);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint ho);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);
}
