/*
 * Builds a string from its end by prepending characters into an array filled from the back. Used
 * chars sit in buffer[position + 1 .. end], and position is the next free slot.
 */
using System;

public sealed class ReverseCharBuffer {
	private char[] buffer;
	private int position;

	public ReverseCharBuffer()
        : this(10) {
	}

	public ReverseCharBuffer(int capacity) {
		buffer = new char[capacity];
		position = capacity - 1;
	}

	public void Prepend(char cSource) {
		if ( position < 0 ) {
			char[] array = new char[buffer.Length*2];
			// Old contents move to the upper half, so 2 chars in a full 2-slot array land at 2 and
			// 3, and position becomes 1.
			Array.Copy(buffer, 0, array, buffer.Length, buffer.Length);
			position = buffer.Length - 1;
			buffer = array;
		}
		buffer[position] = cSource;
		position--;
	}

	public void Reset() {
		position = buffer.Length - 1;
	}

	public int Length() {
		return buffer.Length - position - 1;
	}

	public unsafe override string ToString() {
		if ( Length() == 0 ) {
			return string.Empty;
		}
		string result;
		fixed ( char* ptr = &buffer[position + 1] )
		{
			result = new string(ptr, 0, Length());
		}
		return result;
	}

	public unsafe string ToPinnedString() {
		string result;
		fixed ( char* ptr = &buffer[position + 1] )
		{
			result = HashHelper.GetInstance().CreateString(ptr, Length());
		}
		return result;
	}
}
