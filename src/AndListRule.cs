using System.Collections.Generic;

/// <summary>
/// Matches when every matcher of the list matches, asked in list order.
/// </summary>
public sealed class AndListRule<T> : Matcher<T>
{
    private readonly List<Matcher<T>> matchers;

    public AndListRule(List<Matcher<T>> matchers)
    {
        this.matchers = matchers;
    }

    public bool Matches(T item)
    {
        foreach (Matcher<T> matcher in matchers)
        {
            if (!matcher.Matches(item))
            {
                return false;
            }
        }
        return true;
    }
}
