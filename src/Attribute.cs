using System;

/// <summary>
/// An attribute of an NTFS file record, decoded by <see cref="RecordReader"/>. It lives in the global namespace,
/// so in this assembly the name hides System.Attribute.
/// </summary>
public abstract class Attribute
{
    private uint type;
    private int length;
    private byte nameLength;

    protected Attribute(byte[] data, int offset)
    {
        type = BitConverter.ToUInt32(data, offset);
        length = BitConverter.ToInt32(data, offset + 4);
        nameLength = data[offset + 9];
    }

    /// <summary>
    /// The attribute type, for example 0x30 for $FILE_NAME or 0x80 for $DATA.
    /// </summary>
    public uint GetAttributeType()
    {
        return type;
    }

    /// <summary>
    /// The length of the whole attribute in the record.
    /// </summary>
    public int GetLength()
    {
        return length;
    }

    /// <summary>
    /// The length of the attribute's name, in characters; zero for the unnamed attribute.
    /// </summary>
    public byte GetNameLength()
    {
        return nameLength;
    }
}
