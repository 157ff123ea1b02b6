/*
 * Moves typed arrays into and out of BlockStorage, converting them to bytes with ArrayCodec<T>.
 * The append methods allocate space and return its position, WriteArrayAt overwrites at a given
 * position, and ReadArray reads a 4-byte element count followed by that many elements.
 */
using System;

public static class ArrayIO
{
	public static T[] ReadArray<T>(BlockStorage storage, long position)
	{
		byte[] lengthBytes = storage.Read(position, 4);
		int count = BitConverter.ToInt32(lengthBytes, 0);
		byte[] data = storage.Read(position + 4L, count * ArrayCodec<T>.GetElementSize());
		return ArrayCodec<T>.ReadArrayFrom(data, 0, count);
	}

	public static long AppendBytes(BlockStorage storage, byte[] data)
	{
		long position = storage.Allocate(data.Length);
		storage.Write(position, data);
		return position;
	}

	public static void WriteArrayAt<T>(BlockStorage storage, T[] items, long position)
	{
		byte[] data = ArrayCodec<T>.ArrayToBytes(items);
		storage.Write(position, data);
	}

	public static long AppendArray<T>(BlockStorage storage, T[] items)
	{
		byte[] data = ArrayCodec<T>.ArrayToBytes(items);
		return ArrayIO.AppendBytes(storage, data);
	}
}
