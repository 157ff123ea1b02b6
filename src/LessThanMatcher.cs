/// <summary>
/// Accepts a value whose CompareTo against the limit is negative; equal values fail.
/// </summary>
public sealed class LessThanMatcher<T> : Matcher<T> where T: System.IComparable
{
    private T limit;

    public LessThanMatcher(T limit)
    {
        this.limit = limit;
    }

    public bool Matches(T value)
    {
        return value.CompareTo(limit) < 0;
    }
}
