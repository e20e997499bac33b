using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LorneRo.Services;

/// <summary>
/// Runs short native WMI operations while thread impersonation is active.
/// DPAPI-backed credentials remain readable by VelraLin's own user context; the
/// target credential applies only to the discovery calls that cross the trust boundary.
/// </summary>
internal static class WindowsCredentialScope
{
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(
        string userName,
        string? domain,
        string password,
        int logonType,
        int logonProvider,
        out IntPtr token);

    public static T Run<T>(LorneRo.Models.TargetCredential? credential, Func<T> operation)
    {
        if (credential is null) return operation();

        var userName = credential.UserName;
        string? domain = null;
        var separator = userName.IndexOf('\\');
        if (separator > 0)
        {
            domain = userName[..separator];
            userName = userName[(separator + 1)..];
        }

        // Logon type 9 keeps the local identity and uses these credentials only for outbound
        // network authentication.
        var password = credential.GetPlainText();
        // NEW_CREDENTIALS is designed for client-side remote authentication.
        if (!LogonUser(userName, domain, password, 9, 0, out var rawToken))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                $"Unable to authenticate as '{credential.UserName}'.");
        }

        // The token handle is closed after the operation returns or throws. RunImpersonated
        // reverts the impersonation in both cases.
        using var token = new SafeAccessTokenHandle(rawToken);
        return WindowsIdentity.RunImpersonated(token, operation);
    }
}
