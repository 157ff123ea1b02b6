using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Reads the $MFT of an NTFS volume.
/// </summary>
public sealed class NtfsVolumeReader {

	/// <summary>
	/// Open stream to read records from.
	/// </summary>
	private Stream stream;

	/// <summary>
	/// Disk name, used for spitting out debug logs.
	/// </summary>
	private string driveName;

	/// <summary>
	/// Bytes per sector.
	/// </summary>
	private ushort bytesPerSector;

	/// <summary>
	/// Size of each block protected by fixup.
	/// </summary>
	private int fixupBlockSize;

	/// <summary>
	/// Offset to the fixup word in the first block.
	/// </summary>
	private int fixupOffset;

	/// <summary>
	/// Distance, in 16-bit words, between two fixup words.
	/// </summary>
	private int fixupStride;

	/// <summary>
	/// Sectors per cluster.
	/// </summary>
	private byte sectorsPerCluster;

	/// <summary>
	/// Bytes per cluster.
	/// </summary>
	private int bytesPerCluster;

	/// <summary>
	/// Start cluster of the $MFT.
	/// </summary>
	private long mftCluster;

	/// <summary>
	/// Absolute offset to the start of the MFT.
	/// </summary>
	private long mftOffset;

	/// <summary>
	/// Bytes per MFT file record.
	/// </summary>
	private int recordSize;

	/// <summary>
	/// Total size of the $MFT data, in bytes.
	/// </summary>
	private long mftSize;

	/// <summary>
	/// The list of data runs required to read the $MFT.  This is populated by <see cref="ReadFirstRecord"/>, which
	/// is called at the end of the constructor.
	/// </summary>
	private List<RecordBatch> mftRuns;

	/// <summary>
	/// The file reference of the $MFT itself.  Extension records pointing to it carry more data runs of the $MFT.
	/// </summary>
	private long mftReference;

	/// <summary>
	/// How far into the $MFT we have read.  Use <see cref="GetBytesProcessed"/> to read this safely.
	/// </summary>
	private long bytesProcessed;

	/// <summary>
	/// Pool of reusable found-file instances.
	/// </summary>
	private ObjectPool<FoundFile> foundFilePool = new ObjectPool<FoundFile>();

	/// <summary>
	/// Class constructor.
	/// </summary>
	/// <param name="reader">Open stream to read MFT records from.</param>
	/// <param name="driveName">Drive name, used for trace messages.</param>
	public NtfsVolumeReader(Stream reader, string driveName) {
		if (reader == null) {
			throw new ArgumentNullException("reader");
		}
		if (!reader.CanRead) {
			throw new ArgumentException("Stream cannot be read", "reader");
		}
		if (!reader.CanSeek) {
			throw new ArgumentException("Stream cannot be seeked", "reader");
		}

		this.stream = reader;
		this.driveName = driveName;

		stream.Seek(0, SeekOrigin.Begin);

		// boot sector: bytes per sector, sectors per cluster and the first cluster of the $MFT
		byte[] bootSector = new byte[56];
		int read = stream.Read(bootSector, 0, bootSector.Length);
		if (read != bootSector.Length) {
			throw new InvalidDataException("Expected to read " + bootSector.Length + " bytes, but got " + read);
		}
		// Boot sector offsets: 11 holds bytes per sector, 13 sectors per cluster, 48 the first
		// cluster of the $MFT.
		bytesPerSector = BitConverter.ToUInt16(bootSector, 11);
		sectorsPerCluster = bootSector[13];
		bytesPerCluster = bytesPerSector * sectorsPerCluster;
		mftCluster = BitConverter.ToInt64(bootSector, 48);
		// For example, 512 × 8 gives 4096-byte clusters, and cluster 786,432 puts the $MFT at byte
		// 3,221,225,472.
		mftOffset = mftCluster * bytesPerCluster;

		ReadFirstRecord();
	}

	/// <summary>
	/// Retrieves the number of bytes which have been read through the $MFT.
	/// </summary>
	/// <returns>The number of bytes read.</returns>
	public long GetBytesProcessed() {
		// A volatile read lets another thread watch progress while ScanRecords runs.
		return Thread.VolatileRead(ref bytesProcessed);
	}

	/// <summary>
	/// Retrieves the total size of the $MFT.
	/// </summary>
	/// <returns>The total size, in bytes.</returns>
	public long GetDataSize() {
		return mftSize;
	}

	/// <summary>
	/// Gets an estimate of the number of $MFT records.
	/// </summary>
	/// <returns>The estimated number of $MFT records.  This value can be trusted, within reason, to be either (a)
	/// the exact number of records, or (b) some number larger - but not smaller.</returns>
	public int GetRecordCount() {
		// The +1 rounds up so the estimate is never below the true count: 1,048,576 bytes of
		// 1024-byte records gives 1025.
		long count = mftSize / recordSize + 1;
		if (count >= int.MaxValue) {
			return int.MaxValue;
		} else if (count <= int.MinValue) {
			return int.MinValue;
		}
		return unchecked((int)count);
	}

