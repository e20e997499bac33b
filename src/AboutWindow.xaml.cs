using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using LorneRo.Services;

namespace LorneRo;

/// <summary>
/// Interaction logic for AboutWindow.xaml
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Created only when autoClose is set; otherwise it stays null and every closeTimer?.Stop()
    /// call does nothing.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? closeTimer;
    private readonly Action<DateTimeOffset>? _updateCheckCompleted;
    private const string LicenseTerms = """
VelraLin License Terms

Copyright 2026 Obnoren All rights reserved.

VelraLin is licensed, not sold. You may use this software for your internal business purposes. You may not redistribute, modify, reverse engineer, or create derivative works from this software without prior written permission from Obnoren.

This software is provided as-is, without warranties of any kind. To the maximum extent permitted by law, Obnoren is not liable for any indirect, incidental, or consequential damages arising from the use of this software.
""";

    public AboutWindow(
        bool autoClose = false,
        Action<DateTimeOffset>? updateCheckCompleted = null,
        bool hideActivationButtons = false,
        bool checkForUpdate = false,
        bool checkMayUpdateSettings = false)
    {
        InitializeComponent();
        // The callback records the check's time in the settings, so it is kept only for a caller
        // that lets the check update them.
        _updateCheckCompleted = checkMayUpdateSettings ? updateCheckCompleted : null;
        // Caps the window at the screen's work area and lowers MinHeight to match, so the minimum
        // never exceeds the maximum; a work area of 700 with a MinHeight of 800 leaves both at
        // 700.
        MaxHeight = SystemParameters.WorkArea.Height;
        MinHeight = Math.Min(MinHeight, MaxHeight);
        var assembly = Assembly.GetExecutingAssembly();
        // An assembly without a version shows "unknown" rather than failing.
        var version = assembly.GetName().Version?.ToString() ?? "unknown";
        VersionText.Text = $"Version {version}";
        CopyrightText.Text = assembly
            .GetCustomAttribute<AssemblyCopyrightAttribute>()
            ?.Copyright ?? "";
        // Activation status is fetched only after the window is shown, so the constructor never
        // waits on ActivationClient.
        // A startup About checks for an update by itself once the status is shown, through the
        // same path as the button.
        Loaded += async (_, _) =>
        {
            await RefreshStatusAsync();
            if (checkForUpdate)
            {
                // Called directly, so the check runs even when hideActivationButtons has collapsed
                // the button.
                UpdateClick(UpdateButton, new RoutedEventArgs());
            }
        };
        if (hideActivationButtons)
        {
            DeactivateButton.Visibility = Visibility.Collapsed;
            UpdateButton.Visibility = Visibility.Collapsed;
        }

        if (autoClose)
        {
            closeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            closeTimer.Tick += (_, _) =>
            {
                // Stopped before closing so the timer cannot tick again while the window closes.
                closeTimer.Stop();
                Close();
            };
            // A window closed early by the user must not leave the timer running to call Close
            // later.
            Closed += (_, _) => closeTimer.Stop();
            closeTimer.Start();
        }
    }

    private void OkClick(object sender, RoutedEventArgs e) => Close();

    private void LicenseClick(object sender, RoutedEventArgs e) =>
        MessageBox.Show(
            this,
            LicenseTerms,
            "VelraLin License Terms",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

    private async void UpdateClick(object sender, RoutedEventArgs e)
    {
        // Any user action on update cancels auto-close so the result stays visible.
        closeTimer?.Stop();
        UpdateButton.IsEnabled = false;
        // Taken before the request, so the callback receives when the check started, not when it
        // finished.
        var checkedAt = DateTimeOffset.UtcNow;
        ActivationStatusText.Text = "Checking for updates...";
        try
        {
            var result = await UpdateChecker.CheckAsync();
            // Reached only when CheckAsync returns without throwing; a failed check leaves the
            // recorded time unchanged.
            _updateCheckCompleted?.Invoke(checkedAt);
            ActivationStatusText.Text = result.Message;
            // Short-circuits, so the question is asked only when an update is available.
            if (result.UpdateAvailable
                && MessageBox.Show(
                    this,
                    $"{result.Message}\n\nInstall the update now? VelraLin will restart.",
                    "Update available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                UpdateButton.IsEnabled = false;
                ActivationStatusText.Text = "Downloading and verifying the update...";
                await UpdateChecker.InstallUpdateAsync(result);
                // After the install call returns, both this window and the main window are closed,
                // as the prompt's restart notice tells the user.
                Close();
                Application.Current.MainWindow?.Close();
            }
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or InvalidOperationException or
            CryptographicException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or InvalidDataException or OperationCanceledException)
        {
            ActivationStatusText.Text = $"The update could not be installed: {exception.Message}";
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    private async Task RefreshStatusAsync()
    {
        string status;
        try
        {
            status = await new ActivationClient().GetStatusAsync();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or CryptographicException or IOException or
            UnauthorizedAccessException)
        {
            // A missing or bad key file, or an unreadable token, leaves this PC unactivated.
            status = "Free — " + exception.Message;
        }
        ActivationStatusText.Text = status;
        // Case-insensitive prefix test; the "Free — " text from the catch above never matches, so
        // a failed lookup always offers Activate.
        DeactivateButton.Content = status.StartsWith("Activated", StringComparison.OrdinalIgnoreCase)
            ? "Deactivate"
            : "Activate";
    }

    private async void ActivationToggleClick(object sender, RoutedEventArgs e)
    {
        // The caption set by RefreshStatusAsync or DeactivateAsync decides which path runs.
        if (Equals(DeactivateButton.Content, "Deactivate"))
        {
            await DeactivateAsync();
            return;
        }

        closeTimer?.Stop();
        // ShowDialog returns true only when ActivationWindow set DialogResult after a successful
        // activation; cancelling or closing skips the refresh.
        if (new ActivationWindow { Owner = this }.ShowDialog() == true)
            await RefreshStatusAsync();
    }

    private async Task DeactivateAsync()
    {
        closeTimer?.Stop();
        // Declining returns before the button is disabled or the status changes.
        if (MessageBox.Show(
                this,
                "Deactivate this PC now? You can reactivate the same PC at any time while its slot is reserved. Only moving the slot to another PC requires 90 days from this PC's last activation. An internet connection is required.",
                "Deactivate VelraLin",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        DeactivateButton.IsEnabled = false;
        ActivationStatusText.Text = "Deactivating...";
        try
        {
            // No cancellation is requested from here, though the client can still raise
            // OperationCanceledException, which the switch below reports as a timeout.
            await new ActivationClient().DeactivateAsync(CancellationToken.None);
            ActivationStatusText.Text = "This PC is deactivated. You can reactivate it now. Moving its slot to another PC requires 90 days from this PC's last activation.";
            // The caption is switched directly instead of refreshing, so the message just written
            // stays on screen.
            DeactivateButton.Content = "Activate";
        }
        catch (Exception exception)
        {
            // The first matching arm wins, so a derived type such as FileNotFoundException must
            // come before any broader one; InvalidOperationException shows the client's own
            // message.
            ActivationStatusText.Text = exception switch
            {
                FileNotFoundException => "Activation data or trusted public key is missing.",
                CryptographicException => "Activation invalid or expired. Activate this device again before deactivating.",
                HttpRequestException => "Cannot reach the activation server. Deactivation requires an internet connection.",
                OperationCanceledException => "The deactivation request timed out. Check activation status before retrying.",
                InvalidOperationException => exception.Message,
                _ => "Deactivation could not be completed. Check your connection and local storage permissions."
            };
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
        }
    }
}
