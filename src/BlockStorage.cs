/*
 * Manages variable-sized blocks inside one stream whose first 20 bytes hold the table offset (a
 * long at 0), the table length (an int at 8) and a root value (a long at 12). The table is a run
 * of 16-byte records, each a size followed by a position. Records with a nonzero size are free
 * ranges loaded into freeExtents, and zero-size records are reusable slots kept in freeEntries.
 * Allocate, TryExtend and Free carve and merge those ranges and rewrite each changed record in
 * place. They grow the file when nothing fits and truncate it when free space reaches the end, and
 * AddTableEntry grows or moves the table through the same calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyvoRo.Utils.Serialization;

public sealed class BlockStorage : IDisposable
{
    private Stream stream;
    /// <summary>
    /// Each range also remembers its record's offset from the table start. The list is re-sorted by
    /// size, position or end before every search, so no order holds between calls.
    /// </summary>
    private List<Extent> freeExtents;
    /// <summary>
    /// Offsets from the table start of zero-size records, which AddTableEntry hands out before it
    /// grows the table.
    /// </summary>
    private Queue<long> freeEntries;
    /// <summary>
    /// These three fields mirror the header, and code that changes one of them writes the matching
    /// header field too.
    /// </summary>
    private long tableOffset;
    private int tableLength;
    private long root;
    private IStructReaderWriter<int> intWriter;
    private IStructReaderWriter<long> longWriter;
    /// <summary>
    /// Zero bytes for ClearEntry; a record of size zero loads back as a free slot.
    /// </summary>
    private static readonly byte[] emptyEntry = new byte[0x10];

    /// <summary>
    /// FileMode.Open requires the file to exist. If the existing file is empty, the constructor
    /// below gives it a fresh header.
    /// </summary>
    public BlockStorage(string path) : this(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
    {
    }

    public BlockStorage(Stream stream)
    {
        this.freeExtents = new List<Extent>();
        this.freeEntries = new Queue<long>();
        if (stream == null)
        {
            throw new ArgumentNullException("stream");
        }
        this.stream = stream;
        this.intWriter = ReaderFactoryCache<int>.CreateStructReader(stream);
        this.longWriter = ReaderFactoryCache<long>.CreateStructReader(stream);
        // 1024 bytes is a multiple of the 16-byte record, so each full chunk holds whole records.
        // The first 20 bytes also serve as the header buffer.
        byte[] buffer = new byte[0x400];
        // The header is read from the stream's current position, and getting nothing back means a
        // new store.
        int read = this.stream.Read(buffer, 0, 20);
        if (read == 0)
        {
            buffer[0] = 0;
            buffer[1] = 0;
            buffer[2] = 0;
            buffer[3] = 0;
            buffer[4] = 0;
            buffer[5] = 0;
            buffer[6] = 0;
            buffer[7] = 0;
            buffer[8] = 0;
            buffer[9] = 0;
            buffer[10] = 0;
            buffer[11] = 0;
            buffer[12] = 0;
            buffer[13] = 0;
            buffer[14] = 0;
            buffer[15] = 0;
            buffer[0x10] = 0;
            buffer[0x11] = 0;
            buffer[0x12] = 0;
            buffer[0x13] = 0;
            // Twenty zero bytes mean no table and a root of zero, which match the fields' default
            // values.
            this.stream.Write(buffer, 0, 20);
        }
        else
        {
            // The store is rejected if the header is cut short, if the table runs past the end of
            // the stream, or if the table is not made of whole 16-byte records.
            if (read < 20)
            {
                throw new InvalidDataException("The file appears to be corrupt");
            }
            this.tableOffset = BitConverter.ToInt64(buffer, 0);
            this.tableLength = BitConverter.ToInt32(buffer, 8);
            this.root = BitConverter.ToInt64(buffer, 12);
            if ((this.tableOffset + this.tableLength) > this.stream.Length)
            {
                throw new InvalidDataException("The file appears to be corrupt");
            }
            if ((this.tableLength % 0x10) != 0)
            {
                throw new InvalidDataException("The file appears to be corrupt");
            }
            this.stream.Seek(this.tableOffset, SeekOrigin.Begin);
            // For example, a 1056-byte table is read as one full 1024-byte chunk and a 32-byte
            // remainder.
            int fullChunks = this.tableLength / buffer.Length;
            int remainder = this.tableLength % buffer.Length;
            for (int i = 0; i < fullChunks; i++)
            {
                read = this.stream.Read(buffer, 0, buffer.Length);
                if (read != buffer.Length)
                {
                    throw new InvalidDataException(string.Format("Read {0} bytes, got {1}", buffer.Length, read));
                }
                for (int j = 0; j < read; j += 0x10)
                {
                    long size = BitConverter.ToInt64(buffer, j);
                    long position = BitConverter.ToInt64(buffer, j + 8);
                    // The entry offset is counted from the table start. After the first chunk
                    // Position minus tableOffset is 1024, so j=16 gives 1024-(1024-16)=16.
                    Extent item = new Extent(size, position, (this.stream.Position - this.tableOffset) - (read - j));
                    // A zero size marks an unused record, whose slot is queued for reuse; any
                    // other record is a free range.
                    if (size == 0L)
                    {
                        this.freeEntries.Enqueue(item.GetEntryOffset());
                    }
                    else
                    {
                        this.freeExtents.Add(item);
                    }
                }
            }
            // The remainder can be zero, in which case nothing is read and the loop below is
            // skipped.
            read = this.stream.Read(buffer, 0, remainder);
            if (read != remainder)
            {
                throw new InvalidDataException(string.Format("Read {0} bytes, got {1}", remainder, read));
            }
            for (int k = 0; k < read; k += 0x10)
            {
                long entrySize = BitConverter.ToInt64(buffer, k);
                long entryPosition = BitConverter.ToInt64(buffer, k + 8);
                // The same offset rule as above applies: for a 48-byte table read in one piece,
                // Position minus tableOffset is 48, so k=32 gives 48-(48-32)=32.
                Extent extent = new Extent(entrySize, entryPosition, (this.stream.Position - this.tableOffset) - (read - k));
                if (entrySize == 0L)
                {
                    this.freeEntries.Enqueue(extent.GetEntryOffset());
                }
                else
                {
                    this.freeExtents.Add(extent);
                }
            }
        }
    }

    public Stream GetStream() =>
        this.stream;

    public long GetLength() =>
        this.stream.Length;

    /// <summary>
    /// Sums only the recorded free ranges, so any space not covered by a record counts as used.
    /// </summary>
    public long GetFreeBytes()
    {
        long total = 0L;
        foreach (Extent extent in this.freeExtents)
        {
            total += extent.GetSize();
        }
        return total;
    }

    /// <summary>
    /// Used bytes therefore include the header and the table itself.
    /// </summary>
    public long GetUsedBytes() =>
        (this.GetLength() - this.GetFreeBytes());

    public long GetRoot() =>
        this.root;

    public void SetRoot(long value)
    {
        this.root = value;
        // Root sits at byte 12, and the seek places the stream for longWriter, which was created
        // on this same stream.
        this.stream.Seek(12L, SeekOrigin.Begin);
        this.longWriter.Write(value);
    }

    /// <summary>
    /// Returns the start of size bytes. That start is the front of a free range chosen by the size
    /// search, or the old end of the file when the search gives -1.
    /// </summary>
    public long Allocate(int size)
    {
        // The search needs the list ordered by size, and other methods leave it in other orders.
        this.freeExtents.Sort(new Comparison<Extent>(Extent.CompareSizes));
        int index = SortedSearch.UpperBound<Extent, Extent>(this.freeExtents, new Extent(size, 0L, 0L), new KeyComparer<Extent, Extent, int>(Extent.CompareSizes));
        long position;
        if (index == -1)
        {
            position = this.stream.Length;
            // Growing the file adds no record; the new bytes become the block directly.
            this.stream.SetLength(this.stream.Length + size);
            return position;
        }
        if (this.freeExtents[index].GetSize() < size)
        {
            Console.WriteLine("WTF {0} {1}", this.freeExtents[index].GetSize(), size);
        }
        // The block is cut from the front of the range. A range at 1000 of 300 bytes gives 1000
        // for a 100-byte request and is left at 1100 with 200 bytes.
        position = this.freeExtents[index].GetPosition();
        Extent extent = this.freeExtents[index];
        extent.SetSize(extent.GetSize() - size);
        Extent extent2 = this.freeExtents[index];
        extent2.SetPosition(extent2.GetPosition() + size);
        this.WriteEntry(this.freeExtents[index]);
        // An emptied range has already had size zero written to its record, so its slot is queued
        // for reuse and the range is dropped.
        if (this.freeExtents[index].GetSize() == 0L)
        {
            this.freeEntries.Enqueue(this.freeExtents[index].GetEntryOffset());
            this.freeExtents.RemoveAt(index);
        }
        return position;
    }

    /// <summary>
    /// Grows a block in place by claiming size bytes that start exactly at position, such as a
    /// block's current end. It returns false and changes nothing when those bytes are not free.
    /// </summary>
    public bool TryExtend(long position, int size)
    {
        // A block that ends at the end of the file can always grow by lengthening the file.
        if (position == this.stream.Length)
        {
            this.stream.SetLength(this.stream.Length + size);
            return true;
        }
        this.freeExtents.Sort(new Comparison<Extent>(Extent.ComparePositions));
        int index = SortedSearch.UpperBound<Extent, Extent>(this.freeExtents, new Extent(0L, position, 0L), new KeyComparer<Extent, Extent, int>(Extent.ComparePositions));
        // A match must start exactly at position and hold at least size bytes. For example,
        // extending a 100-byte block at 500 by 40 needs a free range at 600 of 40 bytes or more,
        // and a 64-byte range there is left at 640 with 24.
        if (((index == -1) || (this.freeExtents[index].GetPosition() != position)) || (this.freeExtents[index].GetSize() < size))
        {
            return false;
        }
        Extent extent = this.freeExtents[index];
        extent.SetSize(extent.GetSize() - size);
        Extent extent2 = this.freeExtents[index];
        extent2.SetPosition(extent2.GetPosition() + size);
        this.WriteEntry(this.freeExtents[index]);
        if (this.freeExtents[index].GetSize() == 0L)
        {
            this.freeEntries.Enqueue(this.freeExtents[index].GetEntryOffset());
            this.freeExtents.RemoveAt(index);
        }
        return true;
    }

    /// <summary>
    /// Returns size bytes at position to the free pool. It joins them with a free range that ends
    /// at position and with one that starts right after, so adjoining free space stays one range.
    /// </summary>
    public void Free(long position, int size)
    {
        // Sorting by end finds a range ending at position, and the list is then re-sorted by start
        // to find one beginning at position + size.
        this.freeExtents.Sort(new Comparison<Extent>(Extent.CompareEnds));
        int index = SortedSearch.UpperBound<Extent, Extent>(this.freeExtents, new Extent(0L, position, 0L), new KeyComparer<Extent, Extent, int>(Extent.CompareEnds));
        Extent previous = null;
        Extent next = null;
        if ((index != -1) && (this.freeExtents[index].GetEnd() == position))
        {
            previous = this.freeExtents[index];
        }
        this.freeExtents.Sort(new Comparison<Extent>(Extent.ComparePositions));
        index = SortedSearch.UpperBound<Extent, Extent>(this.freeExtents, new Extent(0L, position + size, 0L), new KeyComparer<Extent, Extent, int>(Extent.ComparePositions));
        if ((index != -1) && (this.freeExtents[index].GetPosition() == (position + size)))
        {
            next = this.freeExtents[index];
        }
        if ((previous == null) && (next == null))
        {
            // The table length is only a placeholder offset, and AddTableEntry sets the real slot.
            Extent item = new Extent(size, position, this.tableLength);
            // Space freed at the end of the file is given back by truncating the file instead of
            // being recorded.
            if (item.GetEnd() == this.stream.Length)
            {
                this.stream.SetLength(this.stream.Length - item.GetSize());
            }
            else
            {
                // The range joins the list only after its slot is set, so allocations made while
                // AddTableEntry grows the table cannot hand out these bytes.
                this.AddTableEntry(item);
                this.freeExtents.Add(item);
            }
        }
        else if ((previous != null) && (next != null))
        {
            // Both neighbours merge into previous. Free ranges 100..200 and 250..300 around a
            // freed 200..250 become one range 100..300 of 200 bytes, and next's record is zeroed
            // and its slot queued.
            previous.SetSize((previous.GetSize() + size) + next.GetSize());
            next.SetSize(0L);
            this.WriteEntrySize(previous);
            this.WriteEntrySize(next);
            this.freeEntries.Enqueue(next.GetEntryOffset());
            this.freeExtents.Remove(next);
        }
        else if (previous != null)
        {
            // If the grown range now reaches the end of the file, the file is cut back to the
            // range's start. With a length of 1000, previous at 800..900 and a freed 900..1000,
            // the file becomes 800 bytes long and the range is dropped.
            previous.SetSize(previous.GetSize() + size);
            if (previous.GetEnd() == this.stream.Length)
            {
                this.stream.SetLength(this.stream.Length - previous.GetSize());
                previous.SetSize(0L);
                this.freeEntries.Enqueue(previous.GetEntryOffset());
                this.freeExtents.Remove(previous);
            }
            // This writes size zero when the range was dropped, so its record also reads back as a
            // free slot.
            this.WriteEntrySize(previous);
        }
        else
        {
            // Next grows backward to start at the freed position, so both of its fields are
            // rewritten.
            next.SetSize(next.GetSize() + size);
            next.SetPosition(next.GetPosition() - size);
            this.WriteEntry(next);
        }
    }

    /// <summary>
    /// Changes a block's size, moving it only when it can neither shrink nor grow in place. The
    /// caller's position is updated by reference when the block moves, and equal sizes do nothing.
    /// </summary>
    public void Resize(ref long position, int oldSize, int newSize, bool copy)
    {
        if (newSize < oldSize)
        {
            // Shrinking frees the tail: a 300-byte block at 1000 cut to 200 bytes frees
            // 1200..1300.
            this.Free(position + newSize, oldSize - newSize);
        }
        else if ((newSize > oldSize) && !this.TryExtend(position + oldSize, newSize - oldSize))
        {
            // The old block is freed before the new one is allocated, so the new block may reuse
            // part of the old range.
            this.Free(position, oldSize);
            long newPosition = this.Allocate(newSize);
            if (copy)
            {
                // The copy runs in 64 KiB chunks, reading each chunk from the old place before
                // writing it to the new one. With copy false, the new block keeps whatever bytes
                // were already there.
                byte[] buffer = new byte[0x10000];
                for (int i = 0; i < oldSize; i += 0x10000)
                {
                    this.stream.Seek(position + i, SeekOrigin.Begin);
                    int count = Math.Min(0x10000, oldSize - i);
                    if (this.stream.Read(buffer, 0, count) != count)
                    {
                        throw new InvalidDataException("File read error");
                    }
                    this.stream.Seek(newPosition + i, SeekOrigin.Begin);
                    this.stream.Write(buffer, 0, count);
                }
            }
            position = newPosition;
        }
    }

    /// <summary>
    /// Gives extent a record in the table and writes it there. It reuses a queued free slot if
    /// there is one; otherwise it grows the table by one record in place, or else moves the table.
    /// It creates a one-record table when none exists.
    /// </summary>
    private void AddTableEntry(Extent extent)
    {
        if (this.freeEntries.Count > 0)
        {
            extent.SetEntryOffset(this.freeEntries.Dequeue());
            this.WriteEntry(extent);
        }
        else
        {
            if (this.tableLength > 0)
            {
                // The new slot starts at the old table length, and the new length is written to
                // the header at byte 8.
                if (this.TryExtend(this.tableOffset + this.tableLength, 0x10))
                {
                    extent.SetEntryOffset(this.tableLength);
                    this.WriteEntry(extent);
                    this.tableLength += 0x10;
                    this.stream.Seek(8L, SeekOrigin.Begin);
                    this.intWriter.Write(this.tableLength);
                }
                else
                {
                    // Moving makes room for two records. Allocating before copying means that any
                    // record the allocation rewrites in the old table is carried into the copy.
                    long newTableOffset = this.Allocate(this.tableLength + 0x20);
                    byte[] buffer = new byte[0x10000];
                    for (int i = 0; i < this.tableLength; i += 0x10000)
                    {
                        this.stream.Seek(this.tableOffset + i, SeekOrigin.Begin);
                        int count = Math.Min(0x10000, this.tableLength - i);
                        if (this.stream.Read(buffer, 0, count) != count)
                        {
                            throw new InvalidDataException("what the fuck");
                        }
                        this.stream.Seek(newTableOffset + i, SeekOrigin.Begin);
                        this.stream.Write(buffer, 0, count);
                    }
                    // From a 64-byte table this gives 96 bytes: extent takes slot 64, and slot 80
                    // is zeroed and queued.
                    long oldTableOffset = this.tableOffset;
                    int oldTableLength = this.tableLength;
                    this.tableOffset = newTableOffset;
                    this.tableLength += 0x20;
                    // Offset and length are written one after the other into header bytes 0 and 8.
                    this.stream.Seek(0L, SeekOrigin.Begin);
                    this.longWriter.Write(this.tableOffset);
                    this.intWriter.Write(this.tableLength);
                    extent.SetEntryOffset(oldTableLength);
                    this.WriteEntry(extent);
                    this.ClearEntry(oldTableLength + 0x10);
                    // A spare slot is queued before the old table is freed. Free may need a record
                    // of its own, and this way it finds a queued slot instead of growing the table
                    // again.
                    this.freeEntries.Enqueue(oldTableLength + 0x10);
                    this.Free(oldTableOffset, oldTableLength);
                }
            }
            else
            {
                // With no table, a 16-byte one is allocated and extent takes its only slot, offset
                // 0.
                this.tableOffset = this.Allocate(0x10);
                this.tableLength = 0x10;
                extent.SetEntryOffset(0L);
                this.WriteEntry(extent);
                this.stream.Seek(0L, SeekOrigin.Begin);
                this.longWriter.Write(this.tableOffset);
                this.intWriter.Write(this.tableLength);
            }
        }
    }

    /// <summary>
    /// Writes the size and then the position at the record's place in the table.
    /// </summary>
    private void WriteEntry(Extent extent)
    {
        this.stream.Seek(this.tableOffset + extent.GetEntryOffset(), SeekOrigin.Begin);
        this.longWriter.Write(extent.GetSize());
        this.longWriter.Write(extent.GetPosition());
    }

    private void ClearEntry(int entryOffset)
    {
        this.stream.Seek(this.tableOffset + entryOffset, SeekOrigin.Begin);
        this.stream.Write(emptyEntry, 0, 0x10);
    }

    /// <summary>
    /// Used where only the size changed and the stored position is still right.
    /// </summary>
    private void WriteEntrySize(Extent extent)
    {
        this.stream.Seek(this.tableOffset + extent.GetEntryOffset(), SeekOrigin.Begin);
        this.longWriter.Write(extent.GetSize());
    }

    /// <summary>
    /// Returns true only if a single Read call fills the whole buffer.
    /// </summary>
    public bool TryRead(long position, byte[] buffer)
    {
        this.stream.Seek(position, SeekOrigin.Begin);
        return (this.stream.Read(buffer, 0, buffer.Length) == buffer.Length);
    }

    /// <summary>
    /// Returns null when fewer than length bytes were read.
    /// </summary>
    public byte[] Read(long position, int length)
    {
        byte[] buffer = new byte[length];
        if (this.TryRead(position, buffer))
        {
            return buffer;
        }
        return null;
    }

    public void Write(long position, byte[] data)
    {
        this.WriteRange(position, data, 0, data.Length);
    }

    /// <summary>
    /// Writes wherever it is told, without checking the range against blocks handed out by
    /// Allocate.
    /// </summary>
    public void WriteRange(long position, byte[] data, int offset, int count)
    {
        this.stream.Seek(position, SeekOrigin.Begin);
        this.stream.Write(data, offset, count);
    }

    /// <summary>
    /// Overwrites every recorded free range with zeros, using one seek per range and then
    /// sequential 64 KiB writes.
    /// </summary>
    public void ZeroFreeBlocks()
    {
        byte[] buffer = new byte[0x10000];
        foreach (Extent extent in this.freeExtents)
        {
            this.stream.Seek(extent.GetPosition(), SeekOrigin.Begin);
            long end = extent.GetEnd();
            for (long i = extent.GetPosition(); i < end; i += 0x10000L)
            {
                int count = Math.Min(0x10000, (int) (end - i));
                this.stream.Write(buffer, 0, count);
            }
        }
    }

    public void Flush()
    {
        this.stream.Flush();
    }

    /// <summary>
    /// Any exception thrown by Close is discarded.
    /// </summary>
    public void CloseStream()
    {
        try
        {
            this.stream.Close();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        this.CloseStream();
    }
}
