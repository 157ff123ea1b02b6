using System;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using System.Collections;

/// <summary>
/// Pairs an ordinal index with the sequence of elements it belongs to.
/// </summary>
public struct IndexedSource
{
    public ulong Index;
    public IEnumerable<Element> Items;

    public IndexedSource(ulong index, IEnumerable<Element> items)
    {
        this.Index = index;
        this.Items = items;
    }
}

/// <summary>
/// A range given by start, length and step; the end is start plus length, so start 10 and length 5
/// give end 15, which is one past the last covered position.
/// </summary>
public sealed class Extent
{
    private long start;
    private long length;
    private long step;

    public Extent()
    {
    }

    public Extent(long start, long length, long step)
    {
        this.SetStart(start);
        this.SetLength(length);
        this.SetStep(step);
    }

    public long GetStart()
    {
        return this.start;
    }

    public void SetStart(long value)
    {
        this.start = value;
    }

    public long GetLength()
    {
        return this.length;
    }

    public void SetLength(long value)
    {
        this.length = value;
    }

    public long GetStep()
    {
        return this.step;
    }

    public void SetStep(long value)
    {
        this.step = value;
    }

    public long GetEnd()
    {
        // Overflows silently when start plus length exceeds the long range.
        return this.GetLength() + this.GetStart();
    }

    /// <summary>
    /// The static comparers below take two extents or an extent and a raw value, which fits sorting
    /// and binary search by a single field.
    /// </summary>
    public int CompareStart(Extent other)
    {
        return this.GetStart().CompareTo(other.GetStart());
    }

    public static int CompareStarts(Extent first, Extent second)
    {
        return first.GetStart().CompareTo(second.GetStart());
    }

    public static int CompareLengths(Extent first, Extent second)
    {
        return first.GetLength().CompareTo(second.GetLength());
    }

    public static int CompareSteps(Extent first, Extent second)
    {
        return first.GetStep().CompareTo(second.GetStep());
    }

    public static int CompareEnds(Extent first, Extent second)
    {
        return first.GetEnd().CompareTo(second.GetEnd());
    }

    public static int CompareStartTo(Extent extent, long value)
    {
        return extent.GetStart().CompareTo(value);
    }

    public static int CompareLengthTo(Extent extent, long value)
    {
        return extent.GetLength().CompareTo(value);
    }

    public static int CompareStepTo(Extent extent, long value)
    {
        return extent.GetStep().CompareTo(value);
    }
}

/// <summary>
/// Runs queued work items one at a time on a dedicated thread, raising completed after every item
/// whether it failed or not, and stopped once the queue wait returns false.
/// </summary>
public sealed class WorkerPump
{
    private Thread worker;
    private IdPool<WorkItem> queue;
    private int timeout;
    private Action<Exception> errorHandlers;
    private Action<WorkItem> completedHandlers;
    private CyvoRo.Utils.FromDotNet35.Action stoppedHandlers;

    public WorkerPump(IdPool<WorkItem> queue, int timeout)
    {
        this.queue = queue;
        this.timeout = timeout;
        // The thread is created here but not started; starting it is the caller's job through the
        // exposed worker.
        this.worker = new Thread(new ThreadStart(() =>
        {
            try
            {
                WorkItem item;
                Action<Exception> onError;
                Action<WorkItem> onCompleted;
                while (this.queue.eoc(out item, this.timeout))
                {
                    try
                    {
                        item.RunCallback();
                    }
                    catch (Exception ex)
                    {
                        // Handler fields are read into locals before invoking so that a concurrent
                        // add or remove cannot swap them between the null check and the call.
                        onError = this.errorHandlers;
                        if (onError != null)
                        {
                            onError.Invoke(ex);
                        }
                    }
                    finally
                    {
                        // Completion fires in finally, so handlers such as pool release run even
                        // when the callback threw.
                        onCompleted = this.completedHandlers;
                        if (onCompleted != null)
                        {
                            onCompleted.Invoke(item);
                        }
                    }
                }
                // Stopped is raised only when the loop ends normally; an exception escaping the
                // loop goes to the error handlers instead.
                CyvoRo.Utils.FromDotNet35.Action onStopped = this.stoppedHandlers;
                if (onStopped != null)
                {
                    onStopped.Invoke();
                }
            }
            catch (Exception ex)
            {
                Action<Exception> onError = this.errorHandlers;
                if (onError != null)
                {
                    onError.Invoke(ex);
                }
            }
        }));
    }

