using System;


/// <summary>
/// Remembers each node's name result by node index, so later calls skip the name matcher.
/// </summary>
internal sealed class CachedPathFilter<T> : Matcher<T> where T : FileNode {
    private Matcher<string> nameMatcher;
    private SparseArray<CacheState> cache;

    public CachedPathFilter(Matcher<string> matcher, SparseArray<T> nodes) {
        nameMatcher = matcher;
        cache = new SparseArray<CacheState>(nodes.GetLongLength());
    }

    public bool Matches(T node) {
        // None means not evaluated yet. An index at or past the cache length goes to the name
        // matcher.
        if (node.Index >= cache.GetLongLength() || cache.GetItem(node.Index) == CacheState.None) {
            if (nameMatcher.Matches(node.Name)) {
                cache.SetItem(node.Index, CacheState.Match);
                return true;
            }
            cache.SetItem(node.Index, CacheState.NoMatch);
            return false;
        }

        return cache.GetItem(node.Index) == CacheState.Match;
    }
}
