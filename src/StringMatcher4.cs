/// <summary>
/// Checks a string by passing it, with the stored pattern, to PatternMatching.IsMatch.
/// </summary>
public sealed class StringMatcher4 : Matcher<string>
{
  private string pattern;

  public StringMatcher4(string pattern)
  {
    this.pattern = pattern;
  }

  public bool Matches(string value)
  {
    return PatternMatching.IsMatch(value, pattern);
  }
}
