using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UtilitiesPartTwoTests
{
    private static void Ends(Task task)
    {
        Assert.True(task.Wait(5000));
    }

    private static T EndsWith<T>(Task<T> task)
    {
        Ends(task);
        return task.Result;
    }

    [Fact]
    public void SecureRandom_KeepsValuesInTheirRangesAndStringsInTheAlphabet()
    {
        CharSet2 alphabet = CharSet2.Digits() | new CharSet2('a', 'c');
        Assert.Equal("0123456789abc", new string(alphabet.GetChars().ToArray()));
        for (int i = 0; i < 200; i++)
        {
            Assert.InRange(SecureRandom.NextIntInRange(5, 1), 1, 5);
            Assert.InRange(SecureRandom.NextIntInRange(new Range<int>(-3, 3)), -3, 3);
            string text = SecureRandom.NextString(0, 6, alphabet);
            Assert.InRange(text.Length, 0, 6);
            Assert.All(text, c => Assert.Contains(c, alphabet.GetChars()));
        }
    }

    [Fact]
    public void TimingScope_CallsEachHandlerOnceOnDisposeWithTheElapsedTime()
    {
        List<TimeSpan> first = new List<TimeSpan>();
        int second = 0;
        using (new TimingScope("work", scope => first.Add(scope.Elapsed()), scope => second++))
        {
            Thread.Sleep(30);
            Assert.Empty(first);
        }
        Assert.Single(first);
        Assert.Equal(1, second);
        Assert.True(first[0] >= TimeSpan.FromMilliseconds(25));
    }

    [Fact]
    public void TimingStatistics_KeepsMinMaxAverageAndCount()
    {
        TimingStatistics statistics = new TimingStatistics();
        statistics.Record(TimeSpan.FromTicks(30));
        statistics.RecordTicks(10);
        statistics.RecordTicks(21);
        Assert.Equal(10, statistics.GetMin().Ticks);
        Assert.Equal(30, statistics.GetMax().Ticks);
        Assert.Equal(20, statistics.GetAverage().Ticks);
        Assert.Equal(3, statistics.GetCount());
    }

    [Fact]
    public void SegmentedBuffer_KeepsOrderAcrossSegments_TimedTakeGivesUp_SealEndsBlockedReader()
    {
        SegmentedBuffer<int> buffer = new SegmentedBuffer<int>(3);
        for (int i = 0; i < 6; i++)
        {
            buffer.Add(i);
        }
        int item;
        for (int i = 0; i < 6; i++)
        {
            Assert.True(buffer.TryTake(out item, 0));
            Assert.Equal(i, item);
        }
        Stopwatch watch = Stopwatch.StartNew();
        Assert.False(buffer.TryTake(out item, 50));
        Assert.True(watch.ElapsedMilliseconds >= 40);

        Task<bool> reader = Task.Run(() => buffer.TryTake(out int taken, -1));
        Thread.Sleep(50);
        Assert.False(reader.IsCompleted);
        buffer.Seal();
        Assert.False(EndsWith(reader));
    }

    [Fact]
    public void WaitableQueue_WaitsForAnItemAndKeepsOrder()
    {
        WaitableQueue<string> queue = new WaitableQueue<string>();
        Stopwatch watch = Stopwatch.StartNew();
        Task producer = Task.Run(() => { Thread.Sleep(50); queue.Enqueue("a"); });
        queue.WaitForItem();
        Assert.True(watch.ElapsedMilliseconds >= 40);
        Ends(producer);
        queue.Enqueue("b");
        Assert.Equal("a", queue.Dequeue());
        Assert.Equal("b", queue.Dequeue());
        Assert.False(queue.HasItems());

        // Two producers at once lose neither items nor counts.
        WaitableQueue<int> numbers = new WaitableQueue<int>();
        Barrier start = new Barrier(2);
        Task[] producers = Enumerable.Range(0, 2).Select(p => Task.Run(() =>
        {
            start.SignalAndWait();
            for (int i = 0; i < 1000000; i++)
            {
                numbers.Enqueue(p * 1000000 + i);
            }
        })).ToArray();
        Array.ForEach(producers, Ends);
        Assert.Equal(2000000, numbers.CurrentCount());
        HashSet<int> taken = new HashSet<int>();
        while (numbers.HasItems())
        {
            taken.Add(numbers.Dequeue());
        }
        Assert.Equal(2000000, taken.Count);
    }

    [Fact]
    public void BlockingItemPool_TakeWaitsForAnItem_PushedComeOutBeforeQueued()
    {
        BlockingItemPool<int> pool = new BlockingItemPool<int>();
        Task<int> taker = Task.Run(() => pool.Take());
        Thread.Sleep(50);
        Assert.False(taker.IsCompleted);
        pool.Enqueue(1);
        Assert.Equal(1, EndsWith(taker));

        pool.Enqueue(2);
        pool.Push(3);
        pool.Push(4);
        Assert.Equal(3, pool.GetCount());
        Assert.Equal(new[] { 4, 3, 2 }, new[] { pool.Take(), pool.Take(), pool.Take() });
    }

    [Fact]
    public void BlockingItemPool_ItemsAddedTogetherWakeEveryWaitingTaker()
    {
        for (int round = 0; round < 20; round++)
        {
            BlockingItemPool<int> pool = new BlockingItemPool<int>();
            Task<int> first = Task.Run(() => pool.Take());
            Task<int> second = Task.Run(() => pool.Take());
            Thread.Sleep(20);
            pool.Enqueue(1);
            pool.Enqueue(2);
            Assert.Equal(3, EndsWith(first) + EndsWith(second));
        }
    }

    private sealed class RecordingItem : WorkItem
    {
        public Exception Failure;
        public Thread RanOn;

        public override void RunCallback()
        {
            RanOn = Thread.CurrentThread;
            if (Failure != null)
            {
                throw Failure;
            }
        }
    }

    [Fact]
    public void WorkerPump_RunsItemsOnItsThread_ReportsFailures_StopsOnceIdlePastTheTimeout()
    {
        IdPool<WorkItem> queue = new IdPool<WorkItem>(2);
        WorkerPump pump = new WorkerPump(queue, 1000);
        List<Exception> errors = new List<Exception>();
        List<WorkItem> completed = new List<WorkItem>();
        ManualResetEvent stopped = new ManualResetEvent(false);
        pump.AddErrorHandler(errors.Add);
        pump.AddCompletedHandler(completed.Add);
        pump.AddStoppedHandler(() => stopped.Set());
        RecordingItem plain = new RecordingItem();
        RecordingItem failing = new RecordingItem { Failure = new InvalidOperationException() };
        queue.Add(plain);
        queue.Add(failing);
        pump.GetWorker().Start();
        Assert.False(stopped.WaitOne(100));
        Assert.True(stopped.WaitOne(5000));
        Assert.Same(pump.GetWorker(), plain.RanOn);
        Assert.Same(pump.GetWorker(), failing.RanOn);
        Assert.Same(failing.Failure, Assert.Single(errors));
        Assert.Equal(2, completed.Count);
        Assert.Contains(failing, completed);
        Assert.Contains(plain, completed);
    }

    [Fact]
    public void MultiValueDictionary_LinkedChain_KeepWhatIsPutIn()
    {
        MultiValueDictionary<string, int> lists = new MultiValueDictionary<string, int>();
        lists.Add("a", 1);
        lists.Add("a", 1);
        lists.AddRange("b", new[] { 2, 3 });
        lists.AddRange("c", new int[0]);
        Assert.Equal(new[] { 1, 1 }, lists.GetValues("a"));
        Assert.Equal(3, lists.CountKeys());
        Assert.Equal(new[] { 1, 1, 2, 3 }, lists.GetAllValues().OrderBy(value => value));
        Assert.False(lists.TryGetValues("d", out List<int> none));

        LinkedChain<int> chain = new LinkedChain<int> { Value = 1, Next = new LinkedChain<int> { Value = 2 } };
        Assert.Equal(new[] { 1, 2 }, chain);
    }

    [Fact]
    public void SpinGate_WithWaitAnyAndWaitAll()
    {
        SpinGate initial = new SpinGate(true);
        initial.Wait();
        Assert.False(initial.IsSet());

        SpinGate first = new SpinGate(false);
        SpinGate second = new SpinGate(false);
        IReadyable[] gates = { first, second };
        second.Set();
        Assert.Equal(1, WaitHandles.WaitAny(gates));
        Assert.False(second.IsSet());

        Task all = Task.Run(() => WaitHandles.WaitAll(gates));
        first.Set();
        Thread.Sleep(50);
        Assert.False(all.IsCompleted);
        second.Set();
        Ends(all);
    }

    [Fact]
    public void ThreadOwnershipLock_HoldsOtherThreadsUntilItsOwnerReleases()
    {
        ThreadOwnershipLock ownership = new ThreadOwnershipLock();
        ownership.Acquire();
        Task other = Task.Run(() =>
        {
            Assert.Throws<InvalidOperationException>(() => ownership.Dispose());
            using (ownership.Acquire())
            {
            }
        });
        Thread.Sleep(50);
        Assert.False(other.IsCompleted);
        ownership.Dispose();
        Ends(other);
    }

    private sealed class SlowSingleton
    {
        public static int Created;

        private SlowSingleton()
        {
            Interlocked.Increment(ref Created);
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void LazySingleton_GivesTwoThreadsOneInstance()
    {
        Task<SlowSingleton> other = Task.Run(() => LazySingleton<SlowSingleton>.GetInstance());
        SlowSingleton mine = LazySingleton<SlowSingleton>.GetInstance();
        Assert.Same(mine, EndsWith(other));
        Assert.Equal(1, SlowSingleton.Created);
    }

    [Fact]
    public void IdGenerator_IdsAreUniqueAndOfTheirLength()
    {
        HashSet<string> ids = new HashSet<string>();
        for (int i = 0; i < 1000; i++)
        {
            string id = IdGenerator.GenerateUrlSafeId();
            Assert.Equal(21, id.Length);
            Assert.DoesNotContain('/', id);
            Assert.DoesNotContain('+', id);
            Assert.True(ids.Add(id));
        }
    }

    [Fact]
    public void StringKey_EqualsAndHashFollowTheValue()
    {
        StringKey key = new StringKey { Value = "x" };
        Assert.Contains(new StringKey { Value = "x" }, new HashSet<StringKey> { key });
        Assert.False(key.Equals(new StringKey { Value = "y" }));
        Assert.False(key.Equals("x"));
    }

    [Fact]
    public void ReverseCharBuffer_BuildsANameFromTheEnd()
    {
        ReverseCharBuffer buffer = new ReverseCharBuffer(2);
        buffer.Prepend('c');
        buffer.Prepend('b');
        buffer.Prepend('a');
        Assert.Equal("abc", buffer.ToString());
        Assert.Equal("abc", buffer.ToPinnedString());
        buffer.Reset();
        Assert.Equal("", buffer.ToString());
    }

    [Fact]
    public void TypeNameComparer_OrdersByTheLastNamePart()
    {
        Assert.True(TypeNameComparer.CompareTypeNames("Z.Alpha", "A.Beta") < 0);
        Assert.Equal(0, TypeNameComparer.CompareTypeNames("Some.Name", "Other.Name"));
        Assert.True(TypeNameComparer.CompareTypeNames("B.Ab", "A.Abc") < 0);
        Assert.True(TypeNameComparer.CompareTypeNames(null, "A") < 0);
        Assert.True(TypeNameComparer.CompareTypeNames("Alpha", "Beta") < 0);
        Assert.True(TypeNameComparer.CompareTypeNames("Beta", "A.Alpha") > 0);
    }

    [Fact]
    public void RelativeTimeHelper_RoundTripsSecondsFromTheBase()
    {
        DateTime when = RelativeTimeHelper.GetBaseDate().AddDays(3).AddSeconds(7.5);
        int seconds = RelativeTimeHelper.DateToSeconds(when);
        Assert.Equal(3 * 86400 + 7, seconds);
        Assert.Equal(seconds, RelativeTimeHelper.TicksToSeconds(when.Ticks));
        Assert.Equal(when.AddSeconds(-0.5), RelativeTimeHelper.SecondsToDate(seconds));
        Assert.Equal(RelativeTimeHelper.GetBaseTicks() / TimeSpan.TicksPerSecond, RelativeTimeHelper.GetBaseSeconds());
    }

    [Fact]
    public void XorStreamCipher_IsDeterministicForOneKey()
    {
        byte[] plain = Encoding.ASCII.GetBytes("hello world");
        byte[] once = XorStreamCipher.Transform(new byte[] { 1, 2, 3 }, (byte[]) plain.Clone());
        Assert.Equal(once, XorStreamCipher.Transform(new byte[] { 1, 2, 3 }, (byte[]) plain.Clone()));
        Assert.NotEqual(plain, once);
        Assert.NotEqual(once, XorStreamCipher.Transform(new byte[] { 9, 2, 3 }, (byte[]) plain.Clone()));
    }

    [Fact]
    public void StreamChunkReader_ReadsAStreamInChunks()
    {
        byte[] data = Enumerable.Range(0, 10).Select(i => (byte) i).ToArray();
        StreamChunkReader reader = new StreamChunkReader(new MemoryStream(data), 4);
        List<int> counts = new List<int>();
        List<byte> read = new List<byte>();
        foreach (int count in reader.ReadChunks())
        {
            counts.Add(count);
            read.AddRange(reader.GetBuffer().Take(count));
        }
        Assert.Equal(new[] { 4, 4, 2 }, counts);
        Assert.Equal(data, read);
    }

    [Fact]
    public void TickClock_MeasuresFromItsStartMark()
    {
        TickClock.ResetStart();
        long start = TickClock.GetTicks();
        Thread.Sleep(50);
        Assert.InRange(TickClock.GetElapsed(), 40, 5000);
        Assert.True(TickClock.IsAtOrAfterStart(TickClock.GetTicks()));
        Assert.False(TickClock.IsAtOrAfterStart(start - 1000));
    }

    [Fact]
    public void LineSegment_Intersect_Crossing_Parallel_CollinearBothWays()
    {
        IntersectionResult crossing = new LineSegment(0, 0, 4, 4).Intersect(new LineSegment(0, 4, 4, 0));
        Assert.Equal(IntersectionKind.OneCommonPoint, crossing.GetKind());
        Assert.Equal(new Point(2, 2), crossing.GetPoint());
        Assert.Equal(new Point(700, 700), new LineSegment(0, 0, 1400, 1400).Intersect(new LineSegment(0, 1400, 1400, 0)).GetPoint());
        Assert.Equal(IntersectionKind.NoCommonPoint, new LineSegment(0, 0, 1, 1).Intersect(new LineSegment(0, 4, 4, 0)).GetKind());
        Assert.Equal(IntersectionKind.NoCommonPoint, new LineSegment(0, 0, 4, 0).Intersect(new LineSegment(0, 1, 4, 1)).GetKind());

        LineSegment outer = new LineSegment(0, 0, 10, 0);
        LineSegment inner = new LineSegment(2, 0, 4, 0);
        Assert.Equal(IntersectionKind.InfinityCommonPoints, outer.Intersect(inner).GetKind());
        Assert.Equal(IntersectionKind.InfinityCommonPoints, inner.Intersect(outer).GetKind());
        Assert.Equal(IntersectionKind.NoCommonPoint, inner.Intersect(new LineSegment(5, 0, 9, 0)).GetKind());
        IntersectionResult touching = new LineSegment(0, 0, 2, 0).Intersect(new LineSegment(2, 0, 4, 0));
        Assert.Equal(IntersectionKind.OneCommonPoint, touching.GetKind());
        Assert.Equal(new Point(2, 0), touching.GetPoint());
    }
}
