using System;

/// <summary>
/// Decodes the attributes of NTFS file records.
/// </summary>
internal static class RecordReader
{
    /// <summary>
    /// Decodes the attribute at an offset: a <see cref="FileNameAttribute"/> for a resident $FILE_NAME, a
    /// <see cref="NonResidentAttribute"/> or else a <see cref="ResidentAttributeData"/>.
    /// </summary>
    /// <returns>The attribute, or null at the end marker or when the attribute does not fit in the data or is too
    /// short for its kind.</returns>
    public static Attribute ReadAttribute(byte[] data, int offset)
    {
        if (offset < 0 || offset > data.Length - 16)
        {
            return null;
        }

        uint type = BitConverter.ToUInt32(data, offset);
        int length = BitConverter.ToInt32(data, offset + 4);
        if (type == 0xFFFFFFFF || length < 16 || length > data.Length - offset)
        {
            return null;
        }

        if (data[offset + 8] != 0)
        {
            return length < 56 ? null : new NonResidentAttribute(data, offset);
        }

        if (length < 24)
        {
            return null;
        }
        uint valueLength = BitConverter.ToUInt32(data, offset + 16);
        ushort valueOffset = BitConverter.ToUInt16(data, offset + 20);
        if (valueOffset + (long)valueLength > length)
        {
            return null;
        }

        if (type == 0x30)
        {
            if (valueLength < 66 || 66 + 2 * data[offset + valueOffset + 64] > valueLength)
            {
                return null;
            }
            return new FileNameAttribute(data, offset);
        }
        return new ResidentAttributeData(data, offset);
    }
}
