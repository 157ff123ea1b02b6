/// <summary>
/// Finds a fixed string inside other strings with the Knuth–Morris–Pratt method. The constructor
/// builds the failure table once, and Contains and IndexOf reuse it, so the text is never re-read
/// from an earlier position. Characters are compared with ==, which makes matching ordinal and
/// case-sensitive.
/// </summary>
public sealed class KmpMatcher
{
    private char[] pattern;
    private int patternLength;

    private int[] failure;

    public KmpMatcher(string value)
    {
        pattern = value.ToCharArray();
        patternLength = pattern.Length;
        failure = BuildFailureTable();
    }

    /// <summary>
    /// failure[i] is the length of the longest proper prefix of pattern[0..i] that is also its
    /// suffix. For abab the table is [0,0,1,2], so a mismatch after matching aba resumes with
    /// matched = failure[2] = 1.
    /// </summary>
    private int[] BuildFailureTable()
    {
        var table = new int[patternLength];
        // The pattern must not be empty: with length 0 this write throws IndexOutOfRangeException.
        table[0] = 0;
        var matched = 0;
        var position = 1;
        while (position < patternLength)
        {
            // Falls back through ever shorter borders until the next character can extend one or
            // none is left.
            while (matched > 0 && pattern[matched] != pattern[position])
            {
                matched = table[matched - 1];
            }

            if (pattern[matched] == pattern[position])
                matched++;

            table[position] = matched;
            position++;
        }
        return table;
    }

    public bool Contains(string text)
    {
        var matched = 0;
        var length = text.Length;
        var position = 0;
        while (position < length)
        {
            if (pattern[matched] == text[position])
            {
                matched++;
                if (matched == patternLength)
                    return true;
            }
            else
            {
                // The loop continues without advancing position, so the same text character is
                // retried against the shorter prefix. With matched at 0, the character is skipped
                // instead.
                if (matched > 0)
                {
                    matched = failure[matched - 1];
                    continue;
                }
            }
            position++;
        }
        return false;
    }

    public int IndexOf(string text)
    {
        var matched = 0;
        var length = text.Length;
        var position = 0;
        while (position < length)
        {
            if (pattern[matched] == text[position])
            {
                matched++;
                // The start is the position of the last matched character minus the pattern length
                // plus one. For ab in xab the match completes at position 2, giving 2 - 2 + 1 = 1.
                if (matched == patternLength)
                    return position - matched + 1;
            }
            else
            {
                if (matched > 0)
                {
                    matched = failure[matched - 1];
                    continue;
                }
            }
            position++;
        }
        return -1;
    }
}
