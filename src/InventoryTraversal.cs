using System;
using System.Collections.Generic;

namespace LostAndFound;

internal static class InventoryTraversal
{
    internal static HashSet<ulong> Expand<T>(
        IEnumerable<T> roots,
        Func<T, ulong?> identity,
        Func<T, IEnumerable<T>> children)
    {
        // Preorder discovery visits every reachable object exactly once; repeated
        // sack references are shared instances and are never counted twice.
        var found = new HashSet<ulong>();
        // Ids already found are not expanded again, so shared or cyclic references end the walk.
        // Items without an id are skipped along with their children.
        var pending = new Stack<T>(roots);
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            var id = identity(item);
            if (!id.HasValue || !found.Add(id.Value)) continue;
            foreach (var child in children(item)) pending.Push(child);
        }
        return found;
    }

    /// <summary>
    /// Counts parent links up to a root: 3 → 2 → 1 with no parent above 1 gives 2. A repeated id
    /// stops the count, so a cycle still ends.
    /// </summary>
    internal static int Depth(ulong id, Func<ulong, ulong?> parent)
    {
        var seen = new HashSet<ulong>();
        int depth = 0;
        while (seen.Add(id))
        {
            var next = parent(id);
            if (!next.HasValue) break;
            depth++;
            id = next.Value;
        }
        return depth;
    }

    // Ownership intentionally also requires every ancestor to be enclosed. A
    // child sack cannot export its contents by detaching ahead of its owner.
    internal static bool AncestorsAllowed(ulong id, Func<ulong, ulong?> parent, Func<ulong, bool> allowed)
    {
        // The item itself is never passed to allowed. A cycle back to any seen id fails, and
        // reaching a root with every ancestor allowed succeeds.
        var seen = new HashSet<ulong> { id };
        ulong? current = id;
        while (true)
        {
            var next = parent(current.Value);
            if (!next.HasValue) return true;
            if (!seen.Add(next.Value) || !allowed(next.Value)) return false;
            current = next;
        }
    }
}
