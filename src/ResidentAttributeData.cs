using System;

/// <summary>
/// An attribute whose value lies in the file record.
/// </summary>
public sealed class ResidentAttributeData : Attribute
{
    private uint valueLength;

    public ResidentAttributeData(byte[] data, int offset)
        : base(data, offset)
    {
        valueLength = BitConverter.ToUInt32(data, offset + 16);
    }

    /// <summary>
    /// The length of the value, in bytes.
    /// </summary>
    public uint GetValueLength()
    {
        return valueLength;
    }
}
