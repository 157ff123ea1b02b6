using System;
using System.Runtime.InteropServices;

/// <summary>
/// Provides utility methods aimed at easing the conversion of structures and arrays or structures into a sequence of
/// bytes.
/// </summary>
/// <typeparam name="T">The type of structures to convert.</typeparam>
public static class ArrayCodec<T>
{
    /// <summary>A cached value identifying the size, in bytes, of the majority of structures that this class processes.
    /// </summary>
    /// <seealso cref="GetElementSize"/>
    private static int _size = Marshal.SizeOf(typeof(T));
    /// <summary>
    /// Identifies the size, in bytes, of the majority of structures that this class processes.
    /// </summary>
    public static int GetElementSize()
    {
        return _size;
    }

    /// <summary>
    /// Identifies the size, in bytes, of an array of T that contains a specific number of items.
    /// </summary>
    /// <param name="itemCount">A number greater than or equal to zero that identifies the number of items that will
    /// be contained in an instance of an array of T.</param>
    /// <returns>An integer greater than or equal to zero that identifies the total number of bytes that an array of T
    /// that contains <paramref name="itemCount"/> elements would occupy in memory.</returns>
    public static int GetByteCount(int itemCount)
    {
        // The multiplication is unchecked, so very large counts wrap around. Example: a size of 8
        // and 3 items give 24 bytes.
        return _size * itemCount;
    }

    /// <summary>
    /// Identifies the number of items that an array of T that would fill <paramref name="byteCount" /> bytes would
    /// contain.
    /// </summary>
    /// <param name="byteCount">A number greater than or equal to zero that identifies a number of bytes.</param>
    /// <returns>An integer greater than or equal to zero that identifies a number such that an array of
    /// <paramref name="byteCount" /> bytes could contain that number of elements.</returns>
    public static int GetElementCount(int byteCount)
    {
        // Integer division drops any partial element. Example: 25 bytes with a size of 8 give 3
        // elements, and 1 byte is ignored.
        return byteCount / _size;
    }

    /// <summary>
    /// Allocates a sufficiently large buffer so that an instance of T will fit in it and returns that buffer.
    /// </summary>
    /// <param name="s">The structure to convert.</param>
    /// <returns>A buffer of bytes that is large enough to contain an instance of T.</returns>
    public static byte[] ToBytes(T s)
    {
        // Sized from the instance, while WriteTo checks bounds against the cached size of T.
        var size = Marshal.SizeOf(s);
        var buffer = new byte[size];
        WriteTo(s, buffer, 0);
        return buffer;
    }

