using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// The test image, loaded once through the factory as a host loads it.
/// </summary>
public sealed class LoadedImage
{
    public readonly FileSystem FileSystem = Open();

    public static FileSystem Open()
    {
        return new FileSystemFactory().GetFileSystem(new VolumeImage(TestImage.Unpack(), "vol"));
    }

    public static ArchiveRequest Request(string query = "", bool pathQuery = false, Matcher<string>[] masks = null, Matcher<string>[] rootedMasks = null, bool files = true, bool folders = true, Matcher<string> name = null, Matcher<long> size = null, Matcher<DateTime> modified = null, Matcher<DateTime> created = null, Matcher<DateTime> accessed = null)
    {
        return new ArchiveRequest(query, false, pathQuery, masks, rootedMasks, files, folders, name, size, modified, created, accessed);
    }

    /// <summary>
    /// What a run finds by full path, leaving out the volume's own $ entries.
    /// </summary>
    public static SortedDictionary<string, FileNode> Take(RunHandle run)
    {
        SortedDictionary<string, FileNode> found = new SortedDictionary<string, FileNode>(StringComparer.Ordinal);
        FileNode node;
        while (run.TryTakeMatch(out node, -1))
        {
            if (!node.GetFullPath().Contains("$"))
            {
                found.Add(node.GetFullPath().Replace(Path.DirectorySeparatorChar, '/'), node);
            }
        }
        return found;
    }

    public static List<string> Find(RunHandle run)
    {
        return Take(run).Keys.ToList();
    }

    public List<string> Search(ArchiveRequest request)
    {
        RunHandle run = FileSystem.CreateRun(request, false);
        run.Start();
        return Find(run);
    }

    public LoadedImage()
    {
        FileSystem.Start();
    }
}

public class EngineTests : IClassFixture<LoadedImage>
{
    private static readonly string LongName = new string('n', 150) + ".txt";

    private static readonly string[] All =
    {
        "vol/", "vol/docs", "vol/docs/2024", "vol/docs/2024/data.bin", "vol/docs/2024/" + LongName,
        "vol/docs/2024/small.txt", "vol/docs/notes.txt", "vol/music", "vol/music/notes-link.txt", "vol/readme.txt"
    };

    private readonly LoadedImage image;

    public EngineTests(LoadedImage image)
    {
        this.image = image;
    }

    private static Matcher<string>[] Masks(params string[] patterns)
    {
        return patterns.Select(pattern => (Matcher<string>)new StringMatcher2(pattern)).ToArray();
    }

    [Fact]
    public void IndexesTheVolumeAndFindsNamesWithSizesAndFolderTotals()
    {
        RunHandle run = image.FileSystem.CreateRun(LoadedImage.Request(), false);
        run.Start();
        SortedDictionary<string, FileNode> found = LoadedImage.Take(run);
        Assert.Equal(All, found.Keys);
        Assert.Equal(new Dictionary<string, long>
        {
            { "vol/docs", 75110 }, { "vol/docs/2024", 70110 }, { "vol/docs/2024/data.bin", 70000 },
            { "vol/docs/2024/" + LongName, 10 }, { "vol/docs/2024/small.txt", 100 }, { "vol/docs/notes.txt", 5000 },
            { "vol/music", 5000 }, { "vol/music/notes-link.txt", 5000 }, { "vol/readme.txt", 1000 }
        }, found.Where(pair => pair.Key != "vol/").ToDictionary(pair => pair.Key, pair => pair.Value.Size));
        // The folder's totals: 5000 + 70000 + 100 + 10 bytes in four files and one folder.
        Assert.Equal(4, found["vol/docs"].GetFileCount());
        Assert.Equal(1, found["vol/docs"].GetFolderCount());
    }

    [Fact]
    public void TheRootCountsEveryFolderButItself()
    {
        RunHandle run = image.FileSystem.CreateRun(LoadedImage.Request(files: false), false);
        run.Start();
        List<FileNode> folders = new List<FileNode>();
        FileNode node;
        while (run.TryTakeMatch(out node, -1))
        {
            folders.Add(node);
        }
        Assert.Equal(folders.Count - 1, folders.Single(folder => folder.IsRoot()).GetFolderCount());
    }

