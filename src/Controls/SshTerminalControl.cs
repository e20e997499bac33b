/*
 * Hosts an interactive SSH shell inside a WPF control. ConnectAsync opens the SshClient and
 * ShellStream on the thread pool, then starts ReadLoop on a background thread. ReadLoop copies
 * each chunk and queues it to the dispatcher, where DataConsumer feeds it into the
 * VirtualTerminalController and TerminalSurface redraws from the viewport's cell spans. Keystrokes
 * reach a hidden TextBox: special keys are mapped to byte sequences in its PreviewKeyDown handler,
 * and typed text is forwarded as UTF-8 from TextChanged; every write goes through WriteInput. Size
 * changes flow from the surface to a debounced resize of both the terminal model and the remote
 * window. Disconnect clears the fields on the UI thread and disposes the transport on the thread
 * pool, while the _shellClosed flag limits SessionClosed to one raise per session.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Renci.SshNet;
using VtNetCore.VirtualTerminal;
using VtNetCore.XTermParser;

namespace LorneRo.Controls;

/// <summary>
/// Native WPF SSH console. VtNetCore parses VT/xterm output into a cell grid;
/// this control only draws those cells and sends key bytes to SSH.NET.
/// </summary>
public sealed class SshTerminalControl : UserControl
{
    // Initial console size.
    private const int Columns = 120;
    private const int Rows = 40;

    /// <summary>
    /// The single terminal model, shared by the parser, the drawing surface and the key-sequence
    /// lookup. It is only touched on the dispatcher thread.
    /// </summary>
    private readonly VirtualTerminalController _terminal = new();
    /// <summary>
    /// Turns raw shell bytes into updates of _terminal; Push is only called from dispatcher
    /// callbacks queued by ReadLoop.
    /// </summary>
    private readonly DataConsumer _dataConsumer;
    private readonly TerminalSurface _surface;
    private readonly TextBox _inputBox;
    private readonly DispatcherTimer _cursorBlinkTimer;
    private readonly DispatcherTimer _resizeTimer;
    /// <summary>
    /// _client and _shellStream are assigned only after a connect fully succeeds and are nulled by
    /// Disconnect, so a null _shellStream means "not connected" to every input path.
    /// </summary>
    private SshClient? _client;
    private ShellStream? _shellStream;
    /// <summary>
    /// Cancels an in-flight ConnectAsync when Disconnect runs before it finishes.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Stops the current ReadLoop; ReadLoop receives the token itself, so nulling this field does
    /// not affect a loop that is already running.
    /// </summary>
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    private bool _cursorVisible = true;
    /// <summary>
    /// Set while the input box is being cleared, so the TextChanged raised by Clear does not resend
    /// or re-clear.
    /// </summary>
    private bool _forwardingInput;
    private bool _resizePending;
    /// <summary>
    /// _columns and _rows hold the last requested grid size, which can run ahead of the terminal's
    /// real size until the resize timer fires.
    /// </summary>
    private int _columns = Columns;
    private int _rows = Rows;
    /// <summary>
    /// 0 while a session is open, 1 once it is closed or its close has been reported. It is an int
    /// so Interlocked.Exchange can test and set it atomically from any thread.
    /// </summary>
    private int _shellClosed;

    public SshTerminalControl()
    {
        _dataConsumer = new DataConsumer(_terminal);
        // The parser's answers to the host's queries (ESC[6n, ESC[c) go back to the shell. They
        // are not typed input, so InputSent is not raised; GetKeySequence raises no SendData.
        _terminal.SendData += (_, e) => WriteInput(e.Data);
        // The model starts at 120×40, the same size TerminalSurface assumes until its first layout
        // pass.
        _terminal.ResizeView(Columns, Rows);
        _resizeTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        // Each tick applies the settled size once; ApplyPendingTerminalResize stops the timer
        // itself.
        _resizeTimer.Tick += (_, _) => ApplyPendingTerminalResize();

        // The surface reports its measured grid size through ResizeTerminal, which debounces it.
        _surface = new TerminalSurface(_terminal, ResizeTerminal)
        {
            // The hidden TextBox below owns keyboard focus; the surface stays
            // hit-testable for mouse selection.
            Focusable = false,
            IsHitTestVisible = true
        };

        // Input goes into an ordinary WPF TextBox, which handles IME, dead keys and keyboard
        // layouts; rendering is done by TerminalSurface. The box stays inside the visual tree
        // and focusable, but is kept nearly invisible.
        _inputBox = new TextBox
        {
            Background = Brushes.Black,
            Foreground = Brushes.Transparent,
            CaretBrush = Brushes.Transparent,
            Opacity = 0.01,
            BorderThickness = new Thickness(0),
            IsReadOnly = false,
            IsHitTestVisible = false,
            Focusable = true,
            IsTabStop = true,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Registered with handledEventsToo set to true, so the handler runs even if an ancestor
        // already marked the tunnelling event handled. Marking a key handled here stops the
        // TextBox from also inserting it as text, which would send it a second time through
        // InputBoxOnTextChanged.
        _inputBox.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(InputBoxOnPreviewKeyDown), true);
        _inputBox.TextChanged += InputBoxOnTextChanged;

        // Both children share the grid's single cell. The input box lies on top but is not
        // hit-testable, so mouse input reaches the surface below.
        var rootGrid = new Grid();
        rootGrid.Children.Add(_surface);
        rootGrid.Children.Add(_inputBox);
        Content = rootGrid;
        Background = Brushes.Black;

        // Show the cursor again and repaint when the hidden input box gains or loses focus.
        _inputBox.GotKeyboardFocus += (_, _) =>
        {
            // Restarts the blink phase visibly, so the cursor does not stay hidden after focus
            // returns.
            _surface.SetCursorVisible(true);
            _surface.InvalidateVisual();
        };
        _inputBox.LostKeyboardFocus += (_, _) => _surface.InvalidateVisual();

        _inputBox.MouseDown += (_, _) => FocusInputBox();
        // Any click inside the control moves keyboard focus back to the hidden box, because the
        // surface itself is not focusable.
        PreviewMouseDown += (_, _) => FocusInputBox();
        PreviewMouseRightButtonDown += SurfaceOnPreviewMouseRightButtonDown;
        Loaded += (_, _) => FocusInputBox();
        IsVisibleChanged += (_, _) => FocusInputBox();

        // Toggles the cursor every 530 ms. Disconnect stops the timer and a successful connect
        // restarts it.
        _cursorBlinkTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(530)
        };
        _cursorBlinkTimer.Tick += (_, _) =>
        {
            _cursorVisible = !_cursorVisible;
            _surface.SetCursorVisible(_cursorVisible);
        };
        _cursorBlinkTimer.Start();
    }

    public bool IsConnected => _client?.IsConnected == true;

    /// <summary>Terminal connection status such as “authenticating” or “failed”.</summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>Fired once when the remote shell session ends (peer closed, IO error etc.).</summary>
    public event EventHandler? SessionClosed;

    /// <summary>Raised whenever the user (not SendInput) types into the terminal, with the bytes sent.</summary>
    public event Action<SshTerminalControl, byte[]>? InputSent;

    /// <summary>
    /// Pastes on right-click. The clipboard text is sent as UTF-8 through WriteUserInput, so it
    /// counts as typed input and raises InputSent.
    /// </summary>
    private void SurfaceOnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Right-click pastes, PuTTY-style.
        if (_shellStream == null)
        {
            return;
        }

        try
        {
            if (Clipboard.ContainsText())
            {
                var clipboardText = Clipboard.GetText();
                if (clipboardText.Length > 0)
                {
                    WriteUserInput(Encoding.UTF8.GetBytes(clipboardText));
                    // The click is marked handled only when something was actually sent.
                    e.Handled = true;
                }
            }
        }
        catch (ExternalException)
        {
            // Clipboard busy; ignore.
        }
    }

    // Debounce size changes: only the settled size is applied after a short delay.
    private void ResizeTerminal(int columns, int rows, double _, double __)
    {
        // Same size as the last request, so there is nothing to debounce.
        if (columns == _columns && rows == _rows)
        {
            return;
        }

        _columns = columns;
        _rows = rows;
        _resizePending = true;
        // Stopping and restarting resets the 100 ms interval, so a run of changes collapses into
        // one. For example, sizes arriving every 30 ms are applied once, 100 ms after the last of
        // them.
        _resizeTimer.Stop();
        _resizeTimer.Start();
    }

    private void ApplyPendingTerminalResize()
    {
        // This method is also called directly from ConnectAsync, and stopping the timer here
        // prevents a second, redundant tick.
        _resizeTimer.Stop();
        if (!_resizePending)
        {
            return;
        }

        _resizePending = false;
        _terminal.ResizeView(_columns, _rows);
        if (_shellStream is not null)
        {
            // Tells the remote side the new size. The pixel size is the cell count times the cell
            // size; for example, 120 columns of 8 px gives 960.
            _shellStream.ChangeWindowSize(
                (uint)_columns,
                (uint)_rows,
                (uint)Math.Round(_columns * _surface.CellWidth),
                (uint)Math.Round(_rows * _surface.CellHeight));
        }

        _surface.InvalidateVisual();
    }

    /// <summary>
    /// The focus change is deferred at Input priority, so it runs after the mouse or Loaded
    /// processing that triggered it.
    /// </summary>
    private void FocusInputBox()
    {
        if (!IsVisible)
        {
            return;
        }

        Dispatcher.InvokeAsync(() =>
        {
            // Skipped when focus is already inside the box, so repeated clicks do not re-run the
            // focus calls.
            if (!_inputBox.IsKeyboardFocusWithin)
            {
                Keyboard.Focus(_inputBox);
                _inputBox.Focus();
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Returns true once the shell stream is open and reading, and false on cancellation or
    /// failure. It runs on the UI thread, and ConfigureAwait(true) resumes there, because it writes
    /// the control's fields.
    /// </summary>
    public async Task<bool> ConnectAsync(
        string host,
        int port,
        string userName,
        string password,
        Func<byte[], bool>? validateHostKey = null)
    {
        // Tears down any previous session first, which also cancels an earlier ConnectAsync that
        // is still running.
        Disconnect();
        // Flushes a pending resize so the shell opens at the current grid size.
        ApplyPendingTerminalResize();

        // The local reference ties every later check to this attempt, even if a newer call
        // replaces _connectCts.
        var connectCts = new CancellationTokenSource();
        _connectCts = connectCts;
        // Read here on the UI thread, so the thread-pool lambda works only with copied values.
        var columns = (uint)_columns;
        var rows = (uint)_rows;
        var width = (uint)Math.Round(_columns * _surface.CellWidth);
        var height = (uint)Math.Round(_rows * _surface.CellHeight);

        SshClient? client = null;
        ShellStream? stream = null;
        var connected = false;
        try
        {
            // The client and stream are captured, so whatever was created before a failure is
            // still visible to the finally block for disposal.
            await Task.Run(async () =>
            {
                client = new SshClient(host, port, userName, password);
                if (validateHostKey is not null)
                {
                    // The caller's validator decides from the raw host key bytes whether the key
                    // is trusted.
                    client.HostKeyReceived += (_, e) => e.CanTrust = validateHostKey(e.HostKey);
                }

                client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
                await client.ConnectAsync(connectCts.Token).ConfigureAwait(false);
                // Stops here if Disconnect cancelled while the connect was completing.
                connectCts.Token.ThrowIfCancellationRequested();

                // Requests an xterm-256color pty at the captured size, with a 4096-byte buffer.
                stream = client.CreateShellStream(
                    "xterm-256color",
                    columns,
                    rows,
                    width,
                    height,
                    4096);
            }).ConfigureAwait(true);
            // Checked again after resuming on the UI thread. If Disconnect ran meanwhile, the new
            // transport is discarded instead of published.
            connectCts.Token.ThrowIfCancellationRequested();

            _client = client;
            _shellStream = stream;
            var readCts = new CancellationTokenSource();
            _readCts = readCts;

            // Re-arms the close notification for this session; Disconnect had set the flag to 1.
            Interlocked.Exchange(ref _shellClosed, 0);
            // The loop gets the stream and token directly rather than reading the fields, which
            // Disconnect nulls.
            _readTask = Task.Run(() => ReadLoop(stream!, readCts.Token));
            connected = true;

            _cursorBlinkTimer.Start();
            FocusInputBox();
            return true;
        }
        catch (OperationCanceledException) when (connectCts.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (!connectCts.IsCancellationRequested)
            {
                StatusChanged?.Invoke(this, "SSH connection failed: " + ex.Message);
            }
            return false;
        }
        finally
        {
            // Clears the field only if it still belongs to this attempt, since a newer call may
            // already own it.
            if (_connectCts == connectCts)
            {
                _connectCts = null;
            }
            connectCts.Dispose();

            // Any partly created transport is disposed off the UI thread, because disposal can
            // block on the network.
            if (!connected)
            {
                await Task.Run(() => DisposeTransport(stream, client)).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. The blocking Read loop ends on cancellation, on a zero-length
    /// read (end of stream) or on an exception; only unrequested endings report SessionClosed.
    /// </summary>
    private void ReadLoop(ShellStream stream, CancellationToken token)
    {
        var buffer = new byte[4096];

        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    // A cancelled token means Disconnect ended the stream, which is not reported
                    // as a session close.
                    if (!token.IsCancellationRequested)
                    {
                        NotifyShellClosed();
                    }
                    break;
                }

                // The buffer is reused by the next Read while the queued dispatcher item is still
                // pending, so each chunk gets its own copy.
                var chunk = new byte[read];
                Array.Copy(buffer, chunk, read);
                // InvokeAsync lets reading continue without waiting for the UI, and chunks queued
                // at the same priority run in order.
                Dispatcher.InvokeAsync(() =>
                {
                    // Drops chunks that were queued before Disconnect but had not yet run.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    _dataConsumer.Push(chunk);
                    _surface.InvalidateVisual();
                });
            }
        }
        catch (ObjectDisposedException)
        {
            // Disconnect() intentionally closed the underlying SSH client/stream.
            if (!token.IsCancellationRequested)
            {
                NotifyShellClosed();
            }
        }
        catch (Exception ex)
        {
            // Remote EOF, broken pipe, network loss, or protocol error: treat this tab as closed.
            if (!token.IsCancellationRequested)
            {
                // StatusChanged is raised on the UI thread, like the other events.
                Dispatcher.InvokeAsync(() => StatusChanged?.Invoke(this, "SSH session ended: " + ex.Message));
                NotifyShellClosed();
            }
        }
    }

    /// <summary>
    /// Translates non-text keys into terminal byte sequences. Keys that return unhandled fall
    /// through to the TextBox, whose TextChanged forwards them as text.
    /// </summary>
    private void InputBoxOnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_shellStream == null)
        {
            return;
        }

        // Backspace sends DEL; F1–F12 use xterm-compatible sequences.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // F10 is reported as Key.System, so it only matches because SystemKey was read above.
        // Backspace becomes a single DEL byte (127).
        byte[]? functionKeySequence = key switch
        {
            Key.Back => new byte[] { 127 },
            Key.F1 => EscapeSequence("OP"),
            Key.F2 => EscapeSequence("OQ"),
            Key.F3 => EscapeSequence("OR"),
            Key.F4 => EscapeSequence("OS"),
            Key.F5 => EscapeSequence("[15~"),
            Key.F6 => EscapeSequence("[17~"),
            Key.F7 => EscapeSequence("[18~"),
            Key.F8 => EscapeSequence("[19~"),
            Key.F9 => EscapeSequence("[20~"),
            Key.F10 => EscapeSequence("[21~"),
            Key.F11 => EscapeSequence("[23~"),
            Key.F12 => EscapeSequence("[24~"),
            _ => null
        };
        if (functionKeySequence is not null)
        {
            WriteUserInput(functionKeySequence);
            e.Handled = true;
            return;
        }

        // Modifiers are read from the global keyboard state, not from the event.
        var hasControl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var hasShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        var keyName = key switch
        {
            Key.Enter => "Enter",
            Key.Tab => "Tab",
            Key.Escape => "Escape",
            Key.Up => "Up",
            Key.Down => "Down",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Home => "Home",
            Key.End => "End",
            Key.PageUp => "PageUp",
            Key.PageDown => "PageDown",
            Key.Insert => "Insert",
            Key.Delete => "Delete",
            _ when hasControl && key >= Key.A && key <= Key.Z => key.ToString(),
            _ => null
        };

        // Plain characters go on to the TextBox, where layout and IME processing happen.
        if (keyName is null)
        {
            return;
        }

        // VtNetCore chooses the sequence. A null or empty result leaves the key unhandled.
        var bytes = _terminal.GetKeySequence(keyName, hasControl, hasShift);
        if (bytes != null && bytes.Length > 0)
        {
            WriteUserInput(bytes);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Programmatic input: it is written like typed input but raises no InputSent, and empty arrays
    /// are ignored.
    /// </summary>
    public void SendInput(byte[] bytes)
    {
        if (bytes.Length != 0)
        {
            WriteInput(bytes);
        }
    }

    /// <summary>
    /// InputSent is raised only after a successful write, with the same array that was written.
    /// </summary>
    private void WriteUserInput(byte[] bytes)
    {
        if (WriteInput(bytes))
        {
            InputSent?.Invoke(this, bytes);
        }
    }

    /// <summary>
    /// Returns false when there is no stream or the stream is disposed. Only
    /// ObjectDisposedException is caught here.
    /// </summary>
    private bool WriteInput(byte[] bytes)
    {
        if (_shellStream == null)
        {
            return false;
        }

        try
        {
            _shellStream.Write(bytes, 0, bytes.Length);
            // Flush pushes the bytes out immediately, so each keystroke reaches the shell without
            // waiting for more input.
            _shellStream.Flush();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // A disposed stream means the session is gone, so this is reported like a remote
            // close.
            NotifyShellClosed();
            return false;
        }
    }

    /// <summary>
    /// Callable from any thread. Exchange returns the previous value, so only the first caller
    /// after a reset raises the event; for example, a failed read and a failed write in the same
    /// session give one SessionClosed.
    /// </summary>
    private void NotifyShellClosed()
    {
        if (Interlocked.Exchange(ref _shellClosed, 1) != 0)
        {
            return;
        }

        Dispatcher.InvokeAsync(() => SessionClosed?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// Prefixes ESC (0x1B) and encodes as ASCII; for example, "OP" gives the bytes 1B 4F 50.
    /// </summary>
    private static byte[] EscapeSequence(string suffix)
    {
        // xterm uses ESCO for F1–F4 in application-keypad mode and ESC[NN~ elsewhere.
        return Encoding.ASCII.GetBytes("\x1b" + suffix);
    }

    private void SurfaceOnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // _inputBox handles text composition / locale keyboard layouts directly and forwards
        // the committed text in InputBoxOnTextChanged. Nothing to do per-keystroke here.
    }

    /// <summary>
    /// Sends everything now in the box as UTF-8 and then empties it, so each commit is sent once;
    /// for example, a composed "é" goes out as 2 bytes.
    /// </summary>
    private void InputBoxOnTextChanged(object sender, TextChangedEventArgs e)
    {
        // The guard skips the TextChanged raised by Clear, empty text and input while
        // disconnected.
        if (_forwardingInput || _shellStream == null || _inputBox.Text.Length == 0)
        {
            return;
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(_inputBox.Text);
            WriteUserInput(bytes);
        }
        finally
        {
            // Clearing happens in finally, so the box is emptied even if the write throws.
            _forwardingInput = true;
            _inputBox.Clear();
            _forwardingInput = false;
        }
    }

    /// <summary>
    /// Can be called when nothing is connected, because every field is null-checked. The UI-side
    /// state is cleared at once and disposal happens in the background.
    /// </summary>
    public void Disconnect()
    {
        // Setting the flag first keeps reads or writes that fail during teardown from raising
        // SessionClosed.
        Interlocked.Exchange(ref _shellClosed, 1);
        _cursorBlinkTimer.Stop();
        // Makes a pending ConnectAsync discard its result and return false.
        _connectCts?.Cancel();
        _connectCts = null;

        // Capture everything first so the control's state is already cleared. Only the final
        // Dispose calls are pushed to the thread pool, so closing never blocks the UI thread.
        var readCts = _readCts;
        var readTask = _readTask;
        var stream = _shellStream;
        var client = _client;
        // The token is cancelled before the stream is disposed, so ReadLoop sees cancellation when
        // its Read fails or returns and stays silent.
        readCts?.Cancel();
        _readCts = null;
        _readTask = null;
        _shellStream = null;
        _client = null;

        // Disposing the stream unblocks the pending Read, and the loop is then awaited so its
        // token is no longer in use.
        _ = Task.Run(async () =>
        {
            try
            {
                DisposeTransport(stream, client);
                if (readTask is not null)
                {
                    await readTask.ConfigureAwait(false);
                }
            }
            finally
            {
                readCts?.Dispose(); // last, so the read loop has finished using the token
            }
        });
    }

    /// <summary>
    /// Disposes the stream before the client. Each step swallows its own errors, so the client is
    /// still disposed when the stream throws.
    /// </summary>
    private static void DisposeTransport(ShellStream? stream, SshClient? client)
    {
        try
        {
            stream?.Dispose();
        }
        catch
        {
            // The stream can already be broken.
        }

        try
        {
            client?.Dispose();
        }
        catch
        {
            // The transport can already be closed.
        }
    }

    /// <summary>Draws VtNetCore cell spans. Input still goes to the sibling TextBox.</summary>
    private sealed class TerminalSurface : FrameworkElement
    {
        /// <summary>
        /// The same controller the outer control writes to; the surface only reads it.
        /// </summary>
        private readonly VirtualTerminalController _terminal;
        /// <summary>
        /// Outer control callback taking columns, rows, cell width and cell height; it is invoked
        /// only when the grid size changes.
        /// </summary>
        private readonly Action<int, int, double, double> _sizeChanged;
        private readonly double _cellWidth;
        private readonly double _cellHeight;
        private readonly Typeface _typeface = new("Consolas");
        private readonly double _fontSize = 14;
        /// <summary>
        /// The anchor is the cell where the drag began and the end follows the mouse; both stay
        /// null until the first press.
        /// </summary>
        private CellPosition? _selectionAnchor;
        private CellPosition? _selectionEnd;
        private bool _cursorVisible = true;
        /// <summary>
        /// The surface's own grid size, derived from its rendered size and used to clamp every cell
        /// lookup.
        /// </summary>
        private int _columns = Columns;
        private int _rows = Rows;

        public TerminalSurface(VirtualTerminalController terminal, Action<int, int, double, double> sizeChanged)
        {
            _terminal = terminal;
            _sizeChanged = sizeChanged;

            // Monospace cell metrics; ceil keeps glyphs from overlapping the next cell.
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Measures one wide glyph of the monospaced font to get the size of a single cell.
            var probe = new FormattedText(
                "W",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                _typeface,
                _fontSize,
                Brushes.White,
                pixelsPerDip);

            // Rounded up, so a measured width of 7.7 becomes 8 and glyphs never spill into the
            // next cell.
            _cellWidth = Math.Ceiling(probe.WidthIncludingTrailingWhitespace);
            _cellHeight = Math.Ceiling(probe.Height);

            MouseLeftButtonDown += SurfaceOnMouseLeftButtonDown;
            MouseMove += SurfaceOnMouseMove;
            MouseLeftButtonUp += SurfaceOnMouseLeftButtonUp;
        }

        public double CellWidth => _cellWidth;

        public double CellHeight => _cellHeight;

        public void SetCursorVisible(bool visible)
        {
            _cursorVisible = visible;
            InvalidateVisual();
        }

        /// <summary>
        /// A press selects a single cell and captures the mouse, so moves outside the surface keep
        /// updating the selection.
        /// </summary>
        private void SurfaceOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _selectionAnchor = GetCellPosition(e.GetPosition(this));
            _selectionEnd = _selectionAnchor;
            CaptureMouse();
            InvalidateVisual();
            e.Handled = true;
        }

        private void SurfaceOnMouseMove(object sender, MouseEventArgs e)
        {
            // Ignores hover moves and moves after a release that happened outside a drag.
            if (_selectionAnchor is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            _selectionEnd = GetCellPosition(e.GetPosition(this));
            InvalidateVisual();
            e.Handled = true;
        }

        private void SurfaceOnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_selectionAnchor is null)
            {
                return;
            }

            _selectionEnd = GetCellPosition(e.GetPosition(this));
            ReleaseMouseCapture();
            InvalidateVisual();
            // Releasing the button copies the selection at once; there is no separate copy
            // command.
            CopySelectedText();
            e.Handled = true;
        }

        private CellPosition GetCellPosition(Point point)
        {
            // Integer division floors the position into a cell, and Clamp keeps it on the grid;
            // for example, Y = 50 with 17 px cells gives row 2.
            var row = Math.Clamp((int)(point.Y / _cellHeight), 0, _rows - 1);
            var column = Math.Clamp((int)(point.X / _cellWidth), 0, _columns - 1);
            return new CellPosition(row, column);
        }

        /// <summary>
        /// Orders the two corners in reading order and re-clamps them, because the grid may have
        /// shrunk since they were stored. For example, anchor (5,10) and end (3,2) become Start
        /// (3,2) and End (5,10).
        /// </summary>
        private (CellPosition Start, CellPosition End)? GetSelectionBounds()
        {
            if (_selectionAnchor is not CellPosition anchor || _selectionEnd is not CellPosition end)
            {
                return null;
            }

            var start = new CellPosition(Math.Clamp(anchor.Row, 0, _rows - 1), Math.Clamp(anchor.Column, 0, _columns - 1));
            var selectionEnd = new CellPosition(Math.Clamp(end.Row, 0, _rows - 1), Math.Clamp(end.Column, 0, _columns - 1));
            return start.Row > selectionEnd.Row || start.Row == selectionEnd.Row && start.Column > selectionEnd.Column
                ? (selectionEnd, start)
                : (start, selectionEnd);
        }

        private void CopySelectedText()
        {
            if (GetSelectionBounds() is not (var start, var end))
            {
                return;
            }

            var viewPort = _terminal.ViewPort;
            // Returns one entry per visible row, each a list of styled text spans, starting at the
            // viewport's top row.
            var spans = viewPort.GetPageSpans(viewPort.TopRow, _rows, _columns, null);
            var lines = new List<string>();
            for (var row = start.Row; row <= end.Row && row < spans.Count; row++)
            {
                var line = string.Concat(spans[row].Spans.Select(span => span.Text));
                // Each row is padded or cut to exactly _columns characters, so the Substring
                // indices below are always in range.
                line = line.Length < _columns ? line.PadRight(_columns) : line.Substring(0, _columns);
                var startColumn = row == start.Row ? start.Column : 0;
                // For a selection from (2,5) to (4,3): row 2 takes columns 5 to the end, row 3 the
                // whole row and row 4 columns 0–3. TrimEnd then drops the padding.
                var endColumn = row == end.Row ? end.Column + 1 : _columns;
                lines.Add(line.Substring(startColumn, endColumn - startColumn).TrimEnd());
            }

            var text = string.Join(Environment.NewLine, lines);
            if (text.Length == 0)
            {
                return;
            }

            try
            {
                Clipboard.SetText(text);
            }
            catch (ExternalException)
            {
                // Another process holds the clipboard; ignore rather than crash the terminal.
            }
        }

        /// <summary>
        /// Drawn in four layers: span backgrounds, the selection fill, per-cell glyphs, then the
        /// cursor. Later layers paint over earlier ones.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(
                Brushes.Black,
                null,
                new Rect(0, 0, ActualWidth, ActualHeight));

            var viewPort = _terminal.ViewPort;
            var spans = viewPort.GetPageSpans(viewPort.TopRow, _rows, _columns, null);
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var selection = GetSelectionBounds();

            for (var rowIndex = 0; rowIndex < spans.Count; rowIndex++)
            {
                var row = spans[rowIndex];
                var x = 0.0;
                var y = rowIndex * _cellHeight;

                // Pass 1 - backgrounds (including SGR reverse video, both stored on the span).
                foreach (var span in row.Spans)
                {
                    if (string.IsNullOrEmpty(span.Text))
                    {
                        continue;
                    }

                    // A span with no background colour draws nothing, leaving the black fill.
                    var bg = ParseColor(span.BackgroundColor, null);
                    // Each character is treated as exactly one cell wide.
                    var width = span.Text.Length * _cellWidth;
                    if (bg is not null)
                    {
                        drawingContext.DrawRectangle(bg, null, new Rect(x, y, width, _cellHeight));
                    }

                    x += width;
                }

                // Selection: each selected cell is filled with its foreground colour; the glyph is
                // then drawn in the cell's background colour (see the foreground pass below).
                if (selection is (var selectionStart, var selectionEnd) && rowIndex >= selectionStart.Row && rowIndex <= selectionEnd.Row)
                {
                    var selectionStartColumn = rowIndex == selectionStart.Row ? selectionStart.Column : 0;
                    var selectionEndColumn = rowIndex == selectionEnd.Row ? selectionEnd.Column + 1 : _columns;
                    for (var selectedColumn = selectionStartColumn; selectedColumn < selectionEndColumn; selectedColumn++)
                    {
                        Brush highlight = Brushes.LightGray;
                        var spanStart = 0;
                        foreach (var span in row.Spans)
                        {
                            // Finds the span that covers this column and uses its foreground
                            // colour, giving an inverse-video highlight.
                            var spanLength = span.Text?.Length ?? 0;
                            if (selectedColumn >= spanStart && selectedColumn < spanStart + spanLength)
                            {
                                highlight = ParseColor(span.ForgroundColor, Brushes.LightGray) ?? Brushes.LightGray;
                                break;
                            }

                            spanStart += spanLength;
                        }

                        drawingContext.DrawRectangle(
                            highlight,
                            null,
                            new Rect(selectedColumn * _cellWidth, y, _cellWidth, _cellHeight));
                    }
                }

                // Pass 2 - foregrounds, per character cell to keep columns perfectly aligned.
                x = 0.0;
                // Tracks the absolute column, so the selection test matches the fill above.
                var column = 0;
                foreach (var span in row.Spans)
                {
                    if (string.IsNullOrEmpty(span.Text))
                    {
                        continue;
                    }

                    var spanFg = ParseColor(span.ForgroundColor, Brushes.LightGray)
                        ?? Brushes.LightGray;
                    var spanBg = ParseColor(span.BackgroundColor, null)
                        ?? Brushes.Black;

                    for (var i = 0; i < span.Text.Length; i++)
                    {
                        // Uses the same inclusive bounds as the fill. Selected glyphs are drawn in
                        // their background colour, completing the inversion.
                        var isSelected = selection is (var selStart, var selEnd)
                            && rowIndex >= selStart.Row && rowIndex <= selEnd.Row
                            && column >= (rowIndex == selStart.Row ? selStart.Column : 0)
                            && column <= (rowIndex == selEnd.Row ? selEnd.Column : _columns - 1);

                        // One FormattedText per character places every glyph at an exact multiple
                        // of the cell width, whatever the font's own advance.
                        var glyph = new FormattedText(
                            span.Text[i].ToString(CultureInfo.InvariantCulture),
                            CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            _typeface,
                            _fontSize,
                            isSelected ? spanBg : spanFg,
                            pixelsPerDip);

                        if (span.Bold)
                        {
                            glyph.SetFontWeight(FontWeights.Bold);
                        }

                        if (span.Underline)
                        {
                            glyph.SetTextDecorations(TextDecorations.Underline);
                        }

                        drawingContext.DrawText(glyph, new Point(x + i * _cellWidth, y));
                        column++;
                    }

                    x += span.Text.Length * _cellWidth;
                }
            }

            // The cursor needs both the blink phase and the terminal's own show-cursor state.
            if (_cursorVisible && _terminal.CursorState.ShowCursor)
            {
                var screenCursor = viewPort.ScreenCursorPosition;
                // The position is converted with -1, so (1,1) draws at the origin.
                var cursorX = (screenCursor.Column - 1) * _cellWidth;
                var cursorY = (screenCursor.Row - 1) * _cellHeight;
                if (cursorY >= 0 && cursorY < ActualHeight)
                {
                    // Translucent white (alpha 160 of 255), so the character under the cursor
                    // stays readable.
                    var cursorBrush = new SolidColorBrush(Color.FromArgb(160, 0xFF, 0xFF, 0xFF));
                    drawingContext.DrawRectangle(
                        cursorBrush,
                        null,
                        new Rect(cursorX, cursorY, _cellWidth, _cellHeight));
                }
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // At least 1×1 even when the control is collapsed, which keeps the Clamp calls above
            // valid. Example: 965 / 8 = 120.6, giving 120 columns.
            var columns = Math.Max(1, (int)(ActualWidth / _cellWidth));
            var rows = Math.Max(1, (int)(ActualHeight / _cellHeight));
            // Layout passes that do not change the cell count raise no callback.
            if (columns == _columns && rows == _rows)
            {
                return;
            }

            _columns = columns;
            _rows = rows;
            // The outer handler ignores the cell sizes and reads CellWidth and CellHeight when it
            // applies the resize.
            _sizeChanged(columns, rows, _cellWidth, _cellHeight);
        }

        /// <summary>
        /// Turns a colour string that ColorConverter accepts, such as "#RRGGBB" or a named colour,
        /// into a brush; blank or unparsable input returns the fallback.
        /// </summary>
        private static Brush? ParseColor(string? webColor, Brush? fallback)
        {
            if (string.IsNullOrWhiteSpace(webColor))
            {
                return fallback;
            }

            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(webColor));
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Zero-based row and column on the visible grid.
        /// </summary>
        private readonly record struct CellPosition(int Row, int Column);
    }
}
