using System;

public sealed class AndSpecification<T> : Matcher<T>
{
    private Matcher<T> first;
    private Matcher<T> second;
    private Matcher<T> third;
    private Matcher<T> fourth;
    private Matcher<T> fifth;

    public AndSpecification(Matcher<T> first, Matcher<T> second, Matcher<T> third, Matcher<T> fourth, Matcher<T> fifth)
    {
        if (first == null)
        {
            throw new ArgumentNullException(StringTable.Get(-302984074));
        }
        if (second == null)
        {
            throw new ArgumentNullException(StringTable.Get(-302984092));
        }
        if (third == null)
        {
            throw new ArgumentNullException(StringTable.Get(-302984086));
        }
        if (fourth == null)
        {
            throw new ArgumentNullException(StringTable.Get(-302984104));
        }
        if (fifth == null)
        {
            throw new ArgumentNullException(StringTable.Get(-302984114));
        }
        this.first = first;
        this.second = second;
        this.third = third;
        this.fourth = fourth;
        this.fifth = fifth;
    }

    /// <summary>
    /// Matchers are evaluated in order and stop at the first that fails, so cheaper tests belong
    /// earlier.
    /// </summary>
    public bool Matches(T value)
    {
        return this.first.Matches(value) && this.second.Matches(value) && this.third.Matches(value) && this.fourth.Matches(value) && this.fifth.Matches(value);
    }
}
