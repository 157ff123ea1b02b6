/*
 * Combines matchers with OR: Matches tries each one in order, stops at the first that accepts, and
 * returns false when there are none.
 */
using System.Collections.Generic;

public sealed class AnyMatcher<T> : Matcher<T>
{
    private Matcher<T>[] matchers;
    private int count;

    public AnyMatcher(IEnumerable<Matcher<T>> items)
    {
        matchers = new List<Matcher<T>>(items).ToArray();
        count = matchers.Length;
    }

    public AnyMatcher(params Matcher<T>[] items)
    {
        // Keeps the caller's array itself, while the enumerable constructor copies into a new
        // array.
        matchers = items;
        count = matchers.Length;
    }

    public bool Matches(T value)
    {
        for (int index = 0; index < count; index++) {
            if (matchers[index].Matches(value)) {
                return true;
            }
        }

        return false;
    }
}
