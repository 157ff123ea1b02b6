public abstract class RegexToken : Token
{
    public abstract string ToRegexString();

    /// <summary>
    /// A token's text is its regex text, which is what sequences and fragments put in.
    /// </summary>
    public override string ToString()
    {
        return this.ToRegexString();
    }
}
