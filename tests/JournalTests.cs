using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// The test image loaded through the factory, followed through the stand-in change journal.
/// </summary>
public sealed class LiveImage
{
    public const ulong Root = 5 | 5UL << 48;
    public const ulong Docs = 64 | 1UL << 48;
    public const ulong Year = 65 | 1UL << 48;
    public const ulong Music = 66 | 1UL << 48;
    public const ulong Readme = 67 | 1UL << 48;
    public const ulong Data = 69 | 1UL << 48;
    public const ulong Small = 70 | 1UL << 48;

    public readonly FileSystem FileSystem;
    public readonly List<FileNode> Announced = new List<FileNode>();
    private readonly string volume = TestImage.Unpack();
    private readonly AutoResetEvent completed = new AutoResetEvent(false);

    public LiveImage(Action<string> change = null)
    {
        if (change != null)
        {
            change(volume);
        }
        FileSystem = new FileSystemFactory().GetFileSystem(new VolumeImage(volume, "vol"));
        ChangeJournalWatcher watcher = (ChangeJournalWatcher)FileSystem;
        watcher.AddCompleted(() => completed.Set());
        watcher.AddNodeReady(node => Announced.Add(node));
        FileSystem.Start();
        Assert.True(completed.WaitOne(10000));
    }

    /// <summary>
    /// Appends a change record with what the file is after it, and tells whether it was applied.
    /// </summary>
    public bool Apply(DeviceTypes.UsnReason reason, ulong file, ulong parent, string name, long size = 0, FileAttributes attributes = FileAttributes.Archive, params FileRef[] links)
    {
        long time = new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
        Element record = new Element { Name = name };
        record.Record.FileReferenceNumber = file;
        record.Record.ParentFileReferenceNumber = parent;
        record.Record.Reason = reason;
        record.Record.FileAttributes = attributes;
        NativeFileInfo.FILE_BASIC_INFORMATION info = new NativeFileInfo.FILE_BASIC_INFORMATION { CreationTime = time, LastWriteTime = time, LastAccessTime = time };
        ItemBuffer<FileRef> names = new ItemBuffer<FileRef>();
        names.AddRange(links);
        completed.Reset();
        NativeJournal.Append(volume, record, info, size, names);
        return completed.WaitOne(2000);
    }

    public SortedDictionary<string, FileNode> Find()
    {
        RunHandle run = FileSystem.CreateRun(LoadedImage.Request(), false);
        run.Start();
        return LoadedImage.Take(run);
    }
}

public class JournalTests
{
    private const DeviceTypes.UsnReason Create = DeviceTypes.UsnReason.FILE_CREATE;
    private const DeviceTypes.UsnReason Delete = DeviceTypes.UsnReason.FILE_DELETE;
    private const DeviceTypes.UsnReason OldName = DeviceTypes.UsnReason.RENAME_OLD_NAME;
    private const DeviceTypes.UsnReason NewName = DeviceTypes.UsnReason.RENAME_NEW_NAME;

    private readonly LiveImage image = new LiveImage();

    [Fact]
    public void CreatedFilesFoldersAndLinksAreFoundAnnouncedAndCounted()
    {
        FileNode root = image.Find()["vol/"];
        long size = root.Size;
        int files = root.GetFileCount();
        int folders = root.GetFolderCount();

        Assert.True(image.Apply(Create, 100 | 1UL << 48, LiveImage.Root, "new.txt", 1234));
        Assert.True(image.Apply(Create, 101 | 1UL << 48, LiveImage.Root, "new", attributes: FileAttributes.Directory));
        Assert.True(image.Apply(DeviceTypes.UsnReason.HARD_LINK_CHANGE, LiveImage.Readme, LiveImage.Root, "readme.txt", 1000, FileAttributes.Archive,
            new FileRef { ParentReference = LiveImage.Root, Name = "readme.txt" }, new FileRef { ParentReference = LiveImage.Music, Name = "readme-link.txt" }));

        SortedDictionary<string, FileNode> found = image.Find();
        Assert.Equal(1234, found["vol/new.txt"].Size);
        Assert.True(found["vol/new"].IsDirectory());
        Assert.Equal(1000, found["vol/music/readme-link.txt"].Size);
        Assert.Equal(new DateTime(2025, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), found["vol/new.txt"].ModifiedTime);
        Assert.Equal(new[] { "new.txt", "new", "readme-link.txt" }, image.Announced.Select(node => node.Name));
        Assert.Equal(size + 1234 + 1000, root.Size);
        Assert.Equal(files + 2, root.GetFileCount());
        Assert.Equal(folders + 1, root.GetFolderCount());
    }

