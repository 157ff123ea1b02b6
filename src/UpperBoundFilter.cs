/*
 * Matches values at or below a fixed limit, using the value's own CompareTo.
 */
using System;

public sealed class UpperBoundFilter<T> : Matcher<T> where T : IComparable
{
    private T limit;

    public UpperBoundFilter(T limit)
    {
        this.limit = limit;
    }

    public bool Matches(T value) =>
        (value.CompareTo(this.limit) <= 0);
}
