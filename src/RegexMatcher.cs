/*
 * Adapts a Regex to Matcher<string>; a value matches when IsMatch succeeds.
 */
using System.Text.RegularExpressions;

public sealed class RegexMatcher : Matcher<string>
{
    private Regex regex;

    public RegexMatcher(Regex regex)
    {
        this.regex = regex;
    }

    public bool Matches(string value)
    {
        return regex.IsMatch(value);
    }
}
