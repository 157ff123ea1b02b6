using System;

/// <summary>
/// An attribute whose value lies outside the file record, in data runs.
/// </summary>
public sealed class NonResidentAttribute : Attribute
{
    private long startingVcn;
    private long dataSize;

    public NonResidentAttribute(byte[] data, int offset)
        : base(data, offset)
    {
        startingVcn = BitConverter.ToInt64(data, offset + 16);
        dataSize = BitConverter.ToInt64(data, offset + 48);
    }

    /// <summary>
    /// The first cluster of the value that this attribute's runs describe; zero for the first part of a value.
    /// </summary>
    public long GetStartingVcn()
    {
        return startingVcn;
    }

    /// <summary>
    /// The size of the value, in bytes.
    /// </summary>
    public long GetDataSize()
    {
        return dataSize;
    }
}
