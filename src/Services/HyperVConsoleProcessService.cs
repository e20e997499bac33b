using System.Buffers.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Opens a Hyper-V VM console outside the main window: this program started again as a separate
/// console window (<c>--hyperv-console &lt;request&gt;</c>), or VMConnect. With a management
/// credential the viewer runs under a network-only logon of it (as <c>runas /netonly</c>), so it
/// reaches the host as that account while staying the local user; the password goes only to that
/// logon, never onto a command line.
/// </summary>
public static class HyperVConsoleProcessService
{
    /// <summary>What the console window opens; the one argument after --hyperv-console.</summary>
    public sealed record ConsoleRequest(string HostName, Guid VmId, string DisplayName);

    /// <summary>
    /// A console to open on HostName: by VmId for the console window, by VmName for VMConnect.
    /// </summary>
    public sealed record HyperVSession(string HostName, Guid VmId, string VmName, TargetCredential? Credential);

    private const int LogonNetCredentialsOnly = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithLogonW(
        string userName,
        string? domain,
        string password,
        int logonFlags,
        string applicationName,
        StringBuilder commandLine,
        int creationFlags,
        IntPtr environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    public static HyperVSession CreateHyperVSession(string hostName, string vmName, TargetCredential? credential) =>
        new(hostName, Guid.Empty, vmName, credential);

    public static HyperVSession CreateHyperVSession(
        string hostName, Guid vmId, string vmName, TargetCredential? credential) =>
        new(hostName, vmId, vmName, credential);

    /// <summary>%SystemRoot%\System32\vmconnect.exe when the Hyper-V tools are installed, else null.</summary>
    public static string? FindVmConnect()
    {
        var path = Path.Combine(Environment.SystemDirectory, "vmconnect.exe");
        return File.Exists(path) ? path : null;
    }

    /// <summary>Starts this program again as a separate console window for the session's VM.</summary>
    public static void LaunchHyperVViewer(HyperVSession session) =>
        Start(Environment.ProcessPath ?? throw new InvalidOperationException("The program path is unknown."),
            ["--hyperv-console", FormatRequest(new ConsoleRequest(session.HostName, session.VmId, session.VmName))],
            session.Credential);

    /// <summary>Starts VMConnect on the session's host and VM name.</summary>
    public static void LaunchVmConnect(string vmConnectPath, HyperVSession session) =>
        Start(vmConnectPath, [session.HostName, session.VmName], session.Credential);

    /// <summary>Base64url of the request's UTF-8 JSON: no spaces or quotes, so one argument.</summary>
    internal static string FormatRequest(ConsoleRequest request) =>
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(request));

    /// <summary>
    /// Reads back what FormatRequest wrote. Throws ArgumentException unless the host is a plain
    /// host name or IP address, the VM id is set and the display name is printable text.
    /// </summary>
    public static ConsoleRequest ParseRequest(string argument)
    {
        ConsoleRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<ConsoleRequest>(Base64Url.DecodeFromChars(argument));
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new ArgumentException("The Hyper-V console request is malformed.", nameof(argument), exception);
        }

        if (request is null
            || Uri.CheckHostName(request.HostName) == UriHostNameType.Unknown
            || request.VmId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.DisplayName)
            || request.DisplayName.Any(char.IsControl))
        {
            throw new ArgumentException("The Hyper-V console request names no valid host, VM or display name.",
                nameof(argument));
        }
        return request;
    }

    private static void Start(string fileName, IReadOnlyList<string> arguments, TargetCredential? credential)
    {
        if (credential is null)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            return;
        }

        var separator = credential.UserName.IndexOf('\\');
        var domain = separator > 0 ? credential.UserName[..separator] : null;
        var userName = separator > 0 ? credential.UserName[(separator + 1)..] : credential.UserName;
        var commandLine = new StringBuilder(string.Join(' ', arguments.Prepend(fileName).Select(QuoteArgument)));
        var startupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        if (!CreateProcessWithLogonW(userName, domain, credential.GetPlainText(), LogonNetCredentialsOnly,
                fileName, commandLine, 0, IntPtr.Zero, null, ref startupInfo, out var processInformation))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                $"Unable to start {Path.GetFileName(fileName)} as '{credential.UserName}'.");
        }
        CloseHandle(processInformation.hThread);
        CloseHandle(processInformation.hProcess);
    }

    /// <summary>
    /// Quotes an argument so the child's command-line parser reads it back whole: quotes are
    /// escaped, and backslashes doubled where they precede a quote.
    /// </summary>
    private static string QuoteArgument(string argument) =>
        "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
}
