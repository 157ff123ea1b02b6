/// <summary>
/// What a take from one queue segment gave.
/// </summary>
public enum ReadResult
{
    EndOfSegment,
    NoItem,
    Taken
}
