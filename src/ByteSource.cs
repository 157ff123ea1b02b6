/// <summary>
/// Base of the byte sources that read from a buffer at an offset. Nothing in this code reads from
/// one, so it holds no reading members.
/// </summary>
public abstract class ByteSource
{
    protected ByteSource(byte[] data, int offset)
    {
    }
}
