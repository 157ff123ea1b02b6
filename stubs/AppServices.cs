// Stand-in for the program's raw volume access. On Windows it opens a volume device; here the
// volume name is the path of a volume image file, opened for reading.
using System.IO;

public sealed class AppServices
{
    private static readonly AppServices instance = new AppServices();

    public static AppServices GetInstance()
    {
        return instance;
    }

    public FileStream OpenVolumeStream(string name)
    {
        return new FileStream(FileOpener.OpenVolume(name, false), FileAccess.Read);
    }
}
