/// <summary>
/// A range given by size, position and the offset of its table entry; the end is position plus
/// size, so size 5 at position 10 gives end 15, which is one past the last covered position.
/// </summary>
public sealed class Extent
{
    private long size;
    private long position;
    private long entryOffset;

    public Extent()
    {
    }

    public Extent(long size, long position, long entryOffset)
    {
        this.SetSize(size);
        this.SetPosition(position);
        this.SetEntryOffset(entryOffset);
    }

    public long GetSize()
    {
        return this.size;
    }

    public void SetSize(long value)
    {
        this.size = value;
    }

    public long GetPosition()
    {
        return this.position;
    }

    public void SetPosition(long value)
    {
        this.position = value;
    }

    public long GetEntryOffset()
    {
        return this.entryOffset;
    }

    public void SetEntryOffset(long value)
    {
        this.entryOffset = value;
    }

    public long GetEnd()
    {
        // Overflows silently when position plus size exceeds the long range.
        return this.GetPosition() + this.GetSize();
    }

    /// <summary>
    /// The static comparers below take two extents or an extent and a raw value, which fits sorting
    /// and binary search by a single field.
    /// </summary>
    public int CompareSize(Extent other)
    {
        return this.GetSize().CompareTo(other.GetSize());
    }

    public static int CompareSizes(Extent first, Extent second)
    {
        return first.GetSize().CompareTo(second.GetSize());
    }

    public static int ComparePositions(Extent first, Extent second)
    {
        return first.GetPosition().CompareTo(second.GetPosition());
    }

    public static int CompareEntryOffsets(Extent first, Extent second)
    {
        return first.GetEntryOffset().CompareTo(second.GetEntryOffset());
    }

    public static int CompareEnds(Extent first, Extent second)
    {
        return first.GetEnd().CompareTo(second.GetEnd());
    }

    public static int CompareSizeTo(Extent extent, long value)
    {
        return extent.GetSize().CompareTo(value);
    }

    public static int ComparePositionTo(Extent extent, long value)
    {
        return extent.GetPosition().CompareTo(value);
    }

    public static int CompareEntryOffsetTo(Extent extent, long value)
    {
        return extent.GetEntryOffset().CompareTo(value);
    }
}
