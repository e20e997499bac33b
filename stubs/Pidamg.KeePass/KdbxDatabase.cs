// Stand-in for Pidamg.KeePass, which no registry serves: a small KDBX 4 reader and writer with
// only the members that LorneRo calls (see README.md).
using System.Security.Cryptography;
using System.Text;
using Pidamg.KeePass.Kdbx;

namespace Pidamg.KeePass;

/// <summary>
/// A database held in memory and bound to a file. Only a master password protects it.
/// </summary>
public sealed class KdbxDatabase : IDisposable
{
    private readonly byte[] _compositeKey;
    private string? _path;

    private KdbxDatabase(byte[] compositeKey, KdbxSettings settings, Group rootGroup)
    {
        _compositeKey = compositeKey;
        Settings = settings;
        RootGroup = rootGroup;
    }

    public KdbxSettings Settings { get; set; }

    public Metadata Metadata { get; } = new();

    public Group RootGroup { get; }

    /// <summary>
    /// Throws on a wrong password (CryptographicException), a damaged file or one with settings
    /// other than KDBX 4, AES-256, AES-KDF and a ChaCha20 inner stream.
    /// </summary>
    public static KdbxDatabase Open(string path, string password)
    {
        byte[] compositeKey = CompositeKey(password);
        byte[] xml = KdbxFile.Read(File.ReadAllBytes(path), compositeKey, out AesKdf kdf, out byte[] innerKey);
        (string name, Group root) = KdbxXml.Read(xml, innerKey);
        return new KdbxDatabase(compositeKey, new KdbxSettings { Kdf = kdf }, root) { _path = path, Metadata = { Name = name } };
    }

    public static KdbxDatabase Create(string password, KdbxSettings settings) =>
        new(CompositeKey(password), settings, new Group { Name = "Root" });

    /// <summary>
    /// The composite key of a password-only database: SHA-256 of the password's SHA-256.
    /// </summary>
    private static byte[] CompositeKey(string password) => SHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    public Group? FindGroup(string name) => RootGroup.FindGroup(name);

    public void SaveAs(string path)
    {
        Write(path);
        _path = path;
    }

    public void Save() => Write(_path ?? throw new InvalidOperationException("The database has no file yet; call SaveAs first."));

    /// <summary>
    /// Writes a temporary file beside the target and then replaces the target with it.
    /// </summary>
    private void Write(string path)
    {
        byte[] innerKey = RandomNumberGenerator.GetBytes(64);
        byte[] xml = KdbxXml.Write(Metadata.Name, RootGroup, innerKey);
        string temporaryPath = path + ".tmp";
        File.WriteAllBytes(temporaryPath, KdbxFile.Write(_compositeKey, Settings.Kdf, innerKey, xml));
        File.Move(temporaryPath, path, overwrite: true);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_compositeKey);
}

public sealed class Metadata
{
    public string Name { get; set; } = string.Empty;
}

public enum KdbxFormat
{
    Kdbx4
}

public enum CipherAlgorithm
{
    Aes256
}

public enum ProtectedStreamAlgorithm
{
    ChaCha20
}

public sealed class KdbxSettings
{
    public KdbxFormat Format { get; set; }
    public CipherAlgorithm Cipher { get; set; }
    public ProtectedStreamAlgorithm InnerStreamAlgorithm { get; set; }
    public required AesKdf Kdf { get; set; }
}

/// <summary>
/// AES-KDF: the composite key is encrypted with AES-256-ECB under the seed, rounds times, then
/// hashed with SHA-256.
/// </summary>
public sealed class AesKdf(byte[] seed, ulong rounds)
{
    internal byte[] Seed { get; } = seed;
    internal ulong Rounds { get; } = rounds;

    internal byte[] Transform(byte[] compositeKey)
    {
        using Aes aes = Aes.Create();
        aes.Key = Seed;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] current = [.. compositeKey], next = new byte[current.Length];
        for (ulong round = 0; round < Rounds; round++)
        {
            encryptor.TransformBlock(current, 0, current.Length, next, 0);
            (current, next) = (next, current);
        }
        return SHA256.HashData(current);
    }
}
