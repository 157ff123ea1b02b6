using System.Text.RegularExpressions;
using Xunit;

public class MatcherTests
{
    [Theory]
    [InlineData("notes.txt", "*.txt", true)]
    [InlineData("NOTES.TXT", "notes.txt", true)]
    [InlineData("data.bin", "d?ta.*", true)]
    [InlineData("aXbXc", "a*b*c", true)]
    [InlineData("abcbd", "a*bd", true)]
    [InlineData("notes.txt.bak", "*.txt", false)]
    [InlineData("notes", "notes?", false)]
    [InlineData("", "*", true)]
    public void WildcardsMatchWholeNamesIgnoringCase(string name, string pattern, bool expected)
    {
        Assert.Equal(expected, new StringMatcher2(pattern).Matches(name));
    }

    [Fact]
    public void ContainsAndRegexMatchers()
    {
        StringMatcher3 contains = new StringMatcher3("aab");
        Assert.True(contains.Matches("xaaab"));
        Assert.False(contains.Matches("abab"));
        Assert.Equal(2, new KmpMatcher("abac").IndexOf("ababac"));
        Assert.Equal(-1, new KmpMatcher("abac").IndexOf("abab"));

        RegexMatcher regex = new RegexMatcher(new Regex(@"^\d+\.log$"));
        Assert.True(regex.Matches("2024.log"));
        Assert.False(regex.Matches("x2024.log"));
    }

    [Fact]
    public void ComparisonFiltersTreatTheLimitAsTheirNamesSay()
    {
        Assert.False(new GreaterThanFilter<long>(10).Matches(10));
        Assert.True(new GreaterThanFilter<long>(10).Matches(11));
        Assert.False(new LessThanMatcher<long>(10).Matches(10));
        Assert.True(new LessThanMatcher<long>(10).Matches(9));
        Assert.True(new ThresholdFilter<long>(10).Matches(10));
        Assert.False(new ThresholdFilter<long>(10).Matches(9));
        Assert.True(new UpperBoundFilter<long>(10).Matches(10));
        Assert.False(new UpperBoundFilter<long>(10).Matches(11));
    }

    [Fact]
    public void CombinedMatchers()
    {
        Matcher<long> yes = new ThresholdFilter<long>(0);
        Matcher<long> no = new LessThanMatcher<long>(0);
        Assert.True(new AndRule<long>(yes, yes, yes, yes, yes, yes, yes, yes).Matches(1));
        Assert.False(new AndRule<long>(yes, yes, yes, yes, yes, yes, yes, no).Matches(1));
        Assert.True(new AndSpecification<long>(yes, yes, yes, yes, yes).Matches(1));
        Assert.False(new AndSpecification<long>(yes, yes, no, yes, yes).Matches(1));
        Assert.True(new AnyMatcher<long>(no, no, yes).Matches(1));
        Assert.False(new AnyMatcher<long>(new Matcher<long>[] { no }).Matches(1));
        Assert.True(new NotEqualSpecification<string>("a").Matches("b"));
        Assert.False(new NotEqualSpecification<string>("a").Matches("a"));
    }
}
