/*
 * Drives the general-settings panel of the main window: it adapts labels, visibility and icon
 * choices to the selected target's node type, caches application icons as image files, and
 * validates and saves the form back to the selected target. Saving checks the input first, then
 * writes the target fields, then persists them through _keepass when that store is open. It then
 * moves favorite and descendant paths, rebuilds the tree and grids, restarts monitoring and starts
 * cluster or guest discovery. The _isLoadingConnectionSettings flag is shared with the change
 * handlers so that programmatic edits to the form do not trigger them. A Remote Desktop connection
 * is prepared by replacing the host's TERMSRV credential through CredWrite and writing a temporary
 * .rdp file from the connection settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// Builds the icon list for a target by removing both application-only entries from
    /// TargetIconOptions and adding them back only for application nodes, with the executable icon
    /// offered only once an extracted icon path exists.
    /// </summary>
    private void UpdateTargetIconOptions(MonitoringTarget target)
    {
        var options = TargetIconOptions
            .Where(option => option.Icon is not TargetIcon.Application and not TargetIcon.ApplicationExecutable)
            .ToList();

        if (target.NodeType == NodeType.Application)
        {
            options.Add(TargetIconOptions.First(option => option.Icon == TargetIcon.Application));
            if (!string.IsNullOrWhiteSpace(target.ExtractedApplicationIconPath))
            {
                options.Add(TargetIconOptions.First(option => option.Icon == TargetIcon.ApplicationExecutable));
            }
        }

        TargetIconComboBox.ItemsSource = options;
        // Application nodes keep ApplicationExecutable only when it was chosen and is offered, and
        // otherwise fall back to Application; other nodes keep their own icon. For example, an
        // application target set to ApplicationExecutable whose extracted path is blank shows
        // Application.
        TargetIconComboBox.SelectedValue = target.NodeType == NodeType.Application &&
                                           target.Icon == TargetIcon.ApplicationExecutable &&
                                           options.Any(option => option.Icon == TargetIcon.ApplicationExecutable)
            ? TargetIcon.ApplicationExecutable
            : target.NodeType == NodeType.Application ? TargetIcon.Application : target.Icon;
    }

    /// <summary>
    /// Proxmox cluster, host node and guest all use the token-based form, so the username and
    /// password boxes are relabelled for the API token ID and secret. Any other type, including
    /// null, restores the plain labels and clears the tooltips.
    /// </summary>
    private void UpdateProxmoxHostUi(NodeType? nodeType)
    {
        var isProxmoxHost = nodeType is NodeType.ProxmoxVECluster or NodeType.ProxmoxVEHostNode or NodeType.ProxmoxVEGuest;
        ProxmoxApiOptionsPanel.Visibility = isProxmoxHost ? Visibility.Visible : Visibility.Collapsed;
        GeneralUsernameLabel.Text = isProxmoxHost ? "API token ID:" : "Username:";
        GeneralPasswordLabel.Text = isProxmoxHost ? "API token secret:" : "Password:";
        GeneralUserNameBox.ToolTip = isProxmoxHost ? "Proxmox API token ID, for example user@realm!tokenid." : null;
        // UpdateWebsiteNodeUi also writes this tooltip, so for website and application nodes the
        // text left showing depends on which of the two methods runs last.
        GeneralHostnameBox.ToolTip = isProxmoxHost ? "Proxmox API hostname or URL; the default API port is 8006." : null;
    }

    /// <summary>
    /// Switches the host field between URL, hostname and application path. Application nodes hide
    /// the host box and label entirely and show the application panel instead. Website and
    /// application nodes disable the operating system, ping, performance counter and file explorer
    /// controls.
    /// </summary>
    private void UpdateWebsiteNodeUi(NodeType? nodeType)
    {
        var isWebsite = nodeType == NodeType.Website;
        var isApplication = nodeType == NodeType.Application;
        GeneralHostnameLabel.Text = isWebsite ? "URL:" : isApplication ? "Application:" : "Hostname:";
        GeneralHostnameBox.ToolTip = isWebsite
            ? "Full website URL, including http:// or https:// and any path."
            : isApplication
                ? "Application executable path. Use Browse to select an executable."
                : nodeType is NodeType.ProxmoxVECluster or NodeType.ProxmoxVEHostNode or NodeType.ProxmoxVEGuest
                    ? "Proxmox API hostname or URL; the default API port is 8006."
                    : null;
        ApplicationPropertiesPanel.Visibility = isApplication ? Visibility.Visible : Visibility.Collapsed;
        // The operating system selector is hidden through its containing panel, and only when that
        // parent is a UIElement; otherwise nothing is hidden.
        if (OperatingSystemComboBox.Parent is UIElement operatingSystemPanel)
        {
            operatingSystemPanel.Visibility = isApplication ? Visibility.Collapsed : Visibility.Visible;
        }
        GeneralHostnameBox.Visibility = isApplication ? Visibility.Collapsed : Visibility.Visible;
        GeneralHostnameLabel.Visibility = isApplication ? Visibility.Collapsed : Visibility.Visible;
        OperatingSystemComboBox.IsEnabled = !isWebsite && !isApplication;
        HostPingMonitorCheckBox.IsEnabled = !isWebsite && !isApplication;
        LivePerformanceCountersCheckBox.IsEnabled = !isWebsite && !isApplication;
        EnableFileExplorerCheckBox.IsEnabled = !isWebsite && !isApplication;
        BrowserServerOptionsPanel.Visibility = isWebsite || isApplication ? Visibility.Collapsed : Visibility.Visible;
        BrowserWebsiteUrlText.Visibility = isWebsite ? Visibility.Visible : Visibility.Collapsed;
        // A website node forces the browser connection type and makes it the default, then
        // refreshes the option panels so they match that choice.
        if (isWebsite)
        {
            ConnectionTypeBrowserCheckBox.IsChecked = true;
            _defaultConnectionType = ConnectionType.Browser;
            UpdateConnectionOptionsPanels();
        }
    }

    /// <summary>
    /// A cancelled dialog leaves the form untouched. The loading flag is raised around the text
    /// assignment so ApplicationPathChanged ignores it, and the icon is extracted once here
    /// instead.
    /// </summary>
    private void BrowseApplicationClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select application",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _isLoadingConnectionSettings = true;
        ApplicationPathBox.Text = dialog.FileName;
        _isLoadingConnectionSettings = false;
        if (_selectedTarget is not null)
        {
            SetExtractedApplicationIcon(_selectedTarget, dialog.FileName);
            UpdateTargetIconOptions(_selectedTarget);
        }
    }

    /// <summary>
    /// Only a path to an existing file triggers extraction, so a partial path being typed does
    /// nothing.
    /// </summary>
    private void ApplicationPathChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoadingConnectionSettings || _selectedTarget is null || !File.Exists(ApplicationPathBox.Text))
        {
            return;
        }

        SetExtractedApplicationIcon(_selectedTarget, ApplicationPathBox.Text);
        UpdateTargetIconOptions(_selectedTarget);
    }

    /// <summary>
    /// Extracts the executable's associated icon, saves it as a PNG in a per-user folder under
    /// local application data, reads the file back and stores it as base64 on the target. The icon
    /// path and icon data fields are set together or cleared together: a missing icon, an oversized
    /// file or any exception clears both.
    /// </summary>
    private static void SetExtractedApplicationIcon(MonitoringTarget target, string executablePath)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
            if (icon is null)
            {
                target.ExtractedApplicationIconPath = null;
                target.ExtractedApplicationIconData = null;
                return;
            }

            var iconFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraLin", "ApplicationIcons");
            Directory.CreateDirectory(iconFolder);
            // The file name is the first 24 hex characters (12 bytes) of the SHA-256 of the UTF-8
            // path. The same executable path therefore always maps to the same file, and saving
            // again overwrites it.
            var iconPath = Path.Combine(iconFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(executablePath))).Substring(0, 24) + ".png");
            using (var bitmap = icon.ToBitmap())
            {
                bitmap.Save(iconPath, System.Drawing.Imaging.ImageFormat.Png);
                var iconBytes = File.ReadAllBytes(iconPath);
                // Icons larger than 256 KiB (262,144 bytes) are not kept on the target.
                if (iconBytes.Length > 256 * 1024)
                {
                    target.ExtractedApplicationIconPath = null;
                    target.ExtractedApplicationIconData = null;
                    return;
                }
                target.ExtractedApplicationIconPath = iconPath;
                target.ExtractedApplicationIconData = Convert.ToBase64String(iconBytes);
            }
        }
        catch
        {
            target.ExtractedApplicationIconPath = null;
            target.ExtractedApplicationIconData = null;
        }
    }

    /// <summary>
    /// Rebuilds the cached icon file from base64 data stored with the target. If the data is
    /// rejected or fails to decode or write, both fields are cleared. For an application node whose
    /// executable still exists, the icon is then extracted again from that executable.
    /// </summary>
    private static void RestoreApplicationIcon(MonitoringTarget target, string iconData)
    {
        try
        {
            // The length of the text is checked before decoding, so oversized data is never
            // decoded.
            if (!string.IsNullOrWhiteSpace(iconData) && iconData.Length <= 350000)
            {
                var iconBytes = Convert.FromBase64String(iconData);
                // The decoded bytes must fit the same 256 KiB cap used on extraction and begin
                // with a fixed eight-byte signature.
                if (iconBytes.Length <= 256 * 1024 && iconBytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
                {
                    var iconFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraLin", "ApplicationIcons");
                    Directory.CreateDirectory(iconFolder);
                    // Unlike SetExtractedApplicationIcon, the file name is hashed from the image
                    // bytes rather than the path, so identical icons share one file.
                    var iconPath = Path.Combine(iconFolder, Convert.ToHexString(SHA256.HashData(iconBytes)).Substring(0, 24) + ".png");
                    File.WriteAllBytes(iconPath, iconBytes);
                    target.ExtractedApplicationIconData = iconData;
                    target.ExtractedApplicationIconPath = iconPath;
                    return;
                }
            }
        }
        catch (FormatException) { }
        catch (IOException) { }
        target.ExtractedApplicationIconData = null;
        target.ExtractedApplicationIconPath = null;
        if (target.NodeType == NodeType.Application && File.Exists(target.ApplicationPath))
        {
            SetExtractedApplicationIcon(target, target.ApplicationPath);
        }
    }

    /// <summary>
    /// The chosen icon is written to the target immediately, without waiting for Save, except while
    /// the form is being loaded.
    /// </summary>
    private void TargetIconChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isLoadingConnectionSettings && _selectedTarget is not null && TargetIconComboBox.SelectedValue is TargetIcon icon)
        {
            _selectedTarget.Icon = icon;
        }
    }

    /// <summary>
    /// Reacts only when the user picks an operating system different from the target's current one.
    /// Windows ticks RDS and Linux ticks SSH; any other value leaves the connection type alone. The
    /// target's own operating system changes only on Save.
    /// </summary>
    private void GeneralOperatingSystemChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingConnectionSettings ||
            _selectedTarget is null ||
            OperatingSystemComboBox.SelectedItem is not HostOperatingSystem operatingSystem ||
            operatingSystem == _selectedTarget.OperatingSystem)
        {
            return;
        }

        switch (operatingSystem)
        {
            case HostOperatingSystem.Windows:
                ConnectionTypeRdsCheckBox.IsChecked = true;
                break;
            case HostOperatingSystem.Linux:
                ConnectionTypeSshCheckBox.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// Saves either a group or a host. Every validation failure writes to StatusText and returns
    /// before the target or the store is changed.
    /// </summary>
    private async void SaveGeneralSettingsClick(object sender, RoutedEventArgs e)
    {
        if (_selectedTarget is not { } target)
        {
            return;
        }
        // Nodes, Guests and Docker folders are built from discovery, not stored.
        if (target.IsProtectedClusterFolder)
        {
            StatusText.Text = "Cluster folders are managed automatically.";
            return;
        }

        var name = GeneralDisplayNameBox.Text.Trim();
        var description = GeneralDescriptionBox.Text.Trim();
        // Groups need a non-blank name, which is enforced silently. The name must also not be
        // reserved and must be unique among its siblings.
        if (target.IsGroup)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (IsReservedGroupName(name))
            {
                StatusText.Text = "The group names 'Credentials' and 'RDS Gateways' are reserved.";
                return;
            }
            var credentialPolicy = GetSelectedCredentialPolicy();
            var credentialName = CredentialNameComboBox.SelectedItem as string;
            // A target with no owning collection is treated as top level, so its siblings are
            // _targets.
            var siblings = FindOwningCollection(_targets, target) ?? _targets;
            if (IsNameTaken(siblings, name, target))
            {
                StatusText.Text = $"An item named '{name}' already exists at this level.";
                return;
            }
            var subnetCidr = target.SubnetCidr;
            // A CIDR typed for a plain group makes it a subnet.
            if (target.IsSubnet || !string.IsNullOrWhiteSpace(SubnetCidrBox.Text))
            {
                // An unparsable CIDR stops the save and shows the parser's message; a valid one is
                // stored in its normalised string form.
                if (!IpSubnet.TryParse(SubnetCidrBox.Text, out var subnet, out var subnetError))
                {
                    StatusText.Text = subnetError;
                    return;
                }
                subnetCidr = subnet.ToString();
                // A scan running over this subnet is cancelled when its range is saved again.
                if (ReferenceEquals(_scanningSubnet, target))
                {
                    _subnetScanCancellation?.Cancel();
                }
            }
            // The favorite key is captured before the rename so favorites stored under the old
            // path can be moved to the new one.
            var originalGroupFavoriteKey = GetTerminalSessionKey(target);
            if (_keepass.IsOpen)
            {
                // A failed write leaves the group as it was and is reported, not thrown out of
                // this handler.
                try
                {
                    if (!string.Equals(name, target.Name, StringComparison.Ordinal))
                    {
                        // The rename happens before the upsert so the upsert addresses the group
                        // under its new name.
                        _keepass.RenameGroup(target.ParentPath, target.Name, name);
                        target.Name = name;
                    }
                    _keepass.UpsertGroup(target.ParentPath, name, credentialPolicy, credentialName,
                        subnetCidr, description);
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Could not save '{target.Name}': {ex.Message}";
                    return;
                }
            }
            // Without an open store, the in-memory group is still renamed and updated.
            target.Name = name;
            if (!string.Equals(originalGroupFavoriteKey, GetTerminalSessionKey(target), StringComparison.OrdinalIgnoreCase))
            {
                UpdateFavoriteReferencePaths(originalGroupFavoriteKey, GetTerminalSessionKey(target));
            }
            target.Description = description;
            target.SubnetCidr = subnetCidr;
            // Descendant paths are rebuilt from the parent path plus the new name; for example,
            // parent ["Sites"] and name "Lab" gives ["Sites", "Lab"].
            UpdateDescendantPaths(target, target.ParentPath.Append(name).ToArray());
            LoadSubnetProperties(target);
            target.CredentialPolicy = credentialPolicy;
            target.CredentialName = credentialName;
            // Only SharedCredential resolves a credential from the store; any other policy leaves
            // the group without one.
            target.Credential = credentialPolicy == CredentialPolicy.SharedCredential
                ? _keepass.FindCredential(credentialName) : null;
            BuildFavoriteTree();
            SaveFavoriteGrids();
            StatusText.Text = $"Saved general settings for group '{target.Name}'.";
            return;
        }
        if (NodeTypeComboBox.SelectedItem is not NodeType nodeType ||
            OperatingSystemComboBox.SelectedItem is not HostOperatingSystem operatingSystem)
        {
            return;
        }
        var applicationPath = ApplicationPathBox.Text.Trim();
        var applicationArguments = ApplicationArgumentsBox.Text;
        // For application nodes, the application path doubles as the host name, so the
        // required-field check covers it too.
        var hostName = nodeType == NodeType.Application ? applicationPath : GeneralHostnameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(hostName))
        {
            StatusText.Text = nodeType == NodeType.Application
                ? "Display name and application path are required."
                : nodeType == NodeType.Website ? "Display name and website URL are required." : "Display name and hostname are required.";
            return;
        }
        if (nodeType == NodeType.Application && !File.Exists(applicationPath))
        {
            StatusText.Text = "Select an existing application executable.";
            return;
        }
        if (nodeType == NodeType.Website &&
            (!Uri.TryCreate(hostName, UriKind.Absolute, out var websiteUri) ||
             (websiteUri.Scheme != Uri.UriSchemeHttp && websiteUri.Scheme != Uri.UriSchemeHttps) ||
             string.IsNullOrWhiteSpace(websiteUri.Host) || !string.IsNullOrEmpty(websiteUri.UserInfo)))
        {
            StatusText.Text = "Enter a full website URL beginning with http:// or https://, without embedded credentials.";
            return;
        }

        // Hosts may not use the reserved group names either, and must be unique among their
        // siblings.
        if (!target.IsGroup && IsReservedGroupName(name))
        {
            StatusText.Text = "The host names 'Credentials' and 'RDS Gateways' are reserved.";
            return;
        }
        if (IsNameTaken(FindOwningCollection(_targets, target) ?? _targets, name, target))
        {
            StatusText.Text = $"An item named '{name}' already exists at this level.";
            return;
        }

        target.NodeType = nodeType;
        // The ping box may have been ticked while the old node type refused it.
        target.PingMonitorEnabled = HostPingMonitorCheckBox.IsChecked == true;
        target.Description = description;
        // A disabled checkbox can still be checked, so the node type decides first: website and
        // application nodes never get the file explorer.
        target.EnableFileExplorer = nodeType is not (NodeType.Website or NodeType.Application) && EnableFileExplorerCheckBox.IsChecked == true;
        // Untrusted certificates are allowed only for the three Proxmox node types.
        target.AllowUntrustedCertificate = (nodeType is NodeType.ProxmoxVECluster or NodeType.ProxmoxVEHostNode or NodeType.ProxmoxVEGuest) && AllowUntrustedProxmoxCertificateCheckBox.IsChecked == true;
        // When no icon is selected, the default icon for the node type is used.
        target.Icon = TargetIconComboBox.SelectedValue is TargetIcon icon ? icon : TargetIconDefaults.ForNodeType(nodeType);
        target.OperatingSystem = operatingSystem;
        target.HostName = hostName;
        // Non-application nodes keep their previous application path and arguments, so switching
        // the type back finds them again.
        target.ApplicationPath = nodeType == NodeType.Application ? applicationPath : target.ApplicationPath;
        target.ApplicationArguments = nodeType == NodeType.Application ? applicationArguments : target.ApplicationArguments;
        // The icon is extracted again on every save so the stored icon data matches the saved
        // path.
        if (nodeType == NodeType.Application)
        {
            SetExtractedApplicationIcon(target, applicationPath);
            UpdateTargetIconOptions(target);
        }
        target.CredentialPolicy = GetSelectedCredentialPolicy();
        target.CredentialName = CredentialNameComboBox.SelectedItem as string;
        target.GatewayName = GatewayNameComboBox.SelectedItem is string gateway && !string.Equals(gateway, NoGatewayConfigured, StringComparison.Ordinal) ? gateway : null;
        // HostCredentials builds a credential from the form, or none if the user name is blank.
        // SharedCredential looks one up by name, and any other policy inherits from the parent
        // path.
        target.Credential = target.CredentialPolicy == CredentialPolicy.HostCredentials
            ? (string.IsNullOrWhiteSpace(GeneralUserNameBox.Text)
                ? null
                : TargetCredential.FromPlainText(GeneralUserNameBox.Text.Trim(), GeneralPasswordBox.Password))
            : target.CredentialPolicy == CredentialPolicy.SharedCredential
                ? _keepass.FindCredential(target.CredentialName)
                : ResolveInheritedCredential(target.ParentPath);
        // Captured before any rename; name holds the new value and originalName the one stored so
        // far.
        var originalName = target.Name;
        var originalFavoriteKey = GetTerminalSessionKey(target);
        if (_keepass.IsOpen)
        {
            try
            {
                if (!string.Equals(name, originalName, StringComparison.Ordinal))
                {
                    _keepass.RenameTarget(target.ParentPath, originalName, name);
                    target.Name = name;
                }
                // The node type is mapped to HostType by enum name, and a node type without a
                // same-named HostType is saved as Generic.
                _keepass.UpsertTarget(target.ParentPath, name, target.Kind,
                    target.CredentialName, target.GatewayName, operatingSystem,
                    Enum.TryParse(nodeType.ToString(), out HostType hostType) ? hostType : HostType.Generic,
                    GeneralUserNameBox.Text.Trim(), GeneralPasswordBox.Password, hostName,
                    target.CredentialPolicy, target.Icon, target.OwnerNode, target.VirtualMachineState, target.AllowUntrustedCertificate, target.ProxmoxVmId, target.ProxmoxVmType, target.PingMonitorEnabled, target.LivePerformanceCountersEnabled, description,
                    target.EnableFileExplorer, target.ApplicationPath, target.ApplicationArguments, target.ExtractedApplicationIconData);
                // Connection settings are written under the new name, after the rename has taken
                // effect.
                _keepass.SaveConnectionSettings(target.ParentPath, name, BuildConnectionSettingsFromForm());
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not save '{target.Name}': {ex.Message}";
                return;
            }
        }
        else
        {
            target.Name = name;
        }
        // Favorites and descendant paths are moved only when the name actually changed.
        if (!string.Equals(originalName, target.Name, StringComparison.Ordinal))
        {
            UpdateFavoriteReferencePaths(originalFavoriteKey, GetTerminalSessionKey(target));
            // A cluster's or host's folders carry its name in their paths.
            UpdateDescendantPaths(target, target.ParentPath.Append(target.Name).ToArray());
        }
        target.MarkUpdated(DateTime.Now);
        EnsureDockerFolders(target);
        UpdateGeneralTimestampFields(target);
        BuildFavoriteTree();
        SaveFavoriteGrids();
        StatusText.Text = $"Saved general settings for '{target.Name}'.";
        FilesTabItem.Visibility = target.EnableFileExplorer ? Visibility.Visible : Visibility.Collapsed;
        // With the file explorer off, the remote file request version is incremented, the listing
        // and its status are cleared, and the Files tab is left if it was selected.
        if (!target.EnableFileExplorer)
        {
            _remoteFilesRequestVersion++;
            RemoteFilesList.ItemsSource = null;
            RemoteFilesStatusText.Text = string.Empty;
            if (ReferenceEquals(RightPaneTabControl.SelectedItem, FilesTabItem))
            {
                RightPaneTabControl.SelectedItem = PropertiesTabItem;
            }
        }
        // Ping monitoring and the performance tab are refreshed to reflect the flags just saved.
        RestartPingMonitoring();
        UpdatePerformanceTabVisibility();
        // Discovery is started without awaiting, so the handler returns while it runs; only the
        // status text announces it.
        if (target.HostType == HostType.HyperVCluster)
        {
            StatusText.Text = $"Discovering nodes for {target.Name}...";
            _ = DiscoverClustersInBackgroundAsync([target]);
        }
        else if (target.HostType == HostType.ProxmoxVECluster)
        {
            StatusText.Text = $"Discovering Proxmox nodes for {target.Name}...";
            _ = DiscoverClustersInBackgroundAsync([target]);
        }
        else if (IsStandaloneHyperVHost(target))
            _ = DiscoverStandaloneHyperVGuestsAsync(target);
        else if (IsStandaloneProxmoxHost(target))
            _ = DiscoverStandaloneProxmoxGuestsAsync(target);
    }

    /// <summary>
    /// For a guest under a "Guests" folder, the cluster path is the parent path without that last
    /// segment; for example, ["DC", "C1", "Guests"] becomes ["DC", "C1"]. If no cluster is found
    /// there, the owner node name is returned as stored.
    /// </summary>
    private string ResolveClusterNodeHostNameFromTarget(MonitoringTarget target)
    {
        if (string.IsNullOrWhiteSpace(target.OwnerNode)) return target.OwnerNode!;
        var clusterPath = target.ParentPath.Count > 0 && string.Equals(target.ParentPath[^1], "Guests", StringComparison.OrdinalIgnoreCase) ? target.ParentPath.Take(target.ParentPath.Count - 1).ToArray() : target.ParentPath;
        MonitoringTarget? cluster = FindTargetByPath(clusterPath);
        if (cluster is not null)
        {
            return ResolveClusterNodeHostName(cluster, target.OwnerNode!);
        }
        return target.OwnerNode!;
    }

    private static async Task SaveTermsrvCredentialAsync(string host, TargetCredential credential)
    {
        // Any existing TERMSRV entry for the host is deleted before the new one is added. The new
        // one is written through CredWrite, the same generic entry that cmdkey /generic makes, so
        // the password never appears on a command line.
        await RunCmdKeyAsync($"/delete:TERMSRV/{host}");
        // The password is copied into unmanaged UTF-16 memory, which the finally block zeroes and
        // frees whether CredWrite succeeds or throws.
        var password = Marshal.SecureStringToCoTaskMemUnicode(credential.Password);
        try
        {
            var entry = new NativeCredential
            {
                Type = 1, // CRED_TYPE_GENERIC
                TargetName = $"TERMSRV/{host}",
                CredentialBlobSize = credential.Password.Length * 2,
                CredentialBlob = password,
                Persist = 2, // CRED_PERSIST_LOCAL_MACHINE
                UserName = credential.UserName,
            };
            CredWrite(ref entry, 0);
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUnicode(password);
        }
    }

    /// <summary>
    /// Binds the Unicode CredWriteW entry point, so the strings in NativeCredential are marshalled
    /// as UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);

    /// <summary>
    /// Mirrors the native CREDENTIAL structure field for field and in order; a reordered or missing
    /// field would misalign everything CredWrite reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// Runs cmdkey with no window and waits for it to exit. If no process is started, it returns at
    /// once.
    /// </summary>
    private static async Task RunCmdKeyAsync(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmdkey.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each argument separately, so the host name needs no manual
            // quoting.
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);
        if (process is not null)
        {
            await process.WaitForExitAsync();
        }
    }

    private static string BuildRdpFile(MonitoringTarget target, RdsGateway? gateway, ConnectionSettings settings)
    {
        // A port of zero or less falls back to 3389.
        var port = settings.RdsPort > 0 ? settings.RdsPort : 3389;
        // The file itself asks for no credential prompt; the credential comes from the stored
        // TERMSRV entry. The client warns before connecting to a server whose identity it can't
        // verify. A null redirection setting counts as enabled, and only an explicit false turns
        // it off.
        var lines = new List<string>
        {
            $"full address:s:{target.ComputerName}:{port}",
            "prompt for credentials:i:0",
            "authentication level:i:2",
            $"session bpp:i:{settings.ColorDepth}",
            $"connect to console:i:{(settings.ConnectToConsoleSession != false ? 1 : 0)}",
            $"redirectprinters:i:{(settings.RedirectPrinters != false ? 1 : 0)}",
            $"redirectclipboard:i:{(settings.RedirectClipboard != false ? 1 : 0)}",
            $"redirectdrives:i:{(settings.RedirectDrives != false ? 1 : 0)}",
            $"redirectsmartcards:i:{(settings.RedirectSmartCards != false ? 1 : 0)}",
            $"redirectcomports:i:{(settings.RedirectPorts != false ? 1 : 0)}",
            $"redirectposdevices:i:{(settings.RedirectPosDevices != false ? 1 : 0)}",
            "devicestoredirect:s:" + (settings.RedirectDevices ? "*" : string.Empty),
        };

        // Auto-expand uses full-screen mode with smart sizing; every other option is windowed with
        // an explicit size, and unknown options fall back to 1024x768.
        if (settings.DesktopSize == DesktopSizeOption.AutoExpandFullScreen)
        {
            lines.Add("screen mode id:i:2");
            lines.Add("smart sizing:i:1");
        }
        else
        {
            var (width, height) = settings.DesktopSize switch
            {
                DesktopSizeOption.Custom => (settings.CustomWidth, settings.CustomHeight),
                DesktopSizeOption.Size640x480 => (640, 480),
                DesktopSizeOption.Size800x600 => (800, 600),
                DesktopSizeOption.Size1024x768 => (1024, 768),
                DesktopSizeOption.Size1152x864 => (1152, 864),
                DesktopSizeOption.Size1280x720 => (1280, 720),
                _ => (1024, 768),
            };

            lines.Add("screen mode id:i:1");
            lines.Add($"desktopwidth:i:{width}");
            lines.Add($"desktopheight:i:{height}");
        }

        // "Automatic" adds no scale line; for example, "125%" becomes 125, and values that do not
        // parse are skipped.
        if (!string.Equals(settings.ScaleFactor, "Automatic", StringComparison.OrdinalIgnoreCase))
        {
            var scaleFactor = settings.ScaleFactor.TrimEnd('%');
            if (int.TryParse(scaleFactor, out var percentage))
            {
                lines.Add($"desktopscalefactor:i:{percentage}");
            }
        }

        // Only the user name goes into the file; the password is expected from the stored TERMSRV
        // entry.
        if (target.Credential is not null)
        {
            lines.Add($"username:s:{target.Credential.UserName}");
        }

        if (gateway is not null)
        {
            lines.Add($"gatewayhostname:s:{gateway.HostName}:{gateway.Port}");
            lines.Add("gatewayusagemethod:i:1");
            lines.Add("gatewaycredentialssource:i:0");
            lines.Add("gatewayprofileusagemethod:i:1");
        }

        // Each call writes a distinct file in the temp folder, named after the target plus a
        // hyphen-free GUID, and returns its path to the caller.
        var filePath = Path.Combine(Path.GetTempPath(), $"{target.Name}-{Guid.NewGuid():N}.rdp");
        File.WriteAllLines(filePath, lines);
        return filePath;
    }
}
