/// <summary>
/// String hashing and building for StringKey and ReverseCharBuffer.
/// </summary>
public sealed class HashHelper
{
    private static readonly HashHelper instance = new HashHelper();

    /// <summary>
    /// The ordinal hash of the string, matching ordinal equality; null gives 0.
    /// </summary>
    public static int HashString(string value)
    {
        return value == null ? 0 : value.GetHashCode();
    }

    public static HashHelper GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// Copies length chars from the pointer into a new string.
    /// </summary>
    public unsafe string CreateString(char* chars, int length)
    {
        return new string(chars, 0, length);
    }
}
