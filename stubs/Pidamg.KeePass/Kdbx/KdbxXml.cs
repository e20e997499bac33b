// Stand-in for Pidamg.KeePass, which no registry serves: a small KDBX 4 reader and writer with
// only the members that LorneRo calls (see README.md).
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;

namespace Pidamg.KeePass.Kdbx;

/// <summary>
/// The KeePass XML document: the database name, the group tree, entries with their strings and
/// times, Base64 UUIDs and KDBX 4 times (Base64 of the seconds since 0001-01-01 UTC). Protected
/// values are XORed with the ChaCha20 inner stream in document order. History, attachments,
/// icons and the rest of KeePass's XML are not read or written.
/// </summary>
internal static class KdbxXml
{
    private static readonly string[] StandardFields = ["Title", "UserName", "Password", "Notes"];

    internal static (string Name, Group Root) Read(byte[] xml, byte[] innerKey)
    {
        XDocument document = XDocument.Load(new MemoryStream(xml), LoadOptions.PreserveWhitespace);
        ApplyInnerStream(document, innerKey, decrypt: true);
        XElement file = document.Root ?? throw new InvalidDataException("The database XML is empty.");
        string name = (string?)file.Element("Meta")?.Element("DatabaseName") ?? string.Empty;
        XElement root = file.Element("Root")?.Element("Group") ?? throw new InvalidDataException("The database has no root group.");
        return (name, ReadGroup(root));
    }

    internal static byte[] Write(string name, Group root, byte[] innerKey)
    {
        XDocument document = new(new XElement("KeePassFile",
            new XElement("Meta", new XElement("Generator", "Pidamg.KeePass"), new XElement("DatabaseName", name)),
            new XElement("Root", WriteGroup(root), new XElement("DeletedObjects"))));
        ApplyInnerStream(document, innerKey, decrypt: false);
        using MemoryStream output = new();
        // Entitized line breaks keep "\r\n" and lone "\r" in values exact.
        XmlWriterSettings settings = new() { Encoding = new UTF8Encoding(false), Indent = true, NewLineHandling = NewLineHandling.Entitize };
        using (XmlWriter writer = XmlWriter.Create(output, settings))
        {
            document.Save(writer);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The ChaCha20 key and nonce are the first 32 and next 12 bytes of SHA-512 of the inner key.
    /// Every value marked Protected="True", history included, takes the next bytes of the stream.
    /// </summary>
    private static void ApplyInnerStream(XDocument document, byte[] innerKey, bool decrypt)
    {
        byte[] hash = SHA512.HashData(innerKey);
        ChaCha7539Engine cipher = new();
        cipher.Init(true, new ParametersWithIV(new KeyParameter(hash, 0, 32), hash, 32, 12));
        foreach (XElement value in document.Descendants("Value").Where(IsProtected).ToArray())
        {
            byte[] data = decrypt ? Convert.FromBase64String(value.Value) : Encoding.UTF8.GetBytes(value.Value);
            cipher.ProcessBytes(data, 0, data.Length, data, 0);
            value.Value = decrypt ? Encoding.UTF8.GetString(data) : Convert.ToBase64String(data);
        }
    }

    private static bool IsProtected(XElement value) =>
        string.Equals((string?)value.Attribute("Protected"), "True", StringComparison.OrdinalIgnoreCase);

    private static Group ReadGroup(XElement element)
    {
        Group group = new(ReadUuid(element), ReadTimes(element)) { Name = (string?)element.Element("Name") ?? string.Empty };
        foreach (XElement child in element.Elements())
        {
            if (child.Name == "Entry")
            {
                group.AddEntry(ReadEntry(child));
            }
            else if (child.Name == "Group")
            {
                group.AddGroup(ReadGroup(child));
            }
        }
        return group;
    }

    private static Entry ReadEntry(XElement element)
    {
        Entry entry = new(ReadUuid(element), ReadTimes(element));
        foreach (XElement field in element.Elements("String"))
        {
            string key = (string?)field.Element("Key") ?? string.Empty;
            XElement? value = field.Element("Value");
            string text = value?.Value ?? string.Empty;
            switch (key)
            {
                case "Title": entry.Title = text; break;
                case "UserName": entry.UserName = text; break;
                case "Password": entry.Password = text; break;
                case "Notes": entry.Notes = text; break;
                default: entry.Strings[key] = new EntryString { Value = text, Protected = value is not null && IsProtected(value) }; break;
            }
        }
        return entry;
    }

    private static XElement WriteGroup(Group group) => new("Group",
        new XElement("UUID", WriteUuid(group.Uuid)),
        new XElement("Name", group.Name),
        WriteTimes(group.Times),
        group.Entries.Select(WriteEntry),
        group.Groups.Select(WriteGroup));

    private static XElement WriteEntry(Entry entry) => new("Entry",
        new XElement("UUID", WriteUuid(entry.Uuid)),
        WriteTimes(entry.Times),
        StandardFields.Zip([entry.Title, entry.UserName, entry.Password, entry.Notes ?? string.Empty])
            .Select(field => WriteString(field.First, field.Second, field.First == "Password")),
        entry.Strings.Select(field => WriteString(field.Key, field.Value.Value, field.Value.Protected)));

    private static XElement WriteString(string key, string value, bool isProtected) => new("String",
        new XElement("Key", key),
        new XElement("Value", isProtected ? new XAttribute("Protected", "True") : null, value));

    /// <summary>
    /// UUIDs are stored as their 16 bytes in RFC 4122 (big-endian) order, so Guid.ToString shows
    /// the same hex digits as KeePass.
    /// </summary>
    private static Guid ReadUuid(XElement element) =>
        new(Convert.FromBase64String((string?)element.Element("UUID") ?? throw new InvalidDataException("An item has no UUID.")), bigEndian: true);

    private static string WriteUuid(Guid uuid) => Convert.ToBase64String(uuid.ToByteArray(bigEndian: true));

    private static Times ReadTimes(XElement element)
    {
        XElement? times = element.Element("Times");
        return new Times(ReadTime(times?.Element("CreationTime")), ReadTime(times?.Element("LastModificationTime")));
    }

    private static XElement WriteTimes(Times times) => new("Times",
        new XElement("CreationTime", WriteTime(times.CreationTime)),
        new XElement("LastModificationTime", WriteTime(times.LastModificationTime)),
        new XElement("Expires", "False"));

    /// <summary>
    /// Times are read back in local time, as the program writes DateTime.Now.
    /// </summary>
    private static DateTime ReadTime(XElement? element) => element is null
        ? DateTime.Now
        : new DateTime(BitConverter.ToInt64(Convert.FromBase64String(element.Value)) * TimeSpan.TicksPerSecond, DateTimeKind.Utc).ToLocalTime();

    private static string WriteTime(DateTime time) =>
        Convert.ToBase64String(BitConverter.GetBytes(time.ToUniversalTime().Ticks / TimeSpan.TicksPerSecond));
}
