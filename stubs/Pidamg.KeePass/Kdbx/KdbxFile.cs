// Stand-in for Pidamg.KeePass, which no registry serves: a small KDBX 4 reader and writer with
// only the members that LorneRo calls (see README.md).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Pidamg.KeePass.Kdbx;

/// <summary>
/// The KDBX 4 container around the XML document: the outer header with the AES-KDF parameters,
/// its SHA-256 and HMAC, the HMAC-SHA256 block stream, AES-256-CBC, GZip and the inner header
/// that carries the ChaCha20 key for protected values.
/// </summary>
internal static class KdbxFile
{
    private const uint Signature1 = 0x9AA2D903, Signature2 = 0xB54BFB67, Version4 = 0x00040000;
    private const byte EndOfHeader = 0, CipherId = 2, Compression = 3, MasterSeed = 4, EncryptionIv = 7, KdfParameters = 11;
    private const byte InnerStreamId = 1, InnerStreamKey = 2, ChaCha20StreamId = 3;
    private const int BlockSize = 1024 * 1024;
    private static readonly byte[] AesCipherUuid = Convert.FromHexString("31C1F2E6BF714350BE5805216AFC5AFF");
    private static readonly byte[] AesKdfUuid = Convert.FromHexString("C9D9F39A628A4460BF740D08C18A4FEA");

    /// <summary>
    /// Returns the XML document. A wrong password fails the header HMAC (CryptographicException);
    /// a damaged file fails a hash, an HMAC or a read past its end.
    /// </summary>
    internal static byte[] Read(byte[] file, byte[] compositeKey, out AesKdf kdf, out byte[] innerKey)
    {
        using BinaryReader reader = new(new MemoryStream(file));
        if (reader.ReadUInt32() != Signature1 || reader.ReadUInt32() != Signature2)
        {
            throw new InvalidDataException("The file is not a KeePass database.");
        }
        if (reader.ReadUInt32() >> 16 != Version4 >> 16)
        {
            throw new NotSupportedException("Only KDBX 4 databases are supported.");
        }
        Dictionary<byte, byte[]> fields = ReadFields(reader);
        int headerLength = (int)reader.BaseStream.Position;
        byte[] header = file[..headerLength];
        if (!SHA256.HashData(header).AsSpan().SequenceEqual(ReadExactly(reader, 32)))
        {
            throw new InvalidDataException("The database header is damaged.");
        }
        byte[] headerHmac = ReadExactly(reader, 32);
        // Only the AES-256 outer cipher is accepted here, while KeePass also reads and writes KDBX
        // 4 files encrypted with ChaCha20.
        if (!fields[CipherId].AsSpan().SequenceEqual(AesCipherUuid))
        {
            throw new NotSupportedException("Only AES-256 databases are supported.");
        }
        kdf = ReadKdf(fields[KdfParameters]);

        byte[] transformedKey = kdf.Transform(compositeKey);
        byte[] hmacKey = SHA512.HashData([.. fields[MasterSeed], .. transformedKey, 1]);
        if (!CryptographicOperations.FixedTimeEquals(Hmac(hmacKey, ulong.MaxValue, header), headerHmac))
        {
            throw new CryptographicException("The master password is wrong.");
        }

        using MemoryStream encrypted = new();
        for (ulong index = 0; ; index++)
        {
            byte[] blockHmac = ReadExactly(reader, 32);
            int size = reader.ReadInt32();
            byte[] block = ReadExactly(reader, size);
            if (!CryptographicOperations.FixedTimeEquals(Hmac(hmacKey, index, BlockMessage(index, block)), blockHmac))
            {
                throw new InvalidDataException("The database content is damaged.");
            }
            if (size == 0)
            {
                break;
            }
            encrypted.Write(block);
        }

        using Aes aes = Aes.Create();
        aes.Key = SHA256.HashData([.. fields[MasterSeed], .. transformedKey]);
        byte[] payload = aes.DecryptCbc(encrypted.ToArray(), fields[EncryptionIv], PaddingMode.PKCS7);
        using MemoryStream plain = new();
        if (BinaryPrimitives.ReadUInt32LittleEndian(fields[Compression]) == 1)
        {
            using GZipStream gzip = new(new MemoryStream(payload), CompressionMode.Decompress);
            gzip.CopyTo(plain);
        }
        else
        {
            plain.Write(payload);
        }

        plain.Position = 0;
        using BinaryReader inner = new(plain);
        // Inner header fields other than the stream ID and stream key, such as the attachment
        // binaries that KeePass keeps there, are read and then dropped, and Write puts back only
        // those two fields, so attachments are lost on a read and save.
        Dictionary<byte, byte[]> innerFields = ReadFields(inner);
        if (BinaryPrimitives.ReadUInt32LittleEndian(innerFields[InnerStreamId]) != ChaCha20StreamId)
        {
            throw new NotSupportedException("Only the ChaCha20 inner stream is supported.");
        }
        innerKey = innerFields[InnerStreamKey];
        return plain.ToArray()[(int)plain.Position..];
    }

