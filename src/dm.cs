/// <summary>
/// One year's daylight-saving rule in FILETIME units: start, end, and the offset inside it.
/// </summary>
public sealed class dm
{
    public long bgn;
    public long bgm;
    public long bgo;
}
