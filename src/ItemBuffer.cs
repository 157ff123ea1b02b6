using System.Collections.Generic;

public class ItemBuffer<T> : List<T>
{
    public ItemBuffer()
    {
    }

    public ItemBuffer(int capacity)
        : base(capacity)
    {
    }
}
