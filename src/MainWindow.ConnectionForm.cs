/*
 * Manages the connection side of the main window: where the remote file browser is, which embedded
 * session is on screen, the Sessions tab query, and the connection-settings form. Every session
 * lookup uses one key built from the target's parent path and name, and that key indexes the
 * remote path map and five session dictionaries (SSH, RDP, VNC, web console, console). Connection
 * settings come from the launch settings first, then a vault entry, then defaults chosen from node
 * type and operating system. The form is filled under `_isLoadingConnectionSettings`, so checkbox
 * handlers ignore the changes the load itself raises. After that, `ConnectionTypeChanged` and
 * `SetDefaultConnectionClick` keep the default method among the checked methods.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorneRo.Controls;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stores "/" on the first lookup as well as returning it, so the map always holds an entry for
    /// this key. `IsCurrentRemoteFilesRequest` relies on that entry when it compares paths.
    /// </summary>
    private string GetRemoteFilesPath(MonitoringTarget target)
    {
        var key = GetTerminalSessionKey(target);
        if (!_remoteFilePaths.TryGetValue(key, out var path))
        {
            path = "/";
            _remoteFilePaths[key] = path;
        }

        return path;
    }

    private void UpdateRemoteFilesLocation(MonitoringTarget target)
    {
        var path = GetRemoteFilesPath(target);
        RemoteFilesTargetText.Text = $"{target.Name} ({target.ComputerName})";
        RemoteFilesPathText.Text = path;
        // "/" is treated as the root, so Up is disabled only there. Any other path enables it.
        RemoteFilesUpButton.IsEnabled = path != "/";
    }

    /// <summary>
    /// A remote files result counts only if all four checks still hold after the await. The request
    /// version must be unchanged, since a newer request bumps it. The Files tab must still be
    /// selected, the same target object must be selected, and the stored path for the session must
    /// still equal the requested one (ordinal). If any check fails, the result is stale and the
    /// caller should drop it.
    /// </summary>
    private bool IsCurrentRemoteFilesRequest(MonitoringTarget target, string sessionKey, string path, int requestVersion) =>
        requestVersion == _remoteFilesRequestVersion
        && ReferenceEquals(RightPaneTabControl.SelectedItem, FilesTabItem)
        && ReferenceEquals(_selectedTarget, target)
        && string.Equals(_remoteFilePaths.GetValueOrDefault(sessionKey), path, StringComparison.Ordinal);

    /// <summary>
    /// Unlike GetTargetConnectionSettings, this ignores the launch settings and node type. Without a
    /// vault entry it picks only between Ssh for Linux and Rds.
    /// </summary>
    private ConnectionSettings GetRemoteFilesConnectionSettings(MonitoringTarget target)
    {
        var settings = _keepass.IsOpen && _keepass.HasConnectionSettings(target.ParentPath, target.Name)
            ? _keepass.LoadConnectionSettings(target.ParentPath, target.Name)
            : new ConnectionSettings
            {
                ConnectionType = target.OperatingSystem == HostOperatingSystem.Linux
                    ? ConnectionType.Ssh
                    : ConnectionType.Rds
            };
        // Runs on both branches, so a vault entry and a defaulted object are normalized the same
        // way.
        settings.NormalizeConnectionMethods();
        return settings;
    }

    /// <summary>
    /// Makes each favorite tile's session visible and collapses the single-session border. Tiles
    /// whose key has no session are skipped. Console hosts are collected and resized later, once
    /// the window is idle.
    /// </summary>
    private void ShowFavoriteTileSessions()
    {
        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
        List<EmbeddedConsoleHost> consoleSessions = [];
        foreach (var tile in _favoriteTiles)
        {
            var terminal = GetEmbeddedTerminal(tile.SessionKey);
            if (terminal is null)
            {
                continue;
            }

            // A WPF element can have only one parent, so each session is first freed from whatever
            // container holds it now.
            DetachTerminalFromParent(terminal);
            terminal.Visibility = Visibility.Visible;
            if (terminal is EmbeddedConsoleHost console)
            {
                consoleSessions.Add(console);
            }
        }

        if (consoleSessions.Count > 0)
        {
            // Background priority is below layout and render, so `NotifySizeChanged` runs after
            // the pending layout pass has sized the now-visible consoles.
            Dispatcher.InvokeAsync(
                () =>
                {
                    foreach (var console in consoleSessions)
                    {
                        console.NotifySizeChanged();
                    }
                },
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Terminals go back into their embed container hidden, web consoles into the browser's. Ones
    /// already parented there are left alone.
    /// </summary>
    private void RestoreFavoriteTileSessions()
    {
        foreach (var tile in _favoriteTiles)
        {
            var terminal = GetEmbeddedTerminal(tile.SessionKey);
            // The home container is chosen by type before the null check: web consoles go to the
            // browser container, and every other kind goes to the terminal container. A null
            // terminal is then skipped.
            var home = terminal is WebConsoleControl ? BrowserEmbedContainer : TerminalEmbedContainer;
            if (terminal is not null && (terminal as FrameworkElement)?.Parent != home)
            {
                DetachTerminalFromParent(terminal);
                home.Children.Add(terminal);
                terminal.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Checks the dictionaries in a fixed order: SSH, RDP, VNC, web console, then console. The
    /// first non-null `UIElement` wins, and null comes back when no dictionary has the key.
    /// </summary>
    private UIElement? GetEmbeddedTerminal(string sessionKey)
    {
        return _sshTerminalSessions.GetValueOrDefault(sessionKey) as UIElement
            ?? _embeddedRdpSessions.GetValueOrDefault(sessionKey) as UIElement
            ?? _embeddedVncSessions.GetValueOrDefault(sessionKey) as UIElement
            ?? _webConsoleSessions.GetValueOrDefault(sessionKey) as UIElement
            ?? _embeddedConsoleSessions.GetValueOrDefault(sessionKey) as UIElement;
    }

    /// <summary>
    /// Returns at once if a refresh is already running, polling is cancelled, or the target can't
    /// be monitored. The flag is set before the first await and cleared in `finally`, so the early
    /// returns after the await also reset it.
    /// </summary>
    private async Task RefreshSessionsAsync(MonitoringTarget target)
    {
        if (_sessionsRefreshInProgress || _pollingCancellation.IsCancellationRequested || !CanMonitorTarget(target))
        {
            return;
        }

        _sessionsRefreshInProgress = true;
        RefreshEffectiveCredential(target);
        SessionsStatusText.Text = $"Querying sessions on {target.ComputerName}...";
        try
        {
            // If launch settings exist for this target, honour them
            // over the saved on-disk settings. This ensures that
            // when the user selected a connection method in the
            // modal (e.g. RDP) the Sessions tab uses the same
            // method and port rather than falling back to SSH on
            // port 22.
            var settings = _launchConnectionSettings ?? GetTargetConnectionSettings(target);
            // The query gets no cancellation token, so it always runs to completion. Staleness is
            // checked afterwards instead.
            var sessions = await _sessionInfoService.GetSessionsAsync(target, settings, default);
            // Drops the result if polling was cancelled or the selection moved while awaiting, so
            // a slow reply for an old target never overwrites the rows of the new one.
            if (_pollingCancellation.IsCancellationRequested || !ReferenceEquals(_selectedTarget, target))
            {
                return;
            }

            // The rows are cleared and refilled in place, so the same collection instance is kept.
            _sessionRows.Clear();
            foreach (var session in sessions)
            {
                _sessionRows.Add(session);
            }

            SessionsStatusText.Text = $"Found {_sessionRows.Count} session(s) on {target.ComputerName}.";
        }
        catch (Exception exception)
        {
            // Errors are filtered by the same staleness check, so a failure for a target no longer
            // selected leaves the current rows and status alone.
            if (_pollingCancellation.IsCancellationRequested || !ReferenceEquals(_selectedTarget, target))
            {
                return;
            }

            _sessionRows.Clear();
            SessionsStatusText.Text = $"Could not query sessions on {target.ComputerName}: {exception.Message}";
        }
        finally
        {
            _sessionsRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Example: ParentPath ["Site","Servers"] and Name "web01" give "Site/Servers/web01".
    /// </summary>
    private static string GetTerminalSessionKey(MonitoringTarget target) =>
        string.Join("/", target.ParentPath.Append(target.Name));

    /// <summary>
    /// Serializes the same segments as a JSON array, e.g. ["Site","Servers","web01"]. This key is
    /// kept separate from the slash-joined session key.
    /// </summary>
    private static string GetFolderExpansionKey(MonitoringTarget target) =>
        System.Text.Json.JsonSerializer.Serialize(target.ParentPath.Append(target.Name));

    /// <summary>
    /// Maps a cluster's owner-node name to a host name. It looks in the cluster child named "Nodes"
    /// (case-insensitive) for a node whose Name or ComputerName matches, and returns that node's
    /// ComputerName. Otherwise it returns `ownerNode` as given. For example, "hv02" matching a node
    /// with ComputerName "hv02.corp.local" returns "hv02.corp.local". Null or whitespace comes back
    /// unchanged.
    /// </summary>
    private static string ResolveClusterNodeHostName(MonitoringTarget cluster, string? ownerNode)
    {
        if (string.IsNullOrWhiteSpace(ownerNode))
        {
            return ownerNode!;
        }

        var nodes = cluster.Children.FirstOrDefault(child =>
            string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase));
        var node = nodes?.Children.FirstOrDefault(candidate =>
            HostNamesMatch(candidate.Name, ownerNode) || HostNamesMatch(candidate.ComputerName, ownerNode));
        return node?.ComputerName ?? ownerNode;
    }

    /// <summary>
    /// Names match if they are equal whole, or if the parts before the first dot are equal, both
    /// ignoring case. So "hv02.corp.local" matches "HV02", and "hv02.a" also matches "hv02.b".
    /// </summary>
    private static bool HostNamesMatch(string left, string right)
    {
        var leftShortName = left.Split('.', 2)[0];
        var rightShortName = right.Split('.', 2)[0];
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
            || string.Equals(leftShortName, rightShortName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hides every embedded session in both containers and resets the header, target text and
    /// Connect button. No session is closed or removed from the dictionaries.
    /// </summary>
    private void HideTerminalSessions()
    {
        _activeTerminalSessionKey = null;
        foreach (UIElement child in TerminalEmbedContainer.Children)
        {
            child.Visibility = Visibility.Collapsed;
        }

        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
        foreach (UIElement child in BrowserEmbedContainer.Children)
        {
            child.Visibility = Visibility.Collapsed;
        }

        TerminalTabItem.Header = "Terminal";
        TerminalTargetText.Visibility = Visibility.Visible;
        ConnectButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides everything, then shows this target's session. The checks run in the order VNC, web
    /// console, SSH, console, RDP, and the first match returns. The Browser tab is collapsed up
    /// front and reappears only for a web console.
    /// </summary>
    private void ShowTerminalSession(MonitoringTarget target)
    {
        var sessionKey = GetTerminalSessionKey(target);
        _activeTerminalSessionKey = sessionKey;
        foreach (UIElement child in TerminalEmbedContainer.Children)
        {
            child.Visibility = Visibility.Collapsed;
        }

        foreach (UIElement child in BrowserEmbedContainer.Children)
        {
            child.Visibility = Visibility.Collapsed;
        }

        TerminalTargetText.Visibility = Visibility.Visible;
        ConnectButton.Visibility = Visibility.Visible;
        TerminalTabItem.Header = "Terminal";
        BrowserTabItem.Visibility = Visibility.Collapsed;
        if (_embeddedVncSessions.TryGetValue(sessionKey, out var vnc))
        {
            vnc.Visibility = Visibility.Visible;
            TerminalEmbedBorder.Visibility = Visibility.Visible;
            TerminalStatusText.Text = vnc.IsConnected
                ? $"VNC connected to {target.ComputerName} (embedded)."
                : $"Connecting to {target.ComputerName} via VNC...";
            UpdateConnectButton(target);
            return;
        }

        if (_webConsoleSessions.TryGetValue(sessionKey, out var browser))
        {
            browser.Visibility = Visibility.Visible;
            TerminalEmbedBorder.Visibility = Visibility.Collapsed;
            TerminalTabItem.Header = "Terminal";
            TerminalTargetText.Visibility = Visibility.Collapsed;
            ConnectButton.Visibility = Visibility.Collapsed;
            BrowserTabItem.Visibility = Visibility.Visible;
            BrowserTabItem.Header = "Browser";
            // A web console may have been moved elsewhere, for example by
            // `ShowFavoriteTileSessions`. In that case it is moved back before the Browser tab is
            // selected.
            if (browser.Parent != BrowserEmbedContainer)
            {
                DetachTerminalFromParent(browser);
                BrowserEmbedContainer.Children.Add(browser);
            }

            RightPaneTabControl.SelectedItem = BrowserTabItem;
            UpdateConnectButton(target);
            return;
        }

        if (_sshTerminalSessions.TryGetValue(sessionKey, out var terminal))
        {
            terminal.Visibility = Visibility.Visible;
            TerminalEmbedBorder.Visibility = Visibility.Visible;
            TerminalStatusText.Text = $"SSH session active for {target.ComputerName} (embedded).";
            UpdateConnectButton(target);
            return;
        }

        if (_embeddedConsoleSessions.TryGetValue(sessionKey, out var console))
        {
            console.Visibility = Visibility.Visible;
            // The console has just become visible, so it is told to pick up its current size.
            console.NotifySizeChanged();
            TerminalEmbedBorder.Visibility = Visibility.Visible;
            TerminalStatusText.Text = $"Terminal session active for {target.ComputerName} (embedded).";
            UpdateConnectButton(target);
            return;
        }

        // RDP terminal (direct RDP or Hyper-V console both route here)
        if (_embeddedRdpSessions.TryGetValue(sessionKey, out var rdp))
        {
            rdp.Visibility = Visibility.Visible;
            TerminalEmbedBorder.Visibility = Visibility.Visible;
            TerminalStatusText.Text = rdp.IsHyperVConsole
                ? $"Hyper-V console for {target.Name} (embedded)."
                : $"RDP session active for {target.ComputerName} (embedded).";
            UpdateConnectButton(target);
            return;
        }

        // No session exists for this key, so the empty embed area is hidden.
        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
        UpdateConnectButton(target);
    }

    private void UpdateConnectButton(MonitoringTarget target)
    {
        // The property pattern also covers null, so a null target counts as not connected. A
        // target is connected when it is not a group and any of the five dictionaries holds its
        // key.
        var connected = target is { IsGroup: false }
            && (_sshTerminalSessions.ContainsKey(GetTerminalSessionKey(target))
                || _embeddedConsoleSessions.ContainsKey(GetTerminalSessionKey(target))
                || _embeddedRdpSessions.ContainsKey(GetTerminalSessionKey(target))
                || _embeddedVncSessions.ContainsKey(GetTerminalSessionKey(target))
                || _webConsoleSessions.ContainsKey(GetTerminalSessionKey(target)));
        ConnectButton.Content = connected ? "Disconnect" : "Connect";

        ConnectButton.IsEnabled = target is not null && !target.IsGroup;

        // A web console session overrides the result: the button reads "Connect" and is disabled,
        // so it never offers Disconnect for that session.
        if (target is not null && _webConsoleSessions.ContainsKey(GetTerminalSessionKey(target)))
        {
            ConnectButton.Content = "Connect";
            ConnectButton.IsEnabled = false;
        }
    }

    private ConnectionSettings GetTargetConnectionSettings(MonitoringTarget target)
    {
        // Launch settings override the vault and keep their chosen connection type. The defaulting
        // below runs only on settings read here, when the vault is closed or has no entry for
        // this target.
        var settings = _launchConnectionSettings ?? (_keepass.IsOpen
            ? _keepass.LoadConnectionSettings(target.ParentPath, target.Name)
            : new ConnectionSettings());
        // Only the connection type is replaced here, and the object's other loaded or default
        // fields are kept. For example, a Website target that also has an OwnerNode gets Browser,
        // because Website is checked first. A Linux DockerHost gets Ssh from the DockerHost
        // branch.
        if (_launchConnectionSettings is null && (!_keepass.IsOpen || !_keepass.HasConnectionSettings(target.ParentPath, target.Name)))
        {
            // Precedence: Website gives Browser, DockerHost gives Ssh, a Hyper-V target with an
            // OwnerNode gives HyperVConsole, Linux gives Ssh, and anything else gives Rds.
            settings.ConnectionType = target.NodeType == NodeType.Website
                ? ConnectionType.Browser
                : target.NodeType == NodeType.DockerHost
                    ? ConnectionType.Ssh
                : target.OwnerNode is not null && !IsProxmoxTarget(target)
                    ? ConnectionType.HyperVConsole
                : target.OperatingSystem == HostOperatingSystem.Linux
                    ? ConnectionType.Ssh
                    : ConnectionType.Rds;
        }

        // Normalizes after the type is chosen, so the enabled methods are reconciled with the
        // final type.
        settings.NormalizeConnectionMethods();

        return settings;
    }

    /// <summary>
    /// `target` may be null only when `settings` is supplied. Otherwise the null-forgiving call
    /// passes null to `GetTargetConnectionSettings`.
    /// </summary>
    private void LoadConnectionSettingsIntoForm(
        MonitoringTarget? target,
        ConnectionSettings? settings = null)
    {
        settings ??= GetTargetConnectionSettings(target!);
        // Setting `IsChecked` below raises the checkbox handlers. This flag makes
        // `ConnectionTypeChanged` ignore them, and `finally` clears it even if a step throws.
        _isLoadingConnectionSettings = true;
        try
        {
            // The default type is set before the checkboxes, so the closing
            // `UpdateConnectionOptionsPanels` labels the default buttons from the loaded value.
            _defaultConnectionType = settings.ConnectionType;
            foreach (var method in GetConnectionMethodControls())
            {
                method.CheckBox.IsChecked = settings.EnabledConnectionTypes.Contains(method.Type);
            }
            EmbedTerminalCheckBox.IsChecked        = settings.EmbedInPane;
            RdsPortBox.Text = settings.RdsPort.ToString();
            ConsoleSessionCheckBox.IsChecked        = settings.ConnectToConsoleSession;
            // Enum values are matched by their `ToString` name against item tags. Anything
            // unmatched selects the first item.
            SelectComboItemByTag(ColorDepthCombo, settings.ColorDepth.ToString());
            SelectComboItemByContent(ScaleFactorCombo, settings.ScaleFactor);
            SelectComboItemByTag(DesktopSizeCombo, settings.DesktopSize.ToString());
            CustomWidthBox.Text  = settings.CustomWidth.ToString();
            CustomHeightBox.Text = settings.CustomHeight.ToString();
            RedirectPrintersCheckBox.IsChecked      = settings.RedirectPrinters;
            RedirectClipboardCheckBox.IsChecked     = settings.RedirectClipboard;
            RedirectDrivesCheckBox.IsChecked        = settings.RedirectDrives;
            RedirectSmartCardsCheckBox.IsChecked    = settings.RedirectSmartCards;
            RedirectPortsCheckBox.IsChecked         = settings.RedirectPorts;
            RedirectDevicesCheckBox.IsChecked       = settings.RedirectDevices;
            RedirectPosDevicesCheckBox.IsChecked    = settings.RedirectPosDevices;
            CustomSizePanel.Visibility = settings.DesktopSize == DesktopSizeOption.Custom ? Visibility.Visible : Visibility.Collapsed;
            SshPortBox.Text = settings.SshPort.ToString();
            TelnetPortBox.Text = settings.TelnetPort.ToString();
            VncPortBox.Text = settings.VncPort.ToString();
            VncUseExternalViewerCheckBox.IsChecked = settings.VncUseExternalViewer;
            VncUseSavedPasswordCheckBox.IsChecked = settings.VncUseSavedPassword;
            BrowserPortBox.Text = settings.BrowserPort.ToString();
            BrowserUseHttpsCheckBox.IsChecked = settings.BrowserUseHttps;
            BrowserPathBox.Text = settings.BrowserPath;
            BrowserUseEmbeddedCheckBox.IsChecked = settings.UseEmbeddedBrowser;
            _webLoginProfile = settings.WebLoginProfile;
            UpdateConnectionOptionsPanels();
        }
        finally
        {
            _isLoadingConnectionSettings = false;
        }
    }

    /// <summary>
    /// Links each connection type to its checkbox and default button. The order matters:
    /// `ConnectionTypeChanged` makes the first checked entry in this order the new default. For
    /// example, unchecking a default Rds with Ssh and Vnc checked makes Ssh the default.
    /// </summary>
    private IEnumerable<(ConnectionType Type, CheckBox CheckBox, Button DefaultButton)> GetConnectionMethodControls()
    {
        return
        [
            (ConnectionType.Rds, ConnectionTypeRdsCheckBox, DefaultRdsButton),
            (ConnectionType.Ssh, ConnectionTypeSshCheckBox, DefaultSshButton),
            (ConnectionType.Telnet, ConnectionTypeTelnetCheckBox, DefaultTelnetButton),
            (ConnectionType.Browser, ConnectionTypeBrowserCheckBox, DefaultBrowserButton),
            (ConnectionType.HyperVConsole, ConnectionTypeHyperVConsoleCheckBox, DefaultHyperVConsoleButton),
            (ConnectionType.Vnc, ConnectionTypeVncCheckBox, DefaultVncButton)
        ];
    }

    /// <summary>
    /// Shows each options panel only while its method is checked. The gateway panel also needs the
    /// selected target to be a Windows host.
    /// </summary>
    private void UpdateConnectionOptionsPanels()
    {
        var isRds = ConnectionTypeRdsCheckBox.IsChecked == true;
        RdsOptionsPanel.Visibility = isRds ? Visibility.Visible : Visibility.Collapsed;
        GatewayPanel.Visibility = isRds && _selectedTarget?.Kind == TargetKind.Host
            && _selectedTarget.OperatingSystem == HostOperatingSystem.Windows
            ? Visibility.Visible : Visibility.Collapsed;
        SshOptionsPanel.Visibility = ConnectionTypeSshCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TelnetOptionsPanel.Visibility = ConnectionTypeTelnetCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        VncOptionsPanel.Visibility = ConnectionTypeVncCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BrowserOptionsPanel.Visibility = ConnectionTypeBrowserCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        foreach (var method in GetConnectionMethodControls())
        {
            // The current default's button reads "Default" and is disabled. Other buttons are
            // enabled only while their method is checked.
            method.DefaultButton.Content = method.Type == _defaultConnectionType ? "Default" : "Set default";
            method.DefaultButton.IsEnabled = method.CheckBox.IsChecked == true && method.Type != _defaultConnectionType;
        }

        // Embedding is offered if any checked method is something other than HyperVConsole or Vnc.
        // With only those two checked the checkbox is hidden, but its checked value is left as it
        // was.
        var canEmbed = GetConnectionMethodControls().Any(method => method.CheckBox.IsChecked == true
            && method.Type is not (ConnectionType.HyperVConsole or ConnectionType.Vnc));
        EmbedTerminalCheckBox.IsEnabled = canEmbed;
        EmbedTerminalCheckBox.Visibility = canEmbed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Selects the first item whose string tag equals `tag`, ignoring case. Items whose tag is not
    /// a string never match, and no match selects index 0.
    /// </summary>
    private static void SelectComboItemByTag(ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Works the same way but compares the item's string content, falling back to index 0 too.
    /// </summary>
    private static void SelectComboItemByContent(ComboBox comboBox, string content)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content as string, content, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private void ConnectionTypeChanged(object sender, RoutedEventArgs e)
    {
        // Returns during a form load. The panel check covers calls made before the named elements
        // are assigned.
        if (_isLoadingConnectionSettings || RdsOptionsPanel is null)
        {
            return;
        }

        var selectedMethods = GetConnectionMethodControls()
            .Where(method => method.CheckBox.IsChecked == true)
            .ToArray();
        // At least one method must stay checked. Unchecking the last one re-checks the box that
        // raised the event.
        if (selectedMethods.Length == 0)
        {
            if (sender is CheckBox checkBox)
            {
                checkBox.IsChecked = true;
            }

            return;
        }

        // If the old default was just unchecked, the first checked method in table order takes
        // over.
        if (!selectedMethods.Any(method => method.Type == _defaultConnectionType))
        {
            _defaultConnectionType = selectedMethods[0].Type;
        }

        UpdateConnectionOptionsPanels();
    }

    private void SetDefaultConnectionClick(object sender, RoutedEventArgs e)
    {
        // The button's tag must parse as a `ConnectionType` name, and that method must be checked.
        // Otherwise the click does nothing.
        if (sender is Button button
            && Enum.TryParse<ConnectionType>(button.Tag as string, out var type)
            && GetConnectionMethodControls().Any(method => method.Type == type && method.CheckBox.IsChecked == true))
        {
            _defaultConnectionType = type;
            UpdateConnectionOptionsPanels();
        }
    }
}
