using System;

/// <summary>
/// A range from a start to an end value, both as given.
/// </summary>
public class Range<T> where T : IComparable<T>
{
    private T start;
    private T end;

    public Range(T start, T end)
    {
        this.start = start;
        this.end = end;
    }

    public Range(Range<T> range)
        : this(range.GetStart(), range.GetEnd())
    {
    }

    public T GetStart()
    {
        return start;
    }

    public T GetEnd()
    {
        return end;
    }

    public override string ToString()
    {
        return string.Format("[{0}, {1}]", start, end);
    }
}
