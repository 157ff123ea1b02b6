/// <summary>
/// No condition: matches everything.
/// </summary>
public sealed class NoCondition<T> : Matcher<T>
{
    private static readonly NoCondition<T> instance = new NoCondition<T>();

    private NoCondition()
    {
    }

    public static NoCondition<T> GetInstance()
    {
        return instance;
    }

    public bool Matches(T item)
    {
        return true;
    }
}
