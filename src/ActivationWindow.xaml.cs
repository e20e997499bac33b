/*
 * Dialog that sends the entered license key to ActivationClient.ActivateAsync and sets
 * DialogResult true on success, which the owner reads to refresh its status. Closing the window
 * cancels the pending request through the shared token and sets a flag that stops later code from
 * touching the closed window.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using LorneRo.Services;

namespace LorneRo;

public partial class ActivationWindow
{
    /// <summary>
    /// Set on Closed and checked after the await, so no result or status is written to a window
    /// that has already closed.
    /// </summary>
    private bool closed;
    private readonly CancellationTokenSource cancellation = new();

    public ActivationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LicenseKeyText.Focus();
        Closed += (_, _) => { closed = true; cancellation.Cancel(); };
    }

    private async void ActivateClick(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LicenseKeyText.Text))
        { StatusText.Text = "Enter your license key."; LicenseKeyText.Focus(); return; }
        // Locks input during the request so the key cannot change and a second activation cannot
        // start.
        ActivateButton.IsEnabled = LicenseKeyText.IsEnabled = false;
        StatusText.Text = "Activating...";
        try
        {
            await new ActivationClient().ActivateAsync(LicenseKeyText.Text, cancellation.Token);
            if (!closed) DialogResult = true;
        }
        catch (Exception exception)
        {
            // Failures map to user messages by type, with InvalidOperationException passing the
            // client's text through unchanged.
            if (!closed) StatusText.Text = exception switch
            {
                FileNotFoundException => "The trusted activation public key is missing. Contact your administrator.",
                CryptographicException => "The activation signature could not be verified. Contact your administrator.",
                OperationCanceledException => "Activation timed out. Please try again.",
                HttpRequestException => "Cannot reach the activation server. Check your internet connection.",
                InvalidOperationException => exception.Message,
                _ => "Activation could not be completed. Check device access and local storage permissions."
            };
        }
        finally
        {
            if (!closed) { ActivateButton.IsEnabled = LicenseKeyText.IsEnabled = true; }
        }
    }

    private void CancelClick(object sender, RoutedEventArgs e) => Close();
}
