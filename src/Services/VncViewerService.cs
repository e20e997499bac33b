/*
 * Turns a configured external VNC viewer, a host and a port into a ProcessStartInfo that launches
 * the viewer directly. The executable, port and host are validated first. The host is either an IP
 * literal, rewritten in canonical form, or a plain name limited to a small character set. With
 * saved-password forwarding, only one specific viewer file name and the default template are
 * allowed, and two separate arguments are built. Otherwise the template's {host} and {port}
 * placeholders are substituted into a single argument string.
 */
using System.Diagnostics;
using System.IO;
using LorneRo.Models;

namespace LorneRo.Services;

public static class VncViewerService
{
    public const string DefaultArguments = "{host}::{port}";

    /// <summary>Builds an argument list without using shell expansion.</summary>
    public static ProcessStartInfo CreateStartInfo(
        ExternalTerminalSettings viewer,
        string host,
        int port,
        bool useSavedPassword = false,
        TargetCredential? credential = null)
    {
        // Only a fully qualified, existing .exe path passes, so the viewer is never resolved
        // through the search path.
        var executable = viewer.ExecutablePath.Trim();
        if (string.IsNullOrWhiteSpace(executable) ||
            !Path.IsPathFullyQualified(executable) ||
            !File.Exists(executable) ||
            !string.Equals(Path.GetExtension(executable), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Select an installed VNC viewer executable in Settings before connecting.");
        }
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException(
                "VNC port must be between 1 and 65535.", nameof(port));
        }

        host = host.Trim();
        // Brackets are stripped before parsing and re-added for IPv6, so "[::1]" and "::1" on port
        // 5900 both give "[::1]::5900".
        if (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ipAddress))
        {
            host = ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? $"[{ipAddress}]"
                : ipAddress.ToString();
        }
        else if (host.Length == 0 || host.StartsWith('-') ||
                 host.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("Enter a valid VNC server hostname or IP address.", nameof(host));
        }

        var template = string.IsNullOrWhiteSpace(viewer.ArgumentsTemplate)
            ? DefaultArguments
            : viewer.ArgumentsTemplate;

        if (useSavedPassword)
        {
            // Forwarding is limited to one viewer file name and the exact default template, which
            // is the argument shape this branch produces.
            if (!string.Equals(
                    Path.GetFileName(executable),
                    "tvnviewer.exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Saved VNC passwords require TightVNC Viewer (tvnviewer.exe). Disable saved-password forwarding for other viewers.");
            }
            if (!string.Equals(template.Trim(), DefaultArguments, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "For saved-password forwarding, leave VNC arguments blank or use {host}::{port} in Settings.");
            }
            // An empty stored password is refused here, before any plain text is read.
            if (credential is null || credential.Password.Length == 0)
            {
                throw new InvalidOperationException(
                    "Assign a saved VNC password in the host's General properties before enabling password forwarding.");
            }

            var password = credential.GetPlainText();
            if (password.Any(char.IsControl))
            {
                throw new InvalidOperationException(
                    "The saved VNC password contains unsupported control characters. Authenticate directly in the viewer.");
            }

            // ArgumentList passes the address and the "-password=" argument as separate entries,
            // each quoted on its own rather than joined into one string.
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add($"{host}::{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            startInfo.ArgumentList.Add("-password=" + password);
            return startInfo;
        }

        // The placeholders match case-insensitively, so "{HOST}" is replaced just like "{host}".
        var arguments = template
            .Replace("{host}", host, StringComparison.OrdinalIgnoreCase)
            .Replace("{port}", port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                     StringComparison.OrdinalIgnoreCase);
        // Any brace left after substitution means an unknown placeholder, and a control character
        // is refused in the raw argument string.
        if (arguments.Any(c => c is '{' or '}') || arguments.Any(char.IsControl))
        {
            throw new ArgumentException(
                "VNC arguments support only {host} and {port}. Enter credentials in the viewer, not in command-line arguments.");
        }
        return new ProcessStartInfo { FileName = executable, Arguments = arguments, UseShellExecute = false };
    }
}
