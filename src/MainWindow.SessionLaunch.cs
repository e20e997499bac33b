/*
 * Starts RDP, SSH and VNC sessions for a host, either embedded in the terminal pane or handed to
 * an external program. Each launch that may embed first calls RemoveEmbeddedTerminalSession for
 * the host's session key. It then adds the new control, collapsed, to a per-protocol dictionary
 * and to TerminalEmbedContainer. The SSH and VNC handlers check that the dictionary still holds
 * their own control before changing state, so a control that was replaced during an await is
 * ignored. Status text is written only while the session's target is still selected, so messages
 * from another host do not overwrite it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using LorneRo.Controls;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow : Window
{
    private enum DropPosition
    {
        Before = 0,
        Inside = 1,
        After = 2,
    }

    /// <summary>
    /// Stores credentials for the host and for any matching gateway, then either embeds an
    /// EmbeddedRdpControl or opens a built RDP file with mstsc.exe. Exceptions end up in the status
    /// text and do not escape this async void method.
    /// </summary>
    private async void LaunchRdpSession()
    {
        var target = _selectedTarget;
        if (target == null || target.IsGroup)
        {
            TerminalStatusText.Text = "Select a host or cluster before launching a session.";
            return;
        }

        try
        {
            // Settings already set in _launchConnectionSettings take precedence. Otherwise they
            // are loaded from _keepass by parent path and name when it is open, or default
            // settings are used.
            var settings = _launchConnectionSettings
                ?? (_keepass.IsOpen ? _keepass.LoadConnectionSettings(target.ParentPath, target.Name) : new ConnectionSettings());
            RdsGateway? gateway = null;
            if (!string.IsNullOrWhiteSpace(target.GatewayName))
            {
                // Gateway names match case-insensitively. A name with no match leaves gateway
                // null, so the session connects directly.
                gateway = _gateways.FirstOrDefault(item => string.Equals(item.Name, target.GatewayName, StringComparison.OrdinalIgnoreCase));
            }

            if (target.Credential != null)
            {
                await SaveTermsrvCredentialAsync(target.ComputerName, target.Credential);
            }

            if (gateway != null)
            {
                // With UseOverrideCredential, the gateway's own named credential is looked up for
                // its host name. Otherwise the target's credential is reused, and a null result
                // stores nothing.
                var gatewayCredential = gateway.UseOverrideCredential
                    ? _keepass.FindCredential(gateway.DefaultCredentialName, new[] { gateway.HostName })
                    : target.Credential;
                if (gatewayCredential != null)
                {
                    await SaveTermsrvCredentialAsync(gateway.HostName, gatewayCredential);
                }
            }

            if (settings.EmbedInPane)
            {
                var sessionKey = GetTerminalSessionKey(target);
                // Any earlier session under the same key is removed first, so the new control
                // takes its place in _embeddedRdpSessions.
                RemoveEmbeddedTerminalSession(sessionKey);
                var rdpControl = new EmbeddedRdpControl { Visibility = Visibility.Collapsed };
                rdpControl.StatusChanged += (_, status) =>
                {
                    if (_selectedTarget == target)
                    {
                        TerminalStatusText.Text = status;
                    }
                };
                rdpControl.SessionClosed += (_, _) => CloseEmbeddedRdpSession(target, sessionKey, rdpControl);
                _embeddedRdpSessions.Add(sessionKey, rdpControl);
                // The connected state is set to true before Connect is called, whereas SSH sets it
                // only after the connect result.
                UpdateTargetTerminalConnectionState(sessionKey, true);
                TerminalEmbedContainer.Children.Add(rdpControl);
                // The favorite grid tiles are rebuilt to include the new control only when the
                // grid tab is showing and this key is either in the selected grid or matches the
                // selected favorite host.
                if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem)
                {
                    var inGrid = _selectedFavoriteGrid?.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase) ?? false;
                    if (inGrid || _selectedFavoriteHost != null && string.Equals(GetTerminalSessionKey(_selectedFavoriteHost), sessionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        RefreshFavoriteGridTiles();
                    }
                }

                // Connect is called without await. Progress and closing come back through
                // StatusChanged and SessionClosed.
                rdpControl.Connect(target.ComputerName, settings.RdsPort, target.Credential?.UserName);
                if (_selectedTarget == target)
                {
                    ShowTerminalSession(target);
                }
                return;
            }

            // The file path is wrapped in quotes so that a path containing spaces reaches
            // mstsc.exe as one argument.
            var rdpFile = BuildRdpFile(target, gateway, settings);
            Process.Start(new ProcessStartInfo
            {
                FileName = "mstsc.exe",
                Arguments = "\"" + rdpFile + "\"",
                UseShellExecute = true
            });
            TerminalStatusText.Text = gateway != null
                ? $"RDP session launched for {target.ComputerName} via gateway {gateway.Name}."
                : "RDP session launched for " + target.ComputerName + ".";
        }
        catch (Exception ex)
        {
            TerminalStatusText.Text = "Could not launch RDP session: " + ex.Message;
        }
    }

    /// <summary>
    /// Uses the same selection check as RDP, but refreshes the effective credential first. The
    /// external path tries, in order, a configured SSH executable, then the plink executable with a
    /// stored credential, then ssh.exe.
    /// </summary>
    private async void LaunchSshSession()
    {
        var target = _selectedTarget;
        if (target == null || target.IsGroup)
        {
            TerminalStatusText.Text = "Select a host or cluster before launching a session.";
            return;
        }

        RefreshEffectiveCredential(target);
        try
        {
            var settings = _launchConnectionSettings ?? GetTargetConnectionSettings(target);
            if (settings.EmbedInPane)
            {
                // The embedded terminal needs a password, so without a credential nothing is
                // created and any existing session is left in place.
                if (target.Credential == null)
                {
                    TerminalStatusText.Text = "Assign a credential to " + target.ComputerName + " to use the embedded SSH terminal.";
                    return;
                }

                var sessionKey = GetTerminalSessionKey(target);
                RemoveEmbeddedTerminalSession(sessionKey);
                var terminal = new SshTerminalControl();
                terminal.StatusChanged += (_, status) =>
                {
                    if (_selectedTarget == target)
                    {
                        TerminalStatusText.Text = status;
                    }
                };
                terminal.SessionClosed += (_, _) =>
                {
                    // A closed event from a terminal that has since been replaced under the same
                    // key is ignored.
                    if (_sshTerminalSessions.GetValueOrDefault(sessionKey) == terminal)
                    {
                        HandleSshSessionClosed(sessionKey, target);
                    }
                };
                // Typed input is passed to BroadcastFavoriteGridInput together with this session
                // key and the source control.
                terminal.InputSent += (source, data) => BroadcastFavoriteGridInput(sessionKey, source, data);
                _sshTerminalSessions.Add(sessionKey, terminal);
                terminal.Visibility = Visibility.Collapsed;
                TerminalEmbedContainer.Children.Add(terminal);
                if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem)
                {
                    var inGrid = _selectedFavoriteGrid?.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase) ?? false;
                    if (inGrid || _selectedFavoriteHost != null && string.Equals(GetTerminalSessionKey(_selectedFavoriteHost), sessionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        RefreshFavoriteGridTiles();
                    }
                }

                ShowTerminalSession(target);
                TerminalStatusText.Text = "Connecting to " + target.ComputerName + " via SSH...";
                var connected = await terminal.ConnectAsync(target.ComputerName, settings.SshPort, target.Credential.UserName, target.Credential.GetPlainText(), null);
                // If another launch or a close replaced or removed this terminal during the await,
                // the result is dropped.
                if (_sshTerminalSessions.GetValueOrDefault(sessionKey) != terminal)
                {
                    return;
                }

                UpdateTargetTerminalConnectionState(sessionKey, connected);
                UpdateFavoriteGridBroadcastInputAvailability();
                if (!connected)
                {
                    // After a failed connect the control is removed, so no unconnected terminal
                    // stays under the key.
                    RemoveEmbeddedTerminalSession(sessionKey);
                }

                if (_selectedTarget == target)
                {
                    if (connected)
                    {
                        TerminalStatusText.Text = "SSH connected to " + target.ComputerName + ".";
                    }

                    UpdateConnectButton(target);
                }

                return;
            }

            // A configured executable path wins over the plink and ssh.exe options. Its argument
            // template is expanded with the target and port, and GetDefaultSshArguments for that
            // executable is also passed in.
            if (!string.IsNullOrWhiteSpace(_settings.Ssh.ExecutablePath))
            {
                var externalArguments = ExpandExternalTerminalArguments(_settings.Ssh.ArgumentsTemplate, target, settings.SshPort, GetDefaultSshArguments(_settings.Ssh.ExecutablePath));
                LaunchExternalTerminal(_settings.Ssh.ExecutablePath, externalArguments, "SSH session launched for " + target.ComputerName + ".");
                return;
            }

            var plinkPath = FindPlinkExecutable();
            string fileName;
            string arguments;
            string status;
            // Stored credentials are passed only when both the plink executable and a credential
            // exist. Double quotes in the password are escaped so it stays one quoted argument:
            // for example, a"b becomes -pw "a\"b".
            if (plinkPath != null && target.Credential != null)
            {
                var userName = target.Credential.UserName;
                var password = target.Credential.GetPlainText();
                fileName = plinkPath;
                arguments = $"-ssh -pw \"{password.Replace("\"", "\\\"", StringComparison.Ordinal)}\" -P {settings.SshPort} {userName}@{target.ComputerName}";
                status = "SSH session launched for " + target.ComputerName + " using stored credentials.";
            }
            else
            {
                // ssh.exe gets only the port and user@host, or just the host when there is no
                // credential, and the status text tells the user how to get the password passed
                // automatically.
                var destination = target.Credential != null ? target.Credential.UserName + "@" + target.ComputerName : target.ComputerName;
                fileName = "ssh.exe";
                arguments = $"-p {settings.SshPort} {destination}";
                status = target.Credential == null
                    ? "SSH session launched for " + target.ComputerName + ". Assign a credential and install PuTTY's plink.exe to pass the password automatically."
                    : "SSH session launched for " + target.ComputerName + ". Install PuTTY's plink.exe to pass the password automatically.";
            }

            LaunchConsoleSession(fileName, arguments, status);
        }
        catch (Exception ex)
        {
            TerminalStatusText.Text = "Could not launch SSH session: " + ex.Message;
        }
    }

    /// <summary>
    /// The target and settings come from the caller. The existing session under the key is removed
    /// even when the external viewer is chosen.
    /// </summary>
    private async void LaunchVncSession(MonitoringTarget target, ConnectionSettings settings)
    {
        var sessionKey = GetTerminalSessionKey(target);
        RemoveEmbeddedTerminalSession(sessionKey);
        if (settings.VncUseExternalViewer)
        {
            LaunchExternalVnc(target, settings);
            return;
        }

        var terminal = new EmbeddedVncControl { Visibility = Visibility.Collapsed };
        // The embedded control can switch to the external viewer, using the same target and
        // settings.
        terminal.ExternalViewerRequested += (_, _) => LaunchExternalVnc(target, settings);
        // Only the control currently stored for the key is torn down. The pane and connect button
        // change only if its target is still selected.
        terminal.SessionClosed += (_, _) =>
        {
            if (_embeddedVncSessions.GetValueOrDefault(sessionKey) == terminal)
            {
                RemoveEmbeddedTerminalSession(sessionKey);
                if (_selectedTarget == target)
                {
                    TerminalEmbedBorder.Visibility = Visibility.Collapsed;
                    UpdateConnectButton(target);
                }
            }
        };
        _embeddedVncSessions.Add(sessionKey, terminal);
        TerminalEmbedContainer.Children.Add(terminal);
        // Here only membership in the selected grid triggers a tile refresh; the selected favorite
        // host is not checked, as it is for RDP and SSH.
        if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem)
        {
            var inGrid = _selectedFavoriteGrid?.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase) ?? false;
            if (inGrid)
            {
                RefreshFavoriteGridTiles();
            }
        }

        ShowTerminalSession(target);
        try
        {
            // The saved credential is passed only when VncUseSavedPassword is set; otherwise null
            // is passed.
            await terminal.ConnectAsync(target.ComputerName, settings.VncPort, settings.VncUseSavedPassword ? target.Credential : null);
            if (_embeddedVncSessions.GetValueOrDefault(sessionKey) != terminal)
            {
                return;
            }

            // The connected state is read from IsConnected, because the awaited connect gives no
            // result.
            UpdateTargetTerminalConnectionState(sessionKey, terminal.IsConnected);
            if (_selectedTarget == target)
            {
                ShowTerminalSession(target);
            }
        }
        catch (Exception ex)
        {
            if (_embeddedVncSessions.GetValueOrDefault(sessionKey) != terminal)
            {
                return;
            }

            RemoveEmbeddedTerminalSession(sessionKey);
            if (_selectedTarget != target)
            {
                return;
            }

            TerminalEmbedBorder.Visibility = Visibility.Collapsed;
            UpdateConnectButton(target);
            // A cancelled connect shows a short message and does not offer the fallback.
            if (ex is OperationCanceledException)
            {
                TerminalStatusText.Text = "VNC connection canceled.";
                return;
            }

            TerminalStatusText.Text = "Embedded VNC failed: " + ex.Message;
            // Without a configured external viewer the user is only told to set one up. Otherwise
            // a Yes/No prompt offers to launch it.
            if (string.IsNullOrWhiteSpace(_settings.Vnc.ExecutablePath))
            {
                TerminalStatusText.Text += " Configure an external VNC viewer in Settings for fallback.";
                return;
            }

            if (MessageBox.Show(
                    this,
                    "Could not connect to " + target.ComputerName + " with the embedded VNC client.\n\nOpen the configured external viewer instead?",
                    "VNC fallback",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                LaunchExternalVnc(target, settings);
            }
        }
    }
}
