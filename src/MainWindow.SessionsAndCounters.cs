/*
 * Starts remote sessions for the selected target, either as external processes (Telnet, VNC, a
 * browser, a cmd window) or as embedded controls, and polls performance counters for every
 * monitored target. Embedded sessions are kept in five dictionaries that share one per-target
 * session key. RemoveEmbeddedTerminalSession enforces one session per key and keeps each target's
 * IsTerminalConnected flag and the favorite grid tiles in step. RefreshAsync starts
 * CollectAndApplySnapshotAsync for each target without awaiting it. That method limits how many
 * polls run at once and how often each key is retried, and it drops results if the target changed
 * while the request was pending. Results are written to _snapshots, the event log and history, and
 * shown when the target is selected.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LorneRo.Controls;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the PuTTY folder under Program Files, then under Program Files (x86), then each PATH
    /// entry in order. It returns the first plink.exe that exists, or null if none does.
    /// </summary>
    private static string? FindPlinkExecutable()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PuTTY", "plink.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "PuTTY", "plink.exe")
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // A missing PATH becomes one empty entry, which Path.Combine turns into a bare "plink.exe"
        // checked against the current directory.
        var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var pathEntry in pathVariable.Split(Path.PathSeparator, StringSplitOptions.None))
        {
            var candidate = Path.Combine(pathEntry, "plink.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Groups are refused because a session needs one host. A configured external Telnet client
    /// takes priority over the built-in telnet.exe.
    /// </summary>
    private void LaunchTelnetClick(object sender, RoutedEventArgs e)
    {
        var target = _selectedTarget;
        if (target is null || target.IsGroup)
        {
            TerminalStatusText.Text = "Select a host or cluster before launching a session.";
            return;
        }

        try
        {
            // Settings staged in _launchConnectionSettings override the target's saved connection
            // settings. The same rule applies in LaunchBrowserClick and LaunchConsoleSession.
            var settings = _launchConnectionSettings ?? GetTargetConnectionSettings(target);
            if (!string.IsNullOrWhiteSpace(_settings.Telnet.ExecutablePath))
            {
                // With no template configured, the arguments are just "{host} {port}", for example
                // "srv1 23".
                var telnetArgs = ExpandExternalTerminalArguments(_settings.Telnet.ArgumentsTemplate, target, settings.TelnetPort, "{host} {port}");
                LaunchExternalTerminal(_settings.Telnet.ExecutablePath, telnetArgs, $"Telnet session launched for {target.ComputerName}.");
                return;
            }

            // LaunchConsoleSession decides whether telnet.exe runs embedded in the pane or in its
            // own cmd window.
            LaunchConsoleSession("telnet.exe", $"{target.ComputerName} {settings.TelnetPort}", $"Telnet session launched for {target.ComputerName}.");
        }
        catch (Exception ex)
        {
            // Also catches an exception rethrown from LaunchConsoleSession when the embedded
            // console fails to start.
            TerminalStatusText.Text = $"Could not launch Telnet session: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns true only when a viewer process was started; a null Process becomes an exception, so
    /// the method returns false. The using statement releases only the Process handle, and the
    /// viewer keeps running.
    /// </summary>
    private bool LaunchExternalVnc(MonitoringTarget target, ConnectionSettings settings)
    {
        try
        {
            using var process = Process.Start(VncViewerService.CreateStartInfo(
                _settings.Vnc,
                target.ComputerName,
                settings.VncPort,
                settings.VncUseSavedPassword,
                target.Credential))
                ?? throw new InvalidOperationException("The VNC viewer could not be started.");

            // The second sentence of the status depends on whether the saved password was passed
            // to the viewer.
            TerminalStatusText.Text = $"VNC viewer opened for {target.ComputerName}:{settings.VncPort}. " +
                (settings.VncUseSavedPassword ? "Saved password supplied to TightVNC. Disconnect in the viewer." : "Authenticate and disconnect in the viewer.");
            return true;
        }
        catch (Exception ex)
        {
            TerminalStatusText.Text = $"Could not open VNC: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// A blank template falls back to defaultTemplate. Placeholders are replaced case-insensitively
    /// in the order host, port, user, password, and a missing credential gives empty text. Example:
    /// "{user}@{HOST} {port}" with user admin, host srv1 and port 22 becomes "admin@srv1 22".
    /// </summary>
    private static string ExpandExternalTerminalArguments(string? template, MonitoringTarget target, int port, string defaultTemplate)
    {
        return (string.IsNullOrWhiteSpace(template) ? defaultTemplate : template)
            .Replace("{host}", target.ComputerName, StringComparison.OrdinalIgnoreCase)
            .Replace("{port}", port.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{user}", target.Credential?.UserName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{password}", target.Credential?.GetPlainText() ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Chooses by file name without extension, compared case-insensitively. For example,
    /// "C:\Tools\PuTTY.exe" yields "PuTTY" and gets the -ssh form, "wt" gets "ssh user@host -p
    /// port", and any other client gets "{user}@{host} {port}".
    /// </summary>
    private static string GetDefaultSshArguments(string executablePath)
    {
        var executableName = Path.GetFileNameWithoutExtension(executablePath);
        if (executableName.Equals("putty", StringComparison.OrdinalIgnoreCase)) return "-ssh {host} -P {port} -l {user} -pw \"{password}\"";
        return executableName.Equals("wt", StringComparison.OrdinalIgnoreCase) ? "ssh {user}@{host} -p {port}" : "{user}@{host} {port}";
    }

    /// <summary>
    /// Hides the embed pane because the session runs in its own window. A failed Process.Start
    /// throws to the caller's catch before the status text is set.
    /// </summary>
    private void LaunchExternalTerminal(string executablePath, string arguments, string launchedMessage)
    {
        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
        Process.Start(new ProcessStartInfo(executablePath, arguments)
        {
            UseShellExecute = true
        });
        TerminalStatusText.Text = launchedMessage;
    }

    private void LaunchConsoleSession(string fileName, string arguments, string launchedMessage)
    {
        // The staged EmbedInPane value wins when present; otherwise the checkbox decides, and an
        // unset checkbox counts as not embedding.
        var embed = _launchConnectionSettings?.EmbedInPane ?? EmbedTerminalCheckBox.IsChecked == true;

        if (embed)
        {
            // The embedded branch keys the session on _selectedTarget rather than on a value from
            // the caller, so it checks the selection again.
            if (_selectedTarget is null || _selectedTarget.IsGroup)
            {
                TerminalStatusText.Text = "Select a host or cluster before launching a session.";
                return;
            }

            var sessionKey = GetTerminalSessionKey(_selectedTarget);
            // Clears any earlier session of any kind under this key, so one key never holds two
            // sessions.
            RemoveEmbeddedTerminalSession(sessionKey);

            var host = new EmbeddedConsoleHost { Visibility = Visibility.Collapsed };
            // The host is registered before Start so the failure path below can find it, remove it
            // and reset the connected flag.
            _embeddedConsoleSessions[sessionKey] = host;
            UpdateTargetTerminalConnectionState(sessionKey, true);
            TerminalEmbedContainer.Children.Add(host);
            // Refreshes the grid only if the Favorite Grid tab is showing and the selected grid
            // contains this key, matched case-insensitively.
            if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem && _selectedFavoriteGrid?.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase) == true) RefreshFavoriteGridTiles();
            try
            {
                host.Start(fileName, arguments);
            }
            catch
            {
                // A client that can't start leaves no session behind.
                RemoveEmbeddedTerminalSession(sessionKey);
                throw;
            }

            // The host was added collapsed; ShowTerminalSession is called once the client has
            // started.
            ShowTerminalSession(_selectedTarget);
            TerminalStatusText.Text = $"{launchedMessage} (embedded)";
        }
        else
        {
            // cmd /k keeps the console window open after the client exits. The client file name is
            // quoted so a path with spaces stays one argument.
            TerminalEmbedBorder.Visibility = Visibility.Collapsed;
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/k \"{fileName}\" {arguments}",
                UseShellExecute = true
            });
            TerminalStatusText.Text = launchedMessage;
        }
    }

    /// <summary>
    /// Checks all five session dictionaries, so a key with no session does nothing. Each kind is
    /// stopped or disposed and detached in its own order. The connected flag and grid tiles are
    /// refreshed only when something was actually removed.
    /// </summary>
    private void RemoveEmbeddedTerminalSession(string sessionKey)
    {
        var removed = false;
        if (_embeddedVncSessions.Remove(sessionKey, out var embeddedVnc))
        {
            embeddedVnc.Dispose();
            DetachTerminalFromParent(embeddedVnc);
            TerminalEmbedContainer.Children.Remove(embeddedVnc);
            removed = true;
        }
        if (_webConsoleSessions.Remove(sessionKey, out var webConsole))
        {
            DetachTerminalFromParent(webConsole);
            TerminalEmbedContainer.Children.Remove(webConsole);
            BrowserEmbedContainer.Children.Remove(webConsole);
            webConsole.Dispose();
            // The Browser tab is hidden once its last web console is gone.
            if (BrowserEmbedContainer.Children.Count == 0) BrowserTabItem.Visibility = Visibility.Collapsed;
            removed = true;
        }
        if (_sshTerminalSessions.Remove(sessionKey, out var ssh))
        {
            DetachTerminalFromParent(ssh);
            ssh.Disconnect();
            TerminalEmbedContainer.Children.Remove(ssh);
            removed = true;
        }
        if (_embeddedConsoleSessions.Remove(sessionKey, out var host))
        {
            host.Stop();
            DetachTerminalFromParent(host);
            TerminalEmbedContainer.Children.Remove(host);
            removed = true;
        }
        if (_embeddedRdpSessions.Remove(sessionKey, out var rdp))
        {
            rdp.Disconnect();
            DetachTerminalFromParent(rdp);
            TerminalEmbedContainer.Children.Remove(rdp);
            rdp.Dispose();
            removed = true;
        }

        if (removed)
        {
            UpdateTargetTerminalConnectionState(sessionKey, false);
            RefreshFavoriteGridTiles();
        }
    }

    /// <summary>
    /// Returns early when the key is no longer registered, so a second close notification, or one
    /// for a session already replaced, does nothing. The pane and status are reset only if the
    /// closed session's target is still selected.
    /// </summary>
    private void HandleSshSessionClosed(string sessionKey, MonitoringTarget target)
    {
        if (!_sshTerminalSessions.ContainsKey(sessionKey)) return;
        RemoveEmbeddedTerminalSession(sessionKey);
        if (_selectedTarget == target)
        {
            TerminalEmbedBorder.Visibility = Visibility.Collapsed;
            TerminalStatusText.Text = $"SSH session closed for {target.ComputerName}.";
            UpdateConnectButton(target);
        }
    }

    private void HandleRdpSessionClosed(string sessionKey, MonitoringTarget target)
    {
        // Same guard as the SSH handler, applied to the RDP dictionary.
        if (!_embeddedRdpSessions.ContainsKey(sessionKey)) return;
        RemoveEmbeddedTerminalSession(sessionKey);
        if (_selectedTarget == target)
        {
            TerminalEmbedBorder.Visibility = Visibility.Collapsed;
            TerminalStatusText.Text = $"RDP session closed for {target.ComputerName}.";
            UpdateConnectButton(target);
        }
    }

    private void ShowEmbeddedSessionStatus(MonitoringTarget target, string sessionKey, string status)
    {
        // The status line belongs to the selected target only, but the favorite tile for the key
        // is always updated.
        if (ReferenceEquals(_selectedTarget, target))
        {
            TerminalStatusText.Text = status;
        }

        UpdateFavoriteTileStatus(sessionKey, status);
    }

    /// <summary>
    /// Only the control that opened the session closes it; a newer session under the key stays.
    /// </summary>
    private void CloseEmbeddedRdpSession(MonitoringTarget target, string sessionKey, EmbeddedRdpControl? rdpControl)
    {
        // A null control matches only when no session is registered under the key. In that case
        // HandleRdpSessionClosed finds no entry and returns without doing anything.
        if (ReferenceEquals(_embeddedRdpSessions.GetValueOrDefault(sessionKey), rdpControl))
        {
            HandleRdpSessionClosed(sessionKey, target);
        }
    }

    /// <summary>
    /// The vault keeps at most one last-seen write a minute per target. A target with no vault
    /// entry, such as the local host added in memory, is only updated on screen.
    /// </summary>
    private void MarkTargetSeen(MonitoringTarget target)
    {
        // The in-memory timestamp is set even when the vault is locked, so the screen still
        // updates.
        target.LastSeenAtUtc = DateTimeOffset.UtcNow;
        if (_keepass.IsOpen)
        {
            try
            {
                // Only InvalidOperationException and IOException are caught and traced here; any
                // other exception propagates to the caller.
                _keepass.SaveTargetLastSeen(target.ParentPath, target.Name, target.LastSeenAtUtc.Value);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                Trace.WriteLine($"Last seen {target.Name}: {ex.Message}");
            }
        }

        if (ReferenceEquals(_selectedTarget, target))
        {
            UpdateGeneralTimestampFields(target);
        }
    }

    /// <summary>
    /// An error snapshot is stored as a failed sample with no metrics. The refresh interval is
    /// truncated to whole seconds, so 15.9 s is recorded as 15.
    /// </summary>
    private void RecordPerformanceHistory(MonitoringTarget target, string historyId, MetricSnapshot snapshot) =>
        QueueHistorySample(new MonitoringSample(historyId, target.Name, target.HostName, snapshot.Timestamp, "Performance",
            !snapshot.HasError, null, snapshot.HasError ? null : snapshot, snapshot.Error, (int)_refreshTimer.Interval.TotalSeconds));

    private void UpdateTargetTerminalConnectionState(string sessionKey, bool isConnected)
    {
        // Scans all targets for the first one whose session key matches case-insensitively; an
        // unknown key changes nothing.
        var target = FlattenTargets().FirstOrDefault(candidate => string.Equals(GetTerminalSessionKey(candidate), sessionKey, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            target.IsTerminalConnected = isConnected;
            if (isConnected)
            {
                // A session that connects counts as seeing the target, which refreshes its
                // last-seen time.
                MarkTargetSeen(target);
            }
        }
    }

    /// <summary>
    /// Tears down every session directly instead of calling RemoveEmbeddedTerminalSession per key,
    /// so no per-key tile refresh happens. Connected flags are cleared for all targets at the end.
    /// </summary>
    private void DisposeEmbeddedTerminalSessions()
    {
        foreach (var embeddedVnc in _embeddedVncSessions.Values)
        {
            embeddedVnc.Dispose();
        }
        _embeddedVncSessions.Clear();

        foreach (var webConsole in _webConsoleSessions.Values)
        {
            webConsole.Dispose();
        }
        _webConsoleSessions.Clear();
        foreach (var ssh in _sshTerminalSessions.Values) ssh.Disconnect();
        // Removes every child of the terminal pane in one step before the SSH dictionary is
        // cleared.
        TerminalEmbedContainer.Children.Clear();
        _sshTerminalSessions.Clear();

        foreach (var host in _embeddedConsoleSessions.Values)
        {
            host.Stop();
        }
        _embeddedConsoleSessions.Clear();
        foreach (var rdp in _embeddedRdpSessions.Values) rdp.Dispose();
        _embeddedRdpSessions.Clear();
        foreach (var target in FlattenTargets()) target.IsTerminalConnected = false;
    }

    private void TerminalEmbedBorderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only the active session is resized: an embedded console is notified, and an RDP control
        // is fitted to the pane.
        if (_activeTerminalSessionKey is not null && _embeddedConsoleSessions.TryGetValue(_activeTerminalSessionKey, out var host))
        {
            host.NotifySizeChanged();
        }
        if (_activeTerminalSessionKey is not null && _embeddedRdpSessions.TryGetValue(_activeTerminalSessionKey, out var rdp)) rdp.ResizeToPane();
    }


    private void LaunchBrowserClick(object sender, RoutedEventArgs e)
    {
        var target = _selectedTarget;
        if (target is null || target.IsGroup) { TerminalStatusText.Text = "Select a host or cluster before launching a session."; return; }
        RefreshEffectiveCredential(target);
        try
        {
            var settings = _launchConnectionSettings ?? GetTargetConnectionSettings(target);
            Uri uri;
            // Website nodes store a full URL in HostName and only http or https is accepted. Other
            // nodes get a URL built from the connection settings.
            if (target.NodeType == NodeType.Website)
            {
                if (!Uri.TryCreate(target.HostName, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    throw new InvalidOperationException("Website node URL must be a full http:// or https:// URL.");
            }
            else
            {
                var scheme = settings.BrowserUseHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                var path = string.IsNullOrWhiteSpace(settings.BrowserPath) ? string.Empty : "/" + settings.BrowserPath.TrimStart('/');
                uri = new UriBuilder(scheme, target.ComputerName, settings.BrowserPort, path).Uri;
            }
            var url = uri.ToString();
            if (settings.UseEmbeddedBrowser)
            {
                var sessionKey = GetTerminalSessionKey(target);
                RemoveEmbeddedTerminalSession(sessionKey);
                // Website nodes pass the absolute URI; other nodes pass the computer name together
                // with the port and an HTTPS flag taken from the built URI.
                var terminal = new WebConsoleControl(target.NodeType == NodeType.Website ? uri.AbsoluteUri : target.ComputerName, uri.Port, uri.Scheme == Uri.UriSchemeHttps, settings.WebLoginProfile, target.Credential) { Visibility = Visibility.Collapsed };
                // StatusChanged is marshalled onto the UI thread. The status line changes only
                // while this key is the active session, but the tile is always updated.
                terminal.StatusChanged += (_, message) => Dispatcher.Invoke(() =>
                {
                    if (string.Equals(_activeTerminalSessionKey, sessionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        TerminalStatusText.Text = message;
                    }
                    UpdateFavoriteTileStatus(sessionKey, message);
                });
                // Registered and marked connected before navigation starts, so a navigation
                // failure still leaves a session that RemoveEmbeddedTerminalSession can close.
                _webConsoleSessions[sessionKey] = terminal;
                UpdateTargetTerminalConnectionState(sessionKey, true);
                BrowserEmbedContainer.Children.Add(terminal);
                if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem && (_selectedFavoriteGrid?.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase) == true || _selectedFavoriteHost is not null && string.Equals(GetTerminalSessionKey(_selectedFavoriteHost), sessionKey, StringComparison.OrdinalIgnoreCase))) RefreshFavoriteGridTiles();
                ShowTerminalSession(target);
                // Navigation is not awaited; NavigateWebConsoleAsync reports its own errors.
                _ = NavigateWebConsoleAsync(terminal, uri, target);
                return;
            }
            // Without embedding, the URL is handed to the shell, which opens the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            TerminalStatusText.Text = $"Opened {url} in browser.";
        }
        catch (Exception ex) { TerminalStatusText.Text = $"Could not open browser: {ex.Message}"; }
    }
    private async Task NavigateWebConsoleAsync(WebConsoleControl terminal, Uri uri, MonitoringTarget target)
    {
        try { await terminal.NavigateAsync(uri); }
        catch (Exception ex)
        {
            // The error is shown only if this control is still the session for the target's key,
            // so a late failure from a replaced console does not overwrite the status.
            // GetBaseException gives the innermost message.
            if (_webConsoleSessions.GetValueOrDefault(GetTerminalSessionKey(target)) == terminal) TerminalStatusText.Text = $"Could not open embedded web console: {ex.GetBaseException().Message}";
        }
    }
    private void EditWebLoginProfileClick(object sender, RoutedEventArgs e)
    {
        var target = _selectedTarget;
        if (target is null || target.IsGroup) { TerminalStatusText.Text = "Select a host before configuring its web login profile."; return; }
        RefreshEffectiveCredential(target);
        try
        {
            // Reads the current form instead of the saved settings, so unsaved edits to port, path
            // or HTTPS apply to the dialog.
            var settings = BuildConnectionSettingsFromForm();
            Uri uri;
            if (target.NodeType == NodeType.Website)
            {
                // Besides the scheme, the URL must have a host and no user info, so credentials
                // cannot be embedded in the address.
                if (!Uri.TryCreate(GeneralHostnameBox.Text.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
                    throw new InvalidOperationException("Enter a full website URL beginning with http:// or https://, without embedded credentials.");
            }
            else
            {
                var scheme = settings.BrowserUseHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                var path = string.IsNullOrWhiteSpace(settings.BrowserPath) ? string.Empty : "/" + settings.BrowserPath.TrimStart('/');
                uri = new UriBuilder(scheme, target.ComputerName, settings.BrowserPort, path).Uri;
            }

            var window = new WebLoginProfileWindow(target.ComputerName, uri, _webLoginProfile, target.Credential, _settings) { Owner = this };
            if (window.ShowDialog() == true)
            {
                // The profile is kept in memory whether or not it can be saved to the vault.
                _webLoginProfile = window.Profile;
                if (!_keepass.IsOpen)
                {
                    StatusText.Text = "Web login profile updated for this session only. Unlock KeePass and save connection settings to persist it.";
                    return;
                }
                // The whole form's settings are saved together with the profile, not the profile
                // on its own.
                var savedSettings = BuildConnectionSettingsFromForm();
                savedSettings.WebLoginProfile = _webLoginProfile;
                _keepass.SaveConnectionSettings(target.ParentPath, target.Name, savedSettings);
                StatusText.Text = "Web login profile saved in KeePass.";
            }
        }
        catch (Exception ex) { StatusText.Text = $"Could not update web login profile: {ex.GetBaseException().Message}"; }
    }

    private Task RefreshAsync()
    {
        // Once polling is cancelled, no new collections start.
        if (_pollingCancellation.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        var selected = _selectedTarget;
        if (selected is not null && !selected.IsGroup)
        {
            // The selected target starts first so it gets a slot before the other targets fill
            // theirs. The selected target is allowed to start while up to seven polls are running;
            // any other target only while fewer than four are.
            CollectAndApplySnapshotAsync(selected);
        }
        // Targets are ordered by last attempt, and those never tried sort first. The selected
        // target comes up again here but is skipped because its key is already in _counterPolls.
        // None of these tasks is awaited, so the method returns at once.
        foreach (var target in FlattenTargets().OrderBy(target => _counterAttempts.GetValueOrDefault(GetTerminalSessionKey(target))).ToArray())
        {
            CollectAndApplySnapshotAsync(target);
        }
        var selectedForSessions = _selectedTarget;
        // Sessions are refreshed only while the Sessions tab is showing.
        if (selectedForSessions is not null && !selectedForSessions.IsGroup && RightPaneTabControl.SelectedItem == SessionsTabItem)
        {
            RefreshSessionsAsync(selectedForSessions);
        }
        return Task.CompletedTask;
    }

    private async Task CollectAndApplySnapshotAsync(MonitoringTarget target)
    {
        var key = GetTerminalSessionKey(target);
        var isSelected = _selectedTarget == target;
        // Skips groups, targets that cannot be monitored or have live counters turned off,
        // cancelled polling, a key already being polled, and a full set of slots.
        if (target.IsGroup || !CanMonitorTarget(target) || !target.LivePerformanceCountersEnabled || _pollingCancellation.IsCancellationRequested || _counterPolls.Contains(key) || _counterPolls.Count >= (isSelected ? 8 : 4)) return;
        // After a failed snapshot the wait between attempts is 30 s; otherwise it is the refresh
        // interval. Example: with a 10 s interval and an error 12 s ago, 12 is less than 30, so
        // the attempt is skipped.
        var retryAfter = _snapshots.TryGetValue(target.Name, out var current) && current.HasError ? TimeSpan.FromSeconds(30) : _refreshTimer.Interval;
        if (_counterAttempts.TryGetValue(key, out var lastAttempt) && DateTime.UtcNow - lastAttempt < retryAfter) return;
        // Both entries are written before the first await, so later calls in the same refresh pass
        // already see this poll as running.
        _counterPolls.Add(key);
        _counterAttempts[key] = DateTime.UtcNow;
        var historyId = GetHistoryTargetId(target);
        // The version and host name are captured so IsSameCounterPollRequest can discard a result
        // that arrives after the target was reconfigured.
        var monitoringVersion = target.PerformanceMonitoringVersion;
        var hostName = target.HostName;
        var timer = Stopwatch.StartNew();

        try
        {
            RefreshEffectiveCredential(target);
            // Proxmox targets are read through the API; other targets use the counter service,
            // which is given the target's SSH port.
            var collection = IsProxmoxTarget(target) ? CollectProxmoxSnapshotAsync(target) : _counterService.CollectAsync(target, _pollingCancellation.Token, GetTargetConnectionSettings(target).SshPort);
            // On timeout an error snapshot is published, but the same collection task is still
            // awaited below. The key stays in _counterPolls until finally runs, so no duplicate
            // request starts while the slow one is outstanding. A delay ended by cancelled polling
            // is no timeout.
            if (await Task.WhenAny(collection, Task.Delay(TimeSpan.FromSeconds(20), _pollingCancellation.Token)) != collection && !_pollingCancellation.IsCancellationRequested && IsSameCounterPollRequest())
            {
                _snapshots[target.Name] = new MetricSnapshot { TargetName = target.Name, Timestamp = DateTime.Now, Error = IsProxmoxTarget(target) ? "The Proxmox API request has exceeded 20 seconds. Check API connectivity and token permissions." : "The counter request has exceeded 20 seconds. Check remote Performance Monitor permissions, Remote Registry, and RPC connectivity. The outstanding request is still running; a duplicate will not be started." };
                RecordMonitoringEvent(target, "Performance counters", "Timed out", _snapshots[target.Name].Error);
                RecordPerformanceHistory(target, historyId, _snapshots[target.Name]);
                if (_selectedTarget == target)
                {
                    ShowSnapshot(target);
                }
            }
            // The same collection is awaited even after a timeout, and its eventual result
            // replaces the timeout snapshot.
            var snapshot = await collection;
            if (!IsSameCounterPollRequest())
            {
                return;
            }
            // The snapshot is stored under the TargetName it reports, while the timeout and error
            // paths use target.Name.
            _snapshots[snapshot.TargetName] = snapshot;
            RecordMonitoringEvent(target, "Performance counters", snapshot.HasError ? "Failed" : "Recovered", snapshot.Error ?? "Remote performance counters are collecting successfully.");
            RecordPerformanceHistory(target, historyId, snapshot);
            // A successful Proxmox read also counts as an inventory update and clears any earlier
            // inventory error for the target.
            if (IsProxmoxTarget(target) && !snapshot.HasError)
            {
                _inventoryUpdated[target.Name] = snapshot.Timestamp;
                _inventoryErrors.Remove(target.Name);
            }
            UpdateInventoryRow(target);
            if (_selectedTarget == target)
            {
                ShowSnapshot(target);
            }
        }
        catch (OperationCanceledException) when (_pollingCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Counters {target.Name}: {ex.Message}");
            // The error snapshot is written only if the target was not changed while the poll was
            // pending, so stale errors are dropped.
            if (IsSameCounterPollRequest())
            {
                _snapshots[target.Name] = new MetricSnapshot { TargetName = target.Name, Timestamp = DateTime.Now, Error = ex.Message };
                RecordMonitoringEvent(target, "Performance counters", "Failed", ex.Message);
                RecordPerformanceHistory(target, historyId, _snapshots[target.Name]);
                if (_selectedTarget == target)
                {
                    ShowSnapshot(target);
                }
            }
        }
        finally
        {
            // Always frees the slot, whether the poll succeeded, timed out, failed or was
            // cancelled.
            _counterPolls.Remove(key);
            Trace.WriteLine($"Counters {target.Name}: {timer.Elapsed.TotalMilliseconds:0} ms");
        }

        // A request counts as current only if both the monitoring version and the host name are
        // unchanged since the poll started.
        bool IsSameCounterPollRequest() => target.PerformanceMonitoringVersion == monitoringVersion && target.HostName == hostName;
    }

    /// <summary>
    /// Resolves the API endpoint and its credential first. If the target has no owner node, the
    /// first node the API returns is used and stored on the target, and it is persisted only when
    /// the target is itself the API endpoint.
    /// </summary>
    private async Task<MetricSnapshot> CollectProxmoxSnapshotAsync(MonitoringTarget target)
    {
        var apiTarget = FindProxmoxApiTarget(target) ?? throw new InvalidOperationException("The Proxmox API endpoint could not be resolved for this target.");
        RefreshEffectiveCredential(apiTarget);
        var node = target.OwnerNode;
        if (string.IsNullOrWhiteSpace(node))
        {
            node = (await _proxmoxApiService.DiscoverNodesAsync(apiTarget, _pollingCancellation.Token)).FirstOrDefault()?.Name
                ?? throw new InvalidOperationException("The Proxmox API returned no node for metric collection.");
            target.OwnerNode = node;
            if (target == apiTarget) PersistProxmoxTarget(target);
        }

        // Guest metrics need both a VM ID and a VM type from discovery. Any other host type gets
        // node metrics.
        if (target.HostType == HostType.ProxmoxVEGuest)
        {
            if (string.IsNullOrWhiteSpace(target.ProxmoxVmId) || string.IsNullOrWhiteSpace(target.ProxmoxVmType))
            {
                throw new InvalidOperationException("The Proxmox VM ID or type is missing; refresh guest discovery.");
            }
            return await _proxmoxApiService.GetGuestMetricsAsync(apiTarget, node, target.ProxmoxVmId, target.ProxmoxVmType, target.Name, _pollingCancellation.Token);
        }

        return await _proxmoxApiService.GetNodeMetricsAsync(apiTarget, node, target.Name, _pollingCancellation.Token);
    }

    private IEnumerable<MonitoringTarget> FlattenTargets() => FlattenTargets(_targets);

    /// <summary>
    /// Walks the tree depth-first, parent before children. Groups are skipped but their children
    /// are not, and the children of a non-group target are walked too. Example: group G holding A
    /// and B, followed by host C, yields A, B, C.
    /// </summary>
    private static IEnumerable<MonitoringTarget> FlattenTargets(IEnumerable<MonitoringTarget> targets)
    {
        foreach (var target in targets)
        {
            if (!target.IsGroup)
            {
                yield return target;
            }
            foreach (var child in FlattenTargets(target.Children))
            {
                yield return child;
            }
        }
    }
}
