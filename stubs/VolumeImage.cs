// Stand-in for a drive: a volume image file. Its name is the image path; the root node is shown
// under the display name given to it.
public sealed class VolumeImage : ArchiveSource
{
    private readonly string path;
    private readonly string rootName;

    public VolumeImage(string path, string rootName)
    {
        this.path = path;
        this.rootName = rootName;
    }

    public string GetName()
    {
        return path;
    }

    public string GetContextKey()
    {
        return rootName;
    }
}
