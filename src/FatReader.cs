/*
 * Reads a FAT12, FAT16 or FAT32 volume and reports its directory tree as a stream of pooled
 * records. ParseVolume reads the boot sector from the first 64 KiB and works out the geometry and
 * the FAT type from the cluster count. It then loads one FAT copy into a 32-bit table and walks
 * the directories breadth first, passing the root and every named entry to onItem. A single 64 KiB
 * buffer is reused by every read, and the visitEntry closure keeps long-name state and the current
 * parent index from one entry to the next. ConvertItem later decodes each record's packed
 * timestamps and returns the record to the pool, while ReadBounds reports progress from bytesRead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

#pragma warning disable 169

public sealed class FatReader : GraphProcessor<PooledRecord>
{
	/// <summary>
	/// Receives the byte offset of a 32-byte directory entry within the shared buffer and sets stop
	/// once the end-of-directory marker is seen.
	/// </summary>
	delegate void EntryCallback( int offset, out Boolean stop );

	private UInt32 firstDataSector;
	/// <summary>
	/// Byte offset of cluster 2, the first cluster of the data area.
	/// </summary>
	private UInt32 dataOffset;
	private BootSector bootSector;
	private UInt32 clusterSize;
	/// <summary>
	/// Holds FAT entries widened to 32 bits for every FAT kind, indexed by cluster number.
	/// </summary>
	private UInt32 [] fatTable;
	private UInt32 fatSize;
	private UInt32 totalSectors;
	private FatKind fatKind;
	/// <summary>
	/// FAT values greater than this end a cluster chain in EnumerateRuns.
	/// </summary>
	private UInt32 badCluster;
	/// <summary>
	/// Strips the top four bits of FAT32 entries before an entry is used as a link.
	/// </summary>
	private UInt32 clusterMask;
	/// <summary>
	/// Next node index to hand out; the root takes the first one and each emitted entry takes the
	/// next.
	/// </summary>
	private UInt32 nextIndex;
	private ObjectPool<PooledRecord> pool = new ObjectPool<PooledRecord>();
	/// <summary>
	/// Written at the end of ParseVolume and read by ReadBounds without a lock.
	/// </summary>
	private volatile Boolean finished;
	/// <summary>
	/// Counts bytes read from the FAT and from directory data, and is read through
	/// Thread.VolatileRead.
	/// </summary>
	private Int64 bytesRead;

	public FatReader( ArchiveSource source )
		: base( source )
	{
	}

	protected override void BeginLoad( Action<Int32> reportSize, Action<PooledRecord> onItem )
	{
		reportSize( 131072 );

		// The using block disposes the stream when parsing ends, including when it throws.
		using( FileStream stream = AppServices.GetInstance().OpenVolumeStream( ProcessorName() ) )
		{
			this.ParseVolume( stream, onItem );
		}
	}

	public unsafe void ParseVolume( Stream stream, Action<PooledRecord> onItem )
	{
		const Int32 bufferSize = 65536;

		Byte [] buffer = new Byte [ bufferSize ];
		// A read shorter than the full 64 KiB is rejected, even though the boot sector occupies
		// only its start.
		Int32 read = stream.Read( buffer, 0, buffer.Length );

		if( read != buffer.Length )
		{
			throw new InvalidDataException( StringTable.Get( -302977326 ) );
		}

		fixed( Byte * bufferPointer = buffer )
		{
			// Reinterprets the buffer start as a BootSector and copies it into the field by value.
			BootSector * sector = ( BootSector * ) bufferPointer;

			this.bootSector = * sector;
		}

		// These two values are divisors below, so zero is rejected here.
		if( this.bootSector.BytesPerSector == 0 || this.bootSector.SectorsPerCluster == 0 )
		{
			throw new InvalidDataException( StringTable.Get( -302977326 ) );
		}

		this.clusterSize = (UInt32) this.bootSector.BytesPerSector * (UInt32) this.bootSector.SectorsPerCluster;
		// Rounds the fixed root area up to whole sectors: 512 entries × 32 = 16384 bytes, plus
		// 511, divided by 512 gives 32 sectors; FAT32 has no entries here, so the result is 0.
		UInt32 rootDirSectors = ( (UInt32) (this.bootSector.RootEntryCount * 32 + (this.bootSector.BytesPerSector - 1)) )/ this.bootSector.BytesPerSector;

		// The 16-bit field wins whenever it is nonzero; otherwise the 32-bit field is used.
		if( this.bootSector.FatSize16 != 0 )
		{
			this.fatSize = this.bootSector.FatSize16;
		}
		else
		{
			this.fatSize = this.bootSector.FatSize32;
		}

		if( this.bootSector.TotalSectors16 != 0 )
		{
			this.totalSectors = this.bootSector.TotalSectors16;
		}
		else
		{
			this.totalSectors = this.bootSector.TotalSectors32;
		}

		// Int64 arithmetic keeps the sum from wrapping, which guarantees the subtraction below
		// cannot go negative.
		if( (Int64) this.bootSector.ReservedSectorCount + (Int64) this.bootSector.NumberOfFats * (Int64) this.fatSize + (Int64) rootDirSectors > (Int64) this.totalSectors )
		{
			throw new InvalidDataException( StringTable.Get( -302977326 ) );
		}

		// Example: 2,097,152 total sectors, 32 reserved, 2 FATs of 2048 and no root sectors leave
		// 2,093,024 sectors; at 8 per cluster that is 261,628 clusters, so the volume is FAT32.
		UInt32 clusterCount = ( ( this.totalSectors - ( this.bootSector.ReservedSectorCount + this.bootSector.NumberOfFats * this.fatSize + rootDirSectors ) ) / this.bootSector.SectorsPerCluster );

		// The type follows the cluster count alone: below 4085 is FAT12, below 65525 is FAT16, and
		// anything larger is FAT32.
		if( clusterCount < 0xFF5 )
		{
			this.badCluster = 0xFF7U;
			this.clusterMask = 0xFFFU;
			this.fatKind = FatKind.Fat12;
		}
		else if( clusterCount < 0xFFF5 )
		{
			this.badCluster = 0xFFF7U;
			this.clusterMask = 0xFFFFU;
			this.fatKind = FatKind.Fat16;
		}
		else
		{
			this.badCluster = 0xFFFFFF7U;
			this.clusterMask = 0xFFFFFFFU;
			this.fatKind = FatKind.Fat32;
		}

		this.firstDataSector = this.bootSector.ReservedSectorCount + this.bootSector.NumberOfFats * this.fatSize + rootDirSectors;
		this.dataOffset = this.bootSector.BytesPerSector * this.firstDataSector;

		// On FAT32 with bit 7 of ExtendedFlags set, only the FAT numbered in the low four bits is
		// read; otherwise the first FAT, at the end of the reserved sectors, is read.
		if( this.fatKind == FatKind.Fat32 && ( this.bootSector.ExtendedFlags & 0x80 ) == 0x80 )
		{
			Byte activeFat = (Byte) ( this.bootSector.ExtendedFlags & 0xF );

			// Example: 512-byte sectors, 32 reserved, active FAT 1 and a size of 2048 give 512 ×
			// 2080 = 1,064,960.
			stream.Seek( this.bootSector.BytesPerSector * ( this.bootSector.ReservedSectorCount + activeFat * this.fatSize ), SeekOrigin.Begin );
		}
		else
		{
			stream.Seek( this.bootSector.BytesPerSector *
				this.bootSector.ReservedSectorCount, SeekOrigin.Begin );
		}

		Byte[] fatBytes = new Byte[ this.bootSector.BytesPerSector * this.fatSize ];

		// Here count equals the array length, so ReadFully reads one full block and a zero-length
		// tail.
		this.ReadFully( stream, fatBytes, 0, fatBytes.Length );

		switch( this.fatKind )
		{
			case FatKind.Fat12:

				// Two 12-bit entries are packed into three bytes: F0 FF FF yields 0xF0 | (0xF <<
				// 8) = 0xFF0, then (0xF0 >> 4) | (0xFF << 4) = 0xFFF.
				this.fatTable = new UInt32[ fatBytes.Length * 2 / 3 ];

				Int32 entry = 0;

				for( Int32 position = 0; position + 2 < fatBytes.Length; position += 3 )
				{
					this.fatTable[ entry ] = fatBytes[ position ] | ( ( (UInt32) fatBytes[ position + 1 ] & (UInt32) 0xF ) << 8 );

					entry++;

					this.fatTable[ entry ] = ( ( (UInt32) fatBytes[ position + 1 ] & (UInt32) 0xF0 ) >> 4 ) |
					( (UInt32) fatBytes[ position + 2 ] << 4 );

					entry++;
				}

			break;

			case FatKind.Fat16:
				UInt16 [] entries16 = new UInt16[ fatBytes.Length / 2 ];
				// BlockCopy takes the host byte order, which matches the little-endian disk layout
				// on little-endian machines; Array.Copy then widens each UInt16 to UInt32.
				Buffer.BlockCopy( fatBytes, 0, entries16, 0, fatBytes.Length );
				this.fatTable = new UInt32[ entries16.Length ];
				Array.Copy( entries16, this.fatTable, entries16.Length );
			break;

			case FatKind.Fat32:
				this.fatTable = new UInt32[ fatBytes.Length / 4 ];
				// Entries are copied raw, and their top four bits are masked off later in
				// EnumerateRuns.
				Buffer.BlockCopy( fatBytes, 0, this.fatTable, 0, fatBytes.Length );
			break;
		}

		// A FIFO queue gives breadth-first order, and each queued chain carries the node index
		// that its children use as ParentIndex.
		Queue<QueuedChain> pending = new Queue<QueuedChain>();
		// Long-name pieces accumulate here, front first, until the short entry they belong to
		// arrives; lastChecksum is the checksum byte of the sequence in progress.
		ReverseCharBuffer nameBuilder = new ReverseCharBuffer( 256 );
		Byte lastChecksum = 0;

		// The root takes the current index and is its own parent.
		UInt32 parentCluster = this.nextIndex++;

		PooledRecord root = this.RentRecord();

		root.Node = new LinkedEntry
		{
			tree = this,
			Index = parentCluster,
			ParentIndex = parentCluster,
			Name = ContextKey(),
			Size = -1L,
			Flags = EntryFlags.Directory
		};

		onItem( root );

		// The closure shares buffer, nameBuilder, lastChecksum, pending and parentCluster with the
		// loops below, so parentCluster must be set before each directory is scanned.
		EntryCallback visitEntry = delegate( Int32 offset, out Boolean stop )
		{
			Boolean valid = true;

			// A zero first byte ends the directory, and no later entries in that chain are read;
			// 0xE5 marks a deleted entry, which is skipped.
			if( buffer[offset] == 0 )
			{
				stop = true;
				valid = false;
			}
			else
			{
				stop = false;

				if( buffer[offset] == 0xE5 )
				{
					valid = false;
				}
			}

			if( valid )
			{
				fixed( Byte * entryPointer = &buffer[offset] )
				{
					DirectoryRecord * record = (DirectoryRecord *) entryPointer;

					// An attribute value of 0x0F in the low six bits marks a long-name entry, and
					// byte 13 holds the checksum of its short name.
					if( (Byte) ( (Byte) record->Attributes & 0x3F ) == 0xF )
					{
						// A different checksum starts a new sequence, so any pieces left from an
						// earlier one are dropped.
						if( lastChecksum != *( entryPointer + 13 ) )
						{
							lastChecksum = *( entryPointer + 13 );
							nameBuilder.Reset();
						}

						FatReader.AppendLongNamePart( entryPointer, offset, nameBuilder );
					}
					else
					{
						String name;

						// The long name is used only when its checksum matches this short entry;
						// otherwise the short name is used, and the builder is cleared either way.
						if( nameBuilder.Length() > 0 )
						{
							Byte checksum = this.ComputeChecksum( entryPointer );

							if( checksum == lastChecksum )
							{
								name = nameBuilder.ToString();
							}
							else
							{
								name = FatReader.ReadShortName( buffer, offset );
							}

							nameBuilder.Reset();
						}
						else
						{
							name = FatReader.ReadShortName( buffer, offset );
						}

						// Null names, which come from all-blank short names, and two reserved
						// names are skipped and consume no index.
						if( name != StringTable.Get( -302985809 ) &&
						name != StringTable.Get( -302977435 ) && name != null )
						{
							UInt32 previous;
							this.nextIndex = ( previous = this.nextIndex ) + 1U;
							UInt32 index = previous;

							// Bit 0x10 marks a directory; its chain is queued and read later. Its
							// first cluster joins both halves, so high 0x0001 with low 0x0002
							// gives 0x00010002.
							if( (Byte) ( (Byte) record->Attributes & 16 ) == 16 )
							{
								UInt32 firstCluster = record->FirstClusterLow | ( (UInt32) record->FirstClusterHigh << 16 );
								pending.Enqueue( new QueuedChain{ FirstCluster = firstCluster, ParentIndex = index } );

								PooledRecord directory = this.RentRecord();

								directory.Node = new LinkedEntry
								{
									tree = this,
									Index = index,
									ParentIndex = parentCluster,
									Name = name,
									Size = -1L,
									Flags = (EntryFlags) record->Attributes
								};

								directory.CreationTimeTenth = record->CreationTimeTenth;
								directory.CreationTime = record->CreationTime;
								directory.CreationDate = record->CreationDate;
								directory.LastAccessDate = record->LastAccessDate;
								directory.WriteTime = record->WriteTime;
								directory.WriteDate = record->WriteDate;

								onItem( directory );
							}
							else
							{
								PooledRecord file = this.RentRecord();

								file.Node = new FileNode
								{
									tree = this,
									Index = index,
									ParentIndex = parentCluster,
									Name = name,
									Size = record->FileSize,
									Flags = (EntryFlags) record->Attributes
								};

								file.CreationTimeTenth = record->CreationTimeTenth;
								file.CreationTime = record->CreationTime;
								file.CreationDate = record->CreationDate;
								file.LastAccessDate = record->LastAccessDate;
								file.WriteTime = record->WriteTime;
								file.WriteDate = record->WriteDate;

								onItem( file );
							}
						}
					}
				}
			}
		};

		// On FAT32 the root is an ordinary chain starting at RootCluster; on FAT12/16 it is a
		// fixed region right after the FATs, and that region is never added to visitedClusters.
		if( this.fatKind == FatKind.Fat32 )
		{
			pending.Enqueue( new QueuedChain{ FirstCluster = this.bootSector.RootCluster, ParentIndex = parentCluster } );
		}
		else
		{
			ByteRange rootRange = new ByteRange();
			// Example: 1 reserved sector and 2 FATs of 9 sectors at 512 bytes place the root at (1
			// + 18) × 512 = 9728, and 14 root sectors give a length of 7168.
			rootRange.Offset = ( this.bootSector.ReservedSectorCount + this.bootSector.NumberOfFats * this.fatSize ) * this.bootSector.BytesPerSector;
			rootRange.Length = rootDirSectors * this.bootSector.BytesPerSector;

			Boolean rootDone = false;

			foreach( Int32 count in ReadRange( stream, buffer, rootRange ) )
			{
				// Every read fills the buffer from index 0, so positions count from 0 within each
				// chunk.
				for( Int32 position = 0; position < count && ! rootDone; position += 32 )
				{
					visitEntry( position, out rootDone );
				}

				if( rootDone )
				{
					break;
				}
			}
		}

		// A chain whose first cluster has already been read is skipped, so a directory reached
		// twice is scanned only once.
		HashSet<UInt32> visitedClusters = new HashSet<UInt32>();

		while( pending.Count > 0 )
		{
			QueuedChain chain = pending.Dequeue();

			if( ! visitedClusters.Add( chain.FirstCluster ) )
			{
				continue;
			}

			// The parent index is set before the chain is read so that visitEntry attaches this
			// directory's children to it.
			parentCluster = chain.ParentIndex;

			Boolean done = false;

			foreach( Int32 count in ReadChain( stream, buffer, chain.FirstCluster ) )
			{
				for( Int32 position = 0; position < count && ! done; position += 32 )
				{
					visitEntry( position, out done );
				}

				if( done )
				{
					break;
				}
			}
		}

		this.pool = null;
		// The flag is set last, so ReadBounds reports completion only after every item has been
		// passed to onItem.
		this.finished = true;
	}

	/// <summary>
	/// Folds the 11 short-name bytes into one byte by rotating the sum right one bit and adding the
	/// next byte; this is compared with byte 13 of each long-name entry.
	/// </summary>
	private unsafe Byte ComputeChecksum( Byte * entry )
	{
		Byte sum = 0;

		for( Int16 remaining = 11; remaining != 0; remaining-- )
		{
			// Moves the low bit to bit 7, so a sum of 0x01 becomes 0x80 before the next byte is
			// added.
			Int32 rotated = ( ( sum & 1 ) != 0 ? 128 : 0 ) + (Byte) ( sum >> 1 );

			Byte * current = entry;
			entry = current + 1;

			sum = (Byte) ( rotated + *current );
		}

		return sum;
	}

	/// <summary>
	/// A long-name entry holds 13 UTF-16 units at bytes 1–10, 14–25 and 28–31; they are read last
	/// to first because the builder prepends, and 0 and 0xFFFF padding are dropped.
	/// </summary>
	private static unsafe void AppendLongNamePart( Byte * entry, Int32 offset, ReverseCharBuffer builder )
	{
		Char * chars = (Char *) ( entry + 28 );

		for( Int32 i = 1; i >= 0; i-- )
		{
			if( chars[ i ] != (Char) 0 && chars[ i ] != (Char) 0xFFFF )
			{
				builder.Prepend( chars[ i ] );
			}
		}

		chars = (Char *) ( entry + 14 );

		for( Int32 i = 5; i >= 0; i-- )
		{
			if( chars[ i ] != (Char) 0 && chars[ i ] != (Char) 0xFFFF )
			{
				builder.Prepend( chars[ i ] );
			}
		}

		chars = (Char *) ( entry + 1 );

		for( Int32 i = 4; i >= 0; i-- )
		{
			if( chars[ i ] != (Char) 0 && chars[ i ] != (Char) 0xFFFF )
			{
				builder.Prepend( chars[ i ] );
			}
		}
	}

	private static String ReadShortName( Byte [] data, Int32 offset )
	{
		// a name that begins with 0xE5 is stored with 0x05 (the long name's checksum covers the stored byte)
		if( data[offset] == 5 )
		{
			data[offset] = 0xE5;
		}

		// The name is an 8-byte base plus a 3-byte extension, both trimmed of spaces and joined by
		// a separator only when the extension is not empty.
		String baseName = FatReader.ReadTrimmed( data, offset, 8 );

		String extension = FatReader.ReadTrimmed( data, offset + 8, 3 );

		if( String.IsNullOrEmpty( extension ) )
		{
			return baseName;
		}
		else
		{
			return baseName + StringTable.Get( -302985809 ) + extension;
		}
	}

	/// <summary>
	/// Trims spaces at both ends and returns null when the field is all spaces; the remaining bytes
	/// are decoded with the process default encoding.
	/// </summary>
	private static String ReadTrimmed( Byte [] data, Int32 offset, Int32 length )
	{
		Int32 start = offset;
		Int32 end = offset + length - 1;

		while( start <= end && data[ start ] == 32 )
		{
			start++;
		}

		while( start <= end && data[ end ] == 32 )
		{
			end--;
		}

		if( start <= end )
		{
			return Encoding.Default.GetString( data, start, end - start + 1);
		}
		else
		{
			return null;
		}
	}

	private void ReadFully( Stream stream, Byte[] buffer, Int32 offset, Int32 count )
	{
		Int64 fullBlocks = count / buffer.Length;
		Int32 tail = count % buffer.Length;
		Int32 position = offset;

		for( Int64 block = 0; block < fullBlocks; block++ )
		{
			Int32 read = stream.Read( buffer, position, buffer.Length );

			if( read != buffer.Length )
			{
				// The message is built from table strings around the expected and actual byte
				// counts.
				throw new InvalidDataException( StringTable.Get( -302977391 ) + buffer.Length + StringTable.Get( -302977312 ) +
												read + StringTable.Get( -302984167 ) );
			}

			bytesRead += read;
			position += read;
		}

		Int32 tailRead = stream.Read( buffer, position, tail );

		if( tailRead != tail )
		{
			throw new InvalidDataException( StringTable.Get( -302977391 ) + tail + StringTable.Get( -302977312 ) + tailRead +
											StringTable.Get( -302984167 ) );
		}

		this.bytesRead += tailRead;
	}

	/// <summary>
	/// Flattens a cluster chain into chunks by reading each contiguous run with one seek followed
	/// by sequential reads; each yielded count is the number of valid bytes now at the start of
	/// buffer.
	/// </summary>
	private IEnumerable<Int32> ReadChain( Stream stream, Byte[] buffer, UInt32 firstCluster )
	{
		foreach( ClusterRun run in this.EnumerateRuns( firstCluster ) )
		{
			foreach( Int32 count in this.ReadRun( stream, buffer, run ) )
			{
				yield return count;
			}
		}
	}

	private IEnumerable<Int32> ReadRun( Stream stream, Byte[] buffer, ClusterRun run )
	{
		stream.Seek( this.ClusterToOffset( run.FirstCluster ), SeekOrigin.Begin );

		// Example: 4096-byte clusters in a run of 20 give 81,920 bytes, which is one 65,536-byte
		// block and a 16,384-byte tail; an exact multiple yields a final count of 0.
		Int64 fullBlocks = ( this.clusterSize * run.ClusterCount ) / buffer.Length;
		Int32 tail = (Int32) ( ( this.clusterSize * run.ClusterCount ) % buffer.Length );

		Int64 block = 0;

		while( block < fullBlocks )
		{
			Int32 read = stream.Read( buffer, 0, buffer.Length );

			if( read != buffer.Length )
			{
				throw new InvalidDataException( StringTable.Get( -302977391 ) +
												buffer.Length + StringTable.Get( -302977312 ) +
												read + StringTable.Get( -302984167 ) );
			}

			this.bytesRead += read;

			yield return read;
			block++;
		}

		Int32 tailRead = stream.Read( buffer, 0, tail );

		if( tailRead != tail )
		{
			throw new InvalidDataException( StringTable.Get( -302977391 ) + tail + StringTable.Get( -302977312 ) + tailRead +
			StringTable.Get( -302984167 ) );
		}

		this.bytesRead += tailRead;

		yield return tailRead;
	}

	/// <summary>
	/// Works like ReadRun but over an explicit byte range; it is used for the fixed FAT12/16 root
	/// area.
	/// </summary>
	private IEnumerable<Int32> ReadRange( Stream stream, Byte[] buffer, ByteRange range )
	{
		stream.Seek( range.Offset, SeekOrigin.Begin );

		Int64 fullBlocks = range.Length / buffer.Length;
		Int32 tail = (Int32) ( range.Length % buffer.Length );

		Int64 block = 0;

		while( block < fullBlocks )
		{
			Int32 read = stream.Read( buffer, 0, buffer.Length);

			if( read != buffer.Length )
			{
				throw new InvalidDataException( StringTable.Get( -302977391 ) + buffer.Length +
				StringTable.Get( -302977312 ) + read + StringTable.Get( -302984167 ) );
			}

			this.bytesRead += read;

			yield return read;
			block++;
		}

		Int32 tailRead = stream.Read( buffer, 0, tail );

		if( tailRead != tail )
		{
			throw new InvalidDataException( StringTable.Get( -302977391 ) + tail + StringTable.Get( -302977312 ) + tailRead +
			StringTable.Get( -302984167 ) );
		}

		this.bytesRead += tailRead;

		yield return tailRead;
	}

	/// <summary>
	/// Follows FAT links from firstCluster and merges consecutive cluster numbers into runs: the
	/// chain 5→6→7→10→end yields (5, 3) and then (10, 1).
	/// </summary>
	private IEnumerable<ClusterRun> EnumerateRuns( UInt32 firstCluster )
	{
		UInt32 runStart = firstCluster;
		UInt32 runLength = 1U;
		UInt32 cluster = firstCluster;
		Int64 steps = 0;

		// When a link leads to a cluster above badCluster or beyond the table, the loop ends
		// without yielding the run in progress.
		while( cluster <= this.badCluster && cluster < this.fatTable.Length )
		{
			// Capping the steps at the table length stops a looping chain; the run in progress is
			// not yielded.
			if( ++steps > this.fatTable.Length )
			{
				yield break;
			}

			UInt32 nextCluster = this.fatTable[ cluster ] & clusterMask;

			if( nextCluster > badCluster )
			{
				yield return new ClusterRun
				{ FirstCluster = runStart, ClusterCount = runLength };

				yield break;
			}

			if( cluster + 1 == nextCluster )
			{
				runLength++;
			}
			else
			{
				yield return new ClusterRun
				{ FirstCluster = runStart, ClusterCount = runLength };
				runStart = nextCluster;
				runLength = 1U;
			}

			cluster = nextCluster;
		}
	}

	private Int64 ClusterToOffset( UInt32 cluster )
	{
		// Cluster 2 starts the data area: with dataOffset 16384 and 4096-byte clusters, cluster 5
		// lies at 16384 + 3 × 4096 = 28672.
		return this.dataOffset + (Int64) ( cluster - 2U ) * (Int64) this.clusterSize;
	}

	protected override void OnFinished()
	{
	}

	protected override void Prepare()
	{
	}

	/// <summary>
	/// The record goes back to the pool after its fields are copied, so it must not be touched
	/// after this call.
	/// </summary>
	protected override FileNode ConvertItem( PooledRecord record )
	{
		FileNode node = record.Node;

		node.ModifiedTime = this.ToDateTime( record.WriteDate, record.WriteTime );
		node.CreatedTime = this.ToPreciseDateTime( record.CreationDate, record.CreationTime, record.CreationTimeTenth );
		node.AccessedTime = this.ToDate( record.LastAccessDate );

		record.ReturnToPool();

		return node;
	}

	/// <summary>
	/// The date packs years since 1980 (bits 15–9), month (8–5) and day (4–0); the time packs hour,
	/// minute and two-second units, so 0x7BC5 decodes to 15:30:10. Out-of-range fields return
	/// MinValue, and a day invalid for its month makes the DateTime constructor throw, which is
	/// logged and also returns MinValue.
	/// </summary>
	private DateTime ToDateTime( UInt16 date, UInt16 time )
	{
		try
		{
			Int32 year = ( date & 0xFE00 ) >> 9;
			Int32 month = ( date & 0x1E0 ) >> 5;
			Int32 day = ( date & 0x1F );
			Int32 hour = ( time & 0xF800 ) >> 11;
			Int32 minute = ( time & 0x7E0 ) >> 5;

			Int32 seconds = time & 0x1F;

			if( day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127 && seconds >= 0 &&
			seconds <= 29 && minute >= 0 && minute <= 59 && hour >= 0 && hour <= 23 )
			{
				return new DateTime( 1980 + year, month, day, hour, minute, seconds * 2, DateTimeKind.Local );
			}

			return DateTime.MinValue;
		}
		catch( Exception exception )
		{
			Logger.Log( exception.ToString() );
			return DateTime.MinValue;
		}
	}

	/// <summary>
	/// tenths counts 10 ms units from 0 to 199: a value of 150 adds 1 second and 500 milliseconds.
	/// </summary>
	private DateTime ToPreciseDateTime( UInt16 date, UInt16 time, Byte tenths )
	{
		try
		{
			Int32 year = ( date & 0xFE00 ) >> 9;
			Int32 month = ( date & 0x1E0 ) >> 5;
			Int32 day = ( date & 0x1F );
			Int32 hour = ( time & 0xF800 ) >> 11;
			Int32 minute = ( time & 0x7E0 ) >> 5;
			Int32 seconds = time & 0x1F;

			if( day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127 && seconds >= 0 &&
			seconds <= 29 && minute >= 0 && minute <= 59 && hour >= 0 && hour <= 23 )
			{
				return new DateTime( 1980 + year, month, day, hour, minute, seconds * 2 + tenths / 100,
									tenths % 100 * 10, DateTimeKind.Local );
			}

			return DateTime.MinValue;
		}
		catch( Exception exception )
		{
			Logger.Log( exception.ToString() );
			return DateTime.MinValue;
		}
	}

	private UInt32 OffsetToCluster( Int64 offset )
	{
		// Inverse of ClusterToOffset; offsets inside a cluster round down to that cluster.
		return (UInt32) ( ( offset - (Int64) this.dataOffset ) / (Int64) this.clusterSize + 2L );
	}

	/// <summary>
	/// Decodes the date alone; the constructor used here leaves the DateTimeKind unspecified.
	/// </summary>
	private DateTime ToDate( UInt16 date )
	{
		try
		{
			Int32 year = ( date & 0xFE00 ) >> 9;
			Int32 month = ( date & 0x1E0 ) >> 5;
			Int32 day = ( date & 0x1F );

			if( day >= 1 && day <= 31 && month >= 1 && month <= 12 && year >= 0 && year <= 127 )
			{
				return new DateTime( 1980 + year, month, day );
			}

			return DateTime.MinValue;
		}
		catch( Exception exception )
		{
			Logger.Log( exception.ToString() );
			return DateTime.MinValue;
		}
	}

	protected override Matcher<FileNode> CreateFilter( ArchiveRequest request, SparseArray<FileNode> nodes, out Boolean handled )
	{
		return RuleBuilder<FileNode>.CreateRule( request, nodes, out handled );
	}

	protected override void ReadBounds( out Int64 position, out Int64 length )
	{
		// Position is the running byte count; length is -4 once parsing has finished and -1 while
		// it is still running.
		position = Thread.VolatileRead( ref bytesRead );

		if( this.finished )
		{
			length = -4L;
		}
		else
		{
			length = -1L;
		}
	}

	private PooledRecord RentRecord()
	{
		PooledRecord record;

		// A zero timeout takes a pooled record only if one is ready right away; otherwise a new
		// record bound to this pool is created.
		if( ! this.pool.TryTake( out record, 0 ) )
		{
			record = new PooledRecord( this.pool );
		}

		return record;
	}
}