	/// <summary>
	/// Performs fixup on the first record of the $MFT.  Fixup (also called Update Sequence) is a measure designed
	/// to protect against bad storage media; each sector has a 16-bit marker value at the end of the sector, and
	/// the true value of that 16-bit marker is stored in the fixup array.
	/// 
	/// This also populates the data run list for the $MFT.  Once the data run list is populated, we can determine
	/// the absolute disk offset for any record we want to look up.
	/// </summary>
	private unsafe void ReadFirstRecord() {
		byte[] buffer = new byte[65536];

		fixed (byte* data = buffer) {
			stream.Seek(mftOffset, SeekOrigin.Begin);
			stream.Read(buffer, 0, buffer.Length);

			FileRecordHeader* header = (FileRecordHeader*) data;
			// The signature is "FILE" read as a little-endian 32-bit value; bit 0 of the flags
			// marks the record as in use.
			if (header->Signature != 0x454C4946 || (header->Flags & 1) != 1) {
				throw new InvalidDataException("MFT is unavailable for copying");
			}

			// the $MFT is record zero; together with its sequence number this is the $MFT's own file reference
			header->RecordNumber = 0;
			// With sequence number 1 this is 0x0001000000000000.
			mftReference = header->RecordNumber | (long) header->SequenceNumber << 48;

			recordSize = header->BytesAllocated;
			ushort firstAttribute = header->FirstAttributeOffset;
			int usedSize = header->BytesInUse;
			// The record must hold its header, fit in the buffer and divide the buffer exactly, so
			// that fixed-size buffer reads always contain whole records.
			if (recordSize < sizeof(FileRecordHeader) || recordSize > buffer.Length || buffer.Length % recordSize != 0 || usedSize > recordSize) {
				throw new InvalidDataException("MFT record size is invalid");
			}
			int offset = firstAttribute;
			int end = usedSize;
			ushort fixupCount = header->UpdateSequenceCount;

			// The update sequence count includes the marker word itself, so the record has count -
			// 1 blocks. For example, a 1024-byte record with a count of 3 gives 512-byte blocks. A
			// count of 1 makes this throw DivideByZeroException.
			fixupBlockSize = recordSize / (fixupCount - 1);
			if (fixupBlockSize != 512) {
				Logger.Log(
					"Yikes: " + driveName + " is reporting a " + fixupBlockSize + "-byte cluster size.  " +
					"512 bytes is probably correct, but Yikes will use this size for this volume.  " +
					"(Cluster size is not actually used by the parser, but this is working around a bug " +
					"in the fixup routine.)");
				fixupBlockSize = 512;
			}
			// check is a ushort pointer, so the stride is counted in words: 512 bytes is 256
			// words. fixupOffset 510 is the last word of the first block.
			fixupStride = fixupBlockSize / 2;
			fixupOffset = fixupBlockSize - 2;

			Fixup(data, recordSize);

			mftRuns = new List<RecordBatch>();
			while (offset < end) {
				if (offset + 8 > end) {
					break;
				}
				AttributeHeader* attribute = (AttributeHeader*) (data + offset);
				uint type = attribute->Type;
				// A zero length would never advance the walk, so it ends the loop.
				if (attribute->Length == 0 || offset + attribute->Length > end) {
					break;
				}
				// Attributes are stored in type order, so any type past $DATA (0x80) means there
				// are no more run lists.
				if (type == 0x80) {
					if (attribute->StartingVcn == 0) {
						mftSize = attribute->DataSize;
					}
					mftRuns.Add(ParseRunList(buffer, offset));
				} else if (type > 0x80) {
					break;
				}
				offset += attribute->Length;
			}

		}

	}

	/// <summary>
	/// Parses a non-resident attribute in the $MFT file record so we can read the $MFT.  This builds a data run
	/// that defines the entire $MFT.
	/// </summary>
	/// <param name="data">The file record (going through fixup).</param>
	/// <param name="attributeOffset">The absolute offset of the attribute.</param>
	/// <returns>The data run.</returns>
	private RecordBatch ParseRunList(byte[] data, int attributeOffset) {
		// In a non-resident attribute header, offset 16 holds the starting VCN and offset 32 the
		// run list offset.
		ushort runListOffset = BitConverter.ToUInt16(data, attributeOffset + 32);
		int position = attributeOffset + runListOffset;
		byte header = data[position];
		long startVcn = BitConverter.ToInt64(data, attributeOffset + 16);
		long cluster = 0;

		List<Extent2> extents = new List<Extent2>();
		// A run list that starts with a zero header has no extents.
		if (header != 0) {
			do {
				// The low nibble gives the byte count of the run length, the high nibble that of
				// the start. The start is a signed delta from the previous run's cluster. For
				// example, header 0x31 with bytes 20 00 00 0C gives 32 clusters at cluster
				// 0x0C0000, or byte offset 0x0C0000 × 4096 with 4096-byte clusters.
				int offsetSize = (header & 0xF0) >> 4;
				int lengthSize = header & 0xF;
				ulong length = ReadUnsigned(data, position + 1, lengthSize);
				long delta = ReadSigned(data, position + 1 + lengthSize, offsetSize);
				cluster += delta;
				extents.Add(new Extent2() { offset = cluster * bytesPerCluster, size = (long) length * bytesPerCluster });
				position += 1 + offsetSize + lengthSize;
				header = data[position];
			} while (header != 0);
		}

		return new RecordBatch() {
			start = startVcn * bytesPerCluster,
			items = extents,
		};
	}

