/*
 * Win32 calls that fill the native open-file dialog which a page's file input opens: it waits for
 * the dialog (window class #32770) of this process, types the path into its file-name box and
 * confirms it.
 */
using System.Runtime.InteropServices;

namespace BrasaNo.Desktop.Services;

internal static class NativeMethods
{
    private const uint WM_SETTEXT = 0x000C;
    private const uint BM_CLICK = 0x00F5;
    private const uint GA_ROOTOWNER = 3;
    private const int IDOK = 1;
    private const int FileNameComboId = 0x47C;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDlgItem(IntPtr dialog, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Polls every 200 ms until timeoutMs runs out. The dialog counts as this process's when it or
    /// the window that owns it belongs to this process, since the browser may show it for us.
    /// </summary>
    public static async Task<bool> FillFileDialogAsync(string path, int timeoutMs)
    {
        var pid = (uint)Environment.ProcessId;
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            var dialog = IntPtr.Zero;
            while ((dialog = FindWindowEx(IntPtr.Zero, dialog, "#32770", null)) != IntPtr.Zero)
            {
                if (!IsWindowVisible(dialog) || !IsOurs(dialog, pid)) continue;
                var edit = FindFileNameBox(dialog);
                if (edit == IntPtr.Zero) continue;
                SendMessage(edit, WM_SETTEXT, IntPtr.Zero, path);
                SendMessage(GetDlgItem(dialog, IDOK), BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                return true;
            }
            await Task.Delay(200);
        }
        return false;
    }

    private static bool IsOurs(IntPtr window, uint pid)
    {
        GetWindowThreadProcessId(window, out var owner);
        if (owner == pid) return true;
        GetWindowThreadProcessId(GetAncestor(window, GA_ROOTOWNER), out owner);
        return owner == pid;
    }

    /// <summary>
    /// The file-name box is an Edit inside the ComboBox of the dialog's ComboBoxEx32 (id 0x47C).
    /// </summary>
    private static IntPtr FindFileNameBox(IntPtr dialog)
    {
        var combo = GetDlgItem(dialog, FileNameComboId);
        if (combo == IntPtr.Zero) return IntPtr.Zero;
        var inner = FindWindowEx(combo, IntPtr.Zero, "ComboBox", null);
        return FindWindowEx(inner == IntPtr.Zero ? combo : inner, IntPtr.Zero, "Edit", null);
    }
}
