/*
 * Matches only values that are strictly greater than the one given at construction, through
 * CompareTo, so an equal value fails.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Windows.Forms;
using System.Security.Principal;

public sealed class GreaterThanFilter<T> : Matcher<T> where T : IComparable
{
    private T _BaseValue;

    public GreaterThanFilter(T Value_)
        : base()
    {
        _BaseValue = Value_;
    }

    public bool Matches(T Value)
    {
        return Value.CompareTo(this._BaseValue) > 0;
    }
}
