/*
 * Filters file nodes by passing only their CreatedTime to a DateTime matcher; a null matcher is
 * rejected at construction.
 */
using System;

public sealed class TimestampFilter<T> : Matcher<T> where T : FileNode
{
    private Matcher<DateTime> timeMatcher;

    public TimestampFilter(Matcher<DateTime> matcher)
    {
        if (matcher == null)
            throw new ArgumentNullException(StringTable.Get(-302984191));

        timeMatcher = matcher;
    }

    public bool Matches(T node)
    {
        return timeMatcher.Matches(node.CreatedTime);
    }
}
