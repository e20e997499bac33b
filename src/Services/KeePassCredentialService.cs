/*
 * Keeps a host inventory, named credentials, gateways and favourite grids in one
 * password-protected KeePass (KDBX) file under the user's application data folder. Each item maps
 * to KeePass groups, entries and custom string fields. OpenOrCreate must run first: it opens or
 * creates the file and caches the Hosts, Credentials, Gateways and Favorites groups that the other
 * members work through, and most public members call EnsureOpen and throw while nothing is open.
 * Hosts are addressed by a path of group names below Hosts plus an entry title, and ResolveGroup
 * turns that path into a group. Mutating methods end with Save, which writes the whole file at
 * once unless a BeginSaveBatch scope is open, in which case the write waits until the outermost
 * scope is disposed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Globalization;
using Pidamg.KeePass;
using LorneRo.Models;

namespace LorneRo.Services;

public sealed class KeePassCredentialService : IDisposable
{
    /// <summary>
    /// Built under the current user's application data folder, so each user gets a separate store.
    /// The path is fixed for the life of the instance.
    /// </summary>
    public string DatabasePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelraLin",
        "VelraLin.kdbx");

    /// <summary>
    /// Null until OpenOrCreate succeeds and null again after Dispose. IsOpen and EnsureOpen test
    /// only this field.
    /// </summary>
    private KdbxDatabase? _database;
    /// <summary>
    /// Cached top-level groups, filled by EnsureGroups right after a database is opened. Public
    /// methods reach their data through these rather than searching the root again.
    /// </summary>
    private Group? _hostsGroup;
    private Group? _credentialsGroup;
    private Group? _gatewaysGroup;
    private Group? _favoritesGroup;
    /// <summary>
    /// Captured before EnsureGroups creates a missing Favorites group, so it still tells whether
    /// the file already had favourites when it was opened.
    /// </summary>
    private bool _favoritesGroupExistedOnOpen;
    /// <summary>
    /// Nesting count of open BeginSaveBatch scopes. While it is above zero, Save only sets
    /// _saveRequested.
    /// </summary>
    private int _saveBatchDepth;
    /// <summary>
    /// Set when Save was called inside a batch, so the end of the outermost scope writes exactly
    /// once. It stays false when nothing asked to be saved.
    /// </summary>
    private bool _saveRequested;

    public bool IsOpen => _database is not null;

    /// <summary>
    /// Opens the existing file with the supplied master password. Otherwise it creates a new
    /// database, names it and writes it immediately, so the file exists before the groups are
    /// added.
    /// </summary>
    public void OpenOrCreate(string masterPassword)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        // Clears a Hidden attribute on an existing file before it is opened and rewritten.
        EnsureDatabaseFileVisible();

        KdbxDatabase database;
        if (File.Exists(DatabasePath))
        {
            database = KdbxDatabase.Open(DatabasePath, masterPassword);
        }
        else
        {
            // A new file gets the same settings that SaveDatabase applies on every save.
            database = KdbxDatabase.Create(masterPassword, CreateKeePassCompatibleSettings());
            database.Metadata.Name = "VelraLin";
            database.SaveAs(DatabasePath);
        }

        // If Open or Create throws, control never reaches this line, so the old database and its
        // cached groups stay in use. The previous database is disposed only once the new one is
        // ready.
        _database?.Dispose();
        _database = database;
        // Must be read before EnsureGroups, which would otherwise create the group and make it
        // look as if it had always existed.
        _favoritesGroupExistedOnOpen = _database.FindGroup("Favorites") is not null;
        EnsureGroups();
        // Writes any groups EnsureGroups just added and reapplies the KDF settings (see
        // SaveDatabase), so even a plain open rewrites the file.
        Save();
    }

    /// <summary>
    /// True only when the store had no Favorites group at the last OpenOrCreate. It does not change
    /// when favourites are saved later in the same session.
    /// </summary>
    public bool ShouldImportLegacyFavorites
    {
        get
        {
            EnsureOpen();
            return !_favoritesGroupExistedOnOpen;
        }
    }

    /// <summary>
    /// Rebuilds the whole Favorites group from scratch. Everything except the marker entry is
    /// removed. Direct favourites then become reference entries at its top level, and each grid
    /// becomes a subgroup holding a settings entry plus one reference per member. References store
    /// the target entry's UUID, not its path.
    /// </summary>
    public void SaveFavorites(
        IReadOnlyList<FavoriteTerminalGrid> grids,
        IReadOnlyList<MonitoringTarget> directFavoriteTargets,
        IReadOnlyList<MonitoringTarget> allTargets)
    {
        EnsureOpen();
        // ToArray takes a snapshot because entries are removed while the loop walks them.
        foreach (Entry entry in _favoritesGroup!.Entries.ToArray())
        {
            if (!string.Equals(entry.Title, FavoritesSettingsEntryName, StringComparison.Ordinal))
            {
                _favoritesGroup.RemoveEntry(entry);
            }
        }
        // Deletes every grid subgroup, so grids and their references are recreated below rather
        // than updated.
        foreach (Group group in _favoritesGroup.Groups.ToArray())
        {
            group.Delete();
        }

        foreach (MonitoringTarget target in directFavoriteTargets)
        {
            // A target whose entry can't be found under its path gets a null id from
            // GetTargetEntryId and is left out of the saved favourites.
            string? targetEntryId = GetTargetEntryId(target.ParentPath, target.Name);
            if (!string.IsNullOrWhiteSpace(targetEntryId))
            {
                // The title carries the id so it is readable in KeePass. The TargetEntryId field
                // is what LoadFavorites reads back.
                Entry reference = new() { Title = $"Target:{targetEntryId}" };
                _favoritesGroup.AddEntry(reference);
                reference.Update(item => SetString(item, "TargetEntryId", targetEntryId!));
            }
        }

        foreach (FavoriteTerminalGrid grid in grids)
        {
            // Group names must be unique under Favorites, so duplicates get a numeric suffix:
            // three grids named Lab are stored as Lab, Lab (2) and Lab (3). The real name goes
            // into the settings entry, so the suffix never reaches the loaded grid's Name.
            string groupName = grid.Name;
            int suffix = 2;
            while (_favoritesGroup.FindGroup(groupName) is not null)
            {
                groupName = $"{grid.Name} ({suffix})";
                suffix++;
            }

            Group gridGroup = new() { Name = groupName };
            _favoritesGroup.AddGroup(gridGroup);
            Entry settings = new() { Title = FavoriteGridSettingsEntryName };
            gridGroup.AddEntry(settings);
            settings.Update(item =>
            {
                SetString(item, "Name", grid.Name);
                SetString(item, "GridId", grid.Id);
                // bool.ToString writes True or False, which bool.TryParse reads back in
                // LoadFavorites. Rows and columns use the invariant culture so the numbers parse
                // the same under any culture.
                SetString(item, "AutomaticLayout", grid.AutomaticLayout.ToString());
                SetString(item, "LayoutRows", grid.LayoutRows.ToString(CultureInfo.InvariantCulture));
                SetString(item, "LayoutColumns", grid.LayoutColumns.ToString(CultureInfo.InvariantCulture));
            });

            // Grid members are matched by "parent/…/name" path, ignoring case, and kept in the
            // grid's order, which is its tiles' order.
            foreach (MonitoringTarget target in grid.HostPaths
                .Select(path => allTargets.FirstOrDefault(target => string.Equals(GetTargetPath(target), path, StringComparison.OrdinalIgnoreCase)))
                .OfType<MonitoringTarget>())
            {
                string? targetEntryId = GetTargetEntryId(target.ParentPath, target.Name);
                if (!string.IsNullOrWhiteSpace(targetEntryId))
                {
                    Entry reference = new() { Title = $"Target:{targetEntryId}" };
                    gridGroup.AddEntry(reference);
                    reference.Update(item => SetString(item, "TargetEntryId", targetEntryId!));
                }
            }
        }

        // The marker survives the clearing above. It is created only on the first save, and its
        // SchemaVersion field is rewritten each time.
        Entry? marker = _favoritesGroup.FindEntry(FavoritesSettingsEntryName);
        if (marker is null)
        {
            marker = new Entry { Title = FavoritesSettingsEntryName };
            _favoritesGroup.AddEntry(marker);
        }
        marker.Update(item => SetString(item, "SchemaVersion", "1"));

        Save();
    }

    /// <summary>
    /// Returns the direct favourites first, as a StoredFavoriteGrid with a null grid, followed by
    /// one item per grid subgroup in the group's order. Each item holds target entry ids that
    /// FindTargetsByIds can map back to targets.
    /// </summary>
    public IReadOnlyList<StoredFavoriteGrid> LoadFavorites()
    {
        EnsureOpen();
        // Every non-marker entry at the top of Favorites counts as a direct favourite. Entries
        // without a TargetEntryId field read as empty and are dropped.
        string[] directTargetIds = _favoritesGroup!.Entries
            .Where(entry => !string.Equals(entry.Title, FavoritesSettingsEntryName, StringComparison.Ordinal))
            .Select(entry => ReadString(entry, "TargetEntryId"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToArray();

        List<StoredFavoriteGrid> grids = [];
        foreach (Group group in _favoritesGroup.Groups)
        {
            Entry? settings = group.FindEntry(FavoriteGridSettingsEntryName);
            // A subgroup without its settings entry is not treated as a grid, and it is skipped
            // along with all its references.
            if (settings is null)
            {
                continue;
            }

            // Missing or non-numeric sizes fall back to 1, and the clamp below keeps values in
            // 1..6: a stored 9 loads as 6, and a stored 0 or -2 loads as 1.
            bool parsedRows = int.TryParse(ReadString(settings, "LayoutRows"), out int rows);
            rows = parsedRows ? rows : 1;
            bool parsedColumns = int.TryParse(ReadString(settings, "LayoutColumns"), out int columns);
            columns = parsedColumns ? columns : 1;
            // An empty GridId falls back to the subgroup name, which can carry a (2) style suffix
            // from SaveFavorites. AutomaticLayout is true only when its text parses as true.
            FavoriteTerminalGrid grid = new()
            {
                Id = string.IsNullOrWhiteSpace(ReadString(settings, "GridId")) ? group.Name : ReadString(settings, "GridId"),
                Name = ReadString(settings, "Name"),
                AutomaticLayout = bool.TryParse(ReadString(settings, "AutomaticLayout"), out bool automatic) && automatic,
                LayoutRows = Math.Clamp(rows, 1, 6),
                LayoutColumns = Math.Clamp(columns, 1, 6)
            };

            // Member ids stay in entry order, which is the grid's tile order as SaveFavorites
            // wrote it.
            string[] hostIds = group.Entries
                .Where(entry => !string.Equals(entry.Title, FavoriteGridSettingsEntryName, StringComparison.Ordinal))
                .Select(entry => ReadString(entry, "TargetEntryId"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToArray();
            grids.Add(new StoredFavoriteGrid(grid, hostIds));
        }

        StoredFavoriteGrid directGrid = new(null, directTargetIds);
        return [directGrid, .. grids];
    }

    /// <summary>
    /// Returns the entry's UUID as text, or null when no entry with that title exists in the group.
    /// The path goes through ResolveGroup, so missing folders on it are created in memory.
    /// </summary>
    public string? GetTargetEntryId(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name);
        return entry?.Uuid.ToString();
    }

    public IReadOnlyList<MonitoringTarget> FindTargetsByIds(IEnumerable<string> entryIds, IReadOnlyList<MonitoringTarget> targets)
    {
        // The lookup ignores case. A target with no entry id matches only if an empty id was
        // requested.
        // Targets come back in the order of the ids, which is the stored favourites' order.
        return entryIds
            .Select(id => targets.FirstOrDefault(target => string.Equals(target.KeePassEntryId ?? string.Empty, id, StringComparison.OrdinalIgnoreCase)))
            .OfType<MonitoringTarget>()
            .ToArray();
    }

    /// <summary>
    /// Unlike ShouldImportLegacyFavorites, this reflects the current state. It becomes true as soon
    /// as SaveFavorites or EnsureFavoritesMarker has run.
    /// </summary>
    public bool HasFavoritesMarker
    {
        get
        {
            EnsureOpen();
            return _favoritesGroup!.FindEntry(FavoritesSettingsEntryName) is not null;
        }
    }

    /// <summary>
    /// Adds the marker with SchemaVersion 1 and saves when the marker is absent. When the marker
    /// already exists, nothing is written.
    /// </summary>
    public void EnsureFavoritesMarker()
    {
        EnsureOpen();
        if (_favoritesGroup!.FindEntry(FavoritesSettingsEntryName) is null)
        {
            Entry marker = new() { Title = FavoritesSettingsEntryName };
            _favoritesGroup.AddEntry(marker);
            marker.Update(item => SetString(item, "SchemaVersion", "1"));
            Save();
        }
    }

    /// <summary>
    /// Builds the slash-joined path that SaveFavorites matches grid members against. Parent path
    /// [Lab, Rack1] with name web01 gives Lab/Rack1/web01, and an empty parent path gives just the
    /// name.
    /// </summary>
    private static string GetTargetPath(MonitoringTarget target) =>
        string.Join('/', [.. target.ParentPath, target.Name]);

    /// <summary>
    /// Moves a named subgroup, with everything in it, from one folder path to another. Both paths
    /// are resolved through ResolveGroup before the checks.
    /// </summary>
    public void MoveGroup(IReadOnlyList<string> sourcePath, IReadOnlyList<string> destinationPath, string name)
    {
        EnsureOpen();
        Group sourceGroup = ResolveGroup(sourcePath);
        Group group = sourceGroup.FindGroup(name) ?? throw new InvalidOperationException($"Group '{name}' was not found in the secure store source group.");
        Group destination = ResolveGroup(destinationPath);
        // A move within the same folder does nothing and writes nothing.
        if (ReferenceEquals(sourceGroup, destination))
        {
            return;
        }
        // Refuses to merge into an existing group of the same name in the destination.
        if (destination.FindGroup(name) is not null)
        {
            throw new InvalidOperationException($"A group named '{name}' already exists in the destination group.");
        }
        group.MoveTo(destination);
        Save();
    }

    /// <summary>
    /// Serialises the properties with a schema version and a UTC timestamp and stores them as a
    /// section inside the entry's Notes. Any other text or sections in the notes stay in place.
    /// </summary>
    public void SaveTargetProperties(IReadOnlyList<string> parentPath, string name, TargetProperties properties)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name) ?? throw new InvalidOperationException($"Target '{name}' was not found.");
        StoredTargetProperties stored = new()
        {
            SchemaVersion = 1,
            SavedAtUtc = DateTimeOffset.UtcNow,
            Properties = properties
        };
        // Indented JSON for an object puts a brace or leading whitespace at the start of every
        // line after the first, and the serializer escapes line breaks inside strings. So no line
        // of the JSON can look like the start of a section to FindSectionEnd.
        string json = System.Text.Json.JsonSerializer.Serialize(stored, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        string notes = entry.Notes ?? string.Empty;
        // Example: notes "abc\n[LorneRo.Properties]\n{old}\n[LorneRo.Connection]\n{c}" lose the
        // text from the marker up to "\n[LorneRo.Connection]", leaving
        // "abc\n[LorneRo.Connection]\n{c}". The new properties section is then appended after a
        // blank line, so a rewritten section always ends up last.
        int sectionIndex = notes.IndexOf(TargetPropertiesSectionName, StringComparison.Ordinal);
        string remainingNotes;
        if (sectionIndex >= 0)
        {
            int sectionEnd = FindSectionEnd(notes, sectionIndex);
            remainingNotes = (notes[..sectionIndex] + notes[sectionEnd..]).TrimEnd();
        }
        else
        {
            remainingNotes = notes.TrimEnd();
        }
        // When the notes held nothing but this section, the new section starts at the very top
        // with no blank line before it.
        string updatedNotes = string.IsNullOrWhiteSpace(remainingNotes)
            ? $"{TargetPropertiesSectionName}\n{json}"
            : $"{remainingNotes}\n\n{TargetPropertiesSectionName}\n{json}";

        entry.Update(item =>
        {
            item.Notes = updatedNotes;
            // Modification times here are local times from DateTime.Now, unlike the UTC timestamp
            // inside the JSON.
            item.Times.LastModificationTime = DateTime.Now;
        });
        Save();
    }

    /// <summary>
    /// Stores connection settings as their own section in the entry's Notes, alongside any
    /// properties section. Throws when the entry does not exist in the resolved group.
    /// </summary>
    public void SaveConnectionSettings(IReadOnlyList<string> parentPath, string name, ConnectionSettings settings)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name) ?? throw new InvalidOperationException($"Target '{name}' was not found.");
        
        StoredConnectionSettings stored = new()
        {
            SchemaVersion = 1,
            SavedAtUtc = DateTimeOffset.UtcNow,
            Settings = settings
        };
        string json = System.Text.Json.JsonSerializer.Serialize(stored, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        // This follows the same rule as SaveTargetProperties. For example,
        // "abc\n\n[LorneRo.Connection]\n{old}" becomes "abc" after the cut, then
        // "abc\n\n[LorneRo.Connection]\n{new}".
        string notes = entry.Notes ?? string.Empty;
        int sectionIndex = notes.IndexOf(ConnectionSectionName, StringComparison.Ordinal);

        string remainingNotes;
        if (sectionIndex >= 0)
        {
            int sectionEnd = FindSectionEnd(notes, sectionIndex);
            remainingNotes = (notes[..sectionIndex] + notes[sectionEnd..]).TrimEnd();
        }
        else
        {
            remainingNotes = notes.TrimEnd();
        }

        string updatedNotes = string.IsNullOrWhiteSpace(remainingNotes)
            ? $"{ConnectionSectionName}\n{json}"
            : $"{remainingNotes}\n\n{ConnectionSectionName}\n{json}";

        entry.Update(item =>
        {
            item.Notes = updatedNotes;
            item.Times.LastModificationTime = DateTime.Now;
        });
        Save();
    }

    /// <summary>
    /// Never throws for missing data. A missing entry, a missing or empty section, or JSON that
    /// fails to parse all return a default ConnectionSettings.
    /// </summary>
    public ConnectionSettings LoadConnectionSettings(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group? group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name);
        if (entry is null)
        {
            return new ConnectionSettings();
        }

        string notes = entry.Notes ?? string.Empty;
        int sectionIndex = notes.IndexOf(ConnectionSectionName, StringComparison.Ordinal);
        if (sectionIndex < 0)
        {
            return new ConnectionSettings();
        }

        int sectionEnd = FindSectionEnd(notes, sectionIndex);
        // The JSON starts right after the marker text, and Trim drops the newline that
        // SaveConnectionSettings puts between marker and JSON. For notes
        // "x\n\n[LorneRo.Connection]\n{...}", the slice runs from the end of the marker to the end
        // of the notes.
        int contentStart = sectionIndex + ConnectionSectionName.Length;
        string json = notes[contentStart..sectionEnd].Trim();
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ConnectionSettings();
        }

        try
        {
            StoredConnectionSettings? stored = System.Text.Json.JsonSerializer.Deserialize<StoredConnectionSettings>(json);
            // A JSON document that is just null deserialises to null and also falls back to
            // defaults.
            return stored?.Settings ?? new ConnectionSettings();
        }
        catch (System.Text.Json.JsonException)
        {
            return new ConnectionSettings();
        }
    }

    /// <summary>
    /// JSON envelope for a properties section. The schema version and save time sit beside the
    /// properties themselves.
    /// </summary>
    private sealed class StoredTargetProperties
    {
        public int SchemaVersion { get; init; }
        public DateTimeOffset SavedAtUtc { get; init; }
        public TargetProperties Properties { get; init; } = new();
    }

    /// <summary>
    /// Same envelope for connection settings. LoadConnectionSettings reads only Settings and
    /// ignores the other two fields.
    /// </summary>
    private sealed class StoredConnectionSettings
    {
        public int SchemaVersion { get; init; }
        public DateTimeOffset SavedAtUtc { get; init; }
        public ConnectionSettings Settings { get; init; } = new();
    }

    /// <summary>
    /// Only checks that the marker text occurs somewhere in the notes, so an empty or unparseable
    /// section still counts as present.
    /// </summary>
    public bool HasConnectionSettings(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group? group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name);
        return entry?.Notes?.Contains(ConnectionSectionName, StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Returns the host entry's own user name and password, or null when the entry is missing or
    /// its user name is blank. It does not consult the Credential field or the named credentials.
    /// </summary>
    public TargetCredential? LoadTargetCredential(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group? group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name);
        if (entry is not null && !string.IsNullOrWhiteSpace(entry.UserName))
        {
            return TargetCredential.FromPlainText(entry.UserName, entry.Password);
        }
        return null;
    }

    private static int FindSectionEnd(string notes, int markerIndex)
    {
        // A section runs from its marker to the next line starting with "[LorneRo.", or to the end
        // of the notes. The search starts after the marker, so the marker never ends its own
        // section.
        int nextSectionIndex = notes.IndexOf("\n[LorneRo.", markerIndex + 1, StringComparison.Ordinal);
        // For notes "[LorneRo.Properties]\n{p}\n[LorneRo.Connection]\n{c}" with marker index 0,
        // the result is the index of the newline before [LorneRo.Connection]. For the last
        // section, the result is the notes length.
        return nextSectionIndex < 0 ? notes.Length : nextSectionIndex;
    }

    /// <summary>
    /// Reads only entries directly inside Hosts, not those in subfolders, as name, type text and
    /// credential name triples. Entries with a blank title are dropped.
    /// </summary>
    public IReadOnlyList<KeePassTargetDefinition> LoadTargets()
    {
        EnsureOpen();
        return _hostsGroup!.Entries
            .Select(entry => new KeePassTargetDefinition(
                entry.Title,
                ReadString(entry, "Type"),
                ReadString(entry, "Credential")))
            .Where(target => !string.IsNullOrWhiteSpace(target.Name))
            .ToArray();
    }

    /// <summary>
    /// Builds the whole Hosts tree, since BuildNodes recurses into every subgroup.
    /// </summary>
    public IReadOnlyList<KeePassNode> LoadTargetTree()
    {
        EnsureOpen();
        return BuildNodes(_hostsGroup!);
    }

    /// <summary>
    /// Walks the path without creating anything, unlike ResolveGroup. If any segment is missing,
    /// the result is null rather than an empty list.
    /// </summary>
    public IReadOnlyList<KeePassNode>? LoadGroupChildren(IReadOnlyList<string> path)
    {
        EnsureOpen();
        Group current = _hostsGroup!;
        foreach (string name in path)
        {
            current = current.FindGroup(name)!;
            if (current is null)
            {
                return null;
            }
        }
        return BuildNodes(current);
    }

    /// <summary>
    /// Turns one group's contents into nodes. Child groups become Group nodes (recursing into
    /// them), entries become host nodes, and the group's order entry decides the final order. Nodes
    /// are keyed by name ignoring case, and entries are added after groups. So an entry replaces
    /// the node of a child group with the same name, such as the folder a cluster keeps under its
    /// own name.
    /// </summary>
    private static IReadOnlyList<KeePassNode> BuildNodes(Group group)
    {
        List<KeePassNode> orderedNodes = [];
        Dictionary<string, KeePassNode> nodes = new(StringComparer.OrdinalIgnoreCase);

        foreach (Group childGroup in group.Groups)
        {
            // Policy, credential, subnet and description come from the group's settings entry. All
            // four are empty when the group has none.
            var (policyText, credential, subnetCidr, description) = GetGroupSettings(childGroup);
            // Empty or unknown policy text leaves policy at the enum's default value.
            _ = Enum.TryParse(policyText, true, out CredentialPolicy policy);
            // Group nodes carry only these settings and their timestamps. The host-specific
            // arguments are fixed placeholders, and the group name serves as both name and host
            // name.
            KeePassNode childNode = new(
                childGroup.Name,
                childGroup.Name,
                TargetKind.Group,
                credential,
                BuildNodes(childGroup),
                childGroup.Times.CreationTime,
                childGroup.Times.LastModificationTime,
                string.Empty,
                HostOperatingSystem.Windows,
                HostType.Generic,
                string.Empty,
                string.Empty,
                policy,
                TargetIcon.Server,
                string.Empty,
                string.Empty,
                false,
                string.Empty,
                string.Empty,
                false,
                false,
                subnetCidr,
                null,
                description,
                false,
                string.Empty,
                string.Empty,
                string.Empty,
                null,
                null);
            nodes[childNode.Name] = childNode;
        }

        foreach (Entry entry in group.Entries)
        {
            // Blank titles and the two bookkeeping entries (group settings and order) never become
            // nodes.
            if (string.IsNullOrWhiteSpace(entry.Title)
                || string.Equals(entry.Title, GroupSettingsEntryName, StringComparison.Ordinal)
                || string.Equals(entry.Title, OrderEntryName, StringComparison.Ordinal))
            {
                continue;
            }

            // Unparseable Type or OperatingSystem text leaves that enum at its default value.
            _ = Enum.TryParse(ReadString(entry, "Type"), true, out TargetKind kind);
            _ = Enum.TryParse(ReadString(entry, "OperatingSystem"), true, out HostOperatingSystem operatingSystem);
            // "NodeType" is read first and "HostType" is the fallback key. With neither parseable,
            // clusters become ProxmoxVECluster and everything else becomes NetworkSwitch.
            string nodeTypeValue = ReadString(entry, "NodeType");
            if (string.IsNullOrWhiteSpace(nodeTypeValue))
            {
                nodeTypeValue = ReadString(entry, "HostType");
            }
            if (!Enum.TryParse(nodeTypeValue, true, out HostType hostType))
            {
                hostType = kind == TargetKind.Cluster ? HostType.ProxmoxVECluster : HostType.NetworkSwitch;
            }
            // Without a stored icon, the icon follows the host type resolved just above.
            if (!Enum.TryParse(ReadString(entry, "Icon"), true, out TargetIcon icon))
            {
                icon = TargetIconDefaults.ForHostType(hostType);
            }
            // An entry without a Hostname field is reached by its title.
            string hostName = string.IsNullOrWhiteSpace(ReadString(entry, "Hostname"))
                ? entry.Title
                : ReadString(entry, "Hostname");
            string ownerNode = ReadString(entry, "OwnerNode");
            string virtualMachineState = ReadString(entry, "VirtualMachineState");
            // When no policy is stored, an entry with its own user name counts as HostCredentials
            // and one without counts as Inherit.
            CredentialPolicy credentialPolicy = Enum.TryParse(ReadString(entry, "CredentialPolicy"), true, out CredentialPolicy parsedPolicy)
                ? parsedPolicy
                : string.IsNullOrWhiteSpace(entry.UserName)
                    ? CredentialPolicy.Inherit
                    : CredentialPolicy.HostCredentials;
            // Each flag is on only when its text parses as true. Missing or malformed text means
            // off.
            bool allowUntrustedCertificate = bool.TryParse(ReadString(entry, "AllowUntrustedCertificate"), out bool allowUntrusted) && allowUntrusted;
            string proxmoxVmId = ReadString(entry, "ProxmoxVmId");
            string proxmoxVmType = ReadString(entry, "ProxmoxVmType");
            bool pingMonitorEnabled = bool.TryParse(ReadString(entry, "PingMonitorEnabled"), out bool ping) && ping;
            bool livePerformanceCountersEnabled = bool.TryParse(ReadString(entry, "LivePerformanceCountersEnabled"), out bool live) && live;
            bool enableFileExplorer = bool.TryParse(ReadString(entry, "EnableFileExplorer"), out bool fileExplorer) && fileExplorer;
            string applicationPath = ReadString(entry, "ApplicationPath");
            string applicationArguments = ReadString(entry, "ApplicationArguments");
            string applicationIconData = ReadString(entry, "ApplicationIconData");
            // For guest VMs (Proxmox guests), ping, live counters and the file explorer are forced
            // off on load whatever the entry stores.
            if (hostType == HostType.ProxmoxVEGuest)
            {
                pingMonitorEnabled = false;
                livePerformanceCountersEnabled = false;
                enableFileExplorer = false;
            }
            // Entries get no children here. The UUID text passed last is the same text
            // GetTargetEntryId returns, which SaveFavorites stores in its references.
            KeePassNode node = new(
                entry.Title,
                hostName,
                kind,
                ReadString(entry, "Credential"),
                [],
                entry.Times.CreationTime,
                entry.Times.LastModificationTime,
                ReadString(entry, "Gateway"),
                operatingSystem,
                hostType,
                entry.UserName,
                entry.Password,
                credentialPolicy,
                icon,
                ownerNode,
                virtualMachineState,
                allowUntrustedCertificate,
                proxmoxVmId,
                proxmoxVmType,
                pingMonitorEnabled,
                livePerformanceCountersEnabled,
                null,
                ReadDiscoveryInfo(entry),
                ReadString(entry, "Description"),
                enableFileExplorer,
                applicationPath,
                applicationArguments,
                applicationIconData,
                ReadLastSeenAtUtc(entry),
                entry.Uuid.ToString());
            nodes[node.Name] = node;
        }

        // Names listed in the order entry come first, in that order. Each node is taken at most
        // once, and listed names with no matching node are skipped. Example: nodes a, b and c with
        // order text b then a yield b, a, then c.
        foreach (string name in ReadOrder(group))
        {
            if (nodes.Remove(name, out KeePassNode? node))
            {
                orderedNodes.Add(node);
            }
        }
        // Nodes the order entry does not mention, such as a newly added host, are appended after
        // the ordered ones.
        orderedNodes.AddRange(nodes.Values);
        return orderedNodes;
    }

    /// <summary>
    /// Stores the given targets' names, one per line, in the folder's order entry and creates that
    /// entry on first use. ReadOrder reads it back for BuildNodes.
    /// </summary>
    public void SaveTargetOrder(IReadOnlyList<string> parentPath, IReadOnlyList<MonitoringTarget> targets)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(OrderEntryName);
        if (entry is null)
        {
            entry = new Entry { Title = OrderEntryName };
            group.AddEntry(entry);
        }

        entry.Update(item => SetString(
            item,
            "Order",
            string.Join('\n', targets.Select(target => target.Name))));
        Save();
    }

    /// <summary>
    /// Blank titles are dropped, and the names are sorted ignoring case.
    /// </summary>
    public IReadOnlyList<string> GetCredentialNames()
    {
        EnsureOpen();
        return _credentialsGroup!.Entries
            .Select(entry => entry.Title)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Finds the credential by title or creates it, then overwrites its user name and password. The
    /// Title assignment keeps the stored title equal to the name passed in.
    /// </summary>
    public void UpsertCredential(string name, string userName, string password)
    {
        EnsureOpen();
        Entry? entry = _credentialsGroup!.FindEntry(name);
        if (entry is null)
        {
            entry = new Entry { Title = name };
            _credentialsGroup.AddEntry(entry);
        }

        entry.Update(item =>
        {
            item.Title = name;
            item.UserName = userName;
            item.Password = password;
            item.Times.LastModificationTime = DateTime.Now;
        });
        Save();
    }

    public IReadOnlyList<CredentialSummary> GetCredentials()
    {
        EnsureOpen();
        return _credentialsGroup!.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Title))
            .Select(entry => new CredentialSummary(
                entry.Title,
                entry.UserName,
                entry.Times.CreationTime,
                entry.Times.LastModificationTime))
            .OrderBy(summary => summary.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A name that is not found is a no-op and saves nothing.
    /// </summary>
    public void DeleteCredential(string name)
    {
        EnsureOpen();
        Entry? entry = _credentialsGroup!.FindEntry(name);
        if (entry is null)
        {
            return;
        }
        _credentialsGroup.RemoveEntry(entry);
        Save();
    }

    /// <summary>
    /// An unknown name yields an empty string, the same result as a credential with an empty
    /// password.
    /// </summary>
    public string GetCredentialPassword(string name)
    {
        EnsureOpen();
        return _credentialsGroup!.FindEntry(name)?.Password ?? string.Empty;
    }

    /// <summary>
    /// Gateways with a blank title are skipped. The rest are parsed by ReadGateway and sorted by
    /// name ignoring case.
    /// </summary>
    public IReadOnlyList<RdsGateway> GetGateways()
    {
        EnsureOpen();
        return _gatewaysGroup!.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Title))
            .Select(ReadGateway)
            .OrderBy(gateway => gateway.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null default credential is stored as empty text, which ReadGateway turns back into null.
    /// Booleans are written as True or False for bool.TryParse.
    /// </summary>
    public void UpsertGateway(RdsGateway gateway)
    {
        EnsureOpen();
        Entry? entry = _gatewaysGroup!.FindEntry(gateway.Name);
        if (entry is null)
        {
            entry = new Entry { Title = gateway.Name };
            _gatewaysGroup.AddEntry(entry);
        }

        entry.Update(item =>
        {
            item.Title = gateway.Name;
            SetString(item, "HostName", gateway.HostName);
            SetString(item, "Port", gateway.Port.ToString());
            SetString(item, "Description", gateway.Description);
            SetString(item, "DefaultCredentialName", gateway.DefaultCredentialName ?? string.Empty);
            SetString(item, "UseOverrideCredential", gateway.UseOverrideCredential.ToString());
            item.Times.LastModificationTime = DateTime.Now;
        });
        Save();
    }

    public void DeleteGateway(string name)
    {
        EnsureOpen();
        Entry? entry = _gatewaysGroup!.FindEntry(name);
        if (entry is null)
        {
            return;
        }

        _gatewaysGroup.RemoveEntry(entry);
        Save();
    }

    /// <summary>
    /// A missing or non-numeric port reads as 443. UseOverrideCredential is on only when its text
    /// parses as true.
    /// </summary>
    private static RdsGateway ReadGateway(Entry entry) => new(
        entry.Title,
        ReadString(entry, "HostName"),
        int.TryParse(ReadString(entry, "Port"), out int port) ? port : 443,
        ReadString(entry, "Description"),
        string.IsNullOrWhiteSpace(ReadString(entry, "DefaultCredentialName")) ? null : ReadString(entry, "DefaultCredentialName"),
        bool.TryParse(ReadString(entry, "UseOverrideCredential"), out bool useOverride) && useOverride);

    /// <summary>
    /// Places the target directly under Hosts, with every optional setting at its default.
    /// </summary>
    public void UpsertTarget(string name, TargetKind kind, string? credentialName) =>
        UpsertTarget([], name, kind, credentialName);

    /// <summary>
    /// Creates or updates a host entry in the folder at parentPath. Core fields such as type, OS,
    /// node type, icon, policy, user name and password are always written. Each nullable option is
    /// written only when supplied, so passing null keeps what the entry already stores. Credential
    /// and Gateway are removed when blank rather than stored empty.
    /// </summary>
    public void UpsertTarget(
        IReadOnlyList<string> parentPath,
        string name,
        TargetKind kind,
        string? credentialName,
        string? gatewayName = null,
        HostOperatingSystem operatingSystem = HostOperatingSystem.Windows,
        HostType hostType = HostType.HyperVHostNode,
        string? userName = null,
        string? password = null,
        string? hostName = null,
        CredentialPolicy credentialPolicy = CredentialPolicy.Inherit,
        TargetIcon? icon = null,
        string? ownerNode = null,
        string? virtualMachineState = null,
        bool? allowUntrustedCertificate = null,
        string? proxmoxVmId = null,
        string? proxmoxVmType = null,
        bool? pingMonitorEnabled = null,
        bool? livePerformanceCountersEnabled = null,
        string? description = null,
        bool? enableFileExplorer = null,
        string? applicationPath = null,
        string? applicationArguments = null,
        string? applicationIconData = null)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry? entry = group.FindEntry(name);
        if (entry is null)
        {
            entry = new Entry { Title = name };
            group.AddEntry(entry);
        }

        entry.Update(item =>
        {
            item.Title = name;
            SetString(item, "DisplayName", name);
            // A blank host name stores the target name, matching the fallback in BuildNodes.
            SetString(item, "Hostname", string.IsNullOrWhiteSpace(hostName) ? name : hostName);
            SetString(item, "Type", kind.ToString());
            SetString(item, "OperatingSystem", operatingSystem.ToString());
            // Writes the NodeType key. BuildNodes falls back to HostType only for entries that
            // lack NodeType.
            SetString(item, "NodeType", hostType.ToString());
            // Without an explicit icon, the default for the host type is stored, so later loads
            // read a concrete value.
            SetString(item, "Icon", (icon ?? TargetIconDefaults.ForHostType(hostType)).ToString());
            SetString(item, "CredentialPolicy", credentialPolicy.ToString());
            SetString(item, "OwnerNode", ownerNode ?? string.Empty);
            SetString(item, "VirtualMachineState", virtualMachineState ?? string.Empty);
            if (allowUntrustedCertificate is not null)
            {
                SetString(item, "AllowUntrustedCertificate", allowUntrustedCertificate.Value.ToString());
            }
            if (pingMonitorEnabled is not null)
            {
                SetString(item, "PingMonitorEnabled", pingMonitorEnabled.Value.ToString());
            }
            if (livePerformanceCountersEnabled is not null)
            {
                SetString(item, "LivePerformanceCountersEnabled", livePerformanceCountersEnabled.Value.ToString());
            }
            if (enableFileExplorer is not null)
            {
                SetString(item, "EnableFileExplorer", enableFileExplorer.Value.ToString());
            }
            if (applicationPath is not null)
            {
                SetString(item, "ApplicationPath", applicationPath);
            }
            if (applicationArguments is not null)
            {
                SetString(item, "ApplicationArguments", applicationArguments);
            }
            // Supplying a path without icon data removes any stored icon. Supplying neither leaves
            // both fields untouched.
            if (applicationIconData is not null)
            {
                SetString(item, "ApplicationIconData", applicationIconData);
            }
            else if (applicationPath is not null)
            {
                item.Strings.Remove("ApplicationIconData");
            }
            if (description is not null)
            {
                SetString(item, "Description", description);
            }
            if (proxmoxVmId is not null)
            {
                SetString(item, "ProxmoxVmId", proxmoxVmId);
            }
            if (proxmoxVmType is not null)
            {
                SetString(item, "ProxmoxVmType", proxmoxVmType);
            }
            SetString(item, "OwnerNode", ownerNode ?? string.Empty);
            SetString(item, "VirtualMachineState", virtualMachineState ?? string.Empty);
            // User name and password are always replaced, and null clears them.
            item.UserName = userName ?? string.Empty;
            item.Password = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(credentialName))
            {
                item.Strings.Remove("Credential");
            }
            else
            {
                SetString(item, "Credential", credentialName);
            }
            if (string.IsNullOrWhiteSpace(gatewayName))
            {
                item.Strings.Remove("Gateway");
            }
            else
            {
                SetString(item, "Gateway", gatewayName);
            }
            item.Times.LastModificationTime = DateTime.Now;
        });
        Save();
    }

    /// <summary>
    /// Looks the entry up without creating missing folders. Returns an id of the form entry:{uuid},
    /// or null when any folder or the entry is missing.
    /// </summary>
    public string? GetTargetHistoryId(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group group = _hostsGroup!;
        foreach (string segment in parentPath)
        {
            Group? child = group.FindGroup(segment);
            if (child is null)
            {
                return null;
            }
            group = child;
        }

        Entry? entry = group.FindEntry(name);
        return entry is null ? null : $"entry:{entry.Uuid}";
    }

    /// <summary>
    /// Only moves the stored time forward, and at most once a minute. Example: with 10:00:00 UTC
    /// stored, 10:00:30 is skipped as less than a minute later, 09:59:00 is skipped as earlier, and
    /// 10:01:00 is written because exactly one minute is not less than one.
    /// </summary>
    public void SaveTargetLastSeen(IReadOnlyList<string> parentPath, string name, DateTimeOffset lastSeenAtUtc)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        Entry entry = group.FindEntry(name) ?? throw new InvalidOperationException($"Target '{name}' was not found.");
        DateTimeOffset? previous = ReadLastSeenAtUtc(entry);
        // Normalised to UTC so that the comparison and the round-trip O text stored below agree
        // with ReadLastSeenAtUtc.
        DateTimeOffset next = lastSeenAtUtc.ToUniversalTime();
        if (previous is not null && (next <= previous.Value || next - previous.Value < TimeSpan.FromMinutes(1)))
        {
            return;
        }

        entry.Update(item => SetString(item, "LastSeenAtUtc", next.ToString("O", CultureInfo.InvariantCulture)));
        Save();
    }

    /// <summary>
    /// Records discovery results for hosts under one folder. A host not yet present is created with
    /// its initial fields. An existing one keeps all its settings and only gets its discovery JSON
    /// and last-seen time updated. One Save covers the whole list.
    /// </summary>
    public void SaveDiscoveredHosts(IReadOnlyList<string> parentPath, IReadOnlyList<MonitoringTarget> targets)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        foreach (MonitoringTarget target in targets)
        {
            Entry? entry = group.FindEntry(target.Name);
            if (entry is null)
            {
                entry = new Entry { Title = target.Name };
                group.AddEntry(entry);
                SetString(entry, "Hostname", target.HostName);
                SetString(entry, "Type", TargetKind.Host.ToString());
                SetString(entry, "NodeType", target.NodeType.ToString());
                SetString(entry, "OperatingSystem", target.OperatingSystem.ToString());
                SetString(entry, "CredentialPolicy", target.CredentialPolicy.ToString());
                SetString(entry, "PingMonitorEnabled", target.PingMonitorEnabled.ToString());
                SetString(entry, "LivePerformanceCountersEnabled", target.LivePerformanceCountersEnabled.ToString());
                SetString(entry, "EnableFileExplorer", target.EnableFileExplorer.ToString());
            }

            entry.Update(item =>
            {
                // Written on every call. When DiscoveryInfo is null, the text is null, which
                // ReadDiscoveryInfo reads back as no info.
                SetString(item, "SubnetDiscovery", System.Text.Json.JsonSerializer.Serialize(target.DiscoveryInfo));
                if (target.DiscoveryInfo is { } info)
                {
                    DateTimeOffset? previous = ReadLastSeenAtUtc(item);
                    // As in SaveTargetLastSeen, the last-seen time only moves forward, but here
                    // there is no one-minute minimum.
                    if (previous is null || info.LastSeen > previous.Value)
                    {
                        SetString(item, "LastSeenAtUtc", info.LastSeen.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                    }
                }
                item.Times.LastModificationTime = DateTime.Now;
            });
        }
        Save();
    }

    /// <summary>
    /// Returns null when the field is missing, blank, or not valid JSON for DiscoveredHostInfo.
    /// </summary>
    private static DiscoveredHostInfo? ReadDiscoveryInfo(Entry entry)
    {
        string json = ReadString(entry, "SubnetDiscovery");
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<DiscoveredHostInfo>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the round-trip text written by the save methods, keeping the stored offset and
    /// converting the result to UTC. Missing or unparseable text gives null, which the save methods
    /// treat as never seen.
    /// </summary>
    private static DateTimeOffset? ReadLastSeenAtUtc(Entry entry)
    {
        return DateTimeOffset.TryParse(ReadString(entry, "LastSeenAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset lastSeen)
            ? lastSeen.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Updates the settings of an existing folder and throws if the folder does not exist. Folders
    /// are made by AddGroup or ResolveGroup, not here. The credential is always replaced, with null
    /// clearing it, while subnet and description change only when supplied.
    /// </summary>
    public void UpsertGroup(IReadOnlyList<string> parentPath, string name, CredentialPolicy credentialPolicy, string? credentialName, string? subnetCidr = null, string? description = null)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        Group? group = parentGroup.FindGroup(name);
        if (group is null)
        {
            throw new InvalidOperationException($"Group '{name}' was not found.");
        }

        // The settings entry is created on first use and added to the group only then.
        Entry settings = group.FindEntry(GroupSettingsEntryName) ?? new Entry { Title = GroupSettingsEntryName };
        if (group.FindEntry(GroupSettingsEntryName) is null)
        {
            group.AddEntry(settings);
        }

        settings.Update(item =>
        {
            item.Title = GroupSettingsEntryName;
            SetString(item, "CredentialPolicy", credentialPolicy.ToString());
            SetString(item, "Credential", credentialName ?? string.Empty);
            if (subnetCidr is not null)
            {
                SetString(item, "SubnetCidr", subnetCidr);
            }
            if (description is not null)
            {
                SetString(item, "Description", description);
            }
        });
        // Bumps the group's own modification time, which BuildNodes reports on the group node.
        group.Times.LastModificationTime = DateTime.Now;

        Save();
    }

    /// <summary>
    /// Moves a host entry to another folder. Throws when the entry is missing or the destination
    /// already holds an entry with that title.
    /// </summary>
    public void MoveTarget(IReadOnlyList<string> sourcePath, IReadOnlyList<string> destinationPath, string name)
    {
        EnsureOpen();
        Group sourceGroup = ResolveGroup(sourcePath);
        Entry? entry = sourceGroup.FindEntry(name);
        if (entry is null)
        {
            throw new InvalidOperationException($"Target '{name}' was not found in the secure store source group.");
        }

        Group destination = ResolveGroup(destinationPath);
        // Same folder: nothing moves and nothing is saved.
        if (ReferenceEquals(sourceGroup, destination))
        {
            return;
        }
        if (destination.FindEntry(name) is not null)
        {
            throw new InvalidOperationException($"A target named '{name}' already exists in the destination group.");
        }

        entry.MoveTo(destination);
        // The target's own folders, kept in a group of its name, move with it.
        sourceGroup.FindGroup(name)?.MoveTo(destination);
        Save();
    }

    /// <summary>
    /// Creates an empty folder when none of that name exists. An existing folder is left as is, and
    /// nothing is saved.
    /// </summary>
    public void AddGroup(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        if (parentGroup.FindGroup(name) is null)
        {
            Group group = new() { Name = name };
            parentGroup.AddGroup(group);
            Save();
        }
    }

    /// <summary>
    /// Makes sure the cluster's folder has Nodes and Guests subfolders, and moves every plain entry
    /// at the cluster level into Nodes. The settings and order entries stay in place. Save runs
    /// only if something was added or moved, so a repeat call on an already arranged cluster writes
    /// nothing.
    /// </summary>
    public void EnsureClusterFolders(IReadOnlyList<string> clusterPath)
    {
        EnsureOpen();
        Group cluster = ResolveGroup(clusterPath);
        Group? nodes = cluster.FindGroup("Nodes");
        Group? guests = cluster.FindGroup("Guests");
        bool changed = false;

        if (nodes is null)
        {
            nodes = new Group { Name = "Nodes" };
            cluster.AddGroup(nodes);
            changed = true;
        }
        if (guests is null)
        {
            cluster.AddGroup(new Group { Name = "Guests" });
            changed = true;
        }

        // ToArray takes a snapshot because MoveTo changes the collection being walked.
        foreach (Entry entry in cluster.Entries.ToArray())
        {
            if (!string.Equals(entry.Title, GroupSettingsEntryName, StringComparison.Ordinal)
                && !string.Equals(entry.Title, OrderEntryName, StringComparison.Ordinal))
            {
                entry.MoveTo(nodes);
                changed = true;
            }
        }
        if (changed)
        {
            Save();
        }
    }

    /// <summary>
    /// Deletes only the entry and leaves any folder of the same name. Save runs even when nothing
    /// matched.
    /// </summary>
    public void RemoveTarget(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        parentGroup.FindEntry(name)?.Delete();
        Save();
    }

    /// <summary>
    /// Removes both the cluster entry and its same-named folder, with everything inside the folder.
    /// </summary>
    public void RemoveCluster(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        parentGroup.FindEntry(name)?.Delete();
        parentGroup.FindGroup(name)?.Delete();
        Save();
    }

    /// <summary>
    /// Deletes the folder with all its content. A missing name still leads to a save.
    /// </summary>
    public void RemoveGroup(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        parentGroup.FindGroup(name)?.Delete();
        Save();
    }

    /// <summary>
    /// Renames the entry and its same-named folder together. Refuses when another entry or folder
    /// in the parent already uses the new name, ignoring case.
    /// </summary>
    public void RenameTarget(IReadOnlyList<string> parentPath, string oldName, string newName)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        Entry? entry = parentGroup.FindEntry(oldName);
        if (entry is null)
        {
            throw new InvalidOperationException($"Target '{oldName}' was not found.");
        }
        // A cluster's or host's own folders sit in a group of its name, which follows it.
        Group? folders = parentGroup.FindGroup(oldName);
        // The entry and its own folder are left out of the clash check, so a change of case only,
        // such as web01 to Web01, is allowed.
        if (HasDirectItemNamed(parentGroup, newName, entry, folders))
        {
            throw new InvalidOperationException($"An item named '{newName}' already exists in this group.");
        }

        entry.Update(item =>
        {
            item.Title = newName;
            item.Times.LastModificationTime = DateTime.Now;
        });
        if (folders is not null)
        {
            folders.Name = newName;
        }
        Save();
    }

    /// <summary>
    /// Renames a folder after the same case-insensitive clash check, which ignores the folder
    /// itself.
    /// </summary>
    public void RenameGroup(IReadOnlyList<string> parentPath, string oldName, string newName)
    {
        EnsureOpen();
        Group parentGroup = ResolveGroup(parentPath);
        Group? group = parentGroup.FindGroup(oldName);
        if (group is null)
        {
            throw new InvalidOperationException($"Group '{oldName}' was not found.");
        }
        if (HasDirectItemNamed(parentGroup, newName, ignoredGroup: group))
        {
            throw new InvalidOperationException($"An item named '{newName}' already exists in this group.");
        }

        group.Name = newName;
        group.Times.LastModificationTime = DateTime.Now;
        Save();
    }

    /// <summary>
    /// Checks both the entries and the subgroups of one group, ignoring case and skipping the given
    /// items by reference.
    /// </summary>
    private static bool HasDirectItemNamed(Group group, string name, Entry? ignoredEntry = null, Group? ignoredGroup = null) =>
        group.Entries.Any(entry => !ReferenceEquals(entry, ignoredEntry)
            && string.Equals(entry.Title, name, StringComparison.OrdinalIgnoreCase))
        || group.Groups.Any(childGroup => !ReferenceEquals(childGroup, ignoredGroup)
            && string.Equals(childGroup.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when an entry or a folder of that name exists. Resolving the path first creates any
    /// missing parent folders.
    /// </summary>
    public bool TargetNameExists(IReadOnlyList<string> parentPath, string name)
    {
        EnsureOpen();
        Group group = ResolveGroup(parentPath);
        return group.FindEntry(name) is not null || group.FindGroup(name) is not null;
    }

    /// <summary>
    /// Walks from Hosts one name at a time and creates each missing group, so it never fails, and
    /// an empty path returns Hosts itself. Created groups exist only in memory until the next Save,
    /// even when the caller is a read-only lookup.
    /// </summary>
    private Group ResolveGroup(IReadOnlyList<string> path)
    {
        Group current = _hostsGroup!;
        foreach (string name in path)
        {
            Group? group = current.FindGroup(name);
            if (group is null)
            {
                group = new Group { Name = name };
                current.AddGroup(group);
            }
            current = group;
        }
        return current;
    }

    /// <summary>
    /// Looks up a named credential, also trying the fallback names. Names are trimmed, blanks are
    /// dropped and matching ignores case. The first entry in the Credentials group that matches any
    /// name wins, so the group's order, not the argument order, decides between candidates. Returns
    /// null when the store is closed, nothing matches, or the match has an empty user name.
    /// </summary>
    public TargetCredential? FindCredential(string? credentialName, params string[] fallbackNames)
    {
        if (_database is null || _credentialsGroup is null)
        {
            return null;
        }

        HashSet<string> names = new[] { credentialName ?? string.Empty }
            .Concat(fallbackNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Entry? entry = _credentialsGroup.Entries.FirstOrDefault(item => names.Contains(item.Title));
        if (entry is null)
        {
            return null;
        }
        return string.IsNullOrEmpty(entry.UserName) ? null : TargetCredential.FromPlainText(entry.UserName, entry.Password);
    }

    /// <summary>
    /// Until the returned object is disposed, Save calls only mark that a write is pending. Batches
    /// nest: with two open, a Save made inside them is written once, when the outer batch is
    /// disposed.
    /// </summary>
    public IDisposable BeginSaveBatch()
    {
        EnsureOpen();
        _saveBatchDepth++;
        return new SaveBatch(this);
    }

    /// <summary>
    /// A batch that saw no Save request writes nothing when it ends.
    /// </summary>
    private void EndSaveBatch()
    {
        _saveBatchDepth--;
        if (_saveBatchDepth == 0 && _saveRequested)
        {
            _saveRequested = false;
            SaveDatabase();
        }
    }

    /// <summary>
    /// Inside a batch this only records the request. Outside one, it writes the file immediately.
    /// </summary>
    public void Save()
    {
        EnsureOpen();
        if (_saveBatchDepth > 0)
        {
            _saveRequested = true;
            return;
        }
        SaveDatabase();
    }

    /// <summary>
    /// Settings are replaced before every write, so each save gets a new random KDF value along
    /// with the fixed format and ciphers.
    /// </summary>
    private void SaveDatabase()
    {
        EnsureOpen();
        _database!.Settings = CreateKeePassCompatibleSettings();
        _database.Save();
    }

    /// <summary>
    /// Dispose clears its owner reference first, so disposing the same batch twice ends it only
    /// once.
    /// </summary>
    private sealed class SaveBatch(KeePassCredentialService owner) : IDisposable
    {
        private KeePassCredentialService? _owner = owner;

        public void Dispose()
        {
            KeePassCredentialService? owner = _owner;
            _owner = null;
            owner?.EndSaveBatch();
        }
    }

    /// <summary>
    /// KDBX 4 with AES-256 for the file and ChaCha20 for the inner stream. The AES-KDF is built
    /// from a fresh random 32-byte value each time this runs.
    /// </summary>
    private static KdbxSettings CreateKeePassCompatibleSettings()
    {
        return new KdbxSettings
        {
            Format = KdbxFormat.Kdbx4,
            Cipher = CipherAlgorithm.Aes256,
            InnerStreamAlgorithm = ProtectedStreamAlgorithm.ChaCha20,
            Kdf = new AesKdf(RandomNumberGenerator.GetBytes(32), 60000)
        };
    }

    /// <summary>
    /// Releases the database and drops the cached groups, so IsOpen becomes false and OpenOrCreate
    /// can be called again.
    /// </summary>
    public void Dispose()
    {
        _database?.Dispose();
        _database = null;
        _hostsGroup = null;
        _credentialsGroup = null;
        _gatewaysGroup = null;
    }

    private void EnsureOpen()
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("The VelraLin database is not open.");
        }
    }

    /// <summary>
    /// Removes only the Hidden attribute and keeps all other attributes. A missing file is left for
    /// OpenOrCreate to create.
    /// </summary>
    private void EnsureDatabaseFileVisible()
    {
        if (!File.Exists(DatabasePath))
        {
            return;
        }

        FileAttributes attributes = File.GetAttributes(DatabasePath);
        File.SetAttributes(DatabasePath, attributes & ~FileAttributes.Hidden);
    }

    /// <summary>
    /// Finds each top-level group by name or adds it to the root, in memory only. OpenOrCreate
    /// saves right after.
    /// </summary>
    private void EnsureGroups()
    {
        EnsureOpen();
        _hostsGroup = _database!.FindGroup("Hosts");
        if (_hostsGroup is null)
        {
            _hostsGroup = new Group { Name = "Hosts" };
            _database.RootGroup.AddGroup(_hostsGroup);
        }

        _credentialsGroup = _database.FindGroup("Credentials");
        if (_credentialsGroup is null)
        {
            _credentialsGroup = new Group { Name = "Credentials" };
            _database.RootGroup.AddGroup(_credentialsGroup);
        }

        _gatewaysGroup = _database.FindGroup("Gateways");
        if (_gatewaysGroup is null)
        {
            _gatewaysGroup = new Group { Name = "Gateways" };
            _database.RootGroup.AddGroup(_gatewaysGroup);
        }

        _favoritesGroup = _database.FindGroup("Favorites");
        if (_favoritesGroup is null)
        {
            _favoritesGroup = new Group { Name = "Favorites" };
            _database.RootGroup.AddGroup(_favoritesGroup);
        }
    }

    /// <summary>
    /// A missing field reads as empty text, which is why empty text stands for absent in every
    /// parse in this class.
    /// </summary>
    private static string ReadString(Entry entry, string key) =>
        entry.Strings.TryGetValue(key, out var value) ? value.Value : string.Empty;

    /// <summary>
    /// Titles of the bookkeeping entries kept inside folders and the favourites group. BuildNodes
    /// and EnsureClusterFolders skip the first two, and the favourites code skips the other two.
    /// </summary>
    private const string GroupSettingsEntryName = "__LorneRo.GroupSettings";
    private const string OrderEntryName = "__LorneRo.Order";
    private const string FavoritesSettingsEntryName = "__VelraLin.Favorites";
    private const string FavoriteGridSettingsEntryName = "__VelraLin.FavoriteGrid";
    /// <summary>
    /// Section markers inside entry notes. FindSectionEnd ends a section at the next line starting
    /// with [LorneRo., which both markers begin with.
    /// </summary>
    private const string TargetPropertiesSectionName = "[LorneRo.Properties]";
    private const string ConnectionSectionName = "[LorneRo.Connection]";

    /// <summary>
    /// Splits the stored order on newlines, trimming each name and dropping blank lines. A folder
    /// without an order entry gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadOrder(Group group)
    {
        Entry? entry = group.FindEntry(OrderEntryName);
        return entry is null
            ? []
            : ReadString(entry, "Order").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// A group without a settings entry gives four empty strings, which BuildNodes parses into
    /// defaults.
    /// </summary>
    private static (string CredentialPolicy, string Credential, string SubnetCidr, string Description) GetGroupSettings(Group group)
    {
        Entry? settings = group.FindEntry(GroupSettingsEntryName);
        return settings is null
            ? (string.Empty, string.Empty, string.Empty, string.Empty)
            : (ReadString(settings, "CredentialPolicy"), ReadString(settings, "Credential"), ReadString(settings, "SubnetCidr"), ReadString(settings, "Description"));
    }

    /// <summary>
    /// Replaces any earlier value under the same key, and stores every custom field with Protected
    /// set to false.
    /// </summary>
    private static void SetString(Entry entry, string key, string value)
    {
        entry.Strings[key] = new EntryString { Value = value, Protected = false };
    }
}
