using System;

/// <summary>
/// Represents a matcher that checks whether a <see cref="String"/> contains a specified pattern.
/// </summary>
public sealed class StringMatcher3 : Matcher<string>
{
    #region Fields

    /// <summary>
    /// The pattern which is searched for.
    /// </summary>
    private readonly string needle;

    /// <summary>
    /// The matcher that searches for the pattern.
    /// </summary>
    private readonly KmpMatcher finder;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="StringMatcher3"/> class with the specified values.
    /// </summary>
    /// <param name="needle">The <see cref="String"/> which is searched for.</param>
    public StringMatcher3(string needle)
    {
        this.needle = needle;
        // The search table is built once here from the pattern, so each later match reuses it
        // instead of preparing the pattern again.
        finder = new KmpMatcher(needle);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns this <see cref="StringMatcher3"/>'s string.
    /// </summary>
    /// <returns>The string this <see cref="StringMatcher3"/> was constructed from.</returns>
    public string GetPattern()
    {
        // This returns the exact pattern given to the constructor, including null or empty values,
        // with no copy or normalisation.
        return needle;
    }

    /// <summary>
    /// Returns whether the value contains this matcher's <see cref="String"/>.
    /// </summary>
    /// <param name="value">The string to search.</param>
    /// <returns>Whether the value contains this matcher's <see cref="String"/>.</returns>
    public bool Matches(string value)
    {
        // Matching is a substring test: the value matches when the pattern occurs anywhere in it,
        // not only when the whole value equals the pattern.
        return finder.Contains(value);
    }

    #endregion
}
