/// <summary>
/// An array addressed by long index that grows when an item is set past its end. One thread
/// writes; readers take no lock and see either the old or the grown array.
/// </summary>
public sealed class SparseArray<T>
{
    private volatile T[] items;

    public SparseArray(long length)
    {
        items = new T[length];
    }

    public long GetLongLength()
    {
        return items.LongLength;
    }

    public T GetItem(long index)
    {
        T[] current = items;
        if (index < current.LongLength)
        {
            return current[index];
        }
        return default(T);
    }

    public void SetItem(long index, T value)
    {
        T[] current = items;
        if (index >= current.LongLength)
        {
            T[] grown = new T[System.Math.Max(index + 1, current.LongLength * 2)];
            System.Array.Copy(current, grown, current.LongLength);
            current = grown;
        }
        current[index] = value;
        items = current;
    }
}
