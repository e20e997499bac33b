/*
 * Builds the main window's modal prompts in code and fills the metric table for the selected
 * target. ShowSnapshot clears the shared _metricRows collection and refills it from the _snapshots
 * entry keyed by target name. It picks one of three metric layouts, and AddMetric formats each
 * value. Each prompt method creates an owned, fixed-size Window, lays out a StackPanel and blocks
 * in ShowDialog. Each returns null on cancel and otherwise returns the entered text, password,
 * TargetInput or CredentialInput. The master-password and credential prompts check input in their
 * OK handlers and keep the dialog open on failure, and the credential prompt reads stored
 * passwords from _keepass and adds a timed show/hide toggle.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LorneRo.Models;
using LorneRo.Services;
using System;
using System.Linq;
using System.Net.Http;


// In-place Credential dialog with eye-toggle for password visibility.

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the metric table for one target. The rows are cleared before any check, so a group,
    /// or a target with live counters turned off, ends with an empty table rather than rows left
    /// over from the target shown before.
    /// </summary>
    private void ShowSnapshot(MonitoringTarget target)
    {
        _metricRows.Clear();
        if (target.IsGroup)
        {
            return;
        }

        if (!target.LivePerformanceCountersEnabled)
        {
            return;
        }

        // Snapshots are looked up by target name, so a target with no stored sample yet gets a
        // single placeholder row.
        if (!_snapshots.TryGetValue(target.Name, out var snapshot))
        {
            _metricRows.Add(new MetricRow("Status", "Waiting...", "The first sample has not arrived yet."));
            return;
        }

        // An error snapshot replaces all metric rows with status, host, reason and time rows, and
        // snapshot.Error supplies the reason text.
        if (snapshot.HasError)
        {
            _metricRows.Add(new MetricRow("Status", "Unavailable", "Polling remains enabled. Failed requests are retried automatically; an outstanding request is not duplicated."));
            _metricRows.Add(new MetricRow("Target", target.ComputerName, "Host used for performance-counter collection."));
            _metricRows.Add(new MetricRow("Reason", "Collection failed", snapshot.Error));
            _metricRows.Add(new MetricRow("Attempt time", snapshot.Timestamp.ToString("T"), "Local time of the failed sample or outstanding-request warning."));
            return;
        }

        // The Linux check runs before the Proxmox check, so a target whose operating system is
        // Linux takes this layout even if IsProxmoxTarget would also match it.
        if (target.OperatingSystem == HostOperatingSystem.Linux)
        {
            AddMetric("CPU usage", snapshot.CpuPercent, "% CPU time used");
            AddMetric("Memory used", snapshot.MemoryUsedPercent, "% RAM used");
            AddMetric("Available memory", snapshot.AvailableMemoryMb, "MB available RAM");
            AddMetric("Disk latency", snapshot.DiskLatencyMs, "ms; requires iostat on the Linux host");
            AddMetric("Total disk space", snapshot.DiskTotalSpaceGb, "GB on the root filesystem");
            AddMetric("Free disk space", snapshot.DiskFreeSpaceGb, "GB on the root filesystem");
            _metricRows.Add(new MetricRow("Sample time", snapshot.Timestamp.ToString("T"), "Local time on this monitoring application."));
            return;
        }

        // Proxmox targets show capacity (cores, total memory) and throughput instead of the
        // latency and queue counters used in the fallback layout.
        if (IsProxmoxTarget(target))
        {
            AddMetric("CPU usage", snapshot.CpuPercent, "% CPU utilization");
            AddMetric("CPU cores", snapshot.CpuCount, "logical or assigned cores");
            AddMetric("Memory used", snapshot.MemoryUsedPercent, "% memory utilization");
            AddMetric("Available memory", snapshot.AvailableMemoryMb, "MB");
            AddMetric("Total memory", snapshot.TotalMemoryMb, "MB");
            AddMetric("Disk read throughput", snapshot.DiskReadMbps, "Mbps");
            AddMetric("Disk write throughput", snapshot.DiskWriteMbps, "Mbps");
            AddMetric("Network throughput", snapshot.NetworkMbps, "Mbps, inbound and outbound");
            _metricRows.Add(new MetricRow("Sample time", snapshot.Timestamp.ToString("T"), "Local time on this monitoring application."));
            return;
        }

        // Any target that is neither Linux nor Proxmox falls through to this layout, including CSV
        // and CSVFS rows whose values can be null and then show n/a.
        AddMetric("CPU usage", snapshot.CpuPercent, "% processor time");
        AddMetric("Memory used", snapshot.MemoryUsedPercent, "% committed bytes in use");
        AddMetric("Available memory", snapshot.AvailableMemoryMb, "MB");
        AddMetric("Disk read latency", snapshot.DiskReadLatencyMs, "ms");
        AddMetric("Disk write latency", snapshot.DiskWriteLatencyMs, "ms");
        AddMetric("Disk queue", snapshot.DiskQueueLength, "current disk queue length");
        AddMetric("Disk transfers", snapshot.DiskTransfersPerSecond, "transfers/sec");
        AddMetric("Network throughput", snapshot.NetworkMbps, "Mbps, all network interfaces");
        AddMetric("Network output queue", snapshot.NetworkOutputQueue, "packets queued");
        AddMetric("CSV read latency", snapshot.CsvReadLatencyMs, "ms; unavailable when CSV counters are not exposed");
        AddMetric("CSV write latency", snapshot.CsvWriteLatencyMs, "ms; unavailable when CSV counters are not exposed");
        AddMetric("CSVFS direct I/O read queue", snapshot.CsvDirectIoReadQueueLength, "average read queue length");
        AddMetric("CSVFS direct I/O write queue", snapshot.CsvDirectIoWriteQueueLength, "average write queue length");
        // T formats with the current culture's long time pattern, so the text follows the
        // machine's regional settings.
        _metricRows.Add(new MetricRow("Sample time", snapshot.Timestamp.ToString("T"), "Local time on this monitoring application."));
    }

    /// <summary>
    /// Null values render as n/a, and others use N2 (two decimals with group separators), so 1234.5
    /// shows as 1,234.50 under an en-US culture.
    /// </summary>
    private void AddMetric(string name, double? value, string description)
        => _metricRows.Add(new MetricRow(name, value.HasValue ? value.Value.ToString("N2") : "n/a", description));

    /// <summary>
    /// Asks for the master password to unlock an existing database, or to create one. For creation
    /// a confirmation box is added and the window is made taller to fit it. Returns null when the
    /// user skips.
    /// </summary>
    private string? PromptMasterPassword(bool databaseExists)
    {
        var dialog = new Window
        {
            Title = databaseExists ? "Unlock KeePass database" : "Create KeePass database",
            Width = 420,
            Height = databaseExists ? 190 : 245,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var passwordBox = new PasswordBox { Margin = new Thickness(0, 6, 0, 10) };
        // The confirmation box is always created but is added to the panel only when creating, and
        // the OK check compares it only in that case.
        var confirmationBox = new PasswordBox { Margin = new Thickness(0, 6, 0, 10) };
        var ok = new Button { Content = databaseExists ? "Unlock" : "Create", Width = 80, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
        // Skip is the cancel button, so Escape or Skip closes with a non-true result and the
        // method returns null.
        var cancel = new Button { Content = "Skip", Width = 80, IsCancel = true };

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = databaseExists ? "VelraLin master password:" : "Create a VelraLin master password:" });
        panel.Children.Add(passwordBox);
        if (!databaseExists)
        {
            panel.Children.Add(new TextBlock { Text = "Confirm master password:" });
            panel.Children.Add(confirmationBox);
        }

        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        dialog.Content = panel;
        // Focus is requested on Loaded, once the window and its controls are shown.
        dialog.Loaded += (_, _) => passwordBox.Focus();
        ok.Click += (_, _) =>
        {
            // Rejects an empty password and, when creating, a mismatch with the confirmation;
            // DialogResult is left unset, so the dialog stays open for another try.
            if (string.IsNullOrEmpty(passwordBox.Password) || (!databaseExists && passwordBox.Password != confirmationBox.Password))
            {
                MessageBox.Show(dialog, "Enter matching non-empty master passwords.", "KeePass", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            dialog.DialogResult = true;
        };
        return dialog.ShowDialog() == true ? passwordBox.Password : null;
    }

    /// <summary>
    /// Collects a target name plus an optional shared credential and gateway, and optionally an
    /// operating system. The initial values preselect entries when editing.
    /// </summary>
    private TargetInput? PromptTarget(string title, string label, string? initialName = null, string? initialCredential = null, string? initialGateway = null, bool includeOperatingSystem = false)
    {
        var dialog = new Window { Title = title, Width = 380, Height = includeOperatingSystem ? 285 : 210, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var nameBox = new TextBox { Margin = new Thickness(0, 6, 0, 8), Text = initialName ?? string.Empty };
        // Windows is preselected, and it is also what the result carries whenever the
        // operating-system box is not shown.
        var operatingSystemBox = new ComboBox { Margin = new Thickness(0, 6, 0, 10), ItemsSource = Enum.GetValues<HostOperatingSystem>(), SelectedItem = HostOperatingSystem.Windows, IsEditable = false };
        var credentialItems = new List<string> { "(No credential)" };
        // Credential names are listed only while the KeePass store is open; otherwise the list
        // holds just the placeholder entry.
        credentialItems.AddRange(_keepass.IsOpen ? _keepass.GetCredentialNames() : Array.Empty<string>());
        // The placeholder string stands for no credential and is mapped back to null when the
        // result is built.
        var credentialBox = new ComboBox { Margin = new Thickness(0, 6, 0, 10), ItemsSource = credentialItems, IsEditable = false, SelectedItem = string.IsNullOrWhiteSpace(initialCredential) ? "(No credential)" : initialCredential };
        var gatewayItems = new List<string> { NoGatewayConfigured };
        gatewayItems.AddRange(_gateways.Select(gateway => gateway.Name));
        // NoGatewayConfigured plays the same placeholder role for the gateway list, followed by
        // the names from _gateways.
        var gatewayBox = new ComboBox { Margin = new Thickness(0, 6, 0, 10), ItemsSource = gatewayItems, IsEditable = false, SelectedItem = string.IsNullOrWhiteSpace(initialGateway) ? NoGatewayConfigured : initialGateway };
        var ok = new Button { Content = "OK", Width = 75, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
        // OK closes the dialog without any check; a blank name is caught after ShowDialog returns.
        ok.Click += (_, _) => dialog.DialogResult = true;

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(nameBox);
        if (includeOperatingSystem)
        {
            panel.Children.Add(new TextBlock { Text = "Operating system:" });
            panel.Children.Add(operatingSystemBox);
        }
        panel.Children.Add(new TextBlock { Text = "Shared credential (optional):" });
        panel.Children.Add(credentialBox);
        panel.Children.Add(new TextBlock { Text = "RDS gateway (optional):" });
        panel.Children.Add(gatewayBox);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        dialog.Content = panel;
        dialog.Loaded += (_, _) => nameBox.Focus();

        // Cancel and a blank or whitespace-only name both give null, so the caller receives no
        // target.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(nameBox.Text))
        {
            return null;
        }

        // A missing selection and the placeholder both become null, so TargetInput carries either
        // a listed name or null for credential and gateway.
        var credential = credentialBox.SelectedItem?.ToString();
        var gateway = gatewayBox.SelectedItem?.ToString();
        // The name is trimmed, and the operating system falls back to Windows if the selection is
        // not a HostOperatingSystem.
        return new TargetInput(
            nameBox.Text.Trim(),
            string.IsNullOrWhiteSpace(credential) || credential == "(No credential)" ? null : credential,
            string.IsNullOrWhiteSpace(gateway) || gateway == NoGatewayConfigured ? null : gateway,
            operatingSystemBox.SelectedItem is HostOperatingSystem operatingSystem ? operatingSystem : HostOperatingSystem.Windows);
    }

    /// <summary>
    /// One text box; null when the dialog is cancelled.
    /// </summary>
    private string? PromptForText(string title, string label)
    {
        var dialog = new Window { Title = title, Width = 360, Height = 150, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var textBox = new TextBox { Margin = new Thickness(0, 6, 0, 10) };
        var ok = new Button { Content = "OK", Width = 75, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
        // OK closes without a check, so the text is returned as typed, untrimmed and possibly
        // empty.
        ok.Click += (_, _) => dialog.DialogResult = true;
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(textBox);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        dialog.Content = panel;
        dialog.Loaded += (_, _) => textBox.Focus();
        return dialog.ShowDialog() == true ? textBox.Text : null;
    }

    /// <summary>
    /// Adds a new shared credential when existing is null, or edits an existing one whose password
    /// is loaded from _keepass.
    /// </summary>
    private CredentialInput? PromptCredential(CredentialSummary? existing = null)
    {
        var dialog = new Window { Title = existing is null ? "Add shared credential" : $"Edit shared credential - {existing.Name}", Width = 400, Height = 340, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        // The name box is disabled when editing, so an edit returns the existing name, trimmed.
        var nameBox = new TextBox { Margin = new Thickness(0, 6, 0, 8), Text = existing?.Name ?? string.Empty, IsEnabled = existing is null };
        var userBox = new TextBox { Margin = new Thickness(0, 6, 0, 8), Text = existing?.UserName ?? string.Empty };
        // Only the edit case reads the stored password; it fills both password boxes, so the
        // toggle starts from the saved value.
        var password = existing is null ? string.Empty : _keepass.GetCredentialPassword(existing.Name);
        var passwordBox = new PasswordBox { Margin = new Thickness(0, 6, 0, 0), Password = password };
        // The plain text box shares a grid cell with the PasswordBox. Only one of the two is
        // visible at a time, and passwordIsRevealed tracks which one.
        var revealedPasswordBox = new TextBox { Margin = new Thickness(0, 6, 0, 0), Text = password, Visibility = Visibility.Collapsed };
        var revealButton = new Button { Content = "\uE890", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Width = 28, Margin = new Thickness(4, 6, 0, 0), ToolTip = "Show password" };
        // Hides a revealed password five seconds after it was shown or last edited; as a
        // DispatcherTimer it ticks on the UI thread, where the boxes can be touched.
        var passwordHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        var passwordIsRevealed = false;
        // Stops the timer first so it cannot tick again, then returns early if already hidden. The
        // timer and the button can therefore call it in either state.
        void HidePassword()
        {
            passwordHideTimer.Stop();
            if (!passwordIsRevealed) return;
            passwordIsRevealed = false;
            // What was typed while shown stays the password.
            passwordBox.Password = revealedPasswordBox.Text;
            revealedPasswordBox.Visibility = Visibility.Collapsed;
            passwordBox.Visibility = Visibility.Visible;
            revealButton.Content = "\uE890";
            revealButton.ToolTip = "Show password";
        }
        passwordHideTimer.Tick += (_, _) => HidePassword();
        // A click while revealed hides the password. Otherwise the masked value is copied into the
        // text box before the swap, so both boxes hold the same value at the moment of reveal.
        revealButton.Click += (_, _) =>
        {
            if (passwordIsRevealed) { HidePassword(); return; }
            passwordIsRevealed = true;
            revealedPasswordBox.Text = passwordBox.Password;
            passwordBox.Visibility = Visibility.Collapsed;
            revealedPasswordBox.Visibility = Visibility.Visible;
            revealButton.Content = "\uE8F4";
            revealButton.ToolTip = "Hide password";
            // Stop followed by Start restarts the five-second countdown from zero.
            passwordHideTimer.Stop();
            passwordHideTimer.Start();
        };
        // Each edit in the visible text box restarts the countdown, so the password stays shown
        // while the user keeps typing.
        revealedPasswordBox.TextChanged += (_, _) => { if (passwordIsRevealed) passwordHideTimer.Stop(); passwordHideTimer.Start(); };
        // Stopping on Closed keeps the timer from ticking against a closed dialog.
        dialog.Closed += (_, _) => passwordHideTimer.Stop();

        // The star column lets whichever password box is visible fill the row, while the button
        // column takes only its own width.
        var passwordGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(passwordBox, 0);
        Grid.SetColumn(revealedPasswordBox, 0);
        Grid.SetColumn(revealButton, 1);
        passwordGrid.Children.Add(passwordBox);
        passwordGrid.Children.Add(revealedPasswordBox);
        passwordGrid.Children.Add(revealButton);
        var confirmationBox = new PasswordBox { Margin = new Thickness(0, 6, 0, 10) };
        var ok = new Button { Content = "Save", Width = 75, IsDefault = true, Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = "Credential name:" });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "Username:" });
        panel.Children.Add(userBox);
        panel.Children.Add(new TextBlock { Text = "Password:" });
        panel.Children.Add(passwordGrid);
        var confirmationLabel = new TextBlock { Text = "Confirm password:" };
        panel.Children.Add(confirmationLabel);
        panel.Children.Add(confirmationBox);
        // When editing, the confirmation is prefilled and hidden, and the OK check skips the
        // comparison for edits anyway. The created and updated times use the g short date-time
        // format.
        if (existing is not null)
        {
            confirmationBox.Password = password;
            confirmationLabel.Visibility = Visibility.Collapsed;
            confirmationBox.Visibility = Visibility.Collapsed;
            panel.Children.Add(new TextBlock { Text = $"Created: {existing.CreatedAt:g}    Last updated: {existing.LastUpdatedAt:g}", Margin = new Thickness(0, 4, 0, 0), FontStyle = FontStyles.Italic, Foreground = System.Windows.Media.Brushes.Gray });
        }
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        dialog.Content = panel;
        dialog.Loaded += (_, _) => nameBox.Focus();
        ok.Click += (_, _) =>
        {
            // Edits typed while the password is revealed stay in the visible text box until it is
            // hidden again. Whichever box is visible therefore holds the current value.
            var enteredPassword = revealedPasswordBox.Visibility == Visibility.Visible ? revealedPasswordBox.Text : passwordBox.Password;
            // Name and username must be non-blank and the password non-empty (spaces allowed);
            // only a new credential must match its confirmation. On failure DialogResult stays
            // unset and the dialog stays open.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(userBox.Text) || string.IsNullOrEmpty(enteredPassword) || existing is null && enteredPassword != confirmationBox.Password)
            {
                MessageBox.Show(dialog, "Enter a credential name, username, and matching password.", "KeePass", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            dialog.DialogResult = true;
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }
        // Read again after closing, by the same visibility rule as the OK check, because the
        // dialog can close while the password is still revealed. The password is passed untrimmed,
        // unlike name and username.
        var finalPassword = revealedPasswordBox.Visibility == Visibility.Visible ? revealedPasswordBox.Text : passwordBox.Password;
        return new CredentialInput(nameBox.Text.Trim(), userBox.Text.Trim(), finalPassword);
    }
}
