using System;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Items sit at the end of the array, from start up to capacity, so inserting at the front only
/// moves start down; most list operations are unsupported.
/// </summary>
public sealed class GapBuffer<T> : IEnumerable<T>, IList<T>, ICollection<T>, IExtendedList<T>, IEnumerable
{
    private T[] items;
    private int capacity;
    private int start;
    private int count;
    private bool isReferenceOrComposite;

    public int Count
    {
        get
        {
            return this.count;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public T this[int index]
    {
        get
        {
            // Index is not checked against count; an index past count reads into the unused slots
            // or beyond the array.
            return this.items[this.start + index];
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public GapBuffer(int capacity)
    {
        this.Initialize(capacity, 0);
    }

    public GapBuffer(int capacity, ItemBuffer<T> source)
    {
        // Capacity is raised to at least the source count, and the source is copied right-aligned
        // so that start equals capacity minus count.
        this.Initialize(Math.Max(capacity, source.Count), source.Count);
        source.CopyTo(this.items, this.start);
    }

    private void Initialize(int capacity, int count)
    {
        this.items = new T[capacity];
        this.capacity = capacity;
        this.count = count;
        this.start = this.capacity - this.count;
        this.isReferenceOrComposite = (!typeof(T).IsPrimitive || !typeof(T).IsValueType);
    }

    public void Add(T item)
    {
        throw new NotSupportedException();
    }

    public void Clear()
    {
        throw new NotSupportedException();
    }

    public bool Contains(T item)
    {
        throw new NotSupportedException();
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        throw new NotSupportedException();
    }

    public bool Remove(T item)
    {
        throw new NotSupportedException();
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = this.start; i < this.capacity; i++)
        {
            yield return this.items[i];
        }
    }

    public void InsertSegment(IList<T> source, int index, int length)
    {
        throw new NotSupportedException();
    }

    public void AppendCollection(ICollection<T> source)
    {
        throw new NotSupportedException();
    }

    public void AppendSequence(IEnumerable<T> source)
    {
        throw new NotSupportedException();
    }

    public void InsertAt(T item, int index)
    {
        throw new NotSupportedException();
    }

    public int GetGapSize()
    {
        throw new NotSupportedException();
    }

    public void InsertSequenceAt(int index, IEnumerable<T> source)
    {
        throw new NotSupportedException();
    }

    public void InsertCollectionAt(int index, ICollection<T> source)
    {
        throw new NotSupportedException();
    }

    public void FillAt(int index, T item, int length)
    {
        throw new NotSupportedException();
    }

    public void RemoveRange(int index, int length)
    {
        throw new NotSupportedException();
    }

    public void TrimExcess()
    {
        throw new NotSupportedException();
    }

    public T[] ToArray()
    {
        throw new NotSupportedException();
    }

    public int IndexOf(T item)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Only fronts with room, or index zero when growing, are usable: the new slot is always start
    /// plus index after start moves down by one.
    /// </summary>
    public void Insert(int index, T item)
    {
        if (index > this.count)
        {
            throw new ArgumentOutOfRangeException(StringTable.Get(-302985788));
        }
        int newCount = this.count + 1;
        if (this.capacity < newCount)
        {
            // Growing adds three spare slots at the front: 5 items full at capacity 5 become an
            // array of 9 with the old items at 3 to 7, leaving the new item at 2 and two free
            // slots ahead.
            T[] newItems = new T[newCount + 3];
            if (index != 0)
            {
                throw new NotSupportedException(StringTable.Get(-302985536));
            }
            ArrayHelper.dnr<T>(this.items, 0, newItems, 3, this.count);
            this.items = newItems;
            this.capacity = newItems.Length;
        }
        this.count = newCount;
        this.start = this.capacity - this.count;
        this.items[this.start + index] = item;
    }

    public void RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }
}
