/*
 * Stores writes for a seekable target in a journal stream and applies them to the target only on
 * Commit, which Flush also calls. Write adds an opcode byte, a BlockEntry header and the data at
 * the journal's end and moves a private position forward without touching the target. Commit marks
 * the journal's first byte as committing, replays the records, flushes the target and then cuts
 * the journal back to that state byte. Recover, run by the constructor, replays a journal left in
 * the committing state and discards any other.
 */
using System;
using System.IO;
using CyvoRo.Utils;

public sealed class JournaledStream : System.IO.Stream
{
	private Stream target = null;
	private Stream journal = null;
	private RecordCodec codec = null;
	private JournalState state = default(JournalState);
	private long position = 0;
	private long length = 0;
	/// <summary>
	/// Maps each written target range, with an inclusive end, to the journal offset of its
	/// BlockEntry header. For example, a 10-byte write at position 100 adds 100..109.
	/// </summary>
	private IntervalMap<long> journalMap = new IntervalMap<long>();

	public JournaledStream(Stream targetStream, Stream journalStream)
	{
		if (targetStream == null)
		{
			throw new ArgumentNullException(StringTable.Get(-302987900));
		}
		if (!targetStream.CanSeek)
		{
			throw new ArgumentException(StringTable.Get(-302987785));
		}
		if (!targetStream.CanWrite)
		{
			throw new ArgumentException(StringTable.Get(-302987820));
		}
		if (journalStream == null)
		{
			throw new ArgumentNullException(StringTable.Get(-302987830));
		}
		if (!journalStream.CanRead)
		{
			throw new ArgumentException(StringTable.Get(-302987994));
		}
		if (!journalStream.CanSeek)
		{
			throw new ArgumentException(StringTable.Get(-302987785));
		}
		if (!journalStream.CanWrite)
		{
			throw new ArgumentException(StringTable.Get(-302987820));
		}
		target = targetStream;
		journal = journalStream;
		codec = new RecordCodec(journalStream);
		// Recover runs before the length is read, so the length includes any replayed commit.
		Recover();
		target.Seek(0, SeekOrigin.Begin);
		position = 0;
		length = target.Length;
	}

	private void Recover()
	{
		journal.Seek(0, SeekOrigin.Begin);
		// A commit cut off after its marker was written is finished here, and any other journal
		// content is discarded.
		state = (JournalState)journal.ReadByte();
		if (state == JournalState.Committing)
		{
			Commit();
		}
		else
		{
			ResetJournal();
		}
	}

	public void Commit()
	{
		state = JournalState.Committing;
		journal.Seek(0, SeekOrigin.Begin);
		// The marker is flushed before replay, so if replay fails, the next Recover replays again.
		// After this byte the journal sits at offset 1, where the first record starts.
		journal.WriteByte(1);
		journal.Flush();
		Boolean reading = true;
		while (reading)
		{
			JournalOpcode opcode = (JournalOpcode)journal.ReadByte();
			switch (opcode)
			{
				case JournalOpcode.SetLength:
					long newLength = codec.Read<long>();
					target.SetLength(newLength);
					break;
				case JournalOpcode.WriteBlock:
					BlockEntry entry = codec.Read<BlockEntry>();
					target.Seek(entry.Offset, SeekOrigin.Begin);
					long copied = StreamCopier.Copy(journal, target, entry.Length);
					// Fewer bytes than the header's length means the journal was truncated.
					if (copied != entry.Length)
					{
						throw new EndOfStreamException();
					}
					break;
				case JournalOpcode.End:
					reading = false;
					break;
				default:
					throw new InvalidDataException(StringTable.Get(-302988005) + (Int32)opcode);
			}
		}
		// The target is flushed before the journal reset, so the committing marker stays until the
		// replayed data is flushed.
		target.Flush();
		ResetJournal();
	}

	public void ResetJournal()
	{
		journal.Seek(0, SeekOrigin.Begin);
		journal.WriteByte(0);
		journal.Flush();
		// Cutting the journal to one byte drops all records and keeps only the state byte.
		journal.SetLength(1);
		journal.Flush();
	}

	public override Boolean CanRead
	{
		get { return false; }
	}

	public override Boolean CanSeek
	{
		get { return false; }
	}

	public override Boolean CanWrite
	{
		get { return target.CanWrite; }
	}

	public override void Flush()
	{
		Commit();
	}

	public override Int64 Length
	{
		get { throw new NotSupportedException(); }
	}

	public override Int64 Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
	{
		throw new NotSupportedException();
	}

	public override Int64 Seek(Int64 offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(Int64 value)
	{
		throw new NotSupportedException();
	}

	public override void Write(Byte[] buffer, Int32 offset, Int32 count)
	{
		if (buffer == null)
		{
			throw new ArgumentNullException(StringTable.Get(-302987881));
		}
		if (offset < 0 || offset > buffer.Length)
		{
			throw new ArgumentOutOfRangeException(StringTable.Get(-302986275));
		}
		if (offset + count < 0 || offset + count > buffer.Length)
		{
			throw new ArgumentOutOfRangeException(StringTable.Get(-302985501));
		}
		journal.Seek(0L, SeekOrigin.End);
		journal.WriteByte(0);

		BlockEntry entry = default(BlockEntry);
		entry.Offset = position;
		entry.Length = count;
		journalMap.Add(position, position + count - 1, journal.Position);
		codec.Write(entry);
		journal.Write(buffer, offset, count);
		position += count;
		UpdateLength();
	}

	private void UpdateLength()
	{
		if (length < position)
		{
			length = position;
		}
	}
}
