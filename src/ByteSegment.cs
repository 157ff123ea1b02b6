/// <summary>
/// Passes data and offset unchanged to ByteSource and adds nothing.
/// </summary>
public sealed class ByteSegment : ByteSource
{
    public ByteSegment(byte[] data, int offset)
        : base(data, offset)
    {
    }
}