	/// <summary>
	/// Loads a signed value from the bytes, treating it as little-endian with a non-standard width.
	/// </summary>
	/// <param name="data">Bytes to read.</param>
	/// <param name="offset">First byte.</param>
	/// <param name="size">Number of bytes in this integer.</param>
	/// <returns>The returned number.</returns>
	private static long ReadSigned(byte[] data, int offset, int size) {
		long value;
		// The top byte's sign bit seeds every higher bit, so a one-byte 0xF0 reads as -16.
		if ((data[offset + size - 1] & 0x80) == 0x80) {
			value = -1;
		} else {
			value = 0;
		}

		while (size-- > 0) {
			value <<= 8;
			value |= data[offset + size];
		}

		return value;
	}

	/// <summary>
	/// Loads an unsigned value from the bytes, treating it as little-endian with a non-standard width.
	/// </summary>
	/// <param name="data">Bytes to read.</param>
	/// <param name="offset">First byte.</param>
	/// <param name="size">Number of bytes in this integer.</param>
	/// <returns>The returned number.</returns>
	private static ulong ReadUnsigned(byte[] data, int offset, int size) {
		ulong value = 0;
		// Bytes are taken from last to first, so the first byte ends up lowest: 20 01 reads as
		// 0x0120.
		while (size-- > 0) {
			value <<= 8;
			value |= data[offset + size];
		}
		return value;
	}

	/// <summary>
	/// Returns one entry for each name of each file on the disk, with the size of its default data stream.
	/// </summary>
	/// <returns>The yield-return enumerator of small data record structs.</returns>
	public IEnumerable<FileEntry> EnumerateFileEntries() {
		Dictionary<long, RecordGroup> groups = new Dictionary<long, RecordGroup>();

		foreach (MftRecord record in EnumerateNamedRecords()) {
			long key;
			if (record.GetBaseRecordReference() == 0) {
				key = record.GetFileReference();
			} else {
				key = record.GetBaseRecordReference(); // extension record, grouped under its base file record
			}

			RecordGroup group;
			// A new group is stored only at the end of the loop, unless it is already complete.
			if (!groups.TryGetValue(key, out group)) {
				group = new RecordGroup();
			}

			if (record.GetBaseRecordReference() == 0) {
				if (group.baseRecord != null) {
					// Two base records under one reference are treated as corrupt data.
					throw new InvalidDataException("Multiple file records for the same file");
				}
				group.baseRecord = record;
			}

			foreach (Attribute attribute in record.GetAttributes()) {
				switch (attribute.GetAttributeType()) {
					case 0x30:
						FileNameAttribute nameAttribute = attribute as FileNameAttribute;
						if (nameAttribute == null) {
							throw new InvalidDataException("Found FileName attribute with the wrong type");
						}
						// Namespace 2 holds DOS-only short names; skipping it reports each name
						// once.
						if (nameAttribute.GetNamespace() == 0 || (nameAttribute.GetNamespace() & 1) == 1) {
							// Flag 2 marks a directory, which has no data size to wait for.
							if (group.baseRecord != null && (group.hasSize || ((ushort) group.baseRecord.GetFlags() & 2) == 2)) {
								yield return new FileEntry() {
									FileReference = group.baseRecord.GetFileReference(),
									Name = nameAttribute.GetName(),
									ParentReference = nameAttribute.GetParentReference(),
									Id = group.size,
								};
							} else {
								group.heldNames.Add(nameAttribute);
							}
						}
						group.nameCount++;
						break;
					case 0x80:
						// Named $DATA attributes are alternate streams; only the first unnamed
						// size counts.
						if (attribute.GetNameLength() != 0 || group.hasSize) {
							break;
						}
						ResidentAttributeData dataAttribute = attribute as ResidentAttributeData;
						if (dataAttribute == null) {
							NonResidentAttribute nonResident = attribute as NonResidentAttribute;
							if (nonResident != null) {
								if (nonResident.GetStartingVcn() == 0) {
									group.size = nonResident.GetDataSize();
									group.hasSize = true;
								}
							} else {
								throw new InvalidDataException("Found $DATA attribute with the wrong type");
							}
						} else {
							group.size = dataAttribute.GetValueLength();
							group.hasSize = true;
						}

						// once the size is known, every name held back for this file can be reported
						if (group.hasSize && group.baseRecord != null) {
							foreach (FileNameAttribute link in group.heldNames) {
								yield return new FileEntry() {
									FileReference = group.baseRecord.GetFileReference(),
									Name = link.GetName(),
									ParentReference = link.GetParentReference(),
									Id = group.size,
								};
							}
							group.heldNames.Clear();
						}
						break;
				}
			}

			// make sure we're not keeping data in memory longer than we need to; we can safely get rid of the
			// information once every name has been seen and either the file is a folder so no size or we've
			// already got the size, or when no further records of the file can follow
			if (group.baseRecord != null && (group.hasSize || ((ushort) group.baseRecord.GetFlags() & 2) == 2) && group.nameCount == group.baseRecord.GetLinkCount()) {
				groups.Remove(key);
			} else if (group.baseRecord != null && !group.baseRecord.HasAttributeList()) {
				// Without an attribute list no extension records can follow, so the group is
				// complete.
				groups.Remove(key);
			} else if (group.baseRecord == null && !group.hasSize && group.nameCount == 0) {
				groups.Remove(key);
			} else {
				groups[key] = group;
			}
		}
	}

