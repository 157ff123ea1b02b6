/// <summary>
/// What a token sequence or a fragment is built from.
/// </summary>
public abstract class Token
{
    public abstract bool IsSingleToken { get; }
}
