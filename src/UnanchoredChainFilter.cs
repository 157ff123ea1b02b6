/// <summary>
/// Matches a node when its ancestors pass the matchers as a chain anywhere on the path:
/// matchers[0] tests some ancestor and each next matcher the folder one level lower. Unlike
/// ChainFilter the chain need not start at the root, and unlike ChainValidator it need not end at
/// the parent. The node itself is not tested.
/// </summary>
public sealed class UnanchoredChainFilter<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<T>[] matchers;
    private readonly SparseArray<T> nodes;
    private readonly ItemBuffer<T> ancestors = new ItemBuffer<T>();

    public UnanchoredChainFilter(Matcher<T>[] matchers, SparseArray<T> nodes)
    {
        this.matchers = matchers;
        this.nodes = nodes;
    }

    public bool Matches(T node)
    {
        // Nearest ancestor first; a missing ancestor means no match.
        ancestors.Clear();
        T current = node;
        while (current.ParentIndex != current.Index)
        {
            current = nodes.GetItem(current.ParentIndex);
            if (current == null)
            {
                return false;
            }
            ancestors.Add(current);
        }

        for (int start = 0; start + matchers.Length <= ancestors.Count; start++)
        {
            int i = matchers.Length - 1;
            while (i >= 0 && matchers[i].Matches(ancestors[start + matchers.Length - 1 - i]))
            {
                i--;
            }
            if (i < 0)
            {
                return true;
            }
        }
        return false;
    }
}
