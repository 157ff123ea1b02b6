using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

/// <summary>
/// The small NTFS volume in tests/data (made by make-image.sh; its header lists the tree).
/// </summary>
public static class TestImage
{
    /// <summary>
    /// Unpacks the volume to a new file and returns its path. The files of a test run stay in one
    /// temporary folder until the next run begins.
    /// </summary>
    public static string Unpack()
    {
        string path = Path.Combine(Folder, Guid.NewGuid() + ".img");
        using (Stream packed = new GZipStream(File.OpenRead(Path.Combine(DataFolder(), "ntfs.img.gz")), CompressionMode.Decompress))
        using (Stream image = File.Create(path))
        {
            packed.CopyTo(image);
        }
        return path;
    }

    private static readonly string Folder = NewFolder();

    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "filesearch-tests");
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, true);
        }
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string DataFolder([CallerFilePath] string thisFile = "")
    {
        return Path.Combine(Path.GetDirectoryName(thisFile), "data");
    }
}

public class NtfsTests
{
    [Fact]
    public void EnumerateFileEntriesGivesEachNameWithItsFolder()
    {
        string image = TestImage.Unpack();
        List<FileEntry> entries;
        try
        {
            using (FileStream stream = File.OpenRead(image))
            {
                entries = new NtfsVolumeReader(stream, image).EnumerateFileEntries().ToList();
            }
        }
        finally
        {
            File.Delete(image);
        }

        // the path of each name, through the parent links up to the root (the folder that is its own parent)
        Dictionary<long, FileEntry> byReference = entries.GroupBy(e => e.awj).ToDictionary(g => g.Key, g => g.First());
        Func<FileEntry, string> pathOf = null;
        pathOf = e => e.awk == e.awj ? "" : pathOf(byReference[e.awk]) + "/" + e.Name;
        string[] found = entries.Where(e => e.awk != e.awj).Select(e => pathOf(e) + " " + e.Id)
            .Where(p => !p.StartsWith("/$")).OrderBy(p => p, StringComparer.Ordinal).ToArray();

        string[] expected = {
            "/readme.txt 1000",
            "/docs 0",
            "/docs/notes.txt 5000",
            "/docs/2024 0",
            "/docs/2024/data.bin 70000",
            "/docs/2024/small.txt 100",
            "/docs/2024/" + new string('n', 150) + ".txt 10",
            "/music 0",
            "/music/notes-link.txt 5000",
        };
        Assert.Equal(expected.OrderBy(p => p, StringComparer.Ordinal).ToArray(), found);
        Assert.Equal(entries.Single(e => e.Name == "notes.txt").awj, entries.Single(e => e.Name == "notes-link.txt").awj);
    }

    [Fact]
    public void ScanRecordsGivesNamesHeldToTheEndTheirFullFileReference()
    {
        string image = TestImage.Unpack();
        Dictionary<string, long> references = new Dictionary<string, long>();
        try
        {
            using (FileStream stream = File.OpenRead(image))
            {
                new NtfsVolumeReader(stream, image).ScanRecords(null, found => references[found.Node.Name] = found.FileReference);
            }
        }
        finally
        {
            File.Delete(image);
        }

        // $Quota (record 24, sequence 1) has no data stream, so its name is only given out after the last record
        Assert.Equal(24L | 1L << 48, references["$Quota"]);
    }
}
