/// <summary>
/// Transforms data in place and returns the same array. Each byte is XORed with key[1], with the
/// preceding input byte plus 3, and with a keystream byte from a linear congruential generator
/// stepped every two bytes.
/// </summary>
internal static class XorStreamCipher
{
	public static byte[] Transform(byte[] key, byte[] data)
	{
		byte keyByte = key[1];
		int length = data.Length;
		byte previous = (byte)(length + 11 ^ (keyByte + 7));
		uint state = (uint)((key[0] | (key[2] << 8)) + (previous << 3));
		ushort random = 0;
		for (int i = 0; i < length; i++)
		{
			if ((i & 1) == 0)
			{
				state = state * 214013u + 2531011u;
				random = (ushort)(state >> 16);
			}
			byte mask = (byte)random;
			random >>= 8;
			byte original = data[i];
			data[i] = (byte)(original ^ keyByte ^ (byte)(previous + 3) ^ mask);
			previous = original;
		}
		return data;
	}
}
