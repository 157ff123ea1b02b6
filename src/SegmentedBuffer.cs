/// <summary>
/// Passes items through a chain of QueueSegment blocks. Add writes to writeSegment; when TryAdd
/// fails, it moves to the segment from Extend and retries, so Add returns true in every case.
/// TryTake reads from readSegment and follows WaitForNext past each block that reports
/// EndOfSegment. It returns false when that yields null. After Seal sets the flag, the block being
/// read and each block moved to are frozen. SegmentSize is 80,000 divided by the pointer size:
/// 10,000 on a 64-bit process.
/// </summary>
public sealed class SegmentedBuffer<SITEM>
{
  // 追加はこちらに行う。
  private volatile QueueSegment<SITEM> writeSegment;
  // 取得はこちらから行う。
  private volatile QueueSegment<SITEM> readSegment;

  // コミット待ちの処理があるか否か.
  private volatile bool sealedFlag;

  public static readonly int SegmentSize = (80 * 1000) / System.IntPtr.Size;

  public SegmentedBuffer()
    : this(SegmentedBuffer<SITEM>.SegmentSize)
  {
  }

  public SegmentedBuffer(int capacity)
  {
    QueueSegment<SITEM> segment = new QueueSegment<SITEM>(capacity);
    writeSegment = segment;
    readSegment = segment;
  }

  // アイテムを Queue に追加します.
  public bool Add(SITEM item)
  {
    bool added = writeSegment.TryAdd(item);
    while (!added)
    {
      // 満杯なので新しいのを作る
      writeSegment = writeSegment.Extend();
      added = writeSegment.TryAdd(item);
    }
    return true;
  }

  // アイテムを Queue から取り出します.
  public bool TryTake(out SITEM item, int timeout)
  {
    QueueSegment<SITEM> segment = readSegment;

    ReadResult result = segment.TryTake(out item, timeout);
    while (result == ReadResult.EndOfSegment)
    {
      if (sealedFlag)
      {
        segment.Freeze();
      }

      // 現在のブロックは空なので次のブロックに移動
      segment = segment.WaitForNext(timeout);

      if (segment == null)
      {
        return false;
      }

      readSegment = segment;

      if (sealedFlag)
      {
        segment.Freeze();
      }

      result = segment.TryTake(out item, timeout);
    }

    return result == ReadResult.Taken;
  }

  // flush
  public void Seal()
  {
    sealedFlag = true;
    readSegment.Freeze();
  }
}
