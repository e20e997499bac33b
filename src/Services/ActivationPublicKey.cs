/*
 * Loads the PEM key used for activation token verification. A missing or unreadable file becomes
 * InvalidOperationException, and a wrong or weak key becomes CryptographicException. The PEM text
 * is returned only after a test import shows it holds an RSA public key of at least 3072 bits.
 */
using System.IO;
using System.Security.Cryptography;

namespace LorneRo.Services;

public static class ActivationPublicKey
{
    public static async Task<string> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        string pem;
        try
        {
            pem = await File.ReadAllTextAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new InvalidOperationException($"The trusted activation public key is missing: {path}. Reinstall VelraLin with Assets/activation-public.pem included.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException("The trusted activation public key cannot be read. Check access to Assets/activation-public.pem.", ex);
        }

        try
        {
            // Text containing "PRIVATE KEY" anywhere is refused, so a deployed private key fails
            // to load.
            if (!pem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal) ||
                pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            {
                throw new CryptographicException("Only a public verification key may be deployed with VelraLin.");
            }
            using var key = RSA.Create();
            key.ImportFromPem(pem);
            if (key.KeySize < 3072)
            {
                throw new CryptographicException("Invalid trusted activation key.");
            }
            return pem;
        }
        catch (ArgumentException ex)
        {
            throw new CryptographicException("Invalid trusted activation public key.", ex);
        }
    }
}