    [Fact]
    public void RenamesAndMovesChangeNamesPathsAndTotals()
    {
        Assert.True(image.Apply(OldName, LiveImage.Readme, LiveImage.Root, "readme.txt", 1000));
        Assert.True(image.Apply(NewName, LiveImage.Readme, LiveImage.Root, "read-me.txt", 1000));
        Assert.True(image.Apply(OldName, LiveImage.Data, LiveImage.Year, "data.bin", 70000));
        Assert.True(image.Apply(NewName, LiveImage.Data, LiveImage.Music, "data.bin", 70000));

        SortedDictionary<string, FileNode> found = image.Find();
        Assert.Contains("vol/read-me.txt", found.Keys);
        Assert.DoesNotContain("vol/readme.txt", found.Keys);
        Assert.Contains("vol/music/data.bin", found.Keys);
        Assert.DoesNotContain("vol/docs/2024/data.bin", found.Keys);
        Assert.Equal(new long[] { 5110, 3, 75000, 2 },
            new long[] { found["vol/docs"].Size, found["vol/docs"].GetFileCount(), found["vol/music"].Size, found["vol/music"].GetFileCount() });
    }

    [Fact]
    public void DeletesRemoveEntriesAndAReusedRecordIsANewEntry()
    {
        Assert.True(image.Apply(Delete, LiveImage.Small, LiveImage.Year, "small.txt"));
        SortedDictionary<string, FileNode> found = image.Find();
        Assert.DoesNotContain("vol/docs/2024/small.txt", found.Keys);
        Assert.Equal(75010, found["vol/docs"].Size);
        Assert.Equal(3, found["vol/docs"].GetFileCount());

        // The record comes back with the next sequence number; a late delete of the old one is ignored.
        Assert.True(image.Apply(Create, 70 | 2UL << 48, LiveImage.Docs, "again.txt", 7));
        Assert.True(image.Apply(Delete, LiveImage.Small, LiveImage.Year, "small.txt"));
        found = image.Find();
        Assert.Equal(7, found["vol/docs/again.txt"].Size);
        Assert.Equal(75017, found["vol/docs"].Size);
    }

    [Fact]
    public void AFolderCreatedDuringTheScanGetsItsNodeFromTheJournal()
    {
        // The scan misses /music (record 66, its in-use flag cleared), so its hard link reserves the folder's slot.
        LiveImage late = new LiveImage(volume =>
        {
            using (FileStream stream = File.OpenWrite(volume))
            {
                stream.Position = 326 * 4096 + 22;
                stream.WriteByte(0);
            }
        });
        Assert.DoesNotContain("vol/music/notes-link.txt", late.Find().Keys);
        Assert.True(late.Apply(Create, LiveImage.Music, LiveImage.Root, "music", attributes: FileAttributes.Directory));
        Assert.Contains("vol/music/notes-link.txt", late.Find().Keys);
    }

    [Fact]
    public void DisposeEndsLiveUpdates()
    {
        ((IDisposable)image.FileSystem).Dispose();
        Thread.Sleep(200);
        Assert.False(image.Apply(Create, 100 | 1UL << 48, LiveImage.Root, "late.txt", 1));
        Assert.DoesNotContain("vol/late.txt", image.Find().Keys);
    }
}
