/*
 * Reads a stream into one reusable byte buffer and reports how many bytes each Read filled,
 * stopping at the first Read that returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class StreamChunkReader
{
    private Stream stream;

    private byte[] buffer;

    public StreamChunkReader(Stream stream) : this(stream, 65536)
    {
    }

    public StreamChunkReader(Stream stream, int bufferSize) : this(stream, new byte[bufferSize])
    {
        // The chained constructor runs first, so a negative size fails in the array allocation
        // with OverflowException, and only a size of 0 reaches this check.
        if (bufferSize < 1)
            throw new ArgumentOutOfRangeException(StringTable.Get(-302987868));
    }

    public StreamChunkReader(Stream stream, byte[] buffer)
    {
        if (stream == null)
            throw new ArgumentNullException(StringTable.Get(-302986437));
        if (buffer == null)
            throw new ArgumentNullException(StringTable.Get(-302987881));

        this.stream = stream;
        this.buffer = buffer;
    }

    public Stream GetStream()
    {
        return stream;
    }

    public byte[] GetBuffer()
    {
        return buffer;
    }

    public IEnumerable<int> ReadChunks()
    {
        int bytesRead;
        // Each yielded count refers to the same buffer, which the next step overwrites, so the
        // bytes must be used before advancing.
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            yield return bytesRead;
        }
    }

    public void ForEachChunk(Action<int> action)
    {
        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            action(bytesRead);
        }
    }
}
