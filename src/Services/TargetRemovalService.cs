using LorneRo.Models;

namespace LorneRo.Services;

public static class TargetRemovalService
{
    /// <summary>
    /// Removes the target and its whole subtree from its sibling list. onRemoved runs for every
    /// removed node, children before their parents, and the list changes only after every callback
    /// has returned. Returns false when the target is not in the list.
    /// </summary>
    public static bool Remove(IList<MonitoringTarget>? siblings, MonitoringTarget target, Action<MonitoringTarget> onRemoved)
    {
        if (siblings is null || !siblings.Contains(target))
        {
            return false;
        }
        CallBackChildrenFirst(target, onRemoved);
        siblings.Remove(target);
        return true;
    }

    private static void CallBackChildrenFirst(MonitoringTarget target, Action<MonitoringTarget> onRemoved)
    {
        foreach (var child in target.Children)
        {
            CallBackChildrenFirst(child, onRemoved);
        }
        onRemoved(target);
    }
}