    public void AddErrorHandler(Action<Exception> handler)
    {
        // Lock-free update: the combined delegate is published only if the field still holds the
        // value it was built from, otherwise the loop retries with the newer value.
        Action<Exception> current = this.errorHandlers;
        Action<Exception> expected;
        do
        {
            expected = current;
            Action<Exception> combined = (Action<Exception>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<Action<Exception>>(ref this.errorHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveErrorHandler(Action<Exception> handler)
    {
        Action<Exception> current = this.errorHandlers;
        Action<Exception> expected;
        do
        {
            expected = current;
            Action<Exception> remaining = (Action<Exception>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<Action<Exception>>(ref this.errorHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public void AddCompletedHandler(Action<WorkItem> handler)
    {
        Action<WorkItem> current = this.completedHandlers;
        Action<WorkItem> expected;
        do
        {
            expected = current;
            Action<WorkItem> combined = (Action<WorkItem>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<Action<WorkItem>>(ref this.completedHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveCompletedHandler(Action<WorkItem> handler)
    {
        Action<WorkItem> current = this.completedHandlers;
        Action<WorkItem> expected;
        do
        {
            expected = current;
            Action<WorkItem> remaining = (Action<WorkItem>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<Action<WorkItem>>(ref this.completedHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public void AddStoppedHandler(CyvoRo.Utils.FromDotNet35.Action handler)
    {
        CyvoRo.Utils.FromDotNet35.Action current = this.stoppedHandlers;
        CyvoRo.Utils.FromDotNet35.Action expected;
        do
        {
            expected = current;
            CyvoRo.Utils.FromDotNet35.Action combined = (CyvoRo.Utils.FromDotNet35.Action)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<CyvoRo.Utils.FromDotNet35.Action>(ref this.stoppedHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveStoppedHandler(CyvoRo.Utils.FromDotNet35.Action handler)
    {
        CyvoRo.Utils.FromDotNet35.Action current = this.stoppedHandlers;
        CyvoRo.Utils.FromDotNet35.Action expected;
        do
        {
            expected = current;
            CyvoRo.Utils.FromDotNet35.Action remaining = (CyvoRo.Utils.FromDotNet35.Action)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<CyvoRo.Utils.FromDotNet35.Action>(ref this.stoppedHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public Thread GetWorker()
    {
        return this.worker;
    }

    public void SetWorker(Thread value)
    {
        this.worker = value;
    }
}

public sealed class MarkupParser
{
    /// <summary>
    /// One pattern tokenizes tags, wrapped text, references and plain text; the group names read
    /// below must exist in it.
    /// </summary>
    private static readonly Regex TagPattern = new Regex(kt.day(-302986917), RegexOptions.Singleline);
    private Match match;
    private int position;
    private string text;

    public MarkupParser(string text)
    {
        this.text = text;
        this.match = TagPattern.Match(text);
    }

    /// <summary>
    /// Removes every tag match and then decodes entities, so decoded text such as an encoded angle
    /// bracket is never re-treated as a tag.
    /// </summary>
    public static string StripTags(string text)
    {
        return HttpUtility.HtmlDecode(TagPattern.Replace(text, string.Empty));
    }

    /// <summary>
    /// Returns one element per call and null when input is exhausted; text lying between matches is
    /// returned on its own as a raw text node before the match itself.
    /// </summary>
    public MarkupElement ReadNext()
    {
        if (this.match != null && this.match.Success)
        {
            MarkupElement element = null;
            if (this.match.Index == this.position)
            {
                if (this.match.Groups[kt.day(-302986742)].Success)
                {
                    string tagName = this.match.Groups[kt.day(-302986742)].Value;
                    Dictionary<string, List<string>> attributes = new Dictionary<string, List<string>>();
                    // Names and values arrive in separate capture groups; keying them by capture
                    // index puts them back into source order so each value can be paired with the
                    // name before it.
                    SortedList<int, Segment> segments = new SortedList<int, Segment>();
                    foreach (Capture capture in this.match.Groups[kt.day(-302986632)].Captures)
                    {
                        segments.Add(capture.Index, new Segment(capture.Value, SegmentKind.Name));
                    }
                    foreach (Capture capture in this.match.Groups[kt.day(-302986668)].Captures)
                    {
                        segments.Add(capture.Index, new Segment(HttpUtility.HtmlDecode(capture.Value), SegmentKind.Value));
                    }
                    KeyValuePair<int, Segment> pending = default(KeyValuePair<int, Segment>);
                    bool hasPending = false;
                    foreach (KeyValuePair<int, Segment> segment in segments)
                    {
                        if (hasPending)
                        {
                            // Two names in a row mean the first attribute had no value, so it is
                            // recorded with null.
                            if (segment.Value.exs() == SegmentKind.Name)
                            {
                                AddAttribute(attributes, pending.Value.exr(), null);
                                pending = segment;
                            }
                            else
                            {
                                AddAttribute(attributes, pending.Value.exr(), segment.Value.exr());
                                hasPending = false;
                            }
                        }
                        else
                        {
                            if (segment.Value.exs() == SegmentKind.Value)
                            {
                                // A value with no preceding name cannot be attributed and is
                                // treated as malformed input.
                                throw new InvalidDataException();
                            }
                            pending = segment;
                            hasPending = true;
                        }
                    }
                    if (hasPending)
                    {
                        AddAttribute(attributes, pending.Value.exr(), null);
                    }
                    bool isEndTag = this.match.Groups[kt.day(-302986687)].Success;
                    bool isSelfClosing = this.match.Groups[kt.day(-302986318)].Success;
                    element = new HtmlTag(tagName, attributes, isEndTag, isSelfClosing);
                }
                else if (this.match.Groups[kt.day(-302986333)].Success)
                {
                    element = new WrappedText(this.match.Groups[kt.day(-302986333)].Value);
                }
                else if (this.match.Groups[kt.day(-302986351)].Success)
                {
                    element = new ReferenceNode(this.match.Groups[kt.day(-302986351)].Value);
                }
                else
                {
                    element = new RawTextNode(this.match.Value);
                }
                this.position += this.match.Length;
                this.match = this.match.NextMatch();
            }
            else
            {
                // The gap before the next match becomes raw text and the position stops at the
                // match, so the next call reads the match itself.
                element = new RawTextNode(this.text.Substring(this.position, this.match.Index - this.position));
                this.position = this.match.Index;
            }
            return element;
        }
        // Once no match remains, later calls keep returning null; text after the final match is
        // never returned.
        this.match = null;
        return null;
    }

    /// <summary>
    /// Repeated attribute names keep all their values in order rather than overwriting.
    /// </summary>
    private static void AddAttribute(Dictionary<string, List<string>> attributes, string name, string value)
    {
        List<string> values;
        if (!attributes.TryGetValue(name, out values))
        {
            values = new List<string>();
            attributes.Add(name, values);
        }
        values.Add(value);
    }
}

/// <summary>
/// Items sit at the end of the array, from start up to capacity, so inserting at the front only
/// moves start down; most list operations are unsupported.
/// </summary>
public sealed class GapBuffer<T> : IEnumerable<T>, IList<T>, ICollection<T>, IExtendedList<T>, IEnumerable
{
    private T[] items;
    private int capacity;
    private int start;
    private int count;
    private bool isReferenceOrComposite;

    public int Count
    {
        get
        {
            return this.count;
        }
    }

    public bool IsReadOnly
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public T this[int index]
    {
        get
        {
            // Index is not checked against count; an index past count reads into the unused slots
            // or beyond the array.
            return this.items[this.start + index];
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public GapBuffer(int capacity)
    {
        this.Initialize(capacity, 0);
    }

    public GapBuffer(int capacity, ItemBuffer<T> source)
    {
        // Capacity is raised to at least the source count, and the source is copied right-aligned
        // so that start equals capacity minus count.
        this.Initialize(Math.Max(capacity, source.Count), source.Count);
        source.CopyTo(this.items, this.start);
    }

    private void Initialize(int capacity, int count)
    {
        this.items = new T[capacity];
        this.capacity = capacity;
        this.count = count;
        this.start = this.capacity - this.count;
        this.isReferenceOrComposite = (!typeof(T).IsPrimitive || !typeof(T).IsValueType);
    }

    public void Add(T item)
    {
        throw new NotSupportedException();
    }

    public void Clear()
    {
        throw new NotSupportedException();
    }

    public bool Contains(T item)
    {
        throw new NotSupportedException();
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        throw new NotSupportedException();
    }

    public bool Remove(T item)
    {
        throw new NotSupportedException();
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int i = this.start; i < this.capacity; i++)
        {
            yield return this.items[i];
        }
    }

    public void InsertSegment(IList<T> source, int index, int length)
    {
        throw new NotSupportedException();
    }

    public void AppendCollection(ICollection<T> source)
    {
        throw new NotSupportedException();
    }

    public void AppendSequence(IEnumerable<T> source)
    {
        throw new NotSupportedException();
    }

    public void InsertAt(T item, int index)
    {
        throw new NotSupportedException();
    }

    public int GetGapSize()
    {
        throw new NotSupportedException();
    }

    public void InsertSequenceAt(int index, IEnumerable<T> source)
    {
        throw new NotSupportedException();
    }

    public void InsertCollectionAt(int index, ICollection<T> source)
    {
        throw new NotSupportedException();
    }

    public void FillAt(int index, T item, int length)
    {
        throw new NotSupportedException();
    }

    public void RemoveRange(int index, int length)
    {
        throw new NotSupportedException();
    }

    public void TrimExcess()
    {
        throw new NotSupportedException();
    }

    public T[] ToArray()
    {
        throw new NotSupportedException();
    }

    public int IndexOf(T item)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Only fronts with room, or index zero when growing, are usable: the new slot is always start
    /// plus index after start moves down by one.
    /// </summary>
    public void Insert(int index, T item)
    {
        if (index > this.count)
        {
            throw new ArgumentOutOfRangeException(kt.day(-302985788));
        }
        int newCount = this.count + 1;
        if (this.capacity < newCount)
        {
            // Growing adds three spare slots at the front: 5 items full at capacity 5 become an
            // array of 9 with the old items at 3 to 7, leaving the new item at 2 and two free
            // slots ahead.
            T[] newItems = new T[newCount + 3];
            if (index != 0)
            {
                throw new NotSupportedException(kt.day(-302985536));
            }
            ArrayHelper.dnr<T>(this.items, 0, newItems, 3, this.count);
            this.items = newItems;
            this.capacity = newItems.Length;
        }
        this.count = newCount;
        this.start = this.capacity - this.count;
        this.items[this.start + index] = item;
    }

    public void RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }
}

public sealed class NotEqualSpecification<T> : Matcher<T>
{
    private T excluded;

    public NotEqualSpecification(T excluded)
    {
        this.excluded = excluded;
    }

    public bool IsSatisfiedBy(T value)
    {
        // Throws when the tested value is null, since Equals is called on it.
        return !value.Equals(this.excluded);
    }
}

/// <summary>
/// A key binding compared and hashed by key alone, so the enabled flag does not affect equality.
/// </summary>
public sealed class KeyShortcut : Binding
{
    private Keys key;
    private bool enabled;

    public KeyShortcut(Keys key, bool enabled)
    {
        this.key = key;
        this.enabled = enabled;
    }

    public Keys GetKey()
    {
        return this.key;
    }

    public void SetKey(Keys value)
    {
        this.key = value;
    }

    public bool IsEnabled()
    {
        return this.enabled;
    }

    public void SetEnabled(bool value)
    {
        this.enabled = value;
    }

    public override string ToString()
    {
        return KeyNameFormatter.KeyName(this.key);
    }

    public bool IsValid()
    {
        return true;
    }

    public override bool Equals(object obj)
    {
        return this.EqualsKey(obj as KeyShortcut);
    }

    public bool EqualsKey(KeyShortcut other)
    {
        if (other == null)
        {
            return false;
        }
        return this.key == other.key;
    }

    public override int GetHashCode()
    {
        return this.key.GetHashCode();
    }
}

public sealed class AndSpecification<T> : Matcher<T>
{
    private Matcher<T> first;
    private Matcher<T> second;
    private Matcher<T> third;
    private Matcher<T> fourth;
    private Matcher<T> fifth;

    public AndSpecification(Matcher<T> first, Matcher<T> second, Matcher<T> third, Matcher<T> fourth, Matcher<T> fifth)
    {
        if (first == null)
        {
            throw new ArgumentNullException(kt.day(-302984074));
        }
        if (second == null)
        {
            throw new ArgumentNullException(kt.day(-302984092));
        }
        if (third == null)
        {
            throw new ArgumentNullException(kt.day(-302984086));
        }
        if (fourth == null)
        {
            throw new ArgumentNullException(kt.day(-302984104));
        }
        if (fifth == null)
        {
            throw new ArgumentNullException(kt.day(-302984114));
        }
        this.first = first;
        this.second = second;
        this.third = third;
        this.fourth = fourth;
        this.fifth = fifth;
    }

    /// <summary>
    /// Matchers are evaluated in order and stop at the first that fails, so cheaper tests belong
    /// earlier.
    /// </summary>
    public bool IsSatisfiedBy(T value)
    {
        return this.first.IsSatisfiedBy(value) && this.second.IsSatisfiedBy(value) && this.third.IsSatisfiedBy(value) && this.fourth.IsSatisfiedBy(value) && this.fifth.IsSatisfiedBy(value);
    }
}

/// <summary>
/// Recycles three-argument work items per closed generic type: a pooled item is reused when
/// available, otherwise a new one is created with the release callback attached once.
/// </summary>
public static class PooledDispatcher2<T0, T1, T2>
{
    private static IdPool<ThreeArgWorkItem<T0, T1, T2>> pool;
    private static Action<WorkItem> releaseItem;

    public static void Enqueue(ArgumentAction<T0, T1, T2> callback, T0 first, T1 second, T2 third)
    {
        ThreeArgWorkItem<T0, T1, T2> item;
        // A zero timeout makes the pool take non-blocking, falling back to allocation when empty.
        if (!PooledDispatcher2<T0, T1, T2>.pool.eoc(out item, 0))
        {
            item = new ThreeArgWorkItem<T0, T1, T2>();
            item.SetCompletion(PooledDispatcher2<T0, T1, T2>.releaseItem);
        }
        item.SetCallback(callback);
        item.SetFirstArg(first);
        item.SetSecondArg(second);
        item.SetThirdArg(third);
        WorkerPool.Enqueue(item);
    }

    /// <summary>
    /// Arguments and callback are cleared before pooling so a recycled item holds no references to
    /// earlier callers' objects.
    /// </summary>
    private static void Release(WorkItem workItem)
    {
        ThreeArgWorkItem<T0, T1, T2> item = (ThreeArgWorkItem<T0, T1, T2>)workItem;
        item.SetCallback(null);
        item.SetFirstArg(default(T0));
        item.SetSecondArg(default(T1));
        item.SetThirdArg(default(T2));
        PooledDispatcher2<T0, T1, T2>.pool.eob(item);
    }

    static PooledDispatcher2()
    {
        PooledDispatcher2<T0, T1, T2>.pool = new IdPool<ThreeArgWorkItem<T0, T1, T2>>();
        PooledDispatcher2<T0, T1, T2>.releaseItem = new Action<WorkItem>(PooledDispatcher2<T0, T1, T2>.Release);
    }
}
