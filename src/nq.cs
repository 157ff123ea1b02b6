/// <summary>
/// No condition: matches everything.
/// </summary>
public sealed class nq<T> : Matcher<T>
{
    private static readonly nq<T> instance = new nq<T>();

    private nq()
    {
    }

    public static nq<T> dvx()
    {
        return instance;
    }

    public bool Matches(T item)
    {
        return true;
    }
}
