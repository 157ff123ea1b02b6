/// <summary>
/// Matches through PatternMatching.IsMatch with the stored pattern.
/// </summary>
public sealed class StringMatcher2 : Matcher<string> {
	private string pattern;
	public StringMatcher2(string sPatternSource) {
		pattern = sPatternSource;
	}

	public bool Matches(string sSource) {
		return PatternMatching.IsMatch(sSource, pattern);
	}
}
