using System.Collections.ObjectModel;

namespace LorneRo.Models;

/// <summary>
/// Roots-only hierarchy for the left Favorites navigator. Leaf nodes reference
/// existing inventory rows; action handling remains in MainWindow.
/// </summary>
public sealed class FavoriteTreeNode
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Get-only collection: children are added or removed through it, and it raises change
    /// notifications.
    /// </summary>
    public ObservableCollection<FavoriteTreeNode> Children { get; } = [];
    public MonitoringTarget? Target { get; init; }
    public FavoriteTerminalGrid? Grid { get; init; }
    public bool IsRoot { get; init; }
    /// <summary>
    /// Derived from Grid; it is never set on its own.
    /// </summary>
    public bool IsGrid => Grid is not null;
    public bool IsExpanded { get; init; } = true;
}
