/// <summary>
/// The flags word of a file record header (1 in use, 2 directory); the code reads it as a number.
/// </summary>
internal enum RecordFlags : ushort
{
}
