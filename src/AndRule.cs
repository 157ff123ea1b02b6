/*
 * Combines eight matchers into one that accepts a value only when every one of them accepts it.
 * The constructor rejects a null argument, so Matches can call all eight filters without checking
 * for null. Matches asks the filters in order from first to eighth and stops at the first one that
 * returns false.
 */
using System;

/// <summary>
/// A Matcher implementation that is equivalent to the logical 'and' ('&amp;') operator being applied to eight
/// matchers.
/// </summary>
public sealed class AndRule<T> : Matcher<T>
{
    /// <summary>
    /// The eight filters are assigned only in the constructor. Their numbering is the order in
    /// which Matches evaluates them.
    /// </summary>
    private Matcher<T> _filter1;

    private Matcher<T> _filter2;

    private Matcher<T> _filter3;

    private Matcher<T> _filter4;

    private Matcher<T> _filter5;

    private Matcher<T> _filter6;

    private Matcher<T> _filter7;

    private Matcher<T> _filter8;

    public AndRule(Matcher<T> f1, Matcher<T> f2, Matcher<T> f3, Matcher<T> f4, Matcher<T> f5, Matcher<T> f6, Matcher<T> f7, Matcher<T> f8)
    {
        // The arguments are checked in order, so when several are null the exception comes from
        // the first null one. No field is assigned until all eight checks pass.
        if (f1 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302984074));
        }
        if (f2 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302984092));
        }
        if (f3 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302984086));
        }
        if (f4 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302984104));
        }
        if (f5 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302984114));
        }
        if (f6 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302983748));
        }
        if (f7 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302983774));
        }
        if (f8 == null)
        {
            throw new System.ArgumentNullException(StringTable.Get(-302983792));
        }
        _filter1 = f1;
        _filter2 = f2;
        _filter3 = f3;
        _filter4 = f4;
        _filter5 = f5;
        _filter6 = f6;
        _filter7 = f7;
        _filter8 = f8;
    }

    public bool Matches(T o)
    {
        // && short-circuits. For example, if _filter3 returns false, filters 4 to 8 are never
        // called for o, so putting cheap or selective matchers first saves work.
        return _filter1.Matches(o) && _filter2.Matches(o) && _filter3.Matches(o) && _filter4.Matches(o) && _filter5.Matches(o) && _filter6.Matches(o) && _filter7.Matches(o) && _filter8.Matches(o);
    }
}
