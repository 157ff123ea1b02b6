/// <summary>
/// Character order for TypeNameComparer.
/// </summary>
public sealed class ih
{
    private static readonly ih instance = new ih();

    public static ih cnb()
    {
        return instance;
    }

    /// <summary>
    /// The order of a character is its code, so names compare ordinally.
    /// </summary>
    public int cnc(char character)
    {
        return character;
    }
}