    internal static byte[] Write(byte[] compositeKey, AesKdf kdf, byte[] innerKey, byte[] xml)
    {
        byte[] masterSeed = RandomNumberGenerator.GetBytes(32);
        byte[] iv = RandomNumberGenerator.GetBytes(16);
        using MemoryStream output = new();
        using BinaryWriter writer = new(output);
        writer.Write(Signature1);
        writer.Write(Signature2);
        writer.Write(Version4);
        WriteField(writer, CipherId, AesCipherUuid);
        // Compression is always written as GZip, whereas KeePass can also be set to save
        // uncompressed files.
        WriteField(writer, Compression, BitConverter.GetBytes(1u));
        WriteField(writer, MasterSeed, masterSeed);
        WriteField(writer, EncryptionIv, iv);
        WriteField(writer, KdfParameters, WriteKdf(kdf));
        WriteField(writer, EndOfHeader, "\r\n\r\n"u8.ToArray());
        writer.Flush();
        byte[] header = output.ToArray();

        byte[] transformedKey = kdf.Transform(compositeKey);
        byte[] hmacKey = SHA512.HashData([.. masterSeed, .. transformedKey, 1]);
        writer.Write(SHA256.HashData(header));
        writer.Write(Hmac(hmacKey, ulong.MaxValue, header));

        using MemoryStream plain = new();
        using (GZipStream gzip = new(plain, CompressionLevel.Optimal, leaveOpen: true))
        using (BinaryWriter inner = new(gzip))
        {
            WriteField(inner, InnerStreamId, BitConverter.GetBytes((uint)ChaCha20StreamId));
            WriteField(inner, InnerStreamKey, innerKey);
            WriteField(inner, EndOfHeader, []);
            inner.Write(xml);
        }
        using Aes aes = Aes.Create();
        aes.Key = SHA256.HashData([.. masterSeed, .. transformedKey]);
        byte[] encrypted = aes.EncryptCbc(plain.ToArray(), iv, PaddingMode.PKCS7);

        // Blocks of up to 1 MiB, each with the HMAC of its index, size and data; an empty block
        // ends the stream.
        for (ulong index = 0, offset = 0; ; index++)
        {
            byte[] block = encrypted[(int)offset..(int)Math.Min(offset + BlockSize, (ulong)encrypted.Length)];
            writer.Write(Hmac(hmacKey, index, BlockMessage(index, block)));
            writer.Write(block.Length);
            writer.Write(block);
            offset += (ulong)block.Length;
            if (block.Length == 0)
            {
                break;
            }
        }
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>
    /// The AES-KDF parameters as a VariantDictionary (version 1.0): $UUID, R (rounds) and S (seed).
    /// </summary>
    private static AesKdf ReadKdf(byte[] data)
    {
        using BinaryReader reader = new(new MemoryStream(data));
        if (reader.ReadUInt16() >> 8 != 1)
        {
            throw new NotSupportedException("Unknown KDF parameter format.");
        }
        Dictionary<string, byte[]> values = [];
        while (reader.ReadByte() != 0)
        {
            string key = System.Text.Encoding.UTF8.GetString(ReadExactly(reader, reader.ReadInt32()));
            values[key] = ReadExactly(reader, reader.ReadInt32());
        }
        // Argon2, which KeePass uses by default for KDBX 4, is refused, so only files set to
        // AES-KDF open in this stub.
        if (!values["$UUID"].AsSpan().SequenceEqual(AesKdfUuid))
        {
            throw new NotSupportedException("Only AES-KDF databases are supported (not Argon2).");
        }
        return new AesKdf(values["S"], BinaryPrimitives.ReadUInt64LittleEndian(values["R"]));
    }

    private static byte[] WriteKdf(AesKdf kdf)
    {
        using MemoryStream output = new();
        using BinaryWriter writer = new(output);
        writer.Write((ushort)0x0100);
        WriteVariant(writer, 0x42, "$UUID", AesKdfUuid);
        WriteVariant(writer, 0x05, "R", BitConverter.GetBytes(kdf.Rounds));
        WriteVariant(writer, 0x42, "S", kdf.Seed);
        writer.Write((byte)0);
        writer.Flush();
        return output.ToArray();
    }

    private static void WriteVariant(BinaryWriter writer, byte type, string key, byte[] value)
    {
        writer.Write(type);
        writer.Write(key.Length);
        writer.Write(System.Text.Encoding.UTF8.GetBytes(key));
        writer.Write(value.Length);
        writer.Write(value);
    }

    /// <summary>
    /// Header fields are a type byte, a 32-bit size and the data, up to the end-of-header field.
    /// </summary>
    private static Dictionary<byte, byte[]> ReadFields(BinaryReader reader)
    {
        Dictionary<byte, byte[]> fields = [];
        while (true)
        {
            byte id = reader.ReadByte();
            byte[] data = ReadExactly(reader, reader.ReadInt32());
            if (id == EndOfHeader)
            {
                return fields;
            }
            fields[id] = data;
        }
    }

    private static void WriteField(BinaryWriter writer, byte id, byte[] data)
    {
        writer.Write(id);
        writer.Write(data.Length);
        writer.Write(data);
    }

    private static byte[] ReadExactly(BinaryReader reader, int count)
    {
        byte[] data = reader.ReadBytes(count);
        return data.Length == count ? data : throw new EndOfStreamException("The database file is truncated.");
    }

    private static byte[] BlockMessage(ulong index, byte[] block) =>
        [.. BitConverter.GetBytes(index), .. BitConverter.GetBytes(block.Length), .. block];

    /// <summary>
    /// Each block (and the header, as index 2^64-1) has its own HMAC key: SHA-512 of the index and
    /// the 64-byte HMAC key.
    /// </summary>
    private static byte[] Hmac(byte[] hmacKey, ulong index, byte[] message) =>
        HMACSHA256.HashData(SHA512.HashData([.. BitConverter.GetBytes(index), .. hmacKey]), message);
}