	/// <summary>
	/// Checks how many objects from a collection match a condition.
	/// </summary>
	/// <typeparam name="T">The type of item in the enumerable.</typeparam>
	/// <param name="items">The enumerable to look within.</param>
	/// <param name="condition">The condition function.</param>
	/// <returns>The number of items matching the condition.</returns>
	public static int CountWhere<T>(IEnumerable<T> items, CyvoRo.Utils.FromDotNet35.Func<T, bool> condition) {
		int count = 0;
		foreach (T item in items) {
			if (condition(item)) {
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Scans the $MFT and returns an enumerator of the individual file records parsed from it.
	/// </summary>
	/// <returns>A file record parsed from the $MFT.</returns>
	public IEnumerable<MftRecord> EnumerateFileRecords() {
		byte[] buffer = new byte[65536];

		foreach (int count in StreamClusters(buffer)) {
			for (int position = 0; position < count; position += recordSize) {
				if (buffer[position] == 'F' &&
						buffer[position + 1] == 'I' &&
						buffer[position + 2] == 'L' &&
						buffer[position + 3] == 'E' &&
						(buffer[position + 22] & 1) == 1) {
					yield return new MftRecord(buffer, position, recordSize, 512);
				}
			}
		}
	}

	/// <summary>
	/// Scans the $MFT, reading it on a background worker, and returns the individual file records parsed from it.
	/// </summary>
	/// <returns>A file record parsed from the $MFT.</returns>
	public IEnumerable<MftRecord> EnumerateNamedRecords() {
		ObjectPool<byte[]> recordBuffers = new ObjectPool<byte[]>();
		ObjectPool<ArraySegment<byte>> segments = new ObjectPool<ArraySegment<byte>>();

		WorkerPool2.EnqueueFront(
			new ArgumentAction<int, ObjectPool<byte[]>, ObjectPool<ArraySegment<byte>>>(ReadRunsToPool),
			new object[] { 65536, recordBuffers, segments });

		ArraySegment<byte> segment;
		while (segments.TryTake(out segment, -1)) {
			byte[] buffer = segment.Array;
			for (int position = 0; position < segment.Count; position += recordSize) {
				if (buffer[position] == 'F' &&
						buffer[position + 1] == 'I' &&
						buffer[position + 2] == 'L' &&
						buffer[position + 3] == 'E' &&
						(buffer[position + 22] & 1) == 1) {
					yield return new MftRecord(buffer, position, recordSize, 512);
				}
			}
			// The buffer goes back for reuse only after the caller has moved past every record
			// taken from it.
			recordBuffers.Add(buffer);
		}
	}

	/// <summary>
	/// Scans the $MFT and reports every file name found in it, together with the size and the standard
	/// information of its file.  Extension records of the $MFT itself are followed as they are read.
	/// </summary>
	/// <param name="tree">The <see cref="FileSystem"/> to assign to every found entry.</param>
	/// <param name="onEntry">Invoked once each file name is found, with the parsed information.</param>
	public void ScanRecords(FileSystem tree, Action<FoundFile> onEntry) {
		byte[] buffer = new byte[65536];

		PagedArray<ParseState> records = new PagedArray<ParseState>(this.GetRecordCount());
		ParseState spareRecord = null;

		CachedItem spareName = null;
		// A copy, so that CopyRuns can replace and extend the list without changing mftRuns.
		List<RecordBatch> runs = new List<RecordBatch>(mftRuns);
		// recordIndex advances for every record slot, valid or not, so it always equals the
		// record's number in the $MFT as long as CopyRuns delivers whole records in order.
		uint recordIndex = 0;

		CopyRuns(ref runs, buffer, delegate (int count) {
			for (int position = 0; position < count; position += recordSize) {
				unsafe {
					fixed (byte* data = &buffer[position]) {
						FileRecordHeader* header = (FileRecordHeader*) data;
						if (header->Signature == 0x454C4946 && (header->Flags & 1) == 1) {
							if (!Fixup(data, recordSize)) {
								Logger.Log("Yikes!  Failed fixup on a record at " + bytesProcessed.ToString("x"));
							}
							// The record number is taken from the position in the $MFT, not from
							// the value stored on disk.
							header->RecordNumber = recordIndex;
							// Extension records of the $MFT add run lists to runs, which CopyRuns
							// reads after the current batch.
							if (header->BaseRecord == mftReference) {
								ushort firstAttribute = header->FirstAttributeOffset;
								int usedSize = Math.Min(header->BytesInUse, recordSize);
								int relative = firstAttribute;
								// data points at this record, so attribute pointers use the
								// relative offset, while ParseRunList takes an offset into the
								// whole buffer.
								int absolute = position + firstAttribute;
								int end = position + usedSize;
								while (absolute < end) {
									if (absolute + 8 > end) {
										break;
									}
									AttributeHeader* attribute = (AttributeHeader*) (data + relative);
									uint type = attribute->Type;
									if (attribute->Length == 0 || absolute + attribute->Length > end) {
										break;
									}
									if (type == 0x80) {
										runs.Add(ParseRunList(buffer, absolute));
									} else if (type > 0x80) {
										break;
									}
									absolute += attribute->Length;
									relative += attribute->Length;
								}
							} else if (
									header->RecordNumber >= 0xC || header->RecordNumber == 5) {
								long recordNumber;
								long reference;

								if (header->BaseRecord == 0) {
									recordNumber = header->RecordNumber;
									reference = header->RecordNumber | (long) header->SequenceNumber << 48;
								} else {
									// The low 48 bits of a file reference are the record number;
									// the top 16 are the sequence number.
									recordNumber = header->BaseRecord & 0xFFFFFFFFFFFF;
									reference = header->BaseRecord;
								}

								// load an existing instance if it exists (i.e. this is an extension record)
								ParseState state;
								// GetRecordCount never underestimates, but extension records of
								// the $MFT can extend it past the capacity; such records get no
								// slot.
								if (recordNumber < records.GetCapacity()) {
									state = records.GetItem(recordNumber);
								} else {
									state = null;
								}
								bool existing = state != null;

								// reset the cache instance on a master record, or create a new instance if needed
								if (!existing) {
									if (spareRecord == null) {
										state = new ParseState();
									} else {
										state = spareRecord;
										state.Reset();
										spareRecord = null;
									}
									state.fileReference = reference;
								} else {
									// A mismatch is only logged; the record is still merged into
									// the existing state.
									if (state.fileReference != reference) {
										Logger.Log("$MFT record pointed to a record with the wrong sequence number.");
									}
								}

								// Only the base record carries the directory flag and link count.
								if (header->BaseRecord == 0) {
									state.hasBaseRecord = true;
									state.isDirectory = (header->Flags & 2) == 2;
									state.linkCount = header->LinkCount;
								}

								int relativeOffset = header->FirstAttributeOffset;
								AttributeHeader* current;

								for (int absoluteOffset = position + relativeOffset, endOffset = position + Math.Min(header->BytesInUse, recordSize);
										absoluteOffset < endOffset;
										absoluteOffset += current->Length, relativeOffset += current->Length) {
									current = (AttributeHeader*) (data + relativeOffset);
									if (absoluteOffset + 8 > endOffset || current->Length == 0 || absoluteOffset + current->Length > endOffset) {
										break;
									}
									uint type = current->Type;
									// Attributes are sorted by type, so nothing past $DATA
									// matters, and once the size is known later $DATA attributes
									// are not needed.
									if (type > 0x80 || (type == 0x80 && state.hasSize)) {
										break;
									}
									switch (type) {
										case 0x10:
											// A second $STANDARD_INFORMATION for the same file is
											// treated as corrupt data.
											if (state.hasStandardInformation) {
												throw new InvalidDataException();
											}
											state.hasStandardInformation = true;
											state.standardInformation = StructReader.ReadMediumRecord(buffer, absoluteOffset + current->ValueOffset);
											break;
										case 0x30:
											ExtendedRecord* fileName = (ExtendedRecord*) (data + relativeOffset + current->ValueOffset);
											// The fixed part of the $FILE_NAME value is 0x42 bytes
											// and the UTF-16 name follows at 2 bytes per
											// character. For example, an 8-character name needs
											// ValueOffset + 0x42 + 16 to fit within the attribute.
											// Namespace 2 (DOS-only short names) is skipped, so
											// each name is reported once.
											if ((long) current->ValueOffset + 0x42 <= current->Length
													&& (long) current->ValueOffset + 0x42 + 2L * fileName->NameLength <= current->Length
													&& ((fileName->Namespace & 1) == 1 || fileName->Namespace == 0)) {
												// 0x21 characters is the same 0x42-byte offset,
												// counted in UTF-16 units.
												string name = new string((char*) fileName, 0x21, fileName->NameLength);
												// A name is reported at once only when the size or
												// directory flag and the timestamps are known;
												// otherwise it is held until they arrive in a later
												// extension record.
												if (state.hasBaseRecord && state.hasStandardInformation && (state.hasSize || state.isDirectory)) {
													FoundFile found = RentFoundFile();
													found.FileReference = reference;
													found.ParentReference = fileName->ParentReference;
													found.LastWriteTime = state.standardInformation.LastWriteTime;
													found.CreationTime = state.standardInformation.CreationTime;
													found.LastAccessTime = state.standardInformation.LastAccessTime;
													if (state.isDirectory) {
														found.Node = new LinkedEntry();
													} else {
														found.Node = new FileNode();
													}
													found.Node.tree = tree;
													found.Node.Name = name;
													found.Node.Size = state.size;
													found.Node.Flags = (EntryFlags) (ushort) ((ushort) state.standardInformation.FileAttributes | (state.isDirectory ? (int) EntryFlags.Directory : 0));
													onEntry(found);
												} else {
													if (state.heldNames == null) {
														state.heldNames = new ItemBuffer<CachedItem>();
													}
													CachedItem item;
													if (spareName == null) {
														item = new CachedItem();
													} else {
														item = spareName;
														spareName = null;
													}
													item.name = name;
													item.parentReference = fileName->ParentReference;
													state.heldNames.Add(item);
												}
											}
											// Every $FILE_NAME counts toward linkCount, including
											// skipped short names.
											state.nameCount++;
											break;
										case 0x80:
											// Byte 9 of the attribute header is the attribute's
											// name length; a named $DATA is an alternate stream
											// and never sets the size.
											byte nameLength = buffer[absoluteOffset + 9];
											if (nameLength == 0) {
												if (current->NonResident) {
													// Only the fragment starting at VCN 0 carries the
													// real data size.
													if (current->StartingVcn == 0) {
														state.hasSize = true;
														state.size = current->DataSize;
													}
												} else {
													state.hasSize = true;
													state.size = current->ValueLength;
												}
											}
											break;
									}
								}

								if (state.hasStandardInformation) {
									if (state.hasSize || state.isDirectory) {
										if (state.heldNames != null) {
											for (int index = 0; index < state.heldNames.Count; index++) {
												// spareName ends up holding the last flushed item,
												// which is recycled for the next held name; its
												// fields have already been copied into the
												// FoundFile.
												spareName = state.heldNames[index];
												FoundFile pending = RentFoundFile();
												pending.FileReference = reference;
												pending.ParentReference = spareName.parentReference;
												pending.LastWriteTime = state.standardInformation.LastWriteTime;
												pending.CreationTime = state.standardInformation.CreationTime;
												pending.LastAccessTime = state.standardInformation.LastAccessTime;
												if (state.isDirectory) {
													pending.Node = new LinkedEntry();
												} else {
													pending.Node = new FileNode();
												}
												pending.Node.tree = tree;
												pending.Node.Name = spareName.name;
												pending.Node.Size = state.size;
												pending.Node.Flags = (EntryFlags) (ushort) ((ushort) state.standardInformation.FileAttributes | (state.isDirectory ? (int) EntryFlags.Directory : 0));
												onEntry(pending);
											}
											state.heldNames.Clear();
										}
									}
								}

								// a finished or empty state is released for reuse; anything else waits for its extension records
								if (state.hasBaseRecord && state.hasStandardInformation && (state.hasSize || state.isDirectory) && state.nameCount >= state.linkCount
										|| !(state.hasBaseRecord || state.hasStandardInformation || state.hasSize || state.isDirectory || state.nameCount > 0)) {
									if (existing) {
										records.SetItem(recordNumber, null);
									}
									spareRecord = state;
								} else if (!existing) {
									records.SetItem(recordNumber, state);
								}
							}
						}
					}
				}
				recordIndex++;
				this.bytesProcessed += recordSize;
			}
		});

		// Names still held after the scan are reported with whatever was gathered; the size stays
		// at its default if no $DATA was seen.
		for (long slot = 0; slot < records.GetCapacity(); slot++) {
			ParseState remaining = records.GetItem(slot);
			if (remaining != null && remaining.heldNames != null) {
				for (int index = 0; index < remaining.heldNames.Count; index++) {
					spareName = remaining.heldNames[index];
					FoundFile found = RentFoundFile();
					found.FileReference = remaining.fileReference;
					found.ParentReference = spareName.parentReference;
					found.LastWriteTime = remaining.standardInformation.LastWriteTime;
					found.CreationTime = remaining.standardInformation.CreationTime;
					found.LastAccessTime = remaining.standardInformation.LastAccessTime;
					if (remaining.isDirectory) {
						found.Node = new LinkedEntry();
					} else {
						found.Node = new FileNode();
					}
					found.Node.tree = tree;
					found.Node.Name = spareName.name;
					found.Node.Size = remaining.size;
					found.Node.Flags = (EntryFlags) (ushort) ((ushort) remaining.standardInformation.FileAttributes | (remaining.isDirectory ? (int) EntryFlags.Directory : 0));
					onEntry(found);
				}
			}
		}
	}

	/// <summary>
	/// Takes a <see cref="FoundFile"/> from the pool, or creates a new one belonging to the pool.
	/// </summary>
	/// <returns>The found-file instance to fill in.</returns>
	private FoundFile RentFoundFile() {
		FoundFile found;
		if (!foundFilePool.TryTake(out found, 0)) {
			found = new FoundFile(foundFilePool);
		}

		return found;
	}

	/// <summary>
	/// Performs fixup on a file record held in a byte array.  Every block of the record ends with a 16-bit marker
	/// whose true value is stored in the fixup array.
	/// </summary>
	/// <param name="data">The bytes of data being double-checked and fixed up.</param>
	/// <param name="offset">The offset of the record in the data.</param>
	/// <param name="length">The number of bytes to sweep.</param>
	/// <returns>True unless a marker did not match the expected value.</returns>
	/// <throws><see cref="InvalidDataException"/> if we attempt to sweep outside the bounds of the data.</throws>
	private unsafe bool FixupBuffer(byte[] data, int offset, int length) {
		if (length < 0) {
			throw new InvalidDataException();
		}
		if ((uint) offset >= data.Length) {
			throw new InvalidDataException();
		}
		if ((uint) (offset + length) > data.Length) {
			throw new InvalidDataException();
		}
		if (length < 8) {
			throw new InvalidDataException();
		}

		bool valid = true;
		fixed (byte* start = &data[offset]) {
			byte* last = start + length - 1;
			ushort* fixups = (ushort*) (start + 4);
			ushort arrayOffset = *fixups++;
			ushort fixupCount = *fixups++;
			if (fixupCount > 0 && (long) arrayOffset + 2L * fixupCount > length) {
				return false;
			}
			fixups = (ushort*) (start + arrayOffset);
			ushort* fixupsEnd = fixups + fixupCount;
			ushort marker = fixupCount > 0 ? *fixups++ : (ushort) 0;
			ushort* check = (ushort*) (start + fixupOffset);
			while (fixups < fixupsEnd && check < last) {
				if (*check == marker) {
					*check = *fixups++;
				} else {
					valid = false;
				}
				check += fixupStride;
			}
		}
		return valid;
	}

	/// <summary>
	/// Performs fixup on a file record in memory.  Every block of the record ends with a 16-bit marker whose true
	/// value is stored in the fixup array; the markers are replaced with their true values.
	/// </summary>
	/// <param name="data">The record being double-checked and fixed up.</param>
	/// <param name="length">The number of bytes to sweep.</param>
	/// <returns>True unless a marker did not match the expected value.</returns>
	private unsafe bool Fixup(byte* data, int length) {
		bool valid = true;
		byte* last = data + length - 1;
		ushort* fixups = (ushort*) (data + 4);
		ushort arrayOffset = *fixups++;
		ushort fixupCount = *fixups++;
		ushort* check = (ushort*) (data + fixupOffset);
		if (fixupCount > 0) {
			// The array must lie inside the record.
			if ((long) arrayOffset + 2L * fixupCount > length) {
				return false;
			}
			fixups = (ushort*) (data + arrayOffset);
			ushort* fixupsEnd = fixups + fixupCount;
			// The first array entry is the marker that every block's last word must hold; the
			// following entries are the true values of those words.
			ushort marker = *fixups++;
			while (check < last) {
				// Fewer entries than blocks marks the record invalid.
				if (fixups >= fixupsEnd) {
					valid = false;
					break;
				}
				// A mismatch marks the record invalid, but the word is still replaced.
				if (*check != marker) {
					valid = false;
				}
				*check = *fixups++;
				check += fixupStride;
			}
		}
		return valid;
	}

	/// <summary>
	/// Walks the attributes of a record and collects the distinct 64-bit values found 16 bytes into each attribute
	/// whose type lies within the given range.
	/// </summary>
	/// <param name="data">A block of data containing the record.</param>
	/// <param name="offset">The offset of the record in the data.</param>
	/// <param name="firstType">The lowest attribute type to collect from.</param>
	/// <param name="lastType">The highest attribute type to collect from; the walk stops past it.</param>
	/// <param name="excluded">A value that is never collected.</param>
	/// <returns>The list of values.</returns>
	private List<long> CollectAttributeValues(byte[] data, int offset, int firstType, int lastType, long excluded) {
		ushort firstAttribute = BitConverter.ToUInt16(data, offset + 20);
		int position = offset + firstAttribute;
		int type = BitConverter.ToInt32(data, position);
		List<long> values = new List<long>();
		while (type != -1 && type <= lastType) {
			ushort length = BitConverter.ToUInt16(data, position + 4);
			if (type >= firstType && type <= lastType) {
				long value = BitConverter.ToInt64(data, position + 16);
				if (value != excluded && !values.Contains(value)) {
					values.Add(value);
				}
			}
			position += length;
			type = BitConverter.ToInt32(data, position);
		}
		return values;
	}

	/// <summary>
	/// Reads data from the MFT data stream, returning the bytes of data.
	/// </summary>
	/// <param name="buffer">The bytes of data.  The size of the array sets the read size.</param>
	/// <returns>The number of bytes read into the array, returning the array as populated.</returns>
	/// <throws><see cref="InvalidDataException"/> if we try reading off the end of the stream.</throws>
	public IEnumerable<int> StreamClusters(byte[] buffer) {
		// in the order of the run list, which is the order of the data
		Extent2[] extents = mftRuns[0].items.ToArray();

		foreach (Extent2 extent in extents) {
			stream.Seek(extent.offset, SeekOrigin.Begin);

			// For example, a 200,000-byte extent read with a 65,536-byte buffer gives three full
			// reads and 3,392 bytes.
			long clusterCount = extent.size / buffer.Length;
			int remainderBytes = (int) (extent.size % buffer.Length);
			for (long clusterIndex = 0; clusterIndex < clusterCount; clusterIndex++) {
				int bytesRead = stream.Read(buffer, 0, buffer.Length);
				if (bytesRead != buffer.Length) {
					throw new InvalidDataException("Expected to read more bytes than were available");
				}
				yield return bytesRead;
			}

			// When the extent divides evenly, this yields a count of zero.
			int remainderRead = stream.Read(buffer, 0, remainderBytes);
			if (remainderRead != remainderBytes) {
				throw new InvalidDataException("Expected to read more bytes than were available");
			}

			yield return remainderRead;
		}
	}

	/// <summary>
	/// Reads the $MFT through its data runs, whole records at a time, handing each filled buffer to a callback.
	/// 
	/// The <paramref name="runs"/> will be updated to contain the next set of data runs, replacing what we are
	/// currently processing; this allows the same code to process extended $MFT runs, as well.
	/// </summary>
	/// <param name="runs">The list of data runs.</param>
	/// <param name="buffer">The buffer to read into.</param>
	/// <param name="onRead">Invoked with the number of bytes in the buffer each time it is filled.</param>
	public void CopyRuns(ref List<RecordBatch> runs, byte[] buffer, Action<int> onRead) {
		long remaining = mftSize;

		List<RecordBatch> pending = runs;
		// Because runs is passed by ref, this empty list replaces the caller's variable, so a
		// callback that adds to that same variable (as ScanRecords does for extension records of
		// the $MFT) fills this list while the current batch is read.
		runs = new List<RecordBatch>();
		int carry = 0;
		while (pending.Count > 0) {
			// Batches are taken in order of their starting byte in the $MFT, so callers that count
			// records (recordIndex in ScanRecords) see them in record-number order.
			pending.Sort(delegate (RecordBatch f, RecordBatch g) {
				return f.start.CompareTo(g.start);
			});

			foreach (Extent2 extent in pending[0].items) {
				stream.Seek(extent.offset, SeekOrigin.Begin);

				// Reads are capped at mftSize, so clusters allocated past the data size are never
				// handed to the callback.
				long extentSize = Math.Min(extent.size, remaining);
				long toRead = extentSize;
				// A record split across two extents: the first part was read into the start of the
				// buffer at the end of the previous extent. This completes it and hands exactly
				// one record over. For example, with 1024-byte records and a carry of 400, another
				// 624 bytes are read.
				if (carry > 0) {
					int missing = recordSize - carry;
					int read = stream.Read(buffer, carry, missing);
					if (read != missing) {
						throw new InvalidDataException("Expected to read more bytes than were available");
					}
					onRead(recordSize);
					toRead -= missing;
					carry = 0;
				}

				long fullBuffers = toRead / buffer.Length;
				int lastSize = unchecked((int) (toRead % buffer.Length));
				// The last read is trimmed to whole records, and the trimmed tail becomes the next
				// carry. For example, toRead 70,000 with a 65,536-byte buffer gives one full
				// buffer and 4,464 bytes; with 1024-byte records that is 4,096 bytes now and 368
				// carried.
				int partial = lastSize % recordSize;
				if (partial > 0) {
					lastSize -= partial;
				}

				// Full buffers always hold whole records because ReadFirstRecord requires the
				// 65,536-byte buffer length to be a multiple of recordSize.
				for (long index = 0; index < fullBuffers; index++) {
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read != buffer.Length) {
						throw new InvalidDataException("Expected to read more bytes than were available");
					}
					onRead(read);
				}

				int lastRead = stream.Read(buffer, 0, lastSize);
				if (lastRead != lastSize) {
					throw new InvalidDataException("Expected to read more bytes than were available");
				}
				onRead(lastRead);

				if (partial > 0) {
					carry = partial;
					int partialRead = stream.Read(buffer, 0, partial);
					if (partialRead != partial) {
						throw new InvalidDataException("Expected to read more bytes than were available");
					}
				}

				remaining -= extentSize;
			}

			// With one batch left, the runs found while reading it become the next pending list;
			// with no new runs both lists end up empty and the loop stops.
			if (pending.Count == 1) {
				pending.Clear();
				ReferenceSwapper.Swap(ref pending, ref runs);
			} else {
				// The finished batch is dropped and any newly found runs join the queue; they are
				// sorted again on the next pass.
				pending.RemoveAt(0);
				pending.AddRange(runs);
				runs.Clear();
			}
		}

		// A shortfall is only logged; the records already delivered stand.
		if (remaining != 0) {
			Logger.Log("Expected to read the entire MFT, but could not find " + remaining);
		}
	}


	/// <summary>
	/// Reads the whole $MFT into pooled buffers and queues each filled buffer for the record parser.
	/// </summary>
	/// <param name="size">The buffer-size to use to read data; sets the largest size of a specific access of memory.</param>
	/// <param name="buffers">The pool of reusable buffers.</param>
	/// <param name="segments">Receives the filled part of every buffer that was read.</param>
	private void ReadRunsToPool(int size, ObjectPool<byte[]> buffers, ObjectPool<ArraySegment<byte>> segments) {
		try {
			Extent2[] extents =
				mftRuns[0].items.ToArray();
			// Extents are read in disk order rather than run-list order, so records reach
			// EnumerateNamedRecords out of $MFT order; nothing there may depend on position.
			Array.Sort(extents, delegate(Extent2 f, Extent2 g) {
				return f.offset.CompareTo(g.offset);
			});

			for (int index = 0; index < extents.Length; index++) {
				Extent2 extent = extents[index];
				stream.Seek(extent.offset, SeekOrigin.Begin);

				long fullBuffers = extent.size / size;
				int lastSize = (int) (extent.size % size);

				byte[] buffer;
				for (long bufferIndex = 0; bufferIndex < fullBuffers; bufferIndex++) {
					if (!buffers.TryTake(out buffer, 0)) {
						buffer = new byte[size];
					}

					int read = stream.Read(buffer, 0, size);
					if (read != size) {
						throw new InvalidDataException("Expected to read more bytes than were available");
					}

					segments.Add(new ArraySegment<byte>(buffer, 0, read));
				}

				if (!buffers.TryTake(out buffer, 0)) {
					buffer = new byte[size];
				}

				int lastRead = stream.Read(buffer, 0, lastSize);
				if (lastRead != lastSize) {
					throw new InvalidDataException("Expected to read more bytes than were available");
				}

				// The tail segment is queued even when it holds zero bytes.
				segments.Add(new ArraySegment<byte>(buffer, 0, lastRead));
			}
		} finally {
			// also after a failed read, so the reader of the segments does not wait for ever
			segments.Complete(true);
		}
	}

	/// <summary>
	/// Writes the raw $MFT data read by this parser to the specified file.
	/// </summary>
	/// <param name="path">The file to write the data to.</param>
	internal void SaveTo(string path) {
		// Any buffer size works here, since StreamClusters writes every byte of each extent in
		// run-list order.
		byte[] buffer = new byte[512];

		using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
			foreach (int count in StreamClusters(buffer)) {
				output.Write(buffer, 0, count);
			}
		}
	}

}
