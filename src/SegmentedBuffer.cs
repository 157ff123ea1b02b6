public sealed class SegmentedBuffer<SITEM>
{
  // 追加はこちらに行う。
  private volatile ii<SITEM> writeSegment;
  // 取得はこちらから行う。
  private volatile ii<SITEM> readSegment;

  // コミット待ちの処理があるか否か.
  private volatile bool sealedFlag;

  public static readonly int SegmentSize = (80 * 1000) / System.IntPtr.Size;

  public SegmentedBuffer()
    : this(SegmentedBuffer<SITEM>.SegmentSize)
  {
  }

  public SegmentedBuffer(int capacity)
  {
    ii<SITEM> segment = new ii<SITEM>(capacity);
    writeSegment = segment;
    readSegment = segment;
  }

  // アイテムを Queue に追加します.
  public bool Add(SITEM item)
  {
    // Unlike SegmentedQueue, the volatile field is reread on every step rather than copied once,
    // which still assumes a single writer thread.
    bool added = writeSegment.cnl(item);
    while (!added)
    {
      // 満杯なので新しいのを作る
      writeSegment = writeSegment.cnn();
      added = writeSegment.cnl(item);
    }
    return true;
  }

  // アイテムを Queue から取り出します.
  public bool TryTake(out SITEM item, int timeout)
  {
    ii<SITEM> segment = readSegment;

    ReadResult result = segment.cnm(out item, timeout);
    while (result == ReadResult.EMPTY)
    {
      // Here the sealed segment is sealed only after it is found empty, before moving on, in
      // addition to sealing the next one.
      if (sealedFlag)
      {
        segment.cnp();
      }

      // 現在のブロックは空なので次のブロックに移動
      segment = segment.cno(timeout);

      if (segment == null)
      {
        return false;
      }

      // Only the reader thread moves readSegment forward, so this write needs no lock.
      readSegment = segment;

      if (sealedFlag)
      {
        segment.cnp();
      }

      result = segment.cnm(out item, timeout);
    }

    return result == ReadResult.SUCCESS;
  }

  // flush
  public void Seal()
  {
    sealedFlag = true;
    // Sealing covers the current read segment; later segments are sealed as TryTake reaches them.
    readSegment.cnp();
  }
}
