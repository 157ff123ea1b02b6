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
        // Characters are put in as they are, so a bound such as "]" or "\" is not escaped in the
        // resulting regex text.
        return (String.Format("[{0}-{1}]", _MinChar, _MaxChar));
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
