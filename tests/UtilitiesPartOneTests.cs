using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CyvoRo.Utils.DesignPatterns;
using Xunit;

public class UtilitiesPartOneTests
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Sample
    {
        public int Id;
        public long Size;
        public short Flags;
    }

    public interface ICounterBase
    {
        void Add(int amount);
    }

    public interface ICounter : ICounterBase
    {
        bool TryGetTotal(out int total);
    }

    private sealed class Counter : ICounter
    {
        public int Total;

        public void Add(int amount)
        {
            this.Total += amount;
        }

        public bool TryGetTotal(out int total)
        {
            total = this.Total;
            return total > 0;
        }
    }

    [Fact]
    public void BlockStorageKeepsArraysRootAndFreeTableAcrossReopen()
    {
        string path = Path.GetTempFileName();
        try
        {
            long first;
            long second;
            using (BlockStorage storage = new BlockStorage(path))
            {
                first = ArrayIO.AppendArray(storage, new int[] { 1, 2, 3 });
                second = ArrayIO.AppendArray(storage, new long[] { 10L, -20L });
                storage.SetRoot(second);
                // The first free creates the block table.
                storage.Free(first, 16);
            }
            using (BlockStorage storage = new BlockStorage(path))
            {
                Assert.Equal(second, storage.GetRoot());
                Assert.Equal(new long[] { 10L, -20L }, ArrayIO.ReadArray<long>(storage, storage.GetRoot()));
                Assert.Equal(16L, storage.GetFreeBytes());
                Assert.Equal(first, storage.Allocate(16));
                ArrayIO.WriteArrayAt(storage, new int[] { 4, 5, 6 }, first);
                Assert.Equal(new int[] { 4, 5, 6 }, ArrayIO.ReadArray<int>(storage, first));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BlockStorageAccountsUsedAndFreeBytes()
    {
        BlockStorage storage = new BlockStorage(new MemoryStream());
        long a = storage.Allocate(100);
        long b = storage.Allocate(50);
        storage.Allocate(30);
        byte[] data = new byte[50];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = (byte) (i + 1);
        }
        storage.Write(b, data);

        storage.Free(a, 100);
        Assert.Equal(100L, storage.GetFreeBytes());
        Assert.Equal(storage.GetLength() - 100L, storage.GetUsedBytes());

        // Taken from the front of the free range, then grown into it.
        long d = storage.Allocate(40);
        Assert.Equal(a, d);
        Assert.True(storage.TryExtend(d + 40, 20));
        Assert.Equal(40L, storage.GetFreeBytes());

        // Shrinking gives the tail back to the free range behind it.
        storage.Resize(ref d, 60, 30, false);
        Assert.Equal(a, d);
        Assert.Equal(70L, storage.GetFreeBytes());

        // No room behind b: it moves into the free range, merged with b's old place, and keeps its data.
        long length = storage.GetLength();
        storage.Resize(ref b, 50, 80, true);
        Assert.Equal(d + 30, b);
        Assert.Equal(data, storage.Read(b, 50));
        Assert.Equal(40L, storage.GetFreeBytes());
        Assert.Equal(length - 40L, storage.GetUsedBytes());

        // Freeing x, which has no free neighbour, moves the full table: neither the table nor its new
        // entry may land on x's old place or on z.
        storage = new BlockStorage(new MemoryStream());
        long x = storage.Allocate(100);
        storage.Allocate(20);
        long y = storage.Allocate(10);
        storage.Allocate(20);
        storage.Free(y, 10);
        long z = storage.Allocate(30);
        byte[] xData = new byte[100];
        byte[] zData = new byte[30];
        new Random(1).NextBytes(xData);
        new Random(2).NextBytes(zData);
        storage.Write(x, xData);
        storage.Write(z, zData);
        storage.Resize(ref x, 100, 120, true);
        Assert.Equal(xData, storage.Read(x, 100));
        Assert.Equal(zData, storage.Read(z, 30));
    }

    [Fact]
    public void SortedSearchFindsBoundsOrMinusOne()
    {
        List<int> items = new List<int> { 10, 20, 30 };
        KeyComparer<int, int, int> compare = (item, value) => item.CompareTo(value);
        Assert.Equal(1, SortedSearch.UpperBound(items, 15, compare));
        Assert.Equal(1, SortedSearch.UpperBound(items, 20, compare));
        Assert.Equal(-1, SortedSearch.UpperBound(items, 35, compare));
        Assert.Equal(0, SortedSearch.LowerBound(items, 15, compare));
        Assert.Equal(2, SortedSearch.LowerBound(items, 35, compare));
        Assert.Equal(-1, SortedSearch.LowerBound(items, 5, compare));
        Assert.Equal(-1, SortedSearch.UpperBound(new List<int>(), 5, compare));
    }

    [Fact]
    public void ArrayCodecRoundTripsStructArray()
    {
        Sample[] samples = new Sample[]
        {
            new Sample { Id = 1, Size = 1L << 40, Flags = -1 },
            new Sample { Id = -7, Size = 3L, Flags = 2 },
        };
        byte[] bytes = ArrayCodec<Sample>.ArrayToBytes(samples);
        Assert.Equal(4 + 2 * ArrayCodec<Sample>.GetElementSize(), bytes.Length);
        Assert.Equal(2, BitConverter.ToInt32(bytes, 0));
        Assert.Equal(samples, ArrayCodec<Sample>.ReadArrayFrom(bytes, 4, 2));
    }

    [Fact]
    public void ProxyForwardsCallsReturnsResultsAndRaisesInvoked()
    {
        Counter counter = new Counter();
        IWrapperController controller;
        ICounter proxy = ProxyFactory.CreateProxy<ICounter>(counter, out controller);
        List<string> names = new List<string>();
        controller.Invoked += (name, action) => names.Add(name);

        proxy.Add(5);
        int total;
        Assert.True(proxy.TryGetTotal(out total));

        Assert.Equal(5, counter.Total);
        Assert.Equal(5, total);
        Assert.Equal(new string[] { "Add", "TryGetTotal" }, names);
        Assert.Throws<ArgumentException>(() => ProxyFactory.CreateProxy<Counter>(counter, out controller));

        // A generic interface over a type of another assembly (System.dll).
        IEqualityComparer<Uri> uris = ProxyFactory.CreateProxy<IEqualityComparer<Uri>>(EqualityComparer<Uri>.Default, out controller);
        Assert.True(uris.Equals(new Uri("http://a/b"), new Uri("http://a/b")));
    }

    [Fact]
    public void RegexPiecesRenderPatternsThatMatch()
    {
        EscapedLiteralToken literal = new EscapedLiteralToken("1+1");
        CharRange range = new CharRange('z', 'a');
        TokenSequence sequence = new TokenSequence(new Token[] { new EscapedLiteralToken("a.b"), new EscapedLiteralToken('(') });
        Assert.Equal(@"1\+1", literal.ToRegexString());
        Assert.Equal("[a-z]", range.ToRegexString());
        Assert.Equal(@"a\.b\(", sequence.ToRegexString());
        Assert.Equal("ab", new CharSequence("ab").ToRegexString());

        string pattern = "^" + literal.ToRegexString() + sequence.ToRegexString() + range.ToRegexString() + "$";
        Assert.Matches(pattern, "1+1a.b(q");
        Assert.DoesNotMatch(pattern, "11a.b(q");
        Assert.DoesNotMatch(pattern, "1+1axb(q");

        Assert.True(new EscapedLiteralToken('.').IsSingleToken);
        Assert.True(new TokenSequence(new Token[] { new EscapedLiteralToken('.') }).IsSingleToken);
        Assert.False(sequence.IsSingleToken);
    }

    [Fact]
    public void FragmentsRejectBadArgumentsAndSingleTokenQuestions()
    {
        Token x = new EscapedLiteralToken('x');
        Assert.Throws<ArgumentNullException>(() => new PlaceholderToken(null, TokenKind.None));
        Assert.Throws<ArgumentOutOfRangeException>(() => new QuantifierRangeException(x, TokenKind.None, -1, 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => new QuantifierRangeException(x, TokenKind.None, 2, -1));
        Assert.Throws<InvalidOperationException>(() => new PlaceholderToken(x, TokenKind.None).IsSingleToken);
        Assert.Throws<InvalidOperationException>(() => new QuantifierRangeException(x, TokenKind.None, 1).IsSingleToken);
    }

    [Fact]
    public void MarkupPiecesWriteTagAndWrappedText()
    {
        Dictionary<string, List<string>> attributes = new Dictionary<string, List<string>>();
        attributes.Add("title", new List<string> { "a<b", "\"q\"" });
        attributes.Add("hidden", new List<string> { null });
        Assert.Equal("<img title=\"a&lt;b\" title=\"&quot;q&quot;\" hidden />", new HtmlTag("img", attributes, false, true).ToString());
        Assert.Equal("</p>", new HtmlTag("p", new Dictionary<string, List<string>>(), true, false).ToString());

        WrappedText text = new WrappedText("body");
        StringBuilder sb = new StringBuilder();
        text.AppendTo(sb);
        Assert.Equal(StringTable.Get(-302986898) + "body" + StringTable.Get(-302986927), text.ToString());
        Assert.Equal(text.ToString(), sb.ToString());
    }
}
