/*
 * Builds a 21-character Base64 id from a new GUID, after filling the high nibbles of bytes 7 and
 * 8, which hold its version and variant bits, from byte 15.
 */
using System;
using System.Runtime.InteropServices;

public static class IdGenerator
{
	public static String GenerateId()
	{
		Byte[] bytes = Guid.NewGuid().ToByteArray();
		bytes[7] = (Byte)(bytes[7] & 0x0F);
		bytes[7] = (Byte)(bytes[7] | ((bytes[15] & 0x0F) << 4));
		Byte high = (Byte)(bytes[8] & 0xF0);
		bytes[8] = (Byte)(bytes[8] & 0x0F);
		bytes[8] = (Byte)(bytes[8] | (bytes[15] & 0xF0));
		bytes[15] = (Byte)(0x80 | high << 1);
		// Sixteen bytes encode to 24 Base64 characters, and the first 21 of them hold 126 bits.
		return Convert.ToBase64String(bytes).Substring(0, 21);
	}

	public static String GenerateUrlSafeId()
	{
		return GenerateId().Replace('/', '!').Replace('+', '-');
	}
}
