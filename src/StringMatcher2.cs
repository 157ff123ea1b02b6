/// <summary>
/// Matches through PatternMatching.emp with the stored pattern.
/// </summary>
public sealed class StringMatcher2 : Matcher<string> {
	private string pattern;
	public StringMatcher2(string sPatternSource) {
		pattern = sPatternSource;
	}

	public bool Matches(string sSource) {
		return PatternMatching.emp(sSource, pattern);
	}
}
