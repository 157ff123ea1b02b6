/// <summary>
/// A change journal record with the file name it names.
/// </summary>
public sealed class Element
{
    public DeviceTypes.USN_RECORD Record;
    public string Name;
}
