// Stand-in for Pidamg.KeePass, which no registry serves: a small KDBX 4 reader and writer with
// only the members that LorneRo calls (see README.md).
namespace Pidamg.KeePass;

/// <summary>
/// A group keeps its entries and subgroups in insertion order. Find* look at direct children only
/// and ignore case.
/// </summary>
public sealed class Group
{
    private readonly List<Entry> _entries = [];
    private readonly List<Group> _groups = [];

    public Group() : this(Guid.NewGuid(), Times.Now())
    {
    }

    internal Group(Guid uuid, Times times)
    {
        Uuid = uuid;
        Times = times;
    }

    internal Guid Uuid { get; }
    internal Group? Parent { get; private set; }
    public string Name { get; set; } = string.Empty;
    public Times Times { get; }
    public IReadOnlyList<Entry> Entries => _entries;
    public IReadOnlyList<Group> Groups => _groups;

    public Entry? FindEntry(string title) =>
        _entries.FirstOrDefault(entry => string.Equals(entry.Title, title, StringComparison.OrdinalIgnoreCase));

    public Group? FindGroup(string name) =>
        _groups.FirstOrDefault(group => string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appends the entry, taking it out of the group that held it before.
    /// </summary>
    public void AddEntry(Entry entry)
    {
        entry.Parent?.RemoveEntry(entry);
        _entries.Add(entry);
        entry.Parent = this;
    }

    public void RemoveEntry(Entry entry)
    {
        if (_entries.Remove(entry))
        {
            entry.Parent = null;
        }
    }

    /// <summary>
    /// Appends the group with its subtree, taking it out of the group that held it before.
    /// </summary>
    public void AddGroup(Group group)
    {
        group.Delete();
        _groups.Add(group);
        group.Parent = this;
    }

    public void MoveTo(Group destination) => destination.AddGroup(this);

    /// <summary>
    /// Removes the group and its subtree for good; there is no recycle bin.
    /// </summary>
    public void Delete()
    {
        Parent?._groups.Remove(this);
        Parent = null;
    }
}

public sealed class Entry
{
    public Entry() : this(Guid.NewGuid(), Times.Now())
    {
    }

    internal Entry(Guid uuid, Times times)
    {
        Uuid = uuid;
        Times = times;
    }

    public Guid Uuid { get; }
    internal Group? Parent { get; set; }
    public string Title { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public Times Times { get; }

    /// <summary>
    /// The custom fields, with ordinal (case-sensitive) keys. The standard fields live in the
    /// properties above.
    /// </summary>
    public IDictionary<string, EntryString> Strings { get; } = new Dictionary<string, EntryString>(StringComparer.Ordinal);

    /// <summary>
    /// Applies the edit; the caller sets the modification time itself.
    /// </summary>
    public void Update(Action<Entry> edit) => edit(this);

    public void MoveTo(Group destination) => destination.AddEntry(this);

    public void Delete() => Parent?.RemoveEntry(this);
}

public sealed class EntryString
{
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// A protected value is stored encrypted with the inner stream cipher.
    /// </summary>
    public bool Protected { get; set; }
}

public sealed class Times
{
    internal Times(DateTime creationTime, DateTime lastModificationTime)
    {
        CreationTime = creationTime;
        LastModificationTime = lastModificationTime;
    }

    public DateTime CreationTime { get; }
    public DateTime LastModificationTime { get; set; }

    internal static Times Now()
    {
        DateTime now = DateTime.Now;
        return new Times(now, now);
    }
}
