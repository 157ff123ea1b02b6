/// <summary>
/// A range given by start, length and step; the end is start plus length, so start 10 and length 5
/// give end 15, which is one past the last covered position.
/// </summary>
public sealed class Extent
{
    private long start;
    private long length;
    private long step;

    public Extent()
    {
    }

    public Extent(long start, long length, long step)
    {
        this.SetStart(start);
        this.SetLength(length);
        this.SetStep(step);
    }

    public long GetStart()
    {
        return this.start;
    }

    public void SetStart(long value)
    {
        this.start = value;
    }

    public long GetLength()
    {
        return this.length;
    }

    public void SetLength(long value)
    {
        this.length = value;
    }

    public long GetStep()
    {
        return this.step;
    }

    public void SetStep(long value)
    {
        this.step = value;
    }

    public long GetEnd()
    {
        // Overflows silently when start plus length exceeds the long range.
        return this.GetLength() + this.GetStart();
    }

    /// <summary>
    /// The static comparers below take two extents or an extent and a raw value, which fits sorting
    /// and binary search by a single field.
    /// </summary>
    public int CompareStart(Extent other)
    {
        return this.GetStart().CompareTo(other.GetStart());
    }

    public static int CompareStarts(Extent first, Extent second)
    {
        return first.GetStart().CompareTo(second.GetStart());
    }

    public static int CompareLengths(Extent first, Extent second)
    {
        return first.GetLength().CompareTo(second.GetLength());
    }

    public static int CompareSteps(Extent first, Extent second)
    {
        return first.GetStep().CompareTo(second.GetStep());
    }

    public static int CompareEnds(Extent first, Extent second)
    {
        return first.GetEnd().CompareTo(second.GetEnd());
    }

    public static int CompareStartTo(Extent extent, long value)
    {
        return extent.GetStart().CompareTo(value);
    }

    public static int CompareLengthTo(Extent extent, long value)
    {
        return extent.GetLength().CompareTo(value);
    }

    public static int CompareStepTo(Extent extent, long value)
    {
        return extent.GetStep().CompareTo(value);
    }
}
