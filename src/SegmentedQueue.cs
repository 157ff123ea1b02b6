/*
 * A queue built from linked QueueSegment blocks. Enqueue appends to writeSegment and switches to
 * the block from Extend whenever TryAdd fails, so it always returns true. TryDequeue reads from
 * readSegment and moves along WaitForNext on each EndOfSegment. It gives up with false when that
 * returns null. Once Freeze has run, the reader freezes every block it takes from.
 */
using System.Collections;
using System.Collections.Generic;

// スレットセーフな Queue.
public sealed class SegmentedQueue<SITEM>
{
  // 追加はこちらに行う。
  private volatile QueueSegment<SITEM> writeSegment;
  // 取得はこちらから行う。
  private volatile QueueSegment<SITEM> readSegment;

  // コミット待ちの処理があるか否か.
  private volatile bool frozen;

  public static readonly int SegmentSize = (80 * 1000) / System.IntPtr.Size;

  public SegmentedQueue()
    : this(SegmentedQueue<SITEM>.SegmentSize)
  {
  }

  public SegmentedQueue(int capacity)
  {
    QueueSegment<SITEM> segment = new QueueSegment<SITEM>(capacity);
    writeSegment = segment;
    readSegment = segment;
  }

  // アイテムを Queue に追加します.
  public bool Enqueue(SITEM item)
  {
    QueueSegment<SITEM> segment = writeSegment; // ベーススレッドからのみ書き込むのでロックせずに呼び出し

    bool added = segment.TryAdd(item);
    while (!added)
    {
      // 満杯なので新しいのを作る
      segment = segment.Extend();

      // ここがゴミになるのは仕方がない...
      writeSegment = segment;

      added = segment.TryAdd(item);
    }
    return true;
  }

  // アイテムを Queue から取り出します.
  public bool TryDequeue(out SITEM item, int timeout)
  {
    QueueSegment<SITEM> segment = readSegment; // ワーカスレッドのみが使用するので、見えている物を信じる.

    // Unlike SegmentedBuffer.TryTake, this also freezes the current block before its first take
    // when the flag is already set.
    if (frozen)
    {
      segment.Freeze();
    }

    ReadResult result = segment.TryTake(out item, timeout);
    while (result == ReadResult.EndOfSegment)
    {
      // 現在のブロックは空なので次のブロックに移動
      segment = segment.WaitForNext(timeout);

      if (segment == null)
      {
        return false;
      }

      readSegment = segment; // ロック不要

      if (frozen)
      {
        segment.Freeze();
      }

      result = segment.TryTake(out item, timeout);
    }

    // Any result other than Taken or EndOfSegment ends the loop and reports false.
    return result == ReadResult.Taken;
  }

  // flush
  public void Freeze()
  {
    frozen = true;
    readSegment.Freeze();
  }

  /// <summary>
  /// Collects what is left, starting at readSegment and going through each following block.
  /// readSegment itself is not advanced.
  /// </summary>
  private System.Collections.Generic.IEnumerable<SITEM> GetItems() // Disable GS146
  {
    QueueSegment<SITEM> segment = readSegment;

    System.Collections.Generic.List<SITEM> items = new System.Collections.Generic.List<SITEM>();
    do
    {
      items.AddRange(segment.GetRemainingItems());
      // A zero wait makes the walk stop at the first block whose successor is not ready.
      segment = segment.WaitForNext(0);
    } while (segment != null);
    return items;
  }
}
