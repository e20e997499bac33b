using System.Runtime.InteropServices;
using System.Security;

namespace LorneRo.Models;

/// <summary>
/// A user name and a password held in memory as a read-only SecureString. The plain text is
/// produced only on demand for the connection that needs it.
/// </summary>
public sealed class TargetCredential
{
    private TargetCredential(string userName, SecureString password)
    {
        UserName = userName;
        Password = password;
    }

    /// <summary>May be DOMAIN\user for Windows targets.</summary>
    public string UserName { get; }

    public SecureString Password { get; }

    public static TargetCredential FromPlainText(string userName, string password)
    {
        var secure = new SecureString();
        foreach (char character in password ?? string.Empty)
        {
            secure.AppendChar(character);
        }

        secure.MakeReadOnly();
        return new TargetCredential(userName ?? string.Empty, secure);
    }

    public string GetPlainText()
    {
        IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(Password);
        try
        {
            return Marshal.PtrToStringUni(pointer) ?? string.Empty;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
