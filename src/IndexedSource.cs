using System.Collections.Generic;

/// <summary>
/// Pairs an ordinal index with the sequence of elements it belongs to.
/// </summary>
public struct IndexedSource
{
    public ulong Index;
    public IEnumerable<Element> Items;

    public IndexedSource(ulong index, IEnumerable<Element> items)
    {
        this.Index = index;
        this.Items = items;
    }
}
