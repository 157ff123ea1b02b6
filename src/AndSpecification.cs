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
            throw new ArgumentNullException(kt.day(-302984074));
        }
        if (second == null)
        {
            throw new ArgumentNullException(kt.day(-302984092));
        }
        if (third == null)
        {
            throw new ArgumentNullException(kt.day(-302984086));
        }
        if (fourth == null)
        {
            throw new ArgumentNullException(kt.day(-302984104));
        }
        if (fifth == null)
        {
            throw new ArgumentNullException(kt.day(-302984114));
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
    public bool IsSatisfiedBy(T value)
    {
        return this.first.IsSatisfiedBy(value) && this.second.IsSatisfiedBy(value) && this.third.IsSatisfiedBy(value) && this.fourth.IsSatisfiedBy(value) && this.fifth.IsSatisfiedBy(value);
    }
}
