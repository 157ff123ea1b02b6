/*
 * Reads a volume image made of a boot header, a file allocation table of 32-bit cluster links and
 * a cluster heap, and reports each directory entry it finds as a pooled RecordData. ReadStream
 * loads the header and the active table, then walks directories breadth first from a queue.
 * ReadChain and ReadRun fill one shared 64 KB buffer chunk by chunk, and the nested RecordParser
 * decodes each 32-byte record in it, queuing subdirectories as it meets them. Entry indexes come
 * from the shared nextIndex counter, and bytesRead and finished feed ReadBounds. ConvertItem later
 * turns the raw timestamp fields into DateTimes and returns each record to the pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

public sealed class ArchiveReader : GraphProcessor<RecordData>
{
	/// <summary>
	/// Byte offset of the cluster heap, which is the header's sector count shifted by the sector
	/// shift. ReadStream rejects headers where this would exceed the uint range.
	/// </summary>
	private uint clusterHeapOffset;

	private ArchiveHeader header;

	/// <summary>
	/// Bytes per cluster, 2^(BytesPerSectorShift + SectorsPerClusterShift).
	/// </summary>
	private uint clusterSize;

	/// <summary>
	/// The active allocation table as 32-bit links: entry n holds the cluster that follows cluster
	/// n in its chain.
	/// </summary>
	private uint[] fatTable;

	/// <summary>
	/// Next entry index to hand out; the root and each type 133 record take one, so indexes are
	/// unique within one read.
	/// </summary>
	private uint nextIndex;

	/// <summary>
	/// Set once the traversal ends; volatile so ReadBounds sees the write without locking.
	/// </summary>
	private volatile bool finished;

	/// <summary>
	/// Running total of bytes read by ReadFully, ReadRun and ReadRange, read by ReadBounds through
	/// Thread.VolatileRead.
	/// </summary>
	private long bytesRead;

	/// <summary>
	/// RentRecord draws records from this pool; ReadStream sets it to null when it finishes.
	/// </summary>
	private ObjectPool<RecordData> recordPool = new ObjectPool<RecordData>();

	public ArchiveReader(ArchiveSource source) : base(source)
	{
	}

	/// <summary>
	/// Reports a fixed capacity hint of 131072 before parsing, then opens the volume stream named
	/// by ProcessorName and parses it; the using block disposes the stream even if parsing throws.
	/// </summary>
	protected override void BeginLoad(Action<int> reportCapacity, Action<RecordData> onEntry)
	{
		reportCapacity(131072);
		using (FileStream stream = AppServices.GetInstance().OpenVolumeStream(this.ProcessorName()))
		{
			this.ReadStream(stream, onEntry);
		}
	}

	/// <summary>
	/// The first read must start at the header, and every later read seeks to an absolute position.
	/// onEntry receives the root first, then entries in breadth-first directory order, each as a
	/// rented record that ConvertItem later releases.
	/// </summary>
	public unsafe void ReadStream(Stream stream, Action<RecordData> onEntry)
	{
		ArchiveReader.RecordParser parser = new ArchiveReader.RecordParser();
		parser.onEntry = onEntry;
		parser.owner = this;
		// One 64 KB buffer serves both the header read and every later directory chunk, so each
		// chunk must be parsed before the next read overwrites it.
		parser.buffer = new byte[65536];
		// A short first read throws instead of parsing a partial header.
		int headerRead = stream.Read(parser.buffer, 0, parser.buffer.Length);
		if (headerRead != parser.buffer.Length)
		{
			throw new InvalidDataException("Broken TTHF MFT node.");
		}
		// The header struct is copied out of the pinned buffer, so it stays valid after the buffer
		// is reused.
		fixed (byte* bufferPointer = parser.buffer)
		{
			ArchiveHeader* headerPointer = (ArchiveHeader*)bufferPointer;
			this.header = *headerPointer;
		}
		// A revision other than 256 is only logged, and parsing continues.
		if (this.header.FileSystemRevision != 256)
		{
			Logger.Log("Unknown version of TTHF MFT detected: " + this.header.FileSystemRevision.ToString() + " (only 256 is supported)");
		}
		// Capping the shift sum at 31 keeps the cluster size within a uint; for example, shifts 9
		// and 3 give 512 × 8 = 4096 bytes.
		if ((int)this.header.BytesPerSectorShift + (int)this.header.SectorsPerClusterShift > 31)
		{
			throw new InvalidDataException("Broken TTHF MFT node.");
		}
		this.clusterSize = (uint)(1 << (int)this.header.BytesPerSectorShift) * (uint)(1 << (int)this.header.SectorsPerClusterShift);
		// Bit 0 of VolumeFlags chooses the table copy: 0 reads the first copy, and 1 reads the
		// copy that starts fatLength bytes after it.
		byte activeFat = (byte)(this.header.VolumeFlags & 1);
		long fatLength = (long)this.header.FatLength << (int)this.header.BytesPerSectorShift;
		long heapOffset = (long)this.header.ClusterHeapOffset << (int)this.header.BytesPerSectorShift;
		// Both limits guard later casts: the table is allocated as one byte array, and the heap
		// offset is stored in a uint field.
		if (fatLength > (long)int.MaxValue || heapOffset > (long)uint.MaxValue)
		{
			throw new InvalidDataException("Broken TTHF MFT node.");
		}
		stream.Seek(((long)this.header.FatOffset << (int)this.header.BytesPerSectorShift) + (long)activeFat * fatLength, SeekOrigin.Begin);
		byte[] fatBytes = new byte[fatLength];
		this.ReadFully(stream, fatBytes, 0, fatBytes.Length);
		// Every 4 bytes of the table become one uint link, copied in machine byte order by
		// BlockCopy.
		this.fatTable = new uint[fatBytes.Length / 4];
		Buffer.BlockCopy(fatBytes, 0, this.fatTable, 0, fatBytes.Length);
		this.clusterHeapOffset = this.header.ClusterHeapOffset << (int)this.header.BytesPerSectorShift;
		parser.pending = new Queue<ChunkWork>();
		parser.nameBuffer = new MemoryStream(256);
		// The root takes the first index and is its own parent, with size -1 and the Directory
		// flag.
		parser.currentId = this.nextIndex++;
		RecordData rootRecord = this.RentRecord();
		rootRecord.node = new LinkedEntry
		{
			tree = this,
			Index = parser.currentId,
			ParentIndex = parser.currentId,
			Name = this.ContextKey(),
			Size = -1L,
			Flags = EntryFlags.Directory
		};
		// The root is reported before any of its children are parsed.
		parser.onEntry(rootRecord);
		// Parser state starts empty, with no open entry and no name characters pending.
		parser.currentEntry = null;
		parser.remainingChars = 0;
		parser.pendingRecords = 0;
		ArchiveReader.ChunkCallback parseRecord = new ArchiveReader.ChunkCallback(parser.ParseRecord);
		// The root chain is followed through the table with no length limit; long.MaxValue leaves
		// ReadRun to cap each run at its cluster count.
		parser.pending.Enqueue(new ChunkWork
		{
			FirstCluster = this.header.FirstClusterOfRootDirectory,
			ParentIndex = parser.currentId,
			Contiguous = false,
			Length = long.MaxValue
		});
		// A first cluster that was already read is skipped, so a chain shared by two entries is
		// parsed only once, and a directory pointing back at an ancestor cannot loop forever.
		HashSet<uint> visitedClusters = new HashSet<uint>();
		while (parser.pending.Count > 0)
		{
			ChunkWork work = parser.pending.Dequeue();
			if (!visitedClusters.Add(work.FirstCluster))
			{
				continue;
			}
			// Entries found in this chain get the queued directory's index as their parent.
			parser.currentId = work.ParentIndex;
			bool stop = false;
			// Each yielded count is the number of fresh bytes at the start of parser.buffer. A
			// record whose first byte is 0 sets stop, which ends this directory and skips the rest
			// of its chain.
			foreach (int count in this.ReadChain(stream, parser.buffer, work.FirstCluster, work.Contiguous, work.Length))
			{
				for (int offset = 0; offset < count && !stop; offset += 32)
				{
					parseRecord(offset, out stop);
				}
				if (stop)
				{
					break;
				}
			}
		}
		this.recordPool = null;
		this.finished = true;
	}

	/// <summary>
	/// Folds 11 bytes into one. Before each byte is added, the running sum is rotated right by one
	/// bit, with bit 0 moving to bit 7, and the byte addition wraps. For example, a checksum of 3
	/// rotates to 128 + 1 = 129 before the next byte is added.
	/// </summary>
	private unsafe byte ComputeShortNameChecksum(byte* name)
	{
		byte checksum = 0;
		for (short remaining = 11; remaining != 0; remaining -= 1)
		{
			int rotated = (int)(checksum & 1 << 0) * 128 + ((int)checksum >> 1);
			byte* current = name;
			name = current + 1;
			checksum = (byte)(rotated + (int)(*current));
		}
		return checksum;
	}

	/// <summary>
	/// Prepends the 13 UTF-16 characters of a 32-byte record, last to first, so they end up in
	/// reading order. The groups are two at byte 28, six at byte 14 and five at byte 1, and
	/// characters equal to 0 or 0xFFFF are dropped.
	/// </summary>
	private unsafe static void AppendLongNameChars(byte* entry, int sequence, ReverseCharBuffer target)
	{
		char* chars = (char*)(entry + 28);
		for (int i = 1; i >= 0; i--)
		{
			if (chars[i] != '\0' && chars[i] != '\uffff')
			{
				target.Prepend(chars[i]);
			}
		}
		chars = (char*)(entry + 14);
		for (int j = 5; j >= 0; j--)
		{
			if (chars[j] != '\0' && chars[j] != '\uffff')
			{
				target.Prepend(chars[j]);
			}
		}
		chars = (char*)(entry + 1);
		for (int k = 4; k >= 0; k--)
		{
			if (chars[k] != '\0' && chars[k] != '\uffff')
			{
				target.Prepend(chars[k]);
			}
		}
	}

	/// <summary>
	/// Joins the trimmed 8-byte base and 3-byte extension with a dot only when the extension is
	/// non-empty. An all-space base with an extension gives ".EXT", and an all-space field pair
	/// gives null.
	/// </summary>
	private static string ReadShortName(byte[] data, int offset)
	{
		string baseName = ArchiveReader.ReadPaddedString(data, offset, 8);
		string extension = ArchiveReader.ReadPaddedString(data, offset + 8, 3);
		if (string.IsNullOrEmpty(extension))
		{
			return baseName;
		}
		return baseName + "." + extension;
	}

	/// <summary>
	/// Trims spaces (byte 32) from both ends of the field and decodes what remains with
	/// Encoding.Default; an all-space field returns null, not an empty string.
	/// </summary>
	private static string ReadPaddedString(byte[] data, int offset, int length)
	{
		int first = offset;
		int last = offset + length - 1;
		while (first <= last)
		{
			if (data[first] != 32)
			{
				break;
			}
			first++;
		}
		while (first <= last && data[last] == 32)
		{
			last--;
		}
		if (first <= last)
		{
			return Encoding.Default.GetString(data, first, last - first + 1);
		}
		return null;
	}

	/// <summary>
	/// Reads in pieces of buffer.Length, then reads the remainder, and throws on any short read.
	/// When count equals buffer.Length, as in ReadStream, this is one full read followed by a
	/// zero-length tail.
	/// </summary>
	private void ReadFully(Stream stream, byte[] buffer, int offset, int count)
	{
		long fullBlocks = (long)(count / buffer.Length);
		int tailLength = count % buffer.Length;
		int position = offset;
		for (long block = 0L; block < fullBlocks; block += 1L)
		{
			int read = stream.Read(buffer, position, buffer.Length);
			if (read != buffer.Length)
			{
				throw new InvalidDataException("Cannot read from stream " + buffer.Length.ToString() + " bytes through " + read.ToString() + " bytes at stream position ");
			}
			this.bytesRead += read;
			position += read;
		}
		int tailRead = stream.Read(buffer, position, tailLength);
		if (tailRead != tailLength)
		{
			throw new InvalidDataException("Cannot read from stream " + tailLength.ToString() + " bytes through " + tailRead.ToString() + " bytes at stream position ");
		}
		this.bytesRead += tailRead;
	}

	/// <summary>
	/// Yields the byte count of each chunk read into buffer, and remaining shrinks by each count so
	/// later runs are capped by what is left. A contiguous chain becomes one run of ceil(remaining
	/// / clusterSize) clusters without consulting the table; for example, 10000 bytes at 4096 per
	/// cluster gives (9999 / 4096) + 1 = 3 clusters. Otherwise the runs come from EnumerateRuns.
	/// </summary>
	private IEnumerable<int> ReadChain(Stream stream, byte[] buffer, uint firstCluster, bool contiguous, long remaining)
	{
		if (contiguous)
		{
			ClusterRun firstRun = default(ClusterRun);
			firstRun.FirstCluster = firstCluster;
			firstRun.ClusterCount = (uint)((remaining - 1L) / this.clusterSize + 1L);
			foreach (int count in this.ReadRun(stream, buffer, firstRun, remaining))
			{
				remaining -= count;
				yield return count;
			}
		}
		else
		{
			foreach (ClusterRun run in this.EnumerateRuns(firstCluster))
			{
				foreach (int count in this.ReadRun(stream, buffer, run, remaining))
				{
					remaining -= count;
					yield return count;
				}
			}
		}
	}

	/// <summary>
	/// Seeks to the run's first cluster and reads min(length, clusterSize × ClusterCount) bytes,
	/// one full buffer per yield and then the remainder, so each yield overwrites buffer from index
	/// 0. For 20 clusters of 4096 bytes and a 65536-byte buffer, this gives one yield of 65536 and
	/// one of 16384; an exact multiple ends with a yield of 0.
	/// </summary>
	private IEnumerable<int> ReadRun(Stream stream, byte[] buffer, ClusterRun run, long length)
	{
		stream.Seek(this.GetClusterOffset(run.FirstCluster), SeekOrigin.Begin);
		long readLength = Math.Min(length, (long)this.clusterSize * run.ClusterCount);
		long fullChunks = readLength / (long)buffer.Length;
		int tailLength = (int)(readLength % (long)buffer.Length);
		for (long chunkIndex = 0L; chunkIndex < fullChunks; chunkIndex += 1L)
		{
			int fullRead = stream.Read(buffer, 0, buffer.Length);
			if (fullRead != buffer.Length)
			{
				throw new InvalidDataException("Cannot read from stream " + buffer.Length.ToString() + " bytes through " + fullRead.ToString() + " bytes at stream position ");
			}
			this.bytesRead += fullRead;
			yield return fullRead;
		}
		int tailRead = stream.Read(buffer, 0, tailLength);
		if (tailRead != tailLength)
		{
			throw new InvalidDataException("Cannot read from stream " + tailLength.ToString() + " bytes through " + tailRead.ToString() + " bytes at stream position ");
		}
		this.bytesRead += tailRead;
		yield return tailRead;
	}

	/// <summary>
	/// Uses the same chunking as ReadRun, but over an explicit byte offset and length instead of
	/// clusters.
	/// </summary>
	private IEnumerable<int> ReadRange(Stream stream, byte[] buffer, ByteRange range)
	{
		stream.Seek(range.Offset, SeekOrigin.Begin);
		long fullChunks = range.Length / (long)buffer.Length;
		int tailLength = (int)(range.Length % (long)buffer.Length);
		for (long chunkIndex = 0L; chunkIndex < fullChunks; chunkIndex += 1L)
		{
			int fullRead = stream.Read(buffer, 0, buffer.Length);
			if (fullRead != buffer.Length)
			{
				throw new InvalidDataException("Cannot read from stream " + buffer.Length.ToString() + " bytes through " + fullRead.ToString() + " bytes at stream position ");
			}
			this.bytesRead += fullRead;
			yield return fullRead;
		}
		int tailRead = stream.Read(buffer, 0, tailLength);
		if (tailRead != tailLength)
		{
			throw new InvalidDataException("Cannot read from stream " + tailLength.ToString() + " bytes through " + tailRead.ToString() + " bytes at stream position ");
		}
		this.bytesRead += tailRead;
		yield return tailRead;
	}

	/// <summary>
	/// Follows table links from firstCluster and merges each step where next equals cluster + 1
	/// into the current run. It yields a run whenever the chain jumps or a link above 4294967286
	/// ends it; for example, the chain 5→6→7→10→end yields (5,3) and then (10,1). The walk also
	/// stops at a cluster outside the table or after fatTable.Length steps, so a cyclic chain
	/// terminates.
	/// </summary>
	private IEnumerable<ClusterRun> EnumerateRuns(uint firstCluster)
	{
		uint runStart = firstCluster;
		uint runLength = 1u;
		uint cluster = firstCluster;
		long steps = 0L;
		while (cluster <= 4294967286u && (long)cluster < (long)this.fatTable.Length && steps < (long)this.fatTable.Length)
		{
			steps += 1L;
			uint next = this.fatTable[cluster];
			if (next > 4294967286u)
			{
				ClusterRun lastRun = default(ClusterRun);
				lastRun.FirstCluster = runStart;
				lastRun.ClusterCount = runLength;
				yield return lastRun;
			}
			else if (cluster + 1u == next)
			{
				runLength += 1u;
			}
			else
			{
				ClusterRun run = default(ClusterRun);
				run.FirstCluster = runStart;
				run.ClusterCount = runLength;
				yield return run;
				runStart = next;
				runLength = 1u;
			}
			// After an end link, cluster exceeds 4294967286 and the loop exits.
			cluster = next;
		}
	}

	/// <summary>
	/// Cluster numbering starts at 2, so cluster 2 sits at the heap start. With the heap at 1048576
	/// and 4096-byte clusters, cluster 5 is at 1048576 + 3 × 4096 = 1060864.
	/// </summary>
	private long GetClusterOffset(uint cluster)
	{
		return (long)this.clusterHeapOffset + ((long)(cluster - 2u) * (long)this.clusterSize);
	}

	protected override void OnFinished()
	{
	}

	protected override void Prepare()
	{
	}

	/// <summary>
	/// Turns the raw timestamp fields stored by RecordParser into DateTimes on the node, with no 10
	/// ms part for the accessed time. The node reference is taken before Release returns the record
	/// to its pool.
	/// </summary>
	protected override FileNode ConvertItem(RecordData record)
	{
		FileNode node = record.node;
		node.ModifiedTime = this.DecodePreciseTimestampWithOffset(record.modifiedTimestamp, record.modifiedHundredths, record.modifiedUtcOffset);
		node.CreatedTime = this.DecodePreciseTimestampWithOffset(record.createdTimestamp, record.createdHundredths, record.createdUtcOffset);
		node.AccessedTime = this.DecodeTimestampWithOffset(record.accessedTimestamp, record.accessedUtcOffset);
		record.Release();
		return node;
	}

	/// <summary>
	/// The high 16 bits are the date and the low 16 bits are the time.
	/// </summary>
	private DateTime DecodeTimestamp(uint timestamp)
	{
		return this.DecodeDosDateTime((ushort)(timestamp >> 16), (ushort)timestamp);
	}

	private DateTime DecodeTimestampWithOffset(uint timestamp, sbyte offset)
	{
		DateTime value = this.DecodeTimestamp(timestamp);
		return this.ApplyUtcOffset(value, offset);
	}

	private DateTime DecodePreciseTimestamp(uint timestamp, byte hundredths)
	{
		return this.DecodePreciseDosDateTime((ushort)(timestamp >> 16), (ushort)timestamp, hundredths);
	}

	private DateTime DecodePreciseTimestampWithOffset(uint timestamp, byte hundredths, sbyte offset)
	{
		DateTime value = this.DecodePreciseTimestamp(timestamp, hundredths);
		return this.ApplyUtcOffset(value, offset);
	}

	/// <summary>
	/// A zero offset or a MinValue time passes through unchanged. Otherwise the low 7 bits are a
	/// signed count of 15-minute steps, subtracted before TimeZoneConverter.ApplyOffset. For
	/// example, byte 0xFC gives 124, then 124 − 128 = −4, which is −60 minutes, so one hour is
	/// added. Byte 0x80 gets past the zero check but shifts by 0 minutes.
	/// </summary>
	private DateTime ApplyUtcOffset(DateTime value, sbyte offset)
	{
		if (offset == 0 || value == DateTime.MinValue)
		{
			return value;
		}
		int quarters = (int)offset & 127;
		if (quarters >= 64)
		{
			quarters -= 128;
		}
		int offsetMinutes = 15 * quarters;
		return TimeZoneConverter.ApplyOffset(value.AddMinutes(-offsetMinutes));
	}

	/// <summary>
	/// Unpacks date bits 15–9 as years since 1980, 8–5 as the month and 4–0 as the day, and time
	/// bits 15–11 as the hour, 10–5 as the minute and 4–0 as two-second units, giving a UTC
	/// DateTime. Out-of-range fields return MinValue. A day the month lacks, such as day 31 of
	/// month 2, passes the check but makes the constructor throw, which is logged and also returns
	/// MinValue.
	/// </summary>
	private DateTime DecodeDosDateTime(ushort date, ushort time)
	{
		try
		{
			int year = (int)((date & 65024) >> 9);
			int month = (int)((date & 480) >> 5);
			int day = (int)(date & 31);
			int hour = (int)((time & 63488) >> 11);
			int minute = (int)((time & 2016) >> 5);
			int halfSeconds = (int)(time & 31);
			if (day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127 && halfSeconds >= 0 && halfSeconds <= 29 && minute >= 0 && minute <= 59 && hour >= 0 && hour <= 23)
			{
				return new DateTime(1980 + year, month, day, hour, minute, halfSeconds * 2, DateTimeKind.Utc);
			}
			return DateTime.MinValue;
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			return DateTime.MinValue;
		}
	}

	/// <summary>
	/// Uses the same layout plus a count of 10 ms units: hundreds add whole seconds and the rest
	/// become milliseconds. For example, 29 two-second units with 199 gives 58 + 1 = 59 s and 99 ×
	/// 10 = 990 ms. A total above 59 seconds throws and returns MinValue, and the result is marked
	/// Local.
	/// </summary>
	private DateTime DecodePreciseDosDateTime(ushort date, ushort time, byte hundredths)
	{
		try
		{
			int year = (int)((date & 65024) >> 9);
			int month = (int)((date & 480) >> 5);
			int day = (int)(date & 31);
			int hour = (int)((time & 63488) >> 11);
			int minute = (int)((time & 2016) >> 5);
			int halfSeconds = (int)(time & 31);
			if (day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127 && halfSeconds >= 0 && halfSeconds <= 29 && minute >= 0 && minute <= 59 && hour >= 0 && hour <= 23)
			{
				return new DateTime(1980 + year, month, day, hour, minute, halfSeconds * 2 + hundredths / 100, hundredths % 100 * 10, DateTimeKind.Local);
			}
			return DateTime.MinValue;
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			return DateTime.MinValue;
		}
	}

	/// <summary>
	/// Inverse of GetClusterOffset: with the same layout, 1060864 gives 12288 / 4096 + 2 = 5, and
	/// offsets inside a cluster round down to that cluster.
	/// </summary>
	private uint GetClusterIndex(long offset)
	{
		return (uint)((offset - (long)this.clusterHeapOffset) / (long)this.clusterSize + 2L);
	}

	/// <summary>
	/// Date-only counterpart of DecodeDosDateTime, returning a DateTime of unspecified kind.
	/// </summary>
	private DateTime DecodeDosDate(ushort date)
	{
		try
		{
			int year = (int)((date & 65024) >> 9);
			int month = (int)((date & 480) >> 5);
			int day = (int)(date & 31);
			if (day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127)
			{
				return new DateTime(1980 + year, month, day);
			}
			return DateTime.MinValue;
		}
		catch (Exception ex)
		{
			Logger.Log(ex.ToString());
			return DateTime.MinValue;
		}
	}

	protected override Matcher<FileNode> CreateFilter(ArchiveRequest request, SparseArray<FileNode> items, out bool handled)
	{
		return RuleBuilder<FileNode>.CreateRule(request, items, out handled);
	}

	/// <summary>
	/// Total stays −1 while reading and becomes −4 once finished.
	/// </summary>
	protected override void ReadBounds(out long current, out long total)
	{
		current = Thread.VolatileRead(ref this.bytesRead);
		if (this.finished)
		{
			total = -4L;
			return;
		}
		total = -1L;
	}

	/// <summary>
	/// Takes a pooled record without waiting (timeout 0), or builds a new one bound to the pool.
	/// </summary>
	private RecordData RentRecord()
	{
		RecordData record;
		if (!this.recordPool.TryTake(out record, 0))
		{
			record = new RecordData(this.recordPool);
		}
		return record;
	}

	/// <summary>
	/// Called once per 32-byte record offset; setting stop ends the current directory.
	/// </summary>
	private delegate void ChunkCallback(int offset, out bool stop);

	/// <summary>
	/// Keeps parse state across records and buffer fills, so an entry opened by a type 133 record
	/// still collects its 192 and 193 records when they fall in the next chunk.
	/// </summary>
	private sealed class RecordParser
	{
		/// <summary>
		/// A first byte of 0 sets stop. Otherwise a record is handled only when bit 7 is set, and
		/// only types 133, 192 and 193 have any effect.
		/// </summary>
		public unsafe void ParseRecord(int offset, out bool stop)
		{
			bool inUse;
			if (this.buffer[offset] == 0)
			{
				stop = true;
				inUse = false;
			}
			else
			{
				stop = false;
				inUse = ((this.buffer[offset] & 128) == 128);
			}
			if (inUse)
			{
				fixed (byte* recordPointer = &this.buffer[offset])
				{
					byte recordType = *recordPointer;
					switch (recordType)
					{
					// Opens a new entry, and attribute bit 16 makes it a directory node. The raw
					// timestamps are kept for ConvertItem, the index comes from the owner's
					// counter, and the parent is the directory being scanned.
					case 133:
					{
						RawRecord* fileRecord = (RawRecord*)recordPointer;
						this.currentEntry = this.owner.RentRecord();
						FileNode node;
						if (((*fileRecord).FileAttributes & 16) == 16)
						{
							node = new LinkedEntry();
						}
						else
						{
							node = new FileNode();
						}
						this.pendingRecords = (*fileRecord).SecondaryCount;
						this.currentEntry.createdTimestamp = (*fileRecord).CreateTimestamp;
						this.currentEntry.modifiedTimestamp = (*fileRecord).LastModifiedTimestamp;
						this.currentEntry.accessedTimestamp = (*fileRecord).LastAccessedTimestamp;
						this.currentEntry.createdHundredths = (*fileRecord).Create10msIncrement;
						this.currentEntry.modifiedHundredths = (*fileRecord).LastModified10msIncrement;
						this.currentEntry.createdUtcOffset = (*fileRecord).CreateUtcOffset;
						this.currentEntry.modifiedUtcOffset = (*fileRecord).LastModifiedUtcOffset;
						this.currentEntry.accessedUtcOffset = (*fileRecord).LastAccessedUtcOffset;
						this.currentEntry.node = node;
						node.tree = this.owner;
						node.Index = this.owner.nextIndex++;
						node.ParentIndex = this.currentId;
						node.Size = -1L;
						node.Flags = (EntryFlags)(*fileRecord).FileAttributes;
						break;
					}
					// For a directory, this queues the entry's own chain with the entry as parent,
					// and bit 2 of the flags marks the chain as contiguous. For a file, DataLength
					// becomes the size. In both cases NameLength sets how many name characters
					// follow.
					case 192:
						if (this.currentEntry != null)
						{
							RecordHeader* streamRecord = (RecordHeader*)recordPointer;
							if (this.currentEntry.node.IsDirectory())
							{
								this.pending.Enqueue(new ChunkWork
								{
									FirstCluster = streamRecord->FirstCluster,
									ParentIndex = this.currentEntry.node.Index,
									Contiguous = ((streamRecord->GeneralSecondaryFlags & 2) == 2),
									Length = (long)streamRecord->DataLength
								});
							}
							else
							{
								this.currentEntry.node.Size = (long)streamRecord->DataLength;
							}
							this.remainingChars = streamRecord->NameLength;
							this.pendingRecords -= 1;
						}
						break;
					// Each of these records carries up to 15 UTF-16 characters from byte 2. A
					// 20-character name takes 15 characters here and 5 from the next record, and
					// when the count reaches 0 the name is built and the entry reported.
					case 193:
						if (this.currentEntry != null)
						{
							byte chunkChars = Math.Min(this.remainingChars, (byte)15);
							this.nameBuffer.Write(this.buffer, offset + 2, (int)(chunkChars * 2));
							this.remainingChars -= chunkChars;
							this.pendingRecords -= 1;
							// the name entries come right after the stream entry; other secondary entries may follow them
							if (this.remainingChars == 0)
							{
								// GetBuffer returns the stream's whole backing array, so the
								// character count comes from Length rather than from the array
								// size; SetLength(0) then empties the stream for the next name.
								byte[] nameBytes = this.nameBuffer.GetBuffer();
								fixed (byte* namePointer = nameBytes)
								{
									char* chars = (char*)namePointer;
									this.currentEntry.node.Name = new string(chars, 0, (int)(this.nameBuffer.Length / 2L));
								}
								this.nameBuffer.SetLength(0L);
								this.onEntry(this.currentEntry);
								// With currentEntry cleared, later 192 and 193 records have no
								// effect until a new 133 record arrives.
								this.currentEntry = null;
							}
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Shared with ReadStream's chunk reads; the offsets passed to ParseRecord index into it.
		/// </summary>
		public byte[] buffer;

		public Queue<ChunkWork> pending;

		public MemoryStream nameBuffer;

		/// <summary>
		/// Index of the directory being scanned, used as the parent of new entries.
		/// </summary>
		public uint currentId;

		public RecordData currentEntry;

		/// <summary>
		/// Name characters still expected from 193 records.
		/// </summary>
		public byte remainingChars;

		/// <summary>
		/// Secondary record count taken from the 133 record and decremented by each 192 or 193
		/// record.
		/// </summary>
		public byte pendingRecords;

		public ArchiveReader owner;

		public Action<RecordData> onEntry;
	}
}
