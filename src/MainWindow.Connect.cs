/*
 * Lets the user save and launch connections for the host selected in the tree, and fills the
 * General tab with that target's properties. Form controls are read into a ConnectionSettings
 * object, stored in KeePass under the target's parent path and name, and handed to the launcher
 * for the chosen connection method. If the host already has a session, the same action disconnects
 * it instead. While values are pushed into the form, _isLoadingConnectionSettings and
 * _isLoadingMonitoringSettings are set so that change handlers ignore those updates.
 * RefreshEffectiveCredential runs before saving, connecting and loading, so target.Credential
 * follows the target's current credential policy.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorneRo.Models;

namespace LorneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the custom width and height panel only when the selected item's Tag is "Custom",
        /// in any casing. Any other tag, or no selection, collapses it.
        /// </summary>
        private void DesktopSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if the handler fires before CustomSizePanel is assigned, or while
            // saved settings are being loaded into the form.
            if (_isLoadingConnectionSettings || CustomSizePanel == null)
            {
                return;
            }

            string? selectedTag = (DesktopSizeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            CustomSizePanel.Visibility = string.Equals(selectedTag, "Custom", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Saving needs a host rather than a group, and an open KeePass database. If either is
        /// missing, a message goes to StatusText and nothing is built or written.
        /// </summary>
        private void SaveConnectionSettingsClick(object sender, RoutedEventArgs e)
        {
            MonitoringTarget? target = _selectedTarget;
            if (target == null || target.IsGroup)
            {
                StatusText.Text = "Select a host or cluster before saving connection settings.";
                return;
            }

            if (!_keepass.IsOpen)
            {
                StatusText.Text = "Unlock KeePass before saving connection settings.";
                return;
            }

            RefreshEffectiveCredential(target);
            ConnectionSettings settings = BuildConnectionSettingsFromForm();
            try
            {
                // The port is checked only when VNC is among the enabled methods. A blank or
                // non-numeric VNC box parses to 0 in BuildConnectionSettingsFromForm and fails
                // here. Throwing sends the message through the same catch as a failed save.
                if (settings.EnabledConnectionTypes.Contains(ConnectionType.Vnc) && (settings.VncPort is < 1 or > 65535))
                {
                    throw new InvalidOperationException("VNC port must be between 1 and 65535.");
                }

                // Settings are keyed by the target's ParentPath and Name, the same key
                // ConnectSelectedTarget uses when it saves before launching.
                _keepass.SaveConnectionSettings(target.ParentPath, target.Name, settings);
                StatusText.Text = $"Saved connection settings for '{target.Name}'.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not save connection settings: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds a new settings object from the current controls. Text that fails int parsing
        /// falls back to a fixed value: RDP 3389, SSH 22, Telnet 23, browser 443, size 1024x768,
        /// color depth 32, and VNC 0. The three Docker values have no control here, so they are
        /// copied from the selected host's stored settings, or false and null for a group or no
        /// selection.
        /// </summary>
        private ConnectionSettings BuildConnectionSettingsFromForm()
        {
            // ConnectionType comes from _defaultConnectionType, not from a control.
            // EnabledConnectionTypes lists the checked method boxes in the order
            // GetConnectionMethodControls yields them. DesktopSize falls back to
            // AutoExpandFullScreen when the Tag names no DesktopSizeOption. ScaleFactor takes the
            // item's Content text, or "Automatic" when nothing is selected.
            return new ConnectionSettings
            {
                DockerUseSudo = _selectedTarget is { IsGroup: false } && GetTargetConnectionSettings(_selectedTarget).DockerUseSudo,
                DockerSudoUseSavedPassword = _selectedTarget is { IsGroup: false } && GetTargetConnectionSettings(_selectedTarget).DockerSudoUseSavedPassword,
                DockerSshHostKeyFingerprint = _selectedTarget is { IsGroup: false } ? GetTargetConnectionSettings(_selectedTarget).DockerSshHostKeyFingerprint : null,
                ConnectionType = _defaultConnectionType,
                EnabledConnectionTypes = GetConnectionMethodControls()
                    .Where(method => method.CheckBox.IsChecked == true)
                    .Select(method => method.Type)
                    .ToList(),
                EmbedInPane = EmbedTerminalCheckBox.IsChecked == true,
                RdsPort = int.TryParse(RdsPortBox.Text, out int rdpPort) ? rdpPort : 3389,
                ConnectToConsoleSession = ConsoleSessionCheckBox.IsChecked == true,
                ColorDepth = int.TryParse((ColorDepthCombo.SelectedItem as ComboBoxItem)?.Tag as string, out int colorDepth) ? colorDepth : 32,
                ScaleFactor = (ScaleFactorCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "Automatic",
                DesktopSize = Enum.TryParse((DesktopSizeCombo.SelectedItem as ComboBoxItem)?.Tag as string, out DesktopSizeOption desktopSize)
                    ? desktopSize
                    : DesktopSizeOption.AutoExpandFullScreen,
                CustomWidth = int.TryParse(CustomWidthBox.Text, out int customWidth) ? customWidth : 1024,
                CustomHeight = int.TryParse(CustomHeightBox.Text, out int customHeight) ? customHeight : 768,
                RedirectPrinters = RedirectPrintersCheckBox.IsChecked == true,
                RedirectClipboard = RedirectClipboardCheckBox.IsChecked == true,
                RedirectDrives = RedirectDrivesCheckBox.IsChecked == true,
                RedirectSmartCards = RedirectSmartCardsCheckBox.IsChecked == true,
                RedirectPorts = RedirectPortsCheckBox.IsChecked == true,
                RedirectDevices = RedirectDevicesCheckBox.IsChecked == true,
                RedirectPosDevices = RedirectPosDevicesCheckBox.IsChecked == true,
                SshPort = int.TryParse(SshPortBox.Text, out int sshPort) ? sshPort : 22,
                TelnetPort = int.TryParse(TelnetPortBox.Text, out int telnetPort) ? telnetPort : 23,
                VncPort = int.TryParse(VncPortBox.Text, out int vncPort) ? vncPort : 0,
                VncUseExternalViewer = VncUseExternalViewerCheckBox.IsChecked == true,
                VncUseSavedPassword = VncUseSavedPasswordCheckBox.IsChecked == true,
                BrowserPort = int.TryParse(BrowserPortBox.Text, out int browserPort) ? browserPort : 443,
                BrowserUseHttps = BrowserUseHttpsCheckBox.IsChecked == true,
                BrowserPath = BrowserPathBox.Text?.Trim() ?? string.Empty,
                UseEmbeddedBrowser = BrowserUseEmbeddedCheckBox.IsChecked == true,
                WebLoginProfile = _webLoginProfile
            };
        }

        /// <summary>
        /// Works as a toggle. If the selected host's session key is present in any of the five
        /// session dictionaries, the click disconnects that session instead of opening a new one.
        /// </summary>
        private void ConnectClick(object sender, RoutedEventArgs e)
        {
            if (_selectedTarget is { IsGroup: false } &&
                (_sshTerminalSessions.ContainsKey(GetTerminalSessionKey(_selectedTarget)) ||
                 _embeddedConsoleSessions.ContainsKey(GetTerminalSessionKey(_selectedTarget)) ||
                 _embeddedRdpSessions.ContainsKey(GetTerminalSessionKey(_selectedTarget)) ||
                 _embeddedVncSessions.ContainsKey(GetTerminalSessionKey(_selectedTarget)) ||
                 _webConsoleSessions.ContainsKey(GetTerminalSessionKey(_selectedTarget))))
            {
                // After the session is removed, the embed border is hidden and UpdateConnectButton
                // is called so the button reflects the disconnected state.
                RemoveEmbeddedTerminalSession(GetTerminalSessionKey(_selectedTarget));
                TerminalEmbedBorder.Visibility = Visibility.Collapsed;
                TerminalStatusText.Text = $"Disconnected terminal session for {_selectedTarget.ComputerName}.";
                UpdateConnectButton(_selectedTarget);
                return;
            }

            // With no existing session, the connection uses the current form values, not the
            // stored ones.
            ConnectSelectedTarget();
        }

        /// <summary>
        /// A double-click connects with the stored settings rather than the form. It switches to
        /// the Terminal tab first unless the stored default method is Browser.
        /// </summary>
        private void TargetsTreeMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_selectedTarget is not { IsGroup: false })
            {
                return;
            }

            if (GetTargetConnectionSettings(_selectedTarget).ConnectionType != ConnectionType.Browser)
            {
                RightPaneTabControl.SelectedItem = TerminalTabItem;
            }

            ConnectSelectedTarget(useSavedSettings: true);
        }

        /// <summary>
        /// method overrides the settings' default type. useSavedSettings reads stored settings
        /// instead of the form and also skips writing them back. forceEmbed turns on EmbedInPane.
        /// settingsOverride takes priority over both sources.
        /// </summary>
        private void ConnectSelectedTarget(ConnectionType? method = null, bool useSavedSettings = false, bool forceEmbed = false, ConnectionSettings? settingsOverride = null)
        {
            MonitoringTarget? target = _selectedTarget;
            if (target == null || target.IsGroup)
            {
                TerminalStatusText.Text = "Select a host or cluster before connecting.";
                return;
            }

            RefreshEffectiveCredential(target);
            // Application nodes skip connection settings and checks entirely and just start their
            // executable.
            if (target.NodeType == NodeType.Application)
            {
                LaunchApplication(target);
                return;
            }

            // Sources are chosen in this order: override, then stored settings when
            // useSavedSettings is true, then the form. For example, a double-click passes
            // useSavedSettings true and no override, so GetTargetConnectionSettings supplies the
            // values.
            ConnectionSettings settings = settingsOverride ?? (useSavedSettings ? GetTargetConnectionSettings(target) : BuildConnectionSettingsFromForm());
            if (forceEmbed)
            {
                // Embedding is forced on the settings object before normalization, and before the
                // object is saved and launched below.
                settings.EmbedInPane = true;
            }
            // Normalization runs before the method checks, so they see the normalized
            // ConnectionType and enabled list.
            settings.NormalizeConnectionMethods();

            ConnectionType selectedMethod = method ?? settings.ConnectionType;
            // Here the range check applies only when VNC is the method being launched. A host with
            // VNC enabled but launched over SSH is not stopped by a bad VNC port.
            if (selectedMethod == ConnectionType.Vnc && settings.VncPort is < 1 or > 65535)
            {
                TerminalStatusText.Text = "VNC port must be between 1 and 65535.";
                return;
            }

            // A requested method missing from the enabled list is refused. For example, method Ssh
            // with only Rds checked reports that SSH is not enabled.
            if (!settings.EnabledConnectionTypes.Contains(selectedMethod))
            {
                TerminalStatusText.Text = $"{GetConnectionMethodName(selectedMethod)} is not enabled for {target.Name}.";
                return;
            }

            // Settings taken from the form or an override are stored before launching whenever
            // KeePass is open. If saving fails, the launch is abandoned.
            if (_keepass.IsOpen && !useSavedSettings)
            {
                try
                {
                    _keepass.SaveConnectionSettings(target.ParentPath, target.Name, settings);
                }
                catch (Exception ex)
                {
                    TerminalStatusText.Text = $"Could not save connection settings: {ex.Message}";
                    return;
                }
            }

            // The field is set only around the switch and cleared in finally. It is therefore
            // non-null only while a launcher runs, even when that launcher throws.
            _launchConnectionSettings = settings;
            try
            {
                // Telnet, Browser and Hyper-V reuse their button handlers with a fresh
                // RoutedEventArgs. A ConnectionType with no case here does nothing.
                switch (selectedMethod)
                {
                    case ConnectionType.Rds:
                        LaunchRdpSession();
                        break;
                    case ConnectionType.Ssh:
                        LaunchSshSession();
                        break;
                    case ConnectionType.Telnet:
                        LaunchTelnetClick(this, new RoutedEventArgs());
                        break;
                    case ConnectionType.Browser:
                        LaunchBrowserClick(this, new RoutedEventArgs());
                        break;
                    case ConnectionType.HyperVConsole:
                        LaunchHyperVConsoleClick(this, new RoutedEventArgs());
                        break;
                    case ConnectionType.Vnc:
                        LaunchVncSession(target, settings);
                        break;
                }
            }
            finally
            {
                _launchConnectionSettings = null;
            }
        }

        /// <summary>
        /// ApplicationPath must name an existing file. {username} and {password} in the arguments
        /// are replaced case-insensitively with the resolved credential, or with empty text when
        /// there is none. For example, "-u {USERNAME}" with user admin becomes "-u admin".
        /// </summary>
        private void LaunchApplication(MonitoringTarget target)
        {
            string path = target.ApplicationPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                TerminalStatusText.Text = "Select and save a valid application executable before launching.";
                return;
            }

            TargetCredential? credential = target.Credential;
            string arguments = target.ApplicationArguments
                .Replace("{username}", credential?.UserName ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("{password}", credential?.GetPlainText() ?? string.Empty, StringComparison.OrdinalIgnoreCase);

            try
            {
                // The executable is started directly, without the shell, in its own folder. If
                // GetDirectoryName returns null, the current directory is used instead.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = arguments,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory
                });
                TerminalStatusText.Text = $"Started application '{target.Name}'.";
            }
            catch (Exception ex)
            {
                TerminalStatusText.Text = $"Could not start application: {ex.Message}";
            }
        }

        /// <summary>
        /// Loads the selected target into the General tab. Group targets get empty host fields and
        /// null selections. The loading flags are raised around assignments whose change events
        /// would otherwise write back to the target.
        /// </summary>
        private void LoadGeneralSettingsIntoForm(MonitoringTarget target)
        {
            UpdatePerformanceTabVisibility();
            RefreshEffectiveCredential(target);
            GeneralDisplayNameBox.Text = target.DisplayName;
            GeneralDescriptionBox.Text = target.Description;
            UpdateGeneralTimestampFields(target);
            LoadSubnetProperties(target);
            bool isGroup = target.IsGroup;
            bool isClusterGuest = IsClusterGuest(target);
            bool isWindows = target.Kind == TargetKind.Host && target.OperatingSystem == HostOperatingSystem.Windows;
            HostOnlyPropertiesPanel.Visibility = isGroup ? Visibility.Collapsed : Visibility.Visible;
            HostCredentialPropertiesPanel.Visibility = isGroup ? Visibility.Collapsed : Visibility.Visible;
            OwnerNodePanel.Visibility = isClusterGuest ? Visibility.Visible : Visibility.Collapsed;
            // The gateway panel depends on the RDS checkbox's current state, which this method
            // does not set.
            GatewayPanel.Visibility = isWindows && ConnectionTypeRdsCheckBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // While this flag is set, GeneralNodeTypeChanged returns at once. Selecting the stored
            // node type therefore does not reset the target's icon to the type default.
            _isLoadingConnectionSettings = true;
            GeneralHostnameBox.Text = isGroup ? string.Empty : target.HostName;
            ApplicationPathBox.Text = isGroup ? string.Empty : target.ApplicationPath;
            ApplicationArgumentsBox.Text = isGroup ? string.Empty : target.ApplicationArguments;
            _isLoadingConnectionSettings = false;
            // This flag keeps HostMonitoringChanged from copying checkbox values back to the
            // target and restarting ping monitoring during the load.
            _isLoadingMonitoringSettings = true;
            HostPingMonitorCheckBox.IsChecked = target.PingMonitorEnabled;
            LivePerformanceCountersCheckBox.IsChecked = target.LivePerformanceCountersEnabled;
            EnableFileExplorerCheckBox.IsChecked = target.EnableFileExplorer;
            _isLoadingMonitoringSettings = false;
            _isLoadingConnectionSettings = true;
            GeneralOwnerNodeBox.Text = isClusterGuest ? target.OwnerNode ?? string.Empty : string.Empty;
            NodeTypeComboBox.ItemsSource = Enum.GetValues<NodeType>();
            TargetIconComboBox.ItemsSource = TargetIconOptions;
            TargetIconComboBox.SelectedValuePath = "Icon";
            OperatingSystemComboBox.ItemsSource = Enum.GetValues<HostOperatingSystem>();
            NodeTypeComboBox.SelectedItem = isGroup ? null : target.NodeType;
            AllowUntrustedProxmoxCertificateCheckBox.IsChecked = target.AllowUntrustedCertificate;
            UpdateProxmoxHostUi(isGroup ? null : target.NodeType);
            UpdateWebsiteNodeUi(isGroup ? null : target.NodeType);
            _isLoadingConnectionSettings = false;
            // The icon is selected after the flag is cleared. Application targets then get their
            // icon options rebuilt by UpdateTargetIconOptions.
            TargetIconComboBox.SelectedValue = isGroup ? null : target.Icon;
            if (!isGroup && target.NodeType == NodeType.Application)
            {
                UpdateTargetIconOptions(target);
            }

            // The operating system is selected before the Proxmox and website UI updates run
            // again, so those updates see it.
            OperatingSystemComboBox.SelectedItem = isGroup ? null : target.OperatingSystem;
            UpdateProxmoxHostUi(isGroup ? null : target.NodeType);
            UpdateWebsiteNodeUi(isGroup ? null : target.NodeType);
            CredentialPolicyComboBox.ItemsSource = CredentialPolicyOptions;
            // Credential names are listed only while KeePass is open; otherwise the list is empty.
            CredentialNameComboBox.ItemsSource = _keepass.IsOpen ? _keepass.GetCredentialNames() : [];
            // The gateway list always starts with NoGatewayConfigured, which is selected when the
            // target has no GatewayName.
            GatewayNameComboBox.ItemsSource = new[] { NoGatewayConfigured }
                .Concat(_gateways.Select(gateway => gateway.Name))
                .ToArray();
            // First throws InvalidOperationException if CredentialPolicyOptions has no entry for
            // the target's policy.
            CredentialPolicyComboBox.SelectedItem = CredentialPolicyOptions.First(option => option.Value == target.CredentialPolicy);
            CredentialNameComboBox.SelectedItem = target.CredentialName;
            GatewayNameComboBox.SelectedItem = target.GatewayName ?? NoGatewayConfigured;
            // This runs after the policy is selected. Its HostCredentialPropertiesPanel visibility
            // replaces the value set near the top of the method.
            UpdateCredentialFieldsVisibility();
            TargetCredential? credential = target.Credential;
            GeneralUserNameBox.Text = credential?.UserName ?? string.Empty;
            // The hide timer is stopped and the mirroring flag is set. Both boxes receive the
            // password, and the masked box is left showing.
            _generalPasswordHideTimer.Stop();
            _isUpdatingPasswordVisibility = true;
            _isPasswordVisible = false;
            GeneralPasswordBox.Password = credential?.GetPlainText() ?? string.Empty;
            GeneralPasswordVisibleBox.Text = GeneralPasswordBox.Password;
            GeneralPasswordVisibleBox.Visibility = Visibility.Collapsed;
            GeneralPasswordBox.Visibility = Visibility.Visible;
            _isUpdatingPasswordVisibility = false;
        }

        /// <summary>
        /// The two boxes hold the same password at all times, so hiding only swaps them back.
        /// </summary>
        private void HideGeneralPassword()
        {
            // Stopping the timer first keeps it from firing again once the password is already
            // hidden.
            _generalPasswordHideTimer.Stop();
            _isPasswordVisible = false;
            GeneralPasswordVisibleBox.Visibility = Visibility.Collapsed;
            GeneralPasswordBox.Visibility = Visibility.Visible;
            if (_generalPasswordVisibilityButton is not null)
            {
                // The button glyph is restored only when the button reference has been assigned.
                _generalPasswordVisibilityButton.Content = "\uE890";
            }
        }

        /// <summary>
        /// Copies the masked password into the plain box. The flag stops the plain box's
        /// TextChanged handler from writing it back and looping.
        /// </summary>
        private void GeneralPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingPasswordVisibility)
            {
                return;
            }

            _isUpdatingPasswordVisibility = true;
            GeneralPasswordVisibleBox.Text = GeneralPasswordBox.Password;
            _isUpdatingPasswordVisibility = false;
        }

        private void GeneralPasswordVisibleChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingPasswordVisibility)
            {
                return;
            }

            // This mirrors the other direction, guarded by the same flag for the same reason.
            _isUpdatingPasswordVisibility = true;
            GeneralPasswordBox.Password = GeneralPasswordVisibleBox.Text;
            _isUpdatingPasswordVisibility = false;
            // Typing in the shown password restarts its five seconds.
            if (_isPasswordVisible)
            {
                _generalPasswordHideTimer.Stop();
                _generalPasswordHideTimer.Start();
            }
        }

        /// <summary>
        /// Selects all text when any TextBox gains focus; other senders are ignored.
        /// </summary>
        private void SelectAllTextOnFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Copies the monitoring checkboxes onto the selected host. Groups and loading-time changes
        /// are ignored.
        /// </summary>
        private void HostMonitoringChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoadingMonitoringSettings ||
                _selectedTarget is not { IsGroup: false } target)
            {
                return;
            }

            target.PingMonitorEnabled = HostPingMonitorCheckBox.IsChecked == true;
            bool liveCountersEnabled = LivePerformanceCountersCheckBox.IsChecked == true;
            // Cached data is cleared only when the live-counter setting changes. This covers the
            // snapshot keyed by Name, the counter attempts keyed by session key, and the shown
            // metric rows. Turning counters on starts a fresh collection without awaiting it.
            if (target.LivePerformanceCountersEnabled != liveCountersEnabled)
            {
                target.LivePerformanceCountersEnabled = liveCountersEnabled;
                _snapshots.Remove(target.Name);
                _counterAttempts.Remove(GetTerminalSessionKey(target));
                _metricRows.Clear();
                if (liveCountersEnabled)
                {
                    _ = CollectAndApplySnapshotAsync(target);
                }
            }

            // Ping monitoring is restarted after any checkbox change, including one to the
            // live-counter box alone.
            UpdatePerformanceTabVisibility();
            RestartPingMonitoring();
        }

        /// <summary>
        /// The Performance tab shows only for a selected host with live counters on. When it is
        /// hidden while selected, the Properties tab is selected first, and the metric rows are
        /// cleared.
        /// </summary>
        private void UpdatePerformanceTabVisibility()
        {
            bool visible = _selectedTarget is { IsGroup: false } target
                           && target.LivePerformanceCountersEnabled;
            if (!visible && RightPaneTabControl.SelectedItem == PerformanceTabItem)
            {
                RightPaneTabControl.SelectedItem = PropertiesTabItem;
            }

            PerformanceTabItem.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible)
            {
                _metricRows.Clear();
            }
        }

        /// <summary>
        /// True for a WindowsServer host with any parent segment equal to "Guests" in any casing.
        /// For example, a path of Cluster1, guests matches.
        /// </summary>
        private static bool IsClusterGuest(MonitoringTarget target) =>
            target.HostType == HostType.WindowsServer &&
            target.ParentPath.Any(segment => string.Equals(segment, "Guests", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// For a group, only SharedCredential resolves a credential; any other policy yields null.
        /// For a host, SharedCredential looks up CredentialName with an empty path, HostCredentials
        /// keeps the current Credential, and any other policy is resolved from the parent path.
        /// </summary>
        private void RefreshEffectiveCredential(MonitoringTarget target)
        {
            if (target.IsGroup)
            {
                target.Credential = target.CredentialPolicy == CredentialPolicy.SharedCredential
                    ? _keepass.FindCredential(target.CredentialName, Array.Empty<string>())
                    : null;
                return;
            }

            target.Credential = target.CredentialPolicy switch
            {
                CredentialPolicy.SharedCredential => _keepass.FindCredential(target.CredentialName, Array.Empty<string>()),
                CredentialPolicy.HostCredentials => target.Credential,
                _ => ResolveInheritedCredential(target.ParentPath),
            };
        }

        private void CredentialPolicyChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCredentialFieldsVisibility();
        }

        /// <summary>
        /// Created and updated times are formatted with "g" as stored. Last seen is converted from
        /// UTC to local time first. Missing values show "Unknown" or "Never recorded".
        /// </summary>
        private void UpdateGeneralTimestampFields(MonitoringTarget target)
        {
            GeneralCreatedAtText.Text = target.CreatedAt?.ToString("g") ?? "Unknown";
            GeneralLastUpdatedAtText.Text = target.LastUpdatedAt?.ToString("g") ?? "Unknown";
            GeneralLastSeenAtText.Text = target.LastSeenAtUtc?.ToLocalTime().ToString("g") ?? "Never recorded";
        }

        /// <summary>
        /// Reads the policy from the combo box rather than the target, so an unsaved choice is
        /// reflected. Host user and password fields are enabled only for HostCredentials on a
        /// non-group. With no selection, both panels are hidden and all three fields disabled.
        /// </summary>
        private void UpdateCredentialFieldsVisibility()
        {
            CredentialPolicy? policy = (CredentialPolicyComboBox.SelectedItem as CredentialPolicyOption)?.Value;
            bool isGroup = _selectedTarget is { IsGroup: true };
            bool sharedPolicy = policy == CredentialPolicy.SharedCredential;
            bool hostPolicy = policy == CredentialPolicy.HostCredentials && !isGroup;
            SharedCredentialPanel.Visibility = sharedPolicy ? Visibility.Visible : Visibility.Collapsed;
            HostCredentialPropertiesPanel.Visibility = hostPolicy ? Visibility.Visible : Visibility.Collapsed;
            GeneralUserNameBox.IsEnabled = hostPolicy;
            GeneralPasswordBox.IsEnabled = hostPolicy;
            CredentialNameComboBox.IsEnabled = sharedPolicy;
        }

        /// <summary>
        /// Falls back to Inherit when no policy option is selected.
        /// </summary>
        private CredentialPolicy GetSelectedCredentialPolicy() =>
            (CredentialPolicyComboBox.SelectedItem as CredentialPolicyOption)?.Value ?? CredentialPolicy.Inherit;

        /// <summary>
        /// When the user picks a node type, the selected target's icon is reset to that type's
        /// default and the Proxmox and website panels are updated. A ProxmoxVEGuest with OS Other
        /// is switched to Linux.
        /// </summary>
        private void GeneralNodeTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingConnectionSettings ||
                NodeTypeComboBox.SelectedItem is not NodeType nodeType)
            {
                return;
            }

            TargetIcon defaultIcon = TargetIconDefaults.ForNodeType(nodeType);
            UpdateProxmoxHostUi(nodeType);
            UpdateWebsiteNodeUi(nodeType);
            if (nodeType is NodeType.ProxmoxVEGuest &&
                OperatingSystemComboBox.SelectedItem is HostOperatingSystem.Other)
            {
                OperatingSystemComboBox.SelectedItem = HostOperatingSystem.Linux;
            }
            if (_selectedTarget != null)
            {
                _selectedTarget.Icon = defaultIcon;
                UpdateTargetIconOptions(_selectedTarget);
            }
            else
            {
                // With no selected target, the full icon list is restored and the type default is
                // preselected.
                TargetIconComboBox.ItemsSource = TargetIconOptions;
                TargetIconComboBox.SelectedValue = defaultIcon;
            }
        }

    }
}
