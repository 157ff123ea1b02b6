/// <summary>
/// One year's daylight-saving rule in FILETIME units: start, end, and the offset inside it.
/// </summary>
public sealed class DaylightRule
{
    public long Start;
    public long End;
    public long Offset;
}
