using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorneRo.Services;

/// <summary>
/// Keeps the Gemini API key in %AppData%\VelraLin\gemini-api-key.bin, encrypted with DPAPI for the
/// current Windows user.
/// </summary>
public sealed class AiApiKeyStore
{
    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraLin", "gemini-api-key.bin");

    /// <summary>
    /// Returns "" when no key is stored or the stored one cannot be read or decrypted.
    /// </summary>
    public string Load()
    {
        try
        {
            return File.Exists(KeyPath)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser))
                : string.Empty;
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A blank key keeps the stored one, because Settings treats an empty box as "use the stored
    /// key".
    /// </summary>
    public void Save(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser));
    }
}