    [Fact]
    public void RuleBuilderBuildsOneRuleForEachCondition()
    {
        Assert.Equal(new[] { "vol/", "vol/docs", "vol/docs/2024", "vol/music" }, image.Search(LoadedImage.Request(files: false)));
        Assert.Equal(All.Where(path => path.Contains(".")), image.Search(LoadedImage.Request(folders: false)));
        Assert.Equal(new[] { "vol/docs/2024/data.bin", "vol/docs/notes.txt", "vol/music/notes-link.txt" },
            image.Search(LoadedImage.Request(folders: false, size: new GreaterThanFilter<long>(1000))));
    }

    [Fact]
    public void DateConditionsTestTheirOwnTime()
    {
        DateTime made = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime();
        Matcher<DateTime> before = new LessThanMatcher<DateTime>(made.AddMinutes(1));
        Assert.Equal(All, image.Search(LoadedImage.Request(modified: before)));
        Assert.Equal(All, image.Search(LoadedImage.Request(created: before)));
        Assert.Equal(All, image.Search(LoadedImage.Request(accessed: before)));
        Matcher<DateTime> earlier = new LessThanMatcher<DateTime>(made.AddMinutes(-1));
        Assert.Empty(image.Search(LoadedImage.Request(modified: earlier)));
        // The root keeps the 1970 created and accessed times that mkntfs -T gave it.
        Assert.Equal(new[] { "vol/" }, image.Search(LoadedImage.Request(created: earlier)));
        Assert.Equal(new[] { "vol/" }, image.Search(LoadedImage.Request(accessed: earlier)));
    }

    [Fact]
    public void FolderMasksAreChainedFromTheParentFromTheRootOrAnywhere()
    {
        // Not a path query: the masks end at the parent.
        Assert.Equal(new[] { "vol/docs/2024", "vol/docs/notes.txt" }, image.Search(LoadedImage.Request(masks: Masks("docs"))));
        // A rooted path: the masks start at the root.
        Assert.Equal(new[] { "vol/docs/2024", "vol/docs/2024/data.bin", "vol/docs/2024/" + LongName, "vol/docs/2024/small.txt", "vol/docs/notes.txt" },
            image.Search(LoadedImage.Request("/docs/x", true, Masks("x"), Masks("vol", "docs"))));
        // A path that is not rooted: the masks may stand anywhere above.
        Assert.Equal(new[] { "vol/docs/2024/data.bin", "vol/docs/2024/" + LongName, "vol/docs/2024/small.txt" },
            image.Search(LoadedImage.Request("docs/2024/x", true, Masks("docs", "2024"))));
        Assert.Empty(image.Search(LoadedImage.Request("2024/docs/x", true, Masks("2024", "docs"))));
    }

    [Fact]
    public void ARunStartedBeforeLoadingFindsWhatLoadingAdds()
    {
        FileSystem fileSystem = LoadedImage.Open();
        RunHandle run = fileSystem.CreateRun(LoadedImage.Request(), false);
        run.Start();
        fileSystem.Start();
        Assert.Equal(All, LoadedImage.Find(run));
    }

    [Fact]
    public void AStoppedRunEndsWithoutWaitingForLoading()
    {
        RunHandle run = LoadedImage.Open().CreateRun(LoadedImage.Request(), false);
        run.Start();
        Thread.Sleep(50);
        run.Stop();
        Stopwatch watch = Stopwatch.StartNew();
        FileNode node;
        Assert.False(run.TryTakeMatch(out node, 10000));
        Assert.True(watch.ElapsedMilliseconds < 5000);
    }

    [Fact]
    public void PathsStillCompareWhenAFolderAboveWasDeleted()
    {
        FileSystem fileSystem = LoadedImage.Open();
        RunHandle run = fileSystem.CreateRun(LoadedImage.Request(), false);
        run.Start();
        fileSystem.Start();
        SortedDictionary<string, FileNode> found = LoadedImage.Take(run);
        ((ChangeJournalWatcher)fileSystem).RemoveNode(found["vol/docs"]);
        // What lies under the deleted folder sorts first, as a missing folder does.
        Assert.Equal(1, FileNode.ComparePaths(found["vol/"], found["vol/docs/2024/small.txt"]));
        Assert.Equal(-1, FileNode.ComparePaths(found["vol/docs/2024/small.txt"], found["vol/readme.txt"]));
    }

