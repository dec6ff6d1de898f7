/*
 * Tests for InventoryTraversal, which walks item graphs given as delegates: Expand gathers
 * reachable ids from several roots, Depth counts parent links, and AncestorsAllowed checks every
 * ancestor with a predicate. Both cycle tests use a three-link parent map that loops back to its
 * start.
 */
using System.Collections.Generic;
using Xunit;

namespace LostAndFound.Tests;

public class InventoryTraversalTests
{
    sealed class Node
    {
        public ulong? Id;
        public List<Node> Children = new List<Node>();
    }

    [Fact]
    public void ExpandCountsEachIdOnceAndSkipsIdlessItemsWithChildren()
    {
        var root = new Node { Id = 1 };
        var left = new Node { Id = 2 };
        var right = new Node { Id = 3 };
        var shared = new Node { Id = 4 };
        // This node has no id but has a child with id 5; the expected set leaves 5 out, so its
        // children are never reached.
        var idless = new Node { Children = { new Node { Id = 5 } } };
        root.Children.AddRange(new[] { left, right, idless });
        left.Children.Add(shared);
        right.Children.Add(shared);
        // Linking shared back to root closes a cycle, and root is also passed twice as a start.
        shared.Children.Add(root);
        int expanded = 0;

        var found = InventoryTraversal.Expand(new[] { root, root }, n => n.Id, n => { expanded++; return n.Children; });

        Assert.Equal(new HashSet<ulong> { 1, 2, 3, 4 }, found);
        // Four expansions means each of ids 1 to 4 is expanded once, though shared is reached
        // through both left and right.
        Assert.Equal(4, expanded);
    }

    static readonly Dictionary<ulong, ulong> Chain = new Dictionary<ulong, ulong> { [3] = 2, [2] = 1 };
    static readonly Dictionary<ulong, ulong> Cycle = new Dictionary<ulong, ulong> { [3] = 2, [2] = 1, [1] = 3 };

    static ulong? ParentIn(Dictionary<ulong, ulong> links, ulong id) => links.TryGetValue(id, out ulong p) ? p : null;

    [Fact]
    public void DepthCountsParentLinksAndEndsOnCycle()
    {
        Assert.Equal(2, InventoryTraversal.Depth(3, id => ParentIn(Chain, id)));
        // In the cycle, 3 to 2 to 1 leads back to 3, so three links are counted before the walk
        // ends.
        Assert.Equal(3, InventoryTraversal.Depth(3, id => ParentIn(Cycle, id)));
    }

    [Fact]
    public void AncestorsAllowedWalksToRootWithoutAskingAboutItself()
    {
        var asked = new List<ulong>();

        Assert.True(InventoryTraversal.AncestorsAllowed(3, id => ParentIn(Chain, id), id => { asked.Add(id); return id != 3; }));
        // The item itself, 3, is never passed to the predicate; only its ancestors are, nearest
        // first.
        Assert.Equal(new ulong[] { 2, 1 }, asked);
    }

    [Fact]
    public void AncestorsAllowedFailsOnRefusedAncestor()
    {
        Assert.False(InventoryTraversal.AncestorsAllowed(3, id => ParentIn(Chain, id), id => id != 1));
    }

    [Fact]
    public void AncestorsAllowedFailsOnCycle()
    {
        var asked = new List<ulong>();

        Assert.False(InventoryTraversal.AncestorsAllowed(3, id => ParentIn(Cycle, id), id => { asked.Add(id); return true; }));
        // After 1 the parent is 3 again, so the result is false without asking about 3.
        Assert.Equal(new ulong[] { 2, 1 }, asked);
    }
}
