/*
 * Embeds the Remote Desktop ActiveX client in a WPF element through a Windows Forms host and
 * drives it in two modes: an ordinary RDP session and a Hyper-V VM console on port 2179. Both
 * connect paths set client properties and then defer the real Connect call to the Dispatcher, so
 * the session size comes from the laid-out pane. Ordinary sessions are watched by a one-second
 * polling timer. Console sessions rely on COM connected, disconnected and fatal-error events that
 * are queued back to the Dispatcher. The shared _disconnectExpected and _sessionClosedNotified
 * flags let a user disconnect or disposal suppress failure reports, and keep the polling and event
 * paths from repeating the SessionClosed notice; pane resizes are debounced by a 300 ms timer.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace LorneRo.Controls;

/// <summary>
/// Hosts the Windows RDP ActiveX client in a native child window.
/// </summary>
public sealed class EmbeddedRdpControl : Forms.Integration.WindowsFormsHost
{
    private const string RdpClientClsid = "{8B918B82-7985-4C24-89DF-C33AD2BBFBCD}";
    private static readonly Guid RdpEventsId = new("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6");
    /// <summary>
    /// _host owns the ActiveX site, and _client is the COM object it returns. All client calls go
    /// through dynamic late binding, so a misspelled member fails only at run time.
    /// </summary>
    private readonly RemoteDesktopActiveXHost _host;
    private readonly DispatcherTimer _resizeTimer;
    private readonly DispatcherTimer _connectionMonitorTimer;
    private dynamic? _client;
    private int _desktopWidth;
    private int _desktopHeight;
    /// <summary>
    /// Set by Disconnect, which Dispose also calls, and cleared by each connect call. While it is
    /// set, deferred connects and queued failure reports are dropped.
    /// </summary>
    private bool _disconnectExpected;
    /// <summary>
    /// Reset just before each client Connect call and set when a SessionClosed notice goes out.
    /// </summary>
    private bool _sessionClosedNotified;
    /// <summary>
    /// Kept across connects and reapplied to the client after connecting and after each resize.
    /// </summary>
    private bool _smartSizing = true;
    private bool _disposed;
    private Action? _connectedHandler;
    private Action<int>? _disconnectedHandler;
    private Action<int>? _fatalErrorHandler;
    private string _consoleEndpoint = string.Empty;

    public bool IsConnected { get; private set; }

    public bool IsHyperVConsole { get; private set; }

    public bool UseCompatibleConsoleDisplay { get; set; }

    public event EventHandler<string>? StatusChanged;

    public event EventHandler? SessionClosed;

    public EmbeddedRdpControl()
    {
        _host = new RemoteDesktopActiveXHost();
        _host.Dock = Forms.DockStyle.Fill;
        Child = _host;
        // The control is created before its COM object is fetched, so _client is available from
        // the constructor onward.
        _host.CreateControl();
        _client = _host.GetActiveXControl();

        // Restarted on every ResizeToPane call, so a burst of pane size changes yields a single
        // resize 300 ms after the last one.
        _resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _resizeTimer.Tick += (_, _) => ApplyPendingResize();
        _connectionMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _connectionMonitorTimer.Tick += (_, _) => MonitorConnectionState();
    }

    public void Connect(string hostName, int port, string? userName)
    {
        // Only the property assignments are covered here; failures of the deferred connect are
        // reported by ConnectWhenVisible.
        try
        {
            // A Disconnect made before this connect must not drop the deferred connect below.
            _disconnectExpected = false;
            _client!.Server = hostName;
            _client.UserName = userName ?? string.Empty;
            _client.AdvancedSettings9.RDPPort = port;
            _client.AdvancedSettings9.EnableCredSspSupport = true;
            _client.AdvancedSettings9.SmartSizing = _smartSizing;
            // Loaded priority runs below Render, so layout has finished and
            // ActualWidth/ActualHeight reflect the arranged pane when the connect happens.
            Dispatcher.BeginInvoke(() => ConnectWhenVisible(hostName), DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            IsConnected = false;
            StatusChanged?.Invoke(this, $"Could not connect to {hostName}: {ex.Message}");
        }
    }

    public void ConnectHyperVConsole(string hostName, Guid vmId, string? userName = null, string? password = null)
    {
        if (vmId == Guid.Empty) throw new ArgumentException("A Hyper-V VM ID is required.", nameof(vmId));
        if (_disposed || _client is null) throw new ObjectDisposedException(nameof(EmbeddedRdpControl));

        var hasUserName = !string.IsNullOrWhiteSpace(userName);
        // A user name needs a non-empty password, and no user name needs a null password. For
        // example, a user name with an empty password throws, and a null user name with "" also
        // throws.
        if ((hasUserName && string.IsNullOrEmpty(password)) || (!hasUserName && password is not null))
            throw new InvalidOperationException("Configure both the Hyper-V management username and password, or use current Windows credentials.");

        IsHyperVConsole = true;
        _disconnectExpected = false;
        // Used only in status and failure messages.
        _consoleEndpoint = $"{hostName}:2179, VM {vmId:D}";
        SubscribeConsoleEvents();
        _client.Server = hostName;
        var separator = userName?.IndexOf('\\') ?? -1;
        _client.Domain = separator > 0 ? userName![..separator] : string.Empty;
        _client.UserName = separator > 0 ? userName![(separator + 1)..] : userName ?? string.Empty;
        dynamic settings = _client.AdvancedSettings9;
        settings.RDPPort = 2179;
        // The VM ID is passed in "D" format, which is hyphenated and has no braces.
        settings.PCB = vmId.ToString("D");
        settings.AuthenticationServiceClass = "Microsoft Virtual Console Service";
        settings.EnableCredSspSupport = true;
        settings.NegotiateSecurityLayer = false;
        settings.SmartSizing = _smartSizing;
        if (UseCompatibleConsoleDisplay)
        {
            _client.ColorDepth = 32;
            settings.BitmapPersistence = 0;
        }

        // SetProperty takes the value by ref as a VARIANT, so the bool is boxed first. Delegation
        // is disabled only when no user name is given.
        object disableDelegation = !hasUserName;
        ((IRdpExtendedSettings)_client!).SetProperty("DisableCredentialsDelegation", ref disableDelegation);
        if (hasUserName) settings.ClearTextPassword = password!;
        Dispatcher.BeginInvoke(() => ConnectWhenVisible(hostName), DispatcherPriority.Loaded);
    }

    private void ConnectWhenVisible(string hostName)
    {
        if (_client is null || _disposed || _disconnectExpected) return;
        try
        {
            var (width, height) = GetPanePixels();
            _client.DesktopWidth = width;
            _client.DesktopHeight = height;
            _client.AdvancedSettings9.SmartSizing = _smartSizing;
            _sessionClosedNotified = false;
            _client.Connect();
            // Console sessions stay not-connected until the connected event handler sets the flag.
            IsConnected = !IsHyperVConsole;
            _disconnectExpected = false;
            // Only ordinary sessions are polled; console sessions learn of disconnects through COM
            // events.
            if (!IsHyperVConsole) _connectionMonitorTimer.Start();
            _desktopWidth = width;
            _desktopHeight = height;
        }
        catch (Exception ex)
        {
            IsConnected = false;
            // Console sessions have no polling timer to report the failure, so SessionClosed is
            // raised here.
            if (IsHyperVConsole) SessionClosed?.Invoke(this, EventArgs.Empty);
            StatusChanged?.Invoke(this, $"Could not connect to {hostName}: {ex.Message}");
        }
    }

    private void SubscribeConsoleEvents()
    {
        // Handlers are attached once per control; later console connects reuse them.
        if (_connectedHandler is not null) return;
        _connectedHandler = () => Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _disconnectExpected || _sessionClosedNotified) return;
            IsConnected = true;
            StatusChanged?.Invoke(this, $"Hyper-V console transport connected to {_consoleEndpoint}. Display profile: {(UseCompatibleConsoleDisplay ? "32-bit, no persistent bitmap cache" : "default")}. This does not confirm guest video is ready.");
        });
        // If reading the extended reason or the description fails, extended stays 0 and the
        // description carries the error text. Reason 264 is shown as "264 (0x00000108)".
        _disconnectedHandler = reason =>
        {
            uint extended = 0;
            string description;
            try
            {
                extended = (uint)_client!.ExtendedDisconnectReason;
                description = (string)_client.GetErrorDescription((uint)reason, extended);
            }
            catch (Exception descriptionError)
            {
                description = "Could not retrieve RDP error description: " + descriptionError.Message;
            }
            QueueConsoleFailure($"Hyper-V console disconnected from {_consoleEndpoint}. RDP error {reason} (0x{reason:X8}), extended {extended}: {description}");
        };
        _fatalErrorHandler = code => QueueConsoleFailure($"Hyper-V console failed on {_consoleEndpoint}. RDP fatal error {code} (0x{code:X8}).");
        // The numbers are dispatch IDs on the RDP events interface for the three handlers; Dispose
        // removes them with the same IDs.
        ComEventsHelper.Combine(_client!, RdpEventsId, 2, _connectedHandler);
        ComEventsHelper.Combine(_client!, RdpEventsId, 4, _disconnectedHandler);
        ComEventsHelper.Combine(_client!, RdpEventsId, 10, _fatalErrorHandler);
    }

    /// <summary>
    /// The flags are checked again when the queued call runs, because Disconnect or Dispose may
    /// happen between the event and this callback.
    /// </summary>
    private void QueueConsoleFailure(string message) => Dispatcher.BeginInvoke(() =>
    {
        if (_disposed || _disconnectExpected || _sessionClosedNotified) return;
        IsConnected = false;
        _sessionClosedNotified = true;
        SessionClosed?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, message);
    });

    public void Disconnect()
    {
        // Set before calling the client, so any disconnect event or queued report that follows is
        // ignored.
        _disconnectExpected = true;
        _connectionMonitorTimer.Stop();
        try
        {
            // Errors from the client are swallowed, and IsConnected is cleared whether or not the
            // call succeeds.
            if (_client is not null && _client.Connected != 0) _client.Disconnect();
        }
        catch { }
        finally
        {
            IsConnected = false;
        }
    }

    private void MonitorConnectionState()
    {
        if (!IsConnected || _client is null) return;
        try
        {
            // A client that throws while reporting its state is treated as disconnected.
            if (_client.Connected != 0) return;
        }
        catch { }

        IsConnected = false;
        _connectionMonitorTimer.Stop();
        if (!_disconnectExpected && !_sessionClosedNotified)
        {
            _sessionClosedNotified = true;
            SessionClosed?.Invoke(this, EventArgs.Empty);
            if (IsHyperVConsole)
                StatusChanged?.Invoke(this, "Hyper-V console disconnected. If the connection failed, check the VM state, host TCP 2179 access and Hyper-V console permissions.");
        }
    }

    public enum GuestKeyCombination
    {
        CtrlAltDelete,
        CtrlEscape,
        AltTab,
        AltF4,
        WindowsKey
    }

    [ComImport]
    [Guid("302D8188-0052-4807-806A-362B628F9AC5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IRdpExtendedSettings
    {
        void SetProperty([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
        [return: MarshalAs(UnmanagedType.Struct)] object GetProperty([In, MarshalAs(UnmanagedType.BStr)] string name);
    }

    /// <summary>
    /// For an IUnknown-based COM import, members map to vtable slots in declaration order, so every
    /// method before SendKeys must stay in place for that call to reach the right slot.
    /// </summary>
    [ComImport]
    [Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IRdpKeySender
    {
        void SetClearTextPassword([MarshalAs(UnmanagedType.BStr)] string value);
        void SetPortablePassword([MarshalAs(UnmanagedType.BStr)] string value);
        [return: MarshalAs(UnmanagedType.BStr)] string GetPortablePassword();
        void SetPortableSalt([MarshalAs(UnmanagedType.BStr)] string value);
        [return: MarshalAs(UnmanagedType.BStr)] string GetPortableSalt();
        void SetBinaryPassword([MarshalAs(UnmanagedType.BStr)] string value);
        [return: MarshalAs(UnmanagedType.BStr)] string GetBinaryPassword();
        void SetBinarySalt([MarshalAs(UnmanagedType.BStr)] string value);
        [return: MarshalAs(UnmanagedType.BStr)] string GetBinarySalt();
        void ResetPassword();
        void NotifyRedirectDeviceChange(nuint wParam, nint lParam);
        void SendKeys(int count, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I2, SizeParamIndex = 0)] short[] keyUp, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] keyData);
    }

    /// <summary>
    /// Presses go in scan-code order and releases in reverse. For two codes, keyData has 4 entries:
    /// presses at 0 and 1, the release of code 1 at 2, and the release of code 0 at 3. keyUp is 0
    /// for presses and -1 for releases.
    /// </summary>
    internal static (short[] KeyUp, int[] KeyData) BuildGuestKeySequence(GuestKeyCombination combination)
    {
        int[] scanCodes = combination switch
        {
            GuestKeyCombination.CtrlAltDelete => [0x1D, 0x38, 0x153],
            GuestKeyCombination.CtrlEscape => [0x1D, 0x01],
            GuestKeyCombination.AltTab => [0x38, 0x0F],
            GuestKeyCombination.AltF4 => [0x38, 0x3E],
            GuestKeyCombination.WindowsKey => [0x15B],
            _ => throw new ArgumentOutOfRangeException(nameof(combination))
        };

        var keyUp = new short[scanCodes.Length * 2];
        var keyData = new int[keyUp.Length];
        for (var index = 0; index < scanCodes.Length; index++)
        {
            // The scan code goes in bits 16 and up, with a repeat count of 1 in the low bits.
            int down = 1 | (scanCodes[index] << 16);
            // With one scan code, releaseIndex is 1; with three, the first key's release lands at
            // index 5.
            int releaseIndex = keyData.Length - 1 - index;
            keyData[index] = down;
            keyUp[releaseIndex] = -1;
            // A release repeats the press word with the two top bits set.
            keyData[releaseIndex] = down | (unchecked((int)0xC0000000));
        }
        return (keyUp, keyData);
    }

    public void SendGuestKeys(GuestKeyCombination combination)
    {
        dynamic client = _client ?? throw new ObjectDisposedException(nameof(EmbeddedRdpControl));
        int state = client.Connected;
        // Only a client state of exactly 1 is accepted; any other value, or a cleared IsConnected,
        // throws.
        if (_disposed || !IsConnected || state != 1)
            throw new InvalidOperationException("Connect to the guest console before sending special keys.");
        var (keyUp, keyData) = BuildGuestKeySequence(combination);

        // The host is selected and focused before sending.
        _host.Select();
        _host.Focus();
        try { ((IRdpKeySender)client).SendKeys(keyData.Length, keyUp, keyData); }
        catch (COMException ex) { throw new COMException($"{ex.Message} RDP state: {state}; console focus: {_host.ContainsFocus}; shortcut: {combination}.", ex.ErrorCode); }
    }

    public void SetFitToWindow(bool enabled)
    {
        if (_disposed || _client is null) throw new ObjectDisposedException(nameof(EmbeddedRdpControl));
        // The client is updated first, so if the COM call throws the stored preference is left
        // unchanged.
        _client.AdvancedSettings9.SmartSizing = enabled;
        _smartSizing = enabled;
    }

    /// <summary>
    /// Requests a session resize after the embedded control has been placed
    /// inside its Windows Presentation Foundation host pane.
    /// </summary>
    public void ResizeToPane()
    {
        // Requests made while not connected are dropped rather than queued.
        if (!IsConnected) return;
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private void ApplyPendingResize()
    {
        // Stopping here makes the timer fire once per burst instead of every 300 ms.
        _resizeTimer.Stop();
        if (!IsConnected || _client is null || _client.Connected == 0) return;
        try
        {
            var (width, height) = GetPanePixels();
            // An unchanged pixel size skips the client call entirely.
            if (width == _desktopWidth && height == _desktopHeight) return;

            _host.PerformLayout();
            // Console sessions get only the layout pass and smart sizing, with no session display
            // update.
            if (!IsHyperVConsole)
                _client.UpdateSessionDisplaySettings(width, height, width, height, 0, 100, 100);
            _client.AdvancedSettings9.SmartSizing = _smartSizing;
            _desktopWidth = width;
            _desktopHeight = height;
        }
        catch
        {
            // The RDP ActiveX control may reject resize events while a
            // connection is still being negotiated. Keep the session running.
        }
    }

    /// <summary>
    /// WPF sizes are device-independent, so they are scaled by the monitor DPI. At 150% scaling an
    /// 800-wide pane gives 1200 pixels. A pane not yet laid out gives 1×1 instead of 0.
    /// </summary>
    private (int Width, int Height) GetPanePixels()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = Math.Max(1, (int)Math.Round(ActualWidth * dpi.DpiScaleX));
        var height = Math.Max(1, (int)Math.Round(ActualHeight * dpi.DpiScaleY));
        return (width, height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set first, so Dispatcher callbacks already queued return without touching the
            // control.
            _disposed = true;
            _resizeTimer.Stop();
            _connectionMonitorTimer.Stop();
            Disconnect();
            // Event handlers exist only if a console connect subscribed them.
            if (_client is not null && _connectedHandler is not null)
            {
                ComEventsHelper.Remove(_client, RdpEventsId, 2, _connectedHandler);
                ComEventsHelper.Remove(_client, RdpEventsId, 4, _disconnectedHandler!);
                ComEventsHelper.Remove(_client, RdpEventsId, 10, _fatalErrorHandler!);
                _connectedHandler = null;
                _disconnectedHandler = null;
                _fatalErrorHandler = null;
            }
        }
        base.Dispose(disposing);
    }

    private sealed class RemoteDesktopActiveXHost : Forms.AxHost
    {
        /// <summary>
        /// The base constructor receives the client's class ID, so AxHost creates that ActiveX
        /// control.
        /// </summary>
        public RemoteDesktopActiveXHost() : base(RdpClientClsid) { }
        public object GetActiveXControl() => base.GetOcx();
    }
}