    [Fact]
    public void ARunWhileLoadingFindsEntriesHeldBackForAFolderItScanned()
    {
        // "child" waits for folder 4, which is loaded while the run is at "wait", before it scans index 4.
        HandLoaded fileSystem = new HandLoaded(HandLoaded.Node(0, 0, "vol", true), HandLoaded.Node(1, 4, "child", false), HandLoaded.Node(3, 0, "wait", false), null, HandLoaded.Node(4, 0, "folder", true));
        new Thread(fileSystem.Start).Start();
        Assert.True(SpinWait.SpinUntil(() => fileSystem.NodeTable() != null && fileSystem.NodeTable().GetItem(3) != null, 5000));
        Assert.Equal(new[] { "child", "folder", "vol", "wait" }, HandLoaded.Names(fileSystem));
    }

    [Fact]
    public void AnEntryThatFailsToConvertLeavesTheOthersLoaded()
    {
        HandLoaded fileSystem = new HandLoaded(HandLoaded.Node(0, 0, "vol", true), HandLoaded.Node(1, 0, "bad", false), HandLoaded.Node(2, 0, "file", false));
        fileSystem.Start();
        Assert.Equal(new[] { "file", "vol" }, HandLoaded.Names(fileSystem));
    }

    /// <summary>
    /// A file system loaded from nodes made by hand: the loader waits at a null until the run matches
    /// "wait" (which then waits for index 4), and "bad" fails to convert.
    /// </summary>
    private sealed class HandLoaded : GraphProcessor<FileNode>, Matcher<FileNode>
    {
        private readonly ManualResetEvent resume = new ManualResetEvent(false);
        private readonly FileNode[] items;

        public HandLoaded(params FileNode[] items) : base(new VolumeImage("", "vol"))
        {
            this.items = items;
        }

        public static FileNode Node(uint index, uint parent, string name, bool folder)
        {
            FileNode node = folder ? new LinkedEntry() : new FileNode();
            node.Index = index;
            node.ParentIndex = parent;
            node.Name = name;
            node.Flags = folder ? EntryFlags.Directory : 0;
            return node;
        }

        public static List<string> Names(FileSystem fileSystem)
        {
            RunHandle run = fileSystem.CreateRun(LoadedImage.Request(), false);
            run.Start();
            List<string> names = new List<string>();
            FileNode node;
            while (run.TryTakeMatch(out node, -1))
            {
                names.Add(node.Name);
            }
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        protected override void BeginLoad(Action<int> completeCallback, Action<FileNode> makeEntryCallback)
        {
            completeCallback(5);
            foreach (FileNode item in items)
            {
                if (item == null)
                {
                    resume.WaitOne();
                }
                else
                {
                    makeEntryCallback(item);
                }
            }
        }

        protected override FileNode ConvertItem(FileNode input)
        {
            if (input.Name == "bad")
            {
                throw new InvalidDataException();
            }
            input.tree = this;
            return input;
        }

        public bool Matches(FileNode node)
        {
            if (node.Name == "wait")
            {
                resume.Set();
                SpinWait.SpinUntil(() => NodeTable().GetItem(4) != null, 5000);
            }
            return true;
        }

        protected override Matcher<FileNode> CreateFilter(ArchiveRequest request, SparseArray<FileNode> entries, out bool checkAncestors)
        {
            checkAncestors = true;
            return this;
        }

        protected override void OnFinished()
        {
        }

        protected override void Prepare()
        {
        }

        protected override void ReadBounds(out long currentSize, out long totalSize)
        {
            currentSize = totalSize = 0;
        }
    }
}

public class LoggerTests
{
    [Fact]
    public void LogWritesAnEntryToTheFileBesideTheProgram()
    {
        string path = Path.Combine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), Settings.Default.LogFilePath);
        Func<int> entries = () =>
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Each entry is written through a hidden format string, so it reads as that token.
                return reader.ReadToEnd().Split('\n').Count(line => line.TrimEnd('\r') == StringTable.Get(-302999846));
            }
        };
        int before = File.Exists(path) ? entries() : 0;
        Logger.Log("first");
        Logger.Log("second");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(path) && entries() >= before + 2, 10000));
    }
}
