/*
 * Shows a notification-area icon for one window and turns its mouse events into app callbacks. The
 * constructor loads the icon, subclasses the window and adds the icon. The subclass procedure then
 * queues the click handler on a left-button release, opens the menu on a right-button release, and
 * adds the icon again when TaskbarCreated arrives. Dispose undoes all three steps.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using DevDock.Interop;
using static DevDock.Interop.NativeMethods;

namespace DevDock.Services;

/// <summary>
/// Shell tray icon driven by plain Win32: a subclass on the window receives the notification callback
/// and the TaskbarCreated message (so the icon reappears after Explorer restarts), a popup menu is
/// built per click. Left click invokes the open handler.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    /// <summary>
    /// Together with _hwnd, this id names the icon to the shell, so add, modify and delete all
    /// reach the same entry.
    /// </summary>
    private const uint IconId = 1;
    /// <summary>
    /// The shell sends this message to the window for mouse events on the icon. WndProc matches it.
    /// </summary>
    private const uint CallbackMessage = NativeMethods.WM_APP + 1;
    private const uint NifShowTip = 0x80;
    private const uint TpmBottomAlign = 0x20;

    private readonly nint _hwnd;
    private readonly SubclassProc _proc;                  // kept alive: Win32 holds the pointer
    /// <summary>
    /// RegisterWindowMessage returns the same id for the same string, so this matches the message
    /// Explorer broadcasts.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    /// <summary>
    /// Captured on the constructing thread, and every handler is queued back onto that thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly IReadOnlyList<TrayMenuItem> _menu;
    private readonly Action _onClick;
    private nint _icon;
    private string _tooltip = "RED · Rapid Norbenix Desktop";
    /// <summary>
    /// True only after the shell accepted NIM_ADD. Tooltip updates and the delete are skipped while
    /// it is false.
    /// </summary>
    private bool _added;

    public TrayIconService(nint hwnd, string iconPath, Action onClick, IReadOnlyList<TrayMenuItem> menu)
    {
        _hwnd = hwnd;
        _onClick = onClick;
        _menu = menu;
        _icon = LoadImage(0, iconPath, NativeMethods.IMAGE_ICON,
            GetSystemMetrics(NativeMethods.SM_CXSMICON), GetSystemMetrics(NativeMethods.SM_CYSMICON),
            NativeMethods.LR_LOADFROMFILE);

        _proc = WndProc;
        // Subclass id 2 must match the one passed to RemoveWindowSubclass in Dispose.
        SetWindowSubclass(_hwnd, _proc, 2, 0);
        Add();
    }

    public void SetTooltip(string text)
    {
        // For example, 200 characters become the first 127, which leaves room for the terminator.
        _tooltip = text.Length > 127 ? text[..127] : text; // NOTIFYICONDATA tip is 128 chars max
        // Before a successful add only the field changes, and the next Add sends it.
        if (_added)
        {
            var data = CreateData(NativeMethods.NIF_TIP | NifShowTip);
            Shell_NotifyIcon(NativeMethods.NIM_MODIFY, ref data);
        }
    }

    public void Dispose()
    {
        if (_added)
        {
            // The delete only needs hWnd and uID, so no flags are set.
            var data = CreateData(0);
            Shell_NotifyIcon(NativeMethods.NIM_DELETE, ref data);
            _added = false;
        }
        RemoveWindowSubclass(_hwnd, _proc, 2);
        if (_icon != 0)
        {
            DestroyIcon(_icon);
            _icon = 0;
        }
    }

    private void Add()
    {
        var data = CreateData(NativeMethods.NIF_MESSAGE | NativeMethods.NIF_ICON | NativeMethods.NIF_TIP | NifShowTip);
        // If the shell refuses, _added stays false until TaskbarCreated triggers another Add.
        _added = Shell_NotifyIcon(NativeMethods.NIM_ADD, ref data);
    }

    private NativeMethods.NOTIFYICONDATA CreateData(uint flags) => new()
    {
        cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = IconId,
        uFlags = flags,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = _tooltip,
        szInfo = "",
        szInfoTitle = "",
    };

    private nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint idSubclass, nuint refData)
    {
        if (msg == CallbackMessage)
        {
            // Only the low word is used, and it holds the mouse message.
            var notification = (uint)lParam & 0xFFFF;
            switch (notification)
            {
                case NativeMethods.WM_LBUTTONUP:
                    // Queued, not invoked, so the handler runs after the subclass procedure
                    // returns.
                    _dispatcher.TryEnqueue(() => _onClick());
                    break;
                case NativeMethods.WM_RBUTTONUP:
                    ShowMenu();
                    break;
            }
            // Every callback message, including ones not handled here, stops at this subclass.
            return 0;
        }
        if (msg == _taskbarCreated)
        {
            Add(); // Explorer restarted; the icon was lost
        }
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var popup = CreatePopupMenu();
        try
        {
            // Command ids are 1-based positions because 0 means nothing was chosen. The third item
            // gets id 3 and maps back to _menu[2].
            for (var i = 1; i <= _menu.Count; i++)
            {
                var item = _menu[i - 1];
                if (item.IsSeparator)
                {
                    AppendMenu(popup, NativeMethods.MF_SEPARATOR, 0, null);
                }
                else
                {
                    AppendMenu(popup, NativeMethods.MF_STRING, (nuint)i, item.Text);
                }
            }

            GetCursorPos(out var point);
            SetForegroundWindow(_hwnd); // required so the menu dismisses itself when it loses focus
            // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND.
            var id = TrackPopupMenuEx(popup, NativeMethods.TPM_RETURNCMD | NativeMethods.TPM_RIGHTBUTTON | TpmBottomAlign,
                point.X, point.Y, _hwnd, 0);
            PostMessage(_hwnd, 0, 0, 0);          // documented workaround: flush the menu keyboard hook

            // Rejects 0 (menu dismissed) and any id outside the list.
            if (id > 0 && id <= _menu.Count)
            {
                var action = _menu[(int)id - 1].Action;
                if (action is not null)
                {
                    _dispatcher.TryEnqueue(() => action());
                }
            }
        }
        finally
        {
            // Runs even if building or tracking the menu throws.
            DestroyMenu(popup);
        }
    }
}
