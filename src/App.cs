/*
 * Starts the WPF application either with the main window or, when the first argument is
 * "--hyperv-console", with a standalone console window for one virtual machine. The console window
 * hosts an embedded RDP control inside a container and wires its menus and buttons to that
 * control. It keeps the current control in a single field, and its callbacks compare against that
 * field so that events from a replaced or closed control are ignored. Connecting closes any
 * previous control first, and Ctrl+Alt+Delete goes through a separate async keyboard service
 * guarded by a flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorneRo.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace LorneRo;

public class App : Application
{
    /// <summary>
    /// App has no XAML, so the start is written here. Run returns the exit code, 1 after a failed
    /// start.
    /// </summary>
    [STAThread]
    public static int Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // Only an exact match on the first argument switches modes; no arguments, or any other
            // first argument, opens the main window.
            if (e.Args.Length > 0 && e.Args[0] == "--hyperv-console")
            {
                // Exactly two arguments are expected, the switch and one request string for
                // ParseRequest; one or three arguments throw and land in the catch below.
                if (e.Args.Length != 2) throw new ArgumentException("Invalid Hyper-V console startup arguments.");
                var request = HyperVConsoleProcessService.ParseRequest(e.Args[1]);
                MainWindow = new HyperVConsoleWindow(request);
            }
            else MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            // Any failure while parsing the request or building or showing a window ends up here,
            // and Shutdown(1) makes Run, and so Main, return exit code 1.
            WpfMessageBox.Show(ex.Message, "VelraLin startup failed", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}

/// <summary>
/// A null _terminal means no session exists, and that null state is what the Connect button, guest
/// actions and event filters all test.
/// </summary>
internal sealed class HyperVConsoleWindow : Window
{
    private readonly HyperVConsoleProcessService.ConsoleRequest _request;
    private readonly TextBlock _status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
    private readonly Button _connect = new() { Content = "Connect", Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4) };
    private readonly ContentControl _container = new();
    /// <summary>
    /// The menu starts disabled and is enabled only after the current control reports IsConnected.
    /// </summary>
    private readonly MenuItem _guestActions = new() { Header = "_Action", IsEnabled = false };
    private readonly MenuItem _fitToWindow = new() { Header = "_Fit to window", IsCheckable = true, IsChecked = true };
    private readonly MenuItem _fullScreen = new() { Header = "_Full screen", IsCheckable = true };
    private readonly MenuItem _compatibleDisplay = new()
    {
        Header = "32-bit / no bitmap cache (reconnect console)",
        IsCheckable = true,
        ToolTip = "Tests alternative client display settings. Reconnects the console only; does not restart the VM.",
    };
    private readonly Button _ctrlAltDelete = new() { Content = "Ctrl+Alt+Delete", Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    /// <summary>
    /// These three values are saved when full screen is entered and restored when it is left.
    /// </summary>
    private WindowState _previousWindowState;
    private WindowStyle _previousWindowStyle;
    private ResizeMode _previousResizeMode;
    private Controls.EmbeddedRdpControl? _terminal;
    /// <summary>
    /// Set while the async Ctrl+Alt+Delete call is pending; it blocks a second send and keeps both
    /// guest-action controls disabled.
    /// </summary>
    private bool _sendingCtrlAltDelete;

    internal HyperVConsoleWindow(HyperVConsoleProcessService.ConsoleRequest request)
    {
        _request = request;
        Title = $"{request.DisplayName} — Hyper-V console — VelraLin";
        Width = 1100;
        Height = 800;

        var root = new DockPanel();
        var menu = new Menu();
        AddGuestAction("Ctrl+Alt+Delete", Controls.EmbeddedRdpControl.GuestKeyCombination.CtrlAltDelete);
        AddGuestAction("Ctrl+Esc (Start menu)", Controls.EmbeddedRdpControl.GuestKeyCombination.CtrlEscape);
        AddGuestAction("Alt+Tab (Switch guest window)", Controls.EmbeddedRdpControl.GuestKeyCombination.AltTab);
        AddGuestAction("Alt+F4 (Close guest window)", Controls.EmbeddedRdpControl.GuestKeyCombination.AltF4);
        AddGuestAction("Windows key", Controls.EmbeddedRdpControl.GuestKeyCombination.WindowsKey);
        menu.Items.Add(_guestActions);
        var view = new MenuItem { Header = "_View" };
        view.Items.Add(_fitToWindow);
        view.Items.Add(_fullScreen);
        view.Items.Add(_compatibleDisplay);
        menu.Items.Add(view);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_connect);
        buttons.Children.Add(_ctrlAltDelete);
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(menu);
        root.Children.Add(buttons);
        root.Children.Add(_status);
        root.Children.Add(_container);
        Content = root;

        _ctrlAltDelete.Click += (_, _) => SendGuestKeys(Controls.EmbeddedRdpControl.GuestKeyCombination.CtrlAltDelete);
        // If the control rejects the change, the check mark is reverted so the menu keeps matching
        // the control's real sizing.
        _fitToWindow.Click += (_, _) =>
        {
            try { _terminal?.SetFitToWindow(_fitToWindow.IsChecked); }
            catch (Exception ex) { _fitToWindow.IsChecked = !_fitToWindow.IsChecked; SetStatus("Could not change console sizing: " + ex.Message); }
        };
        _fullScreen.Click += (_, _) => ToggleFullScreen();
        // The display option is read only when a control is created, so a change takes effect by
        // reconnecting; while disconnected it waits for the next connect.
        _compatibleDisplay.Click += (_, _) => { if (_terminal is not null) ConnectConsole(); };
        _connect.Click += (_, _) =>
        {
            if (_terminal is null) ConnectConsole();
            else { CloseConsole(); SetStatus("Console disconnected."); }
        };
        // The first connection starts automatically once the window has loaded, and closing the
        // window disposes the control.
        Loaded += (_, _) => ConnectConsole();
        Closed += (_, _) => CloseConsole();
        SizeChanged += (_, _) => _terminal?.ResizeToPane();
    }

    private void ConnectConsole()
    {
        // Closing first guarantees at most one live control; ConnectConsole is also the reconnect
        // path for the display option.
        CloseConsole();
        try
        {
            var terminal = new Controls.EmbeddedRdpControl { UseCompatibleConsoleDisplay = _compatibleDisplay.IsChecked };
            // The field is assigned before the handlers are attached and the connection starts, so
            // each handler can recognise its own control with ReferenceEquals.
            _terminal = terminal;
            terminal.StatusChanged += (_, message) =>
            {
                // Messages from the current control pass, as do messages raised while no control
                // is current, such as during disposal; messages from a replaced control are
                // dropped.
                if (_terminal is null || ReferenceEquals(_terminal, terminal))
                {
                    SetGuestActionsEnabled(_terminal?.IsConnected == true);
                    SetStatus(message);
                }
            };
            // Only the current control's session end tears down the console, so a late event from
            // an old control cannot close a newer one.
            terminal.SessionClosed += (_, _) => { if (ReferenceEquals(_terminal, terminal)) CloseConsole(); };
            _container.Content = terminal;
            _connect.Content = "Disconnect";
            terminal.SetFitToWindow(_fitToWindow.IsChecked);
            SetStatus("Connecting to " + _request.HostName + ":2179 using the isolated management network identity; credential delegation is disabled.");
            terminal.ConnectHyperVConsole(_request.HostName, _request.VmId);
        }
        catch (Exception ex)
        {
            // Any failure rolls back to the disconnected state before the error is shown.
            CloseConsole();
            SetStatus("Could not connect: " + ex.Message);
        }
    }

    private void AddGuestAction(string header, Controls.EmbeddedRdpControl.GuestKeyCombination combination)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => SendGuestKeys(combination);
        _guestActions.Items.Add(item);
    }

    private void SendGuestKeys(Controls.EmbeddedRdpControl.GuestKeyCombination combination)
    {
        if (combination == Controls.EmbeddedRdpControl.GuestKeyCombination.CtrlAltDelete)
        {
            // Ctrl+Alt+Delete bypasses the control and goes through the host keyboard service; the
            // task is not awaited because that method catches its own errors.
            _ = SendCtrlAltDeleteAsync();
            return;
        }

        // The control is captured now, and the queued Background-priority work sends nothing if a
        // different control has become current meanwhile; Activate brings the window forward
        // before the keys are sent.
        var terminal = _terminal;
        Dispatcher.BeginInvoke(() =>
        {
            if (terminal is null || !ReferenceEquals(terminal, _terminal)) return;
            try
            {
                Activate();
                terminal.SendGuestKeys(combination);
            }
            catch (Exception ex) { SetStatus($"Could not send special keys (HRESULT 0x{ex.HResult:X8}): {ex.Message}"); }
        }, DispatcherPriority.Background);
    }

    private async Task SendCtrlAltDeleteAsync()
    {
        var terminal = _terminal;
        // Returns without doing anything when a send is already pending or the console is not
        // connected.
        if (_sendingCtrlAltDelete || terminal?.IsConnected != true) return;

        _sendingCtrlAltDelete = true;
        SetGuestActionsEnabled(false);
        SetStatus("Sending Ctrl+Alt+Delete through the Hyper-V virtual keyboard...");
        try
        {
            await Services.HyperVKeyboardService.SendCtrlAltDeleteAsync(_request.HostName, _request.VmId);
            // Status is written only if the console was not replaced or closed during the await.
            if (ReferenceEquals(_terminal, terminal))
                SetStatus("Hyper-V accepted Ctrl+Alt+Delete for the guest.");
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_terminal, terminal))
                SetStatus($"Could not send Ctrl+Alt+Delete through Hyper-V on {_request.HostName} (HRESULT 0x{ex.HResult:X8}): {ex.Message} Check host WMI access and virtual-machine management permissions.");
        }
        finally
        {
            // The flag must be cleared before the next call, because SetGuestActionsEnabled reads
            // it and would otherwise keep everything disabled.
            _sendingCtrlAltDelete = false;
            SetGuestActionsEnabled(_terminal?.IsConnected == true);
        }
    }

    private void SetGuestActionsEnabled(bool enabled)
    {
        // For example, a connected console with a send still pending gives enabled true and flag
        // true, so both controls stay disabled.
        _guestActions.IsEnabled = enabled && !_sendingCtrlAltDelete;
        _ctrlAltDelete.IsEnabled = enabled && !_sendingCtrlAltDelete;
    }

    private void ToggleFullScreen()
    {
        if (_fullScreen.IsChecked)
        {
            _previousWindowState = WindowState;
            _previousWindowStyle = WindowStyle;
            _previousResizeMode = ResizeMode;
            // The window passes through Normal before its style changes and is then maximized
            // again, which makes the maximized size be recomputed for the borderless window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _fullScreen.Header = "_Exit full screen";
        }
        else
        {
            WindowState = WindowState.Normal;
            WindowStyle = _previousWindowStyle;
            ResizeMode = _previousResizeMode;
            WindowState = _previousWindowState;
            _fullScreen.Header = "_Full screen";
        }
        // The control is re-fitted after the window geometry changes in either direction.
        _terminal?.ResizeToPane();
    }

    private void SetStatus(string message)
    {
        _status.Text = message;
        // The tooltip repeats the text so long messages can still be read in full.
        _status.ToolTip = message;
    }

    private void CloseConsole()
    {
        var terminal = _terminal;
        // The field is cleared before disposal, so a SessionClosed raised during Dispose fails the
        // reference check and does not re-enter CloseConsole.
        _terminal = null;
        SetGuestActionsEnabled(false);
        _container.Content = null;
        terminal?.Dispose();
        _connect.Content = "Connect";
    }
}
