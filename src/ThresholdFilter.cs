/*
 * Matches any value that compares equal to or above a fixed threshold, using IComparable.
 */
using System;

public sealed class ThresholdFilter<T> : Matcher<T> where T : IComparable
{
    private T threshold;
    public ThresholdFilter(T value)
    {
        threshold = value;
    }

    public bool Matches(T value)
    {
        return value.CompareTo(threshold) >= 0;
    }
}
