/*
 * Draws random integers, bytes, booleans, characters and strings from RNGCryptoServiceProvider.
 * The provider and scratch buffers are ThreadStatic and created by the getters on first use, so
 * each thread uses its own set without locking. The character and string helpers all end in
 * NextIntInRange picking an index into a CharSet2.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.ObjectModel;
using CyvoRo.Utils;

public static class SecureRandom
{
    /// <summary>
    /// ThreadStatic fields start out null on every thread, so each getter checks for null before
    /// creating its object.
    /// </summary>
    [ThreadStatic]
    private static RNGCryptoServiceProvider provider;

    [ThreadStatic]
    private static byte[] byteBuffer;

    [ThreadStatic]
    private static byte[] intBuffer;

    private static RNGCryptoServiceProvider GetProvider()
    {
        if (provider == null) {
            provider = new RNGCryptoServiceProvider();
        }
        return provider;
    }

    private static byte[] GetByteBuffer()
    {
        if (byteBuffer == null) {
            byteBuffer = new byte[1];
        }
        return byteBuffer;
    }

    private static byte[] GetIntBuffer()
    {
        if (intBuffer == null) {
            intBuffer = new byte[4];
        }
        return intBuffer;
    }

    public static int NextInt()
    {
        // The four-byte buffer is reused within the thread, so every call overwrites it.
        byte[] buffer = GetIntBuffer();
        GetProvider().GetBytes(buffer);
        return BitConverter.ToInt32(buffer, 0);
    }

    /// <summary>
    /// Both ends are inclusive and are swapped if given in reverse. Example: min 3 and max 5 take
    /// the random uint modulo 3 and add 3, giving 3, 4 or 5.
    /// </summary>
    public static int NextIntInRange(int min, int max)
    {
        int swap;
        if (max < min) {
            swap = min;
            min = max;
            max = swap;
        }

        byte[] buffer = GetIntBuffer();
        GetProvider().GetBytes(buffer);
        uint value = BitConverter.ToUInt32(buffer, 0);
        // The span is long arithmetic, so even the full int range (2^32 values) fits.
        return (int)(value % ((long)max - min + 1) + min);
    }

    public static int NextIntInRange(Range<int> range)
    {
        return NextIntInRange(range.GetStart(), range.GetEnd());
    }

    public static void FillBytes(byte[] buffer)
    {
        GetProvider().GetBytes(buffer);
    }

    public static byte NextByte()
    {
        byte[] buffer = GetByteBuffer();
        FillBytes(buffer);
        return buffer[0];
    }

    public static bool NextBool()
    {
        // Uses the low bit of one random byte.
        return NextByte() % 2 == 1;
    }

    /// <summary>
    /// The length itself is random, from minLength to maxLength inclusive.
    /// </summary>
    public static string NextString(int minLength, int maxLength, CharSet2 charSet)
    {
        return NextString(NextIntInRange(minLength, maxLength), charSet);
    }

    public static string NextString(int length, CharSet2 charSet)
    {
        // Max capacity is length, but at least 1, the least that StringBuilder takes.
        StringBuilder builder = new StringBuilder(length, Math.Max(length, 1));
        AppendChars(builder, length, charSet);
        return builder.ToString();
    }

    public static void AppendRandom(StringBuilder builder, int minLength, int maxLength, CharSet2 charSet)
    {
        AppendChars(builder, NextIntInRange(minLength, maxLength), charSet);
    }

    public static void AppendChars(StringBuilder builder, int count, CharSet2 charSet)
    {
        for (int index = 0; index < count; index++) {
            builder.Append(NextChar(charSet));
        }
    }

    public static char NextChar(CharSet2 charSet)
    {
        return PickChar(charSet.GetChars());
    }

    private static char PickChar(ReadOnlyCollection<char> chars)
    {
        // An empty set gives NextIntInRange(0, -1), which swaps to -1..0, and either index then
        // throws.
        return chars[NextIntInRange(0, chars.Count - 1)];
    }
}
