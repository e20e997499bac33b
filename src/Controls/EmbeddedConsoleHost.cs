using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LorneRo.Controls;

/// <summary>
/// Runs a console client (telnet, plink or ssh) in its own console window and re-parents that
/// window into this element, so the session sits in the terminal pane or a favourites tile and is
/// sized with it.
/// </summary>
public sealed class EmbeddedConsoleHost : HwndHost
{
    private const int GWL_STYLE = -16;
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_MINIMIZE = 0x20000000;
    private const int WS_MAXIMIZE = 0x01000000;
    private const int SW_RESTORE = 9;
    private Process? _process;
    private IntPtr _container;
    private IntPtr _consoleWindow;

    /// <summary>
    /// Starts the client and embeds its console window once it appears. The window starts
    /// minimized, which also keeps Windows from handing the console to another terminal
    /// application, where it could not be embedded.
    /// </summary>
    public void Start(string fileName, string arguments)
    {
        Stop();
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Minimized
        }) ?? throw new InvalidOperationException($"{fileName} could not be started.");
        _process = process;
        _ = WaitForConsoleWindowAsync(process);
    }

    /// <summary>
    /// Ends the client (its console goes with it). Safe to call when nothing runs.
    /// </summary>
    public void Stop()
    {
        var process = _process;
        _process = null;
        _consoleWindow = IntPtr.Zero;
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch
        {
            // The process may end on its own while it is being stopped.
        }
        process.Dispose();
    }

    /// <summary>
    /// Fits the console window to this element's current size in physical pixels.
    /// </summary>
    public void NotifySizeChanged()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        ResizeConsoleWindow((int)Math.Round(ActualWidth * dpi.DpiScaleX), (int)Math.Round(ActualHeight * dpi.DpiScaleY));
    }

    private async Task WaitForConsoleWindowAsync(Process process)
    {
        // The console window shows up shortly after the process starts; it is looked for every
        // 100 ms for up to 10 s, and the wait ends early if the session is stopped or replaced.
        for (var attempt = 0; attempt < 100 && ReferenceEquals(_process, process); attempt++)
        {
            process.Refresh();
            if (process.HasExited)
            {
                return;
            }

            if (process.MainWindowHandle != IntPtr.Zero)
            {
                _consoleWindow = process.MainWindowHandle;
                AttachConsoleWindow();
                return;
            }

            await Task.Delay(100);
        }
    }

    private void AttachConsoleWindow()
    {
        // Either the console window or this element's own window may come first; whichever comes
        // second does the attach.
        if (_consoleWindow == IntPtr.Zero || _container == IntPtr.Zero)
        {
            return;
        }

        SetParent(_consoleWindow, _container);
        ShowWindow(_consoleWindow, SW_RESTORE);
        var style = GetWindowLong(_consoleWindow, GWL_STYLE) & ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME | WS_SYSMENU | WS_MINIMIZE | WS_MAXIMIZE);
        SetWindowLong(_consoleWindow, GWL_STYLE, style | WS_CHILD | WS_VISIBLE);
        NotifySizeChanged();
    }

    private void ResizeConsoleWindow(int width, int height)
    {
        if (_consoleWindow != IntPtr.Zero)
        {
            MoveWindow(_consoleWindow, 0, 0, Math.Max(1, width), Math.Max(1, height), true);
        }
    }

    /// <summary>
    /// The layout moves and sizes this element's window; the console follows it.
    /// </summary>
    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        ResizeConsoleWindow((int)rcBoundingBox.Width, (int)rcBoundingBox.Height);
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // A plain child window holds the console; HwndHost moves it between panes and tiles.
        _container = CreateWindowEx(0, "static", string.Empty, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        AttachConsoleWindow();
        return new HandleRef(this, _container);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
        _container = IntPtr.Zero;
    }

    /// <summary>
    /// Disposing, like Stop, ends the client.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) Stop();
        base.Dispose(disposing);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int width, int height, bool repaint);
}
