using System;

public static class PatternMatching
{
    /// <summary>
    /// Whole-name wildcard match, ignoring case: '*' stands for any run of characters, '?' for
    /// one character.
    /// </summary>
    public static bool IsMatch(string value, string pattern)
    {
        int v = 0;
        int p = 0;
        int starPattern = -1;
        int starValue = 0;
        while (v < value.Length)
        {
            if (p < pattern.Length && pattern[p] == '*')
            {
                starPattern = p++;
                starValue = v;
            }
            else if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(value[v])))
            {
                p++;
                v++;
            }
            else if (starPattern != -1)
            {
                p = starPattern + 1;
                v = ++starValue;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }
        return p == pattern.Length;
    }

    /// <summary>
    /// The order of two sibling names, ignoring case.
    /// </summary>
    public static int CompareNames(string first, string second)
    {
        return string.Compare(first, second, StringComparison.OrdinalIgnoreCase);
    }
}
