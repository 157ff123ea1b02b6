/// <summary>
/// A cached name result; 0 means not evaluated yet.
/// </summary>
public enum CacheState : byte
{
    None,
    Match,
    NoMatch
}
