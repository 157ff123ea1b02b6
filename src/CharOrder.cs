/// <summary>
/// Character order for TypeNameComparer.
/// </summary>
public sealed class CharOrder
{
    private static readonly CharOrder instance = new CharOrder();

    public static CharOrder GetInstance()
    {
        return instance;
    }

    /// <summary>
    /// The order of a character is its code, so names compare ordinally.
    /// </summary>
    public int GetOrder(char character)
    {
        return character;
    }
}