    /// <summary>
    /// Copies an instance of T into a buffer of bytes.
    /// </summary>
    /// <param name="s">The structure to convert.</param>
    /// <param name="buffer">The buffer to fill with the byte-by-byte representation of <paramref name="s" />.</param>
    /// <param name="ofst">The zero-based index into <paramref name="buffer" /> to start the copy at. It is assumed that
    /// the available space in <paramref name="buffer" /> is at least as large as an instance of T.</param>
    /// <exception cref="T:System.ArgumentOutOfRangeException">
    /// <paramref name="ofst" /> plus the size of T exceeds the size of <paramref name="buffer" />.</exception>
    public static void WriteTo(T s, byte[] buffer, int ofst)
    {
        // Bounds are checked against the cached size before the buffer is pinned, so an
        // out-of-range call allocates no handle.
        if (ofst + _size > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(StringTable.Get(-302988248));
        }
        // Pinning keeps the array from being moved by the garbage collector while raw pointer
        // writes are in progress.
        var gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            var ptr = gcHandle.AddrOfPinnedObject();
            // Offset arithmetic goes through Int64 so that 64-bit addresses are not truncated.
            ptr = new IntPtr(ptr.ToInt64() + ofst);
            // False because the target bytes are a plain array with no earlier marshaled contents
            // to free.
            Marshal.StructureToPtr(s, ptr, false);
        }
        finally
        {
            // Freed in finally so that a failed marshal never leaves the buffer pinned.
            gcHandle.Free();
        }
    }

    /// <summary>
    /// Converts an array of T into an array of bytes.
    /// </summary>
    /// <param name="array">An array of T objects to convert.</param>
    /// <returns>An array of bytes that represent the contents of <paramref name="array" />.</returns>
    public static byte[] ArrayToBytes(T[] array)
    {
        // Layout is a 4-byte element count followed by the elements. Example: 3 elements of 8
        // bytes give 28 bytes, with the count at bytes 0 to 3 and the data from byte 4.
        var bytes = new byte[GetByteCount(array.Length) + 4];
        ArrayCodec<int>.WriteTo(array.Length, bytes, 0);
        WriteArrayTo(array, bytes, 4);
        return bytes;
    }

    /// <summary>
    /// Converts an array of T into a sequence of bytes.
    /// </summary>
    /// <param name="array">The array of T to convert.</param>
    /// <param name="bytes">The buffer that holds the converted version of <paramref name="array" />.</param>
    /// <param name="ofst">The zero-based index in <paramref name="bytes" /> of the location where the first element of
    /// <paramref name="array" /> will be copied to. It is assumed that <paramref name="bytes" /> has enough elements to
    /// contain the result of <paramref name="array" /> fully copied into it.</param>
    /// <exception cref="T:System.ArgumentOutOfRangeException">
    /// The conversion will require more elements in <paramref name="bytes" /> than what <paramref name="bytes" /> will
    /// currently contain.</exception>
    public static void WriteArrayTo(T[] array, byte[] bytes, int ofst)
    {
        // Elements are packed back to back, each exactly the cached size apart.
        int byteCount = _size * array.Length;
        if (ofst + byteCount > bytes.Length)
        {
            throw new ArgumentOutOfRangeException(StringTable.Get(-302988248));
        }
        var gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            IntPtr intPtr = gcHandle.AddrOfPinnedObject();
            intPtr = new IntPtr(intPtr.ToInt64() + ofst);
            foreach (var s in array)
            {
                Marshal.StructureToPtr(s, intPtr, false);
                intPtr = new IntPtr(intPtr.ToInt64() + _size);
            }
        }
        finally
        {
            gcHandle.Free();
        }
    }

    /// <summary>
    /// Constructs an instance of T from its byte-by-byte representation contained in <paramref name="buffer" />.
    /// </summary>
    public static T FromBytes(byte[] buffer)
    {
        // No length check is made here, so the buffer must hold at least the size of T from index
        // 0.
        var gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            return (T) Marshal.PtrToStructure(gcHandle.AddrOfPinnedObject(), typeof(T));
        }
        finally
        {
            gcHandle.Free();
        }
    }

    /// <summary>
    /// Constructs an array of T from its byte-by-byte representation in <paramref name="bytes" />.
    /// </summary>
    /// <param name="bytes">The bytes that represent the array of T to construct.</param>
    /// <param name="ofst">The zero-based index into <paramref name="bytes" /> that points to the start of the
    /// representation of the array of T to construct.</param>
    /// <param name="eltCount">The number of elements in the array of T to construct.</param>
    public static T[] ReadArrayFrom(byte[] bytes, int ofst, int eltCount)
    {
        // No bounds check is made here. The caller must ensure that ofst plus eltCount times the
        // size of T fits in bytes. A count of 0 yields an empty array.
        var gcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            var intPtr = gcHandle.AddrOfPinnedObject();
            intPtr = new IntPtr(intPtr.ToInt64() + ofst);
            // A negative eltCount fails here, before any bytes are read.
            var array = new T[eltCount];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = (T) Marshal.PtrToStructure(intPtr, typeof(T));
                intPtr = new IntPtr(intPtr.ToInt64() + _size);
            }
            return array;
        }
        finally
        {
            gcHandle.Free();
        }
    }
}
