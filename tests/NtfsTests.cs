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
        Dictionary<long, FileEntry> byReference = entries.GroupBy(e => e.FileReference).ToDictionary(g => g.Key, g => g.First());
        Func<FileEntry, string> pathOf = null;
        pathOf = e => e.ParentReference == e.FileReference ? "" : pathOf(byReference[e.ParentReference]) + "/" + e.Name;
        string[] found = entries.Where(e => e.ParentReference != e.FileReference).Select(e => pathOf(e) + " " + e.Id)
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
        Assert.Equal(entries.Single(e => e.Name == "notes.txt").FileReference, entries.Single(e => e.Name == "notes-link.txt").FileReference);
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

    [Fact]
    public void StreamClustersReadsTheMftInTheOrderOfItsRuns()
    {
        // 1024-byte clusters; the $MFT's first record lies in cluster 8, its second run is cluster 4
        byte[] volume = new byte[9 * 1024];
        Action<int, long, int> put = (offset, value, size) => Array.Copy(BitConverter.GetBytes(value), 0, volume, offset, size);
        put(11, 512, 2);
        volume[13] = 2;
        put(48, 8, 8);
        int record = 8 * 1024, data = record + 56;
        put(record, 0x454C4946, 4);
        put(record + 4, 48, 2);
        put(record + 6, 3, 2);
        put(record + 20, 56, 2);
        put(record + 22, 1, 2);
        put(record + 24, 136, 4);
        put(record + 28, 1024, 4);
        put(data, 0x80, 4);
        put(data + 4, 72, 4);
        volume[data + 8] = 1;
        put(data + 32, 64, 2);
        put(data + 48, 2048, 8);
        new byte[] { 0x11, 1, 8, 0x11, 1, 0xFC }.CopyTo(volume, data + 64);
        put(data + 72, 0xFFFFFFFF, 4);
        volume[4 * 1024] = 0xAB;

        byte[] buffer = new byte[1024];
        List<byte> read = new List<byte>();
        foreach (int count in new NtfsVolumeReader(new MemoryStream(volume), "test").StreamClusters(buffer))
        {
            read.AddRange(buffer.Take(count));
        }
        Assert.Equal(volume.Skip(8 * 1024).Take(1024).Concat(volume.Skip(4 * 1024).Take(1024)), read);
    }
}
