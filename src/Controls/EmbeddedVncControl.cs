/*
 * Hosts a remote VNC desktop inside a WPF control. ConnectAsync opens an RfbConnection on a worker
 * thread, passing this control as the authentication handler and a shared framebuffer, while a
 * render timer copies that framebuffer into a bitmap about thirty times a second. Mouse, wheel,
 * key and text input become pointer and key messages, which Send enqueues only while the
 * connection reports Connected. Held keys and buttons are tracked so they can be released when
 * focus, visibility or capture is lost, or on Dispose. Connection state changes are handled on the
 * UI thread and raise SessionClosed at most once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MarcusW.VncClient;
using MarcusW.VncClient.Protocol.Implementation.MessageTypes.Outgoing;
using MarcusW.VncClient.Protocol.MessageTypes;
using MarcusW.VncClient.Protocol.SecurityTypes;
using MarcusW.VncClient.Security;
using LorneRo.Models;

namespace LorneRo.Controls;

public sealed class EmbeddedVncControl : UserControl, IDisposable, IAuthenticationHandler
{
    private readonly Grid _root = new();
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly VncFramebuffer _framebuffer = new();
    /// <summary>
    /// Cancelled in Dispose, which aborts a pending credential prompt, makes later authentication
    /// requests throw, and is passed with every enqueued message.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly DispatcherTimer _renderTimer;
    /// <summary>
    /// Records the symbol sent for each local key-down, so the key-up releases that same symbol and
    /// ReleaseInput can release everything still held.
    /// </summary>
    private readonly Dictionary<Key, KeySymbol> _pressedKeys = new();
    private RfbConnection? _connection;
    private WriteableBitmap? _bitmap;
    private TargetCredential? _credential;
    private bool _disposed;
    private bool _closedRaised;
    /// <summary>
    /// Last mapped remote position, which ReleaseButtons reuses because it has no mouse event to
    /// read a position from.
    /// </summary>
    private Position _pointer;
    /// <summary>
    /// Held buttons as a bit set, sent with every pointer message so a drag keeps its buttons down
    /// remotely.
    /// </summary>
    private MouseButtons _buttons;

    public event EventHandler? SessionClosed;
    public event EventHandler? ExternalViewerRequested;
    public bool IsConnected => _connection?.ConnectionState == MarcusW.VncClient.ConnectionState.Connected;

    public EmbeddedVncControl()
    {
        Focusable = true;
        Background = Brushes.Black;
        var layout = new DockPanel();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Background = SystemColors.ControlBrush };
        var external = new Button { Content = "Open external viewer", Margin = new Thickness(4) };
        external.Click += (_, _) => ExternalViewerRequested?.Invoke(this, EventArgs.Empty);
        var cad = new Button { Content = "Send Ctrl+Alt+Delete", Margin = new Thickness(4) };
        cad.Click += (_, _) =>
        {
            // The keysyms are pressed in array order and released in reverse, so the remote side
            // sees all three held at once.
            uint[] keys = { 0xffe3, 0xffe9, 0xffff };
            foreach (var key in keys) SendKey((KeySymbol)key, true);
            foreach (var key in Enumerable.Reverse(keys)) SendKey((KeySymbol)key, false);
            // Clicking the button moves focus away, and the key handlers need IsKeyboardFocused,
            // so focus is taken back here.
            Focus();
        };
        bar.Children.Add(external);
        bar.Children.Add(cad);
        DockPanel.SetDock(bar, Dock.Top);
        layout.Children.Add(bar);
        _root.Background = Brushes.Black;
        _root.Children.Add(_image);
        layout.Children.Add(_root);
        Content = layout;
        _root.MouseDown += PointerDown;
        _root.MouseUp += PointerUp;
        _root.MouseMove += (_, e) => SendPointer(e.GetPosition(_root), MouseButtons.None);
        _root.MouseWheel += (_, e) =>
        {
            if (!IsConnected) return;
            // A wheel notch is sent as a wheel-button press followed by a message without it. Only
            // the sign of Delta counts, so a delta of 240 still sends one step.
            SendPointer(e.GetPosition(_root), e.Delta > 0 ? MouseButtons.WheelUp : MouseButtons.WheelDown);
            SendPointer(e.GetPosition(_root), MouseButtons.None);
            e.Handled = true;
        };
        // If capture is lost without a MouseUp, held buttons are released remotely so they do not
        // stay stuck down.
        _root.LostMouseCapture += (_, _) => ReleaseButtons();
        PreviewKeyDown += HandleKeyDown;
        PreviewKeyUp += HandleKeyUp;
        PreviewTextInput += (_, e) =>
        {
            if (!IsKeyboardFocused || !IsConnected) return;
            // EnumerateRunes keeps a surrogate pair together as one code point. Control characters
            // below 32 and 127 are skipped, and each remaining character is sent as a press and an
            // immediate release.
            foreach (var rune in e.Text.EnumerateRunes())
            {
                if (rune.Value < 32 || rune.Value == 127) continue;
                var key = VncInput.UnicodeKey(rune.Value);
                SendKey(key, true);
                SendKey(key, false);
            }
            e.Handled = true;
        };
        LostKeyboardFocus += (_, _) => ReleaseInput();
        IsVisibleChanged += (_, _) => { if (!IsVisible) ReleaseInput(); };
        // Runs at render priority every 33 ms, from ConnectAsync until Dispose.
        _renderTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(33) };
        _renderTimer.Tick += (_, _) =>
        {
            if (!IsVisible) return;
            // The resulting bitmap is kept because SendPointer needs its pixel size to map
            // coordinates.
            _bitmap = _framebuffer.UpdateBitmap(_bitmap);
            _image.Source = _bitmap;
        };
    }

    /// <summary>
    /// The blocking connect runs on the thread pool so the UI stays responsive. Authentication
    /// callbacks may read _credential during it. Ports outside 1 to 65535 throw before any state
    /// changes.
    /// </summary>
    public async Task ConnectAsync(string host, int port, TargetCredential? credential)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        _credential = credential;
        _renderTimer.Start();
        try
        {
            var connection = await Task.Run(() => RfbConnection.Connect(host, port, this, _framebuffer));
            // If Dispose ran while connecting, the new connection is never stored. It is disposed
            // here instead, and the caller gets OperationCanceledException.
            if (_disposed)
            {
                await Task.Run(connection.Dispose);
                throw new OperationCanceledException();
            }
            _connection = connection;
            connection.PropertyChanged += ConnectionPropertyChanged;
            // The state may already have left Connected before the handler was attached, so it is
            // checked once right away.
            CheckConnectionState();
        }
        finally
        {
            // The credential only lives for the connection attempt, whether it succeeds or throws.
            _credential = null;
        }
    }

    private void ConnectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The check is posted to the UI thread, and skipped once the dispatcher has started
        // shutting down.
        if (e.PropertyName == nameof(RfbConnection.ConnectionState) && !Dispatcher.HasShutdownStarted)
            Dispatcher.BeginInvoke(CheckConnectionState);
    }

    private void CheckConnectionState()
    {
        // After Dispose, _connection is null, so disposing the control never raises SessionClosed.
        if (!_disposed && !_closedRaised && _connection is not null && !IsConnected)
        {
            _closedRaised = true;
            SessionClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task<TInput> ProvideAuthenticationInputAsync<TInput>(RfbConnection connection, ISecurityType securityType, IAuthenticationInputRequest<TInput> request)
        where TInput : class, IAuthenticationInput
    {
        // Only password and username-plus-password inputs are handled. Other kinds throw
        // NotSupportedException.
        if (typeof(TInput) != typeof(PasswordAuthenticationInput) && typeof(TInput) != typeof(CredentialsAuthenticationInput))
            throw new NotSupportedException("This VNC authentication method requires an external viewer.");
        _cancellation.Token.ThrowIfCancellationRequested();
        // A credential given to ConnectAsync is used without prompting.
        if (_credential is not null)
            return (TInput)(object)(typeof(TInput) == typeof(PasswordAuthenticationInput)
                ? new PasswordAuthenticationInput(_credential.GetPlainText()) as IAuthenticationInput
                : new CredentialsAuthenticationInput(_credential.UserName, _credential.GetPlainText()));
        // InvokeAsync yields the task created on the UI thread, so two awaits are needed: one for
        // the dispatch and one for the user's answer. Cancel or Dispose makes the second await
        // throw.
        var prompt = await Dispatcher.InvokeAsync(() => PromptCredentialsAsync(typeof(TInput) == typeof(CredentialsAuthenticationInput)));
        var secret = await prompt;
        return (TInput)(object)(typeof(TInput) == typeof(PasswordAuthenticationInput)
            ? new PasswordAuthenticationInput(secret.password) as IAuthenticationInput
            : new CredentialsAuthenticationInput(secret.user, secret.password));
    }

    private async Task<(string user, string password)> PromptCredentialsAsync(bool needsUserName)
    {
        // RunContinuationsAsynchronously keeps the awaiting handshake from resuming inline inside
        // a button click handler.
        var completion = new TaskCompletionSource<(string user, string password)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new StackPanel { Width = 340, Margin = new Thickness(20) };
        var dialog = new Border { Background = SystemColors.WindowBrush, Child = panel, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "VNC authentication", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = "Use a trusted network or VPN. Standard VNC authentication does not encrypt the desktop session.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        var user = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        if (needsUserName) { panel.Children.Add(new TextBlock { Text = "Username:" }); panel.Children.Add(user); }
        panel.Children.Add(new TextBlock { Text = "VNC password (not saved):" });
        var password = new PasswordBox { Margin = new Thickness(0, 4, 0, 8) };
        panel.Children.Add(password);
        var connect = new Button { Content = "Connect", Margin = new Thickness(0, 4, 0, 4) };
        // With TrySet*, the first of Connect, Cancel or disposal decides the result, and later
        // ones are ignored.
        connect.Click += (_, _) => completion.TrySetResult((user.Text, password.Password));
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => completion.TrySetCanceled();
        panel.Children.Add(connect);
        panel.Children.Add(cancel);
        _root.Children.Add(dialog);
        if (needsUserName) user.Focus(); else password.Focus();
        using var registration = _cancellation.Token.Register(() => completion.TrySetCanceled());
        // Whatever the outcome, the password box is cleared, the overlay removed and focus
        // returned to the control.
        try { return await completion.Task; }
        finally { password.Clear(); _root.Children.Remove(dialog); Focus(); }
    }

    private void HandleKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsKeyboardFocused || !IsConnected) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        KeySymbol? symbol = VncInput.SpecialKey(key);
        // Letters, digits and space are mapped here only with Ctrl, Alt or Windows held, otherwise
        // text input handles them. For example, Ctrl+C gives 'a' + (C - A) = 'c'.
        if (symbol is null && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
        {
            if (key is >= Key.A and <= Key.Z) symbol = (KeySymbol)('a' + (key - Key.A));
            else if (key is >= Key.D0 and <= Key.D9) symbol = (KeySymbol)('0' + (key - Key.D0));
            else if (key == Key.Space) symbol = (KeySymbol)0x20;
        }
        if (symbol is null) return;
        // On auto-repeat the entry is overwritten, so one key-up still releases it.
        _pressedKeys[key] = symbol.Value;
        SendKey(symbol.Value, true);
        e.Handled = true;
    }

    private void HandleKeyUp(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only keys whose press was sent get a release.
        if (!_pressedKeys.Remove(key, out var symbol)) return;
        SendKey(symbol, false);
        e.Handled = true;
    }

    private void PointerDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsConnected) return;
        Focus();
        _buttons |= ToMouseButtons(e.ChangedButton);
        // Capture keeps MouseUp and motion arriving while a drag leaves the control.
        _root.CaptureMouse();
        SendPointer(e.GetPosition(_root));
        e.Handled = true;
    }

    private void PointerUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsConnected) return;
        _buttons &= ~ToMouseButtons(e.ChangedButton);
        SendPointer(e.GetPosition(_root));
        if (_buttons == MouseButtons.None) _root.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Other buttons map to None, so they send a pointer message without changing the held buttons.
    /// </summary>
    private static MouseButtons ToMouseButtons(MouseButton button) => button switch
    {
        MouseButton.Left => MouseButtons.Left,
        MouseButton.Right => MouseButtons.Right,
        MouseButton.Middle => MouseButtons.Middle,
        _ => MouseButtons.None,
    };

    private void SendPointer(Point point, MouseButtons wheel = MouseButtons.None)
    {
        // No pointer message is sent until a frame has produced a bitmap, since mapping needs the
        // remote size. The wheel bit is never stored in _buttons, so it goes out only once.
        if (!IsConnected || _bitmap is null || _root.ActualWidth <= 0 || _root.ActualHeight <= 0) return;
        _pointer = VncInput.MapPointer(point, _root.ActualWidth, _root.ActualHeight, _bitmap.PixelWidth, _bitmap.PixelHeight);
        Send(new PointerEventMessage(_pointer, _buttons | wheel));
    }

    private void SendKey(KeySymbol key, bool down)
    {
        Send(new KeyEventMessage(down, key));
    }

    private void Send<T>(IOutgoingMessage<T> message) where T : class, IOutgoingMessageType
    {
        if (!IsConnected || _disposed) return;
        // An InvalidOperationException from enqueueing leads to a state check, which may raise
        // SessionClosed.
        try { _connection!.EnqueueMessage(message, _cancellation.Token); }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { CheckConnectionState(); }
    }

    private void ReleaseButtons()
    {
        if (_buttons == MouseButtons.None) return;
        _buttons = MouseButtons.None;
        Send(new PointerEventMessage(_pointer, _buttons));
    }

    private void ReleaseInput()
    {
        // Must run while still connected; Dispose calls it before setting _disposed, because Send
        // drops messages after that.
        foreach (var key in _pressedKeys.Values) SendKey(key, false);
        _pressedKeys.Clear();
        ReleaseButtons();
        if (_root.IsMouseCaptured) _root.ReleaseMouseCapture();
    }

    public void Dispose()
    {
        if (_disposed) return;
        ReleaseInput();
        _disposed = true;
        // Cancelling aborts a pending prompt. Detaching the handler below stops any late
        // SessionClosed.
        _cancellation.Cancel();
        _credential = null;
        _renderTimer.Stop();
        _image.Source = null;
        _bitmap = null;
        var connection = _connection;
        _connection = null;
        if (connection is not null) connection.PropertyChanged -= ConnectionPropertyChanged;
        // Disposing the connection may block, so it runs on the thread pool. The framebuffer is
        // disposed after it even if that dispose throws.
        _ = Task.Run(() =>
        {
            try { connection?.Dispose(); }
            finally { _framebuffer.Dispose(); }
        });
    }
}
