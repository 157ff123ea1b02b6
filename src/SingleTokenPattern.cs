/// <summary>
/// A regex token that always reports itself as a single token and renders a fixed string-table
/// pattern.
/// </summary>
public sealed class SingleTokenPattern : RegexToken
{
    public SingleTokenPattern()
    {
    }

    public override bool IsSingleToken
    {
        get
        {
            return true;
        }
        
    }

    public override string ToRegexString()
    {
        return StringTable.Get(-302985809);
    }
}
