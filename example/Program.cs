using System;
using System.IO;

/// <summary>
/// Does the host's part for the engine: indexes a volume image and prints every entry whose name
/// matches a wildcard pattern, with its full path, size and modified time.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example <volume image> <name pattern>");
            return 2;
        }

        FileSystem fileSystem = new FileSystemFactory().GetFileSystem(new VolumeImage(args[0], Path.GetFileNameWithoutExtension(args[0])));
        fileSystem.Start();

        ArchiveRequest request = new ArchiveRequest(args[1], false, false, null, null, true, true, new StringMatcher2(args[1]), null, null, null, null);
        RunHandle run = fileSystem.CreateRun(request, false);
        run.Start();
        FileNode node;
        while (run.TryTakeMatch(out node, -1))
        {
            Console.WriteLine("{0}\t{1}\t{2:yyyy-MM-dd HH:mm:ss}", node.GetFullPath(), node.Size, node.ModifiedTime);
        }
        return 0;
    }
}
