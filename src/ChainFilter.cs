/*
 * Matches a node by testing its ancestor chain against matchers aligned at the root. matchers[0]
 * tests the root, matchers[1] tests the directory below it on the path, and so on; the node itself
 * is never tested. Ancestors are found by following ParentIndex through the node array, and a
 * chain that hits a missing node fails. Every call on an instance reuses the same ancestors
 * buffer.
 */
using System;
using System.Linq;

public sealed class ChainFilter<T> : Matcher<T> where T : FileNode
{
    private Matcher<T>[] matchers;
    private SparseArray<T> nodes;
    private ItemBuffer<T> ancestors;

    public ChainFilter(Matcher<T>[] matchers, SparseArray<T> nodes)
    {
        if (matchers == null)
            throw new ArgumentNullException(StringTable.Get(-302983802));

        if (nodes == null)
            throw new ArgumentNullException(StringTable.Get(-302983692));

        this.matchers = matchers;
        this.nodes = nodes;
        ancestors = new ItemBuffer<T>(this.matchers.Length);
    }

    public bool Matches(T node)
    {
        // A root has no ancestors, so it never matches.
        if (node.ParentIndex == node.Index)
            return false;

        // collect ancestor sequence
        ancestors.Clear();
        T current = node;
        do
        {
            current = GetNode(current.ParentIndex);
            if (current != null)
                ancestors.Add(current);
        } while (current != null && current.ParentIndex != current.Index);

        // A missing ancestor, or fewer ancestors than matchers, means the chain cannot be aligned.
        if (current == null || ancestors.Count < matchers.Length)
            return false;

        // With ancestors [parent, grandparent, root] and two matchers, the start is 3 - 2 = 1. So
        // matchers[1] tests the grandparent and matchers[0] tests the root.
        return MatchChain(ancestors[ancestors.Count - matchers.Length]);
    }

    private bool MatchChain(T current)
    {
        // Each step moves one level up, so matchers run from the last index down to the root.
        for (int i = matchers.Length - 1; i >= 0; --i)
        {
            if (current == null || !matchers[i].Matches(current))
            {
                return false;
            }

            // if there is a next token, then fetch it
            if (current.ParentIndex == current.Index)
                current = null;
            else
                current = GetNode(current.ParentIndex);
        }

        return true;
    }

    private T GetNode(uint index)
    {
        if (index < nodes.GetLongLength())
            return nodes.GetItem(index);

        return null;
    }
}
