/*
 * Immutable value records: one ties a named, typed target to a credential name, the other pairs a
 * grid with target entry ids.
 */
using LorneRo.Models;

namespace LorneRo.Services;

public sealed record KeePassTargetDefinition(string Name, string Type, string CredentialName);
/// <summary>
/// Grid is nullable, so a stored favorite can hold entry ids without a grid.
/// </summary>
public sealed record StoredFavoriteGrid(FavoriteTerminalGrid? Grid, IReadOnlyList<string> TargetEntryIds);
