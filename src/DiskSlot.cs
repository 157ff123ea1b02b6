/// <summary>
/// The cluster size of one disk.
/// </summary>
public sealed class DiskSlot
{
    public int BytesPerCluster;
}
