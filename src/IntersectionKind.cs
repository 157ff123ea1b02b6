/// <summary>
/// How many points two segments or lines have in common.
/// </summary>
public enum IntersectionKind
{
    NoCommonPoint,
    OneCommonPoint,
    InfinityCommonPoints
}
