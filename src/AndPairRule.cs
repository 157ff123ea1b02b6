/// <summary>
/// Matches when both matchers match; the second is asked only when the first matched.
/// </summary>
public sealed class AndPairRule<T> : Matcher<T>
{
    private readonly Matcher<T> first;
    private readonly Matcher<T> second;

    public AndPairRule(Matcher<T> first, Matcher<T> second)
    {
        this.first = first;
        this.second = second;
    }

    public bool Matches(T item)
    {
        return first.Matches(item) && second.Matches(item);
    }
}
