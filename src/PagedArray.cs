using System.Collections.Generic;

/// <summary>
/// An array kept in pages that are allocated when first written; it grows when an item is set
/// past its capacity, and reads past the end give the default value.
/// </summary>
public sealed class PagedArray<T>
{
    private const int PageSize = 4096;

    private T[][] pages;

    public PagedArray(long capacity)
    {
        pages = new T[(capacity + PageSize - 1) / PageSize][];
    }

    public long GetCapacity()
    {
        return (long)pages.Length * PageSize;
    }

    public T GetItem(long index)
    {
        T[][] current = pages;
        long page = index / PageSize;
        if (page >= current.Length || current[page] == null)
        {
            return default(T);
        }
        return current[page][index % PageSize];
    }

    public void SetItem(long index, T value)
    {
        long page = index / PageSize;
        if (page >= pages.Length)
        {
            T[][] grown = new T[System.Math.Max(page + 1, pages.Length * 2)][];
            System.Array.Copy(pages, grown, pages.Length);
            pages = grown;
        }
        if (pages[page] == null)
        {
            pages[page] = new T[PageSize];
        }
        pages[page][index % PageSize] = value;
    }

    /// <summary>
    /// The items that hold a value other than the default, by index.
    /// </summary>
    public IEnumerable<KeyValuePair<int, T>> Enumerate()
    {
        T[][] current = pages;
        for (int page = 0; page < current.Length; page++)
        {
            if (current[page] == null)
            {
                continue;
            }
            for (int i = 0; i < PageSize; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(current[page][i], default(T)))
                {
                    yield return new KeyValuePair<int, T>(page * PageSize + i, current[page][i]);
                }
            }
        }
    }
}
