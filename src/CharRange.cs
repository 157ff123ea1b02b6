using System;

/// <summary>
/// Character class pattern element; the bounds are always stored in ascending order.
/// </summary>
public sealed class CharRange : PatternElement
{
    private Char _MinChar;

    private Char _MaxChar;

    public CharRange(Char Char1_, Char Char2_)
    {
        if (Char1_ > Char2_)
        {
            _MinChar = Char2_;
            _MaxChar = Char1_;
        }
        else
        {
            _MinChar = Char1_;
            _MaxChar = Char2_;
        }
    }

    public override string ToRegexString()
    {
        // A bound that means something inside a character class ("\", "]", "[", "^") gets a
        // backslash in front; "-" needs none as the first or last character of a range.
        string special = @"\][^";
        return (String.Format("[{0}{1}-{2}{3}]", special.IndexOf(_MinChar) < 0 ? "" : @"\", _MinChar, special.IndexOf(_MaxChar) < 0 ? "" : @"\", _MaxChar));
    }

    public Char LowerBound()
    {
        return (_MinChar);
    }

    public Char UpperBound()
    {
        return (_MaxChar);
    }
}
