using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Keeps an in-memory file/folder index for one NTFS volume: seeded from the MFT scan, then kept
/// current from the change journal on a background thread. Maps 48-bit MFT record numbers to local
/// node IDs, with one extra local ID per additional hard link.
/// </summary>
public sealed class ChangeJournalWatcher : GraphProcessor<FoundFile>
{
	/// <summary>
	/// Indexed by MFT record number (low 48 bits of a file reference); holds the primary local node
	/// ID, with 0 meaning no node assigned yet.
	/// </summary>
	private PagedArray<uint> crfIDs;
	/// <summary>
	/// Per MFT record, the extra local IDs created for hard links beyond the first name; null when
	/// the record has only one indexed name.
	/// </summary>
	private PagedArray<ItemBuffer<uint>> HLinkIDs;
	/// <summary>
	/// Per MFT record, the 16-bit sequence number seen when the slot was claimed. A mismatch means
	/// the record was reused for another file, so the stored IDs belong to a stale entry. 0 marks a
	/// slot never seen.
	/// </summary>
	private PagedArray<ushort> sequenceNumbers;
	private volatile NtfsVolumeReader scanReader;
	private DeviceTypes.JournalData journalData;
	private volatile bool isActive;
	/// <summary>
	/// Local IDs start at 1 because 0 is the "unassigned" marker in crfIDs and HLinkIDs.
	/// </summary>
	private uint nextLocalID = 1u;
	/// <summary>
	/// -1 until the MFT size is known; ReadBounds reports it as both done and total once the scan
	/// reader is gone.
	/// </summary>
	private long parsedBlocks = -1L;
	public ChangeJournalWatcher(ArchiveSource source)
		: base(source)
	{
	}
	/// <summary>
	/// Enables the change journal before scanning so that changes made during the scan stay in the
	/// journal for waitRemoteData. If journal setup fails, the scan still runs, but isActive stays
	/// false and live updates never start.
	/// </summary>
	protected override void BeginLoad(Action<int> completeCallback, Action<FoundFile> makeEntryCallback)
	{
		using (FileStream volHandle = AppServices.GetInstance().OpenVolumeStream(ProcessorName()))
		{
			try
			{
				// Requests a 50 MiB journal (52428800 = 50 * 1048576) that grows in 1 MiB steps.
				NativeJournal.CreateJournal(volHandle.SafeFileHandle, 52428800ul, 1048576ul);
				// The journal ID and USN captured here are where waitRemoteData starts reading.
				// Taking them before the scan means no change is missed between scan and
				// follow-up.
				journalData = DeviceIo.QueryStructure(volHandle.SafeFileHandle);
				isActive = true;
			}
			catch (Exception e)
			{
				Logger.Log("\r\n" + e.ToString());
			}
			scanReader = new NtfsVolumeReader(volHandle, ProcessorName());
			completeCallback.Invoke(scanReader.GetRecordCount());
			// Publishes the total size before scanning, so progress still reads as complete once
			// scanReader is nulled.
			Thread.VolatileWrite(ref parsedBlocks, scanReader.GetDataSize());
			try
			{
				scanReader.ScanRecords(this, makeEntryCallback);
				// Cleared only on success; ReadBounds then falls back to parsedBlocks.
				scanReader = null;
			}
			catch
			{
				// Stops any live-update thread from starting once the scan has failed.
				isActive = false;
				throw;
			}
		}
	}
	/// <summary>
	/// Arrays are sized from the total record count, so every MFT record number from the scan falls
	/// inside their capacity. Resetting nextLocalID keeps IDs dense for a reload.
	/// </summary>
	protected override void Prepare()
	{
		nextLocalID = 1u;
		crfIDs = new PagedArray<uint>(TotalCount());
		HLinkIDs = new PagedArray<ItemBuffer<uint>>(TotalCount());
		sequenceNumbers = new PagedArray<ushort>(TotalCount());
	}
	/// <summary>
	/// Turns one scanned MFT entry into a node, assigning local IDs for it and its parent. Returns
	/// null, after releasing datum, when a sequence number conflicts with one already recorded for
	/// the same record.
	/// </summary>
	protected override FileNode ConvertItem(FoundFile datum)
	{
		if (Logger.IsDetailedLogging())
		{
			Logger.Log(string.Concat(new string[6]
			{
				"MFTRecordID ",
				datum.FileReference.ToString("d"),
				" ParentMFTRecordID ",
				datum.ParentReference.ToString("d"),
				" ",
				datum.Node.Name
			}));
		}
		FileNode node = datum.Node;
		// Low 48 bits are the MFT record number, high 16 bits the sequence number. For example,
		// 0x0005_0000_0000_1234 is record 0x1234 with sequence 5.
		long recordNumber = datum.FileReference & 281474976710655L;
		ushort sequence = (ushort)(datum.FileReference >> 48);
		bool conflict = false;
		// A nonzero stored sequence means this record was already claimed, either by an earlier
		// name (hard link) or as a placeholder parent. Only a differing sequence is a conflict.
		if (sequenceNumbers.GetItem(recordNumber) != 0)
		{
			if (sequenceNumbers.GetItem(recordNumber) != sequence)
			{
				string folderMark;
				if (datum.Node.IsDirectory())
				{
					folderMark = "\\";
				}
				else
				{
					folderMark = "";
				}
				FileNode official = NodeTable().GetItem(crfIDs.GetItem(recordNumber));
				string officialPath;
				if (official != null)
				{
					officialPath = " OfficialFullPath " + official.Name;
				}
				else
				{
					officialPath = " OfficialFullPath NullReferenceError";
				}
				Logger.Log(string.Concat(new string[12]
				{
					"FileRecordReferenceError",
					folderMark,
					" newMFTRecordID ",
					datum.FileReference.ToString("d"),
					" officialMFTRecordID ",
					datum.ParentReference.ToString("d"),
					" ",
					datum.Node.Name,
					" officialSeqNo ",
					sequenceNumbers.GetItem(recordNumber).ToString("d"),
					Environment.NewLine,
					officialPath
				}));
				conflict = true;
			}
		}
		else
		{
			sequenceNumbers.SetItem(recordNumber, sequence);
		}
		long parentRecordNumber = datum.ParentReference & 281474976710655L;
		ushort parentSequence = (ushort)(datum.ParentReference >> 48);
		if (!conflict)
		{
			node.CreatedTime = TimeZoneConverter.ConvertFromTicks(datum.CreationTime);
			node.ModifiedTime = TimeZoneConverter.ConvertFromTicks(datum.LastWriteTime);
			node.AccessedTime = TimeZoneConverter.ConvertFromTicks(datum.LastAccessTime);
		}
		if (conflict)
		{
			datum.Release();
			return null;
		}
		uint index;
		// A directory has exactly one name, so a slot already filled (placeholder from a child
		// seen first) is reused rather than given a new ID. Otherwise children already pointing at
		// it would lose their parent.
		if (node.IsDirectory())
		{
			if (crfIDs.GetItem(recordNumber) == 0u)
			{
				index = nextLocalID++;
				crfIDs.SetItem(recordNumber, index);
			}
			else
			{
				if (Logger.IsDetailedLogging())
				{
					Logger.Log(string.Concat(new string[6]
					{
						"DirectoryAlreadyRegistered MFTRecordID ",
						datum.FileReference.ToString("d"),
						" officialMFTRecordID ",
						datum.ParentReference.ToString("d"),
						" ",
						datum.Node.Name
					}));
				}
				index = crfIDs.GetItem(recordNumber);
			}
		}
		else
		{
			// Each file name gets its own local ID. The first one goes into crfIDs and later ones
			// are hard links recorded in HLinkIDs.
			index = nextLocalID++;
			if (crfIDs.GetItem(recordNumber) == 0u)
			{
				crfIDs.SetItem(recordNumber, index);
			}
			else
			{
				if (HLinkIDs.GetItem(recordNumber) == null)
				{
					HLinkIDs.SetItem(recordNumber, new ItemBuffer<uint>());
				}
				HLinkIDs.GetItem(recordNumber).Add(index);
			}
		}
		uint parentIndex;
		// Parent not seen yet: reserve its ID and sequence now and leave a null table slot. When
		// the parent directory arrives, the directory branch above reuses the reserved ID.
		if (crfIDs.GetItem(parentRecordNumber) == 0u)
		{
			if (Logger.IsDetailedLogging())
			{
				Logger.Log(string.Concat(new string[6]
				{
					"Not Exist Directory MFTRecordID ",
					datum.FileReference.ToString("d"),
					" officialMFTRecordID ",
					datum.ParentReference.ToString("d"),
					" ",
					datum.Node.Name
				}));
			}
			parentIndex = nextLocalID++;
			crfIDs.SetItem(parentRecordNumber, parentIndex);
			sequenceNumbers.SetItem(parentRecordNumber, parentSequence);
			NodeTable().SetItem(parentIndex, null);
		}
		else
		{
			// A parent whose sequence differs from the one recorded means the child points at a
			// reused record, so the child is dropped.
			if (sequenceNumbers.GetItem(parentRecordNumber) != parentSequence)
			{
				string folderMark;
				if (datum.Node.IsDirectory())
				{
					folderMark = "\\";
				}
				else
				{
					folderMark = "";
				}
				FileNode officialParent = NodeTable().GetItem(crfIDs.GetItem(parentRecordNumber));
				string officialParentPath;
				if (officialParent != null)
				{
					officialParentPath = " OfficialParentFullPath " + officialParent.Name;
				}
				else
				{
					officialParentPath = " OfficialParentFullPath NullReferenceError";
				}
				Logger.Log(string.Concat(new string[12]
				{
					"FileRecordReferenceError",
					folderMark,
					" newMFTRecordID ",
					datum.FileReference.ToString("d"),
					" officialMFTRecordID ",
					datum.ParentReference.ToString("d"),
					" ",
					datum.Node.Name,
					" officialParentSeqNo ",
					sequenceNumbers.GetItem(parentRecordNumber).ToString("d"),
					Environment.NewLine,
					officialParentPath
				}));
				datum.Release();
				return null;
			}
			parentIndex = crfIDs.GetItem(parentRecordNumber);
		}
		datum.Release();
		node.Index = index;
		node.ParentIndex = parentIndex;
		// Only the root directory is its own parent; it is named after the volume.
		if (node.Index == node.ParentIndex)
		{
			node.Name = ContextKey();
		}
		return node;
	}
	/// <summary>
	/// Field-by-field node comparison; Size carries the file size.
	/// </summary>
	private bool AreEqual(FileNode source, FileNode target)
	{
		return source.AccessedTime == target.AccessedTime && source.ModifiedTime == target.ModifiedTime && source.Flags == target.Flags && source.CreatedTime == target.CreatedTime && source.GetFolderCount() == target.GetFolderCount() && source.Index == target.Index && source.GetFileCount() == target.GetFileCount() && source.Name == target.Name && source.ParentIndex == target.ParentIndex && source.Size == target.Size;
	}
	protected override Matcher<FileNode> CreateFilter(ArchiveRequest request, SparseArray<FileNode> entries, out bool checkAncestors)
	{
		return RuleBuilder<FileNode>.CreateRule(request, entries, out checkAncestors);
	}
	/// <summary>
	/// Starts journal following only if journal setup succeeded in BeginLoad. The thread is a
	/// background thread so it never keeps the process alive.
	/// </summary>
	protected override void OnFinished()
	{
		if (isActive)
		{
			Thread thread = new Thread(waitRemoteData);
			thread.Name = "UpdateUsnJournalByMemory in " + ProcessorName() + " " + DateTime.Now.ToString();
			thread.IsBackground = true;
			thread.Start();
		}
	}
	/// <summary>
	/// Returns true while the journal is being followed.
	/// </summary>
	public override bool IsDetached()
	{
		return isActive;
	}
	private static string describeRecord(string label, Element liveRecord)
	{
		object[] array = new object[6]
		{
			label,
			liveRecord.Record.FileReferenceNumber.ToString("d"),
			" ",
			liveRecord.Name,
			" ",
			liveRecord.Record.Reason
		};
		return string.Concat(array);
	}
	/// <summary>
	/// Live update loop. It reads journal records until isActive goes false, then applies each one
	/// as a create, a delete, or a change to existing nodes (attributes, size, times, rename, hard
	/// links). Nodes changed while handling a record are collected in list2 and announced together
	/// in the finally block. The loop runs until Dispose or an error sets isActive false; any
	/// exception escaping it ends live updates for good.
	/// </summary>
	private void waitRemoteData()
	{
		try
		{
			// Pending renames: each RENAME_OLD_NAME record stores its node under the full file
			// reference until the matching RENAME_NEW_NAME record arrives.
			ItemBuffer<KeyValuePair<ulong, FileNode>> list = new ItemBuffer<KeyValuePair<ulong, FileNode>>();
			ItemBuffer<FileNode> list2 = new ItemBuffer<FileNode>();
			NameFilter fTree = new NameFilter("recordFileMapAdd");
			using (SafeFileHandle safeFileHandle = FileOpener.OpenVolume(ProcessorName(), true))
			{
				string volLetter = ProcessorName();
				DeviceTypes.JournalData usn_JOURNAL_DATA = journalData;
				// Re-read on every check, so Dispose stops the reader.
				StopSignal<bool> stopSignal = new StopSignal<bool>(() => isActive);
				foreach (Element liveRecord in NativeJournal.ReadRecords(volLetter, usn_JOURNAL_DATA, stopSignal))
				{
					// Controls whether the finally block publishes changes. It is cleared only
					// when the record matched no known node, and set again if refreshing the
					// parent produced anything.
					bool flag = true;
					try
					{
						if (Logger.IsDetailedLogging() && !fTree.Matches(liveRecord.Name))
						{
							object[] array = new object[8]
							{
								"MFTRecordID ",
								liveRecord.Record.FileReferenceNumber.ToString("d"),
								" ParentMFTRecordID ",
								liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
								" ",
								liveRecord.Name,
								" ",
								liveRecord.Record.Reason
							};
							Logger.Log(string.Concat(array));
						}
						long num = (long)liveRecord.Record.FileReferenceNumber & 281474976710655L;
						ushort num2 = (ushort)(liveRecord.Record.FileReferenceNumber >> 48);
						long num3 = (long)liveRecord.Record.ParentFileReferenceNumber & 281474976710655L;
						ushort num4 = (ushort)(liveRecord.Record.ParentFileReferenceNumber >> 48);
						// true means "treat as existing/ignore". Only a FILE_CREATE without
						// FILE_DELETE can make it false, which routes the record to the insert
						// path.
						bool flag2 = true;
						if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_CREATE) == DeviceTypes.UsnReason.FILE_CREATE && (liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == 0)
						{
							if (num < crfIDs.GetCapacity() && crfIDs.GetItem(num) != 0u)
							{
								// The same sequence and a live node means the create was already
								// picked up by the scan, so it is not added twice.
								if (sequenceNumbers.GetItem(num) == num2)
								{
									FileNode data = NodeTable().GetItem(crfIDs.GetItem(num));
									if (data != null && !data.IsDeleted())
									{
										flag2 = true;
									}
									else if (data == null)
									{
										// A folder whose slot a scanned child reserved has no node yet.
										flag2 = false;
									}
								}
								else if (sequenceNumbers.GetItem(num) < num2)
								{
									FileNode data2 = NodeTable().GetItem(crfIDs.GetItem(num));
									if (data2 != null && !data2.IsDeleted())
									{
										flag2 = true;
										string propName = "ItemRecreateWarning {0} {1} {2} {3}";
										object[] array2 = new object[4];
										array2[0] = liveRecord.Record.FileReferenceNumber;
										array2[1] = data2.GetFullPath();
										array2[2] = sequenceNumbers.GetItem(num);
										array2[3] = liveRecord.Name;
										Logger.Log(string.Format(propName, array2));
									}
									else
									{
										flag2 = false;
									}
								}
								else
								{
									flag2 = true;
								}
							}
							else
							{
								// The record is new or beyond the scanned capacity, so it is
								// inserted.
								flag2 = false;
							}
						}
						if (!flag2)
						{
							FileNode eu = null;
							// Claims the slot for this sequence before assigning IDs, so later
							// records with this sequence are accepted.
							sequenceNumbers.SetItem(num, num2);
							if ((liveRecord.Record.FileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
							{
								LinkedEntry entry = new LinkedEntry();
								entry.fileCount = 0;
								entry.folderCount = 0;
								eu = entry;
							}
							else
							{
								eu = new FileNode();
							}
							eu.tree = this;
							eu.Name = liveRecord.Name;
							// Only the low 16 bits of the attributes fit in the node flags.
							eu.Flags = (EntryFlags)(ushort)liveRecord.Record.FileAttributes;
							uint num6;
							if (eu.IsDirectory())
							{
								if (crfIDs.GetItem(num) == 0u)
								{
									num6 = nextLocalID++;
									crfIDs.SetItem(num, num6);
								}
								else
								{
									num6 = crfIDs.GetItem(num);
								}
							}
							else
							{
								// A new file always takes a fresh ID, replacing any previous
								// primary ID for this record.
								num6 = nextLocalID++;
								crfIDs.SetItem(num, num6);
							}
							uint num8;
							// An unknown parent gets a reserved ID with no node, as in
							// ConvertItem.
							if (crfIDs.GetItem(num3) == 0u)
							{
								num8 = nextLocalID++;
								crfIDs.SetItem(num3, num8);
							}
							else
							{
								num8 = crfIDs.GetItem(num3);
							}
							eu.Index = num6;
							eu.ParentIndex = num8;
							bool flag3 = false;
							// Times and size are read by file reference first; this works even
							// when the path is not yet resolvable. If that fails, the path-based
							// lookup below is tried.
							try
							{
								NativeFileInfo.FILE_BASIC_INFORMATION fILE_BASIC_INFORMATION;
								if (eu.IsDirectory())
								{
									NativeFileInfo.QueryBasicInfo(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION);
								}
								else
								{
									eu.Size = NativeFileInfo.QueryStandardInfo(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION);
								}
								eu.CreatedTime = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION.CreationTime);
								eu.ModifiedTime = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION.LastWriteTime);
								eu.AccessedTime = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION.LastAccessTime);
								flag3 = true;
							}
							catch (NativeException ex)
							{
								// These codes mean the file vanished or cannot be opened by ID;
								// they are expected races and are not logged.
								if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
								}
							}
							catch (Exception ex2)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(ex2.ToString());
							}
							if (!flag3)
							{
								try
								{
									if (eu.IsDirectory())
									{
										DirectoryInfo directoryInfo = new DirectoryInfo(eu.GetFullPath());
										eu.CreatedTime = directoryInfo.CreationTime;
										eu.ModifiedTime = directoryInfo.LastWriteTime;
										eu.AccessedTime = directoryInfo.LastAccessTime;
									}
									else
									{
										FileInfo fileInfo = new FileInfo(eu.GetFullPath());
										eu.CreatedTime = fileInfo.CreationTime;
										eu.ModifiedTime = fileInfo.LastWriteTime;
										eu.AccessedTime = fileInfo.LastAccessTime;
										eu.Size = fileInfo.Length;
									}
								}
								catch (FileNotFoundException)
								{
								}
								catch (Exception ex2)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex2.ToString());
								}
							}
							// Only the root is its own parent, so it takes the volume name.
							if (eu.Index == eu.ParentIndex)
							{
								eu.Name = ContextKey();
							}
							PublishNode(eu);
							list2.Add(eu);
						}
						else if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == DeviceTypes.UsnReason.FILE_DELETE)
						{
							// Deletes are applied only when the sequence matches; this way a
							// delete for an older file in a reused slot leaves the current entry
							// alone. The crfIDs and HLinkIDs slots stay as they are.
							if (num < sequenceNumbers.GetCapacity() && sequenceNumbers.GetItem(num) == num2)
							{
								bool flag4 = false;
								foreach (FileNode item in GetDataList(num))
								{
									if (item != null)
									{
										RemoveNode(item);
										flag4 = true;
									}
								}
								if (!flag4)
								{
									Logger.Log("TargetRecordIDs is EMPTY at deleting item in remote mode.");
								}
							}
						}
						else if (num < crfIDs.GetCapacity() && crfIDs.GetItem(num) != 0u && NodeTable().GetItem(crfIDs.GetItem(num)) != null && sequenceNumbers.GetItem(num) == num2)
						{
							long num9 = 0L;
							ItemBuffer<FileRef> data = null;
							// Size-changing reasons; only these re-read the file size.
							bool flag5 = (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_TRUNCATION) == DeviceTypes.UsnReason.DATA_TRUNCATION || (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_EXTEND) == DeviceTypes.UsnReason.DATA_EXTEND || (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_OVERWRITE) == DeviceTypes.UsnReason.DATA_OVERWRITE;
							// Link-changing records also fetch the file's full list of (parent,
							// name) links.
							bool flag6 = (liveRecord.Record.Reason & DeviceTypes.UsnReason.HARD_LINK_CHANGE) == DeviceTypes.UsnReason.HARD_LINK_CHANGE;
							DateTime dateTime = default(DateTime);
							DateTime dateTime2 = default(DateTime);
							DateTime dateTime3 = default(DateTime);
							bool flag7 = false;
							bool flag8 = false;
							NativeFileInfo.FILE_BASIC_INFORMATION fILE_BASIC_INFORMATION2;
							if (flag5)
							{
								try
								{
									if (flag6)
									{
										num9 = NativeFileInfo.QueryStandardInfoAndLinks(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION2, out data);
									}
									else
									{
										num9 = NativeFileInfo.QueryStandardInfo(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION2);
									}
									flag7 = true;
								}
								catch (NativeException ex3)
								{
									if (ex3.GetErrorCode() != NativeError.InvalidParameter && ex3.GetErrorCode() != NativeError.DeletePending && ex3.GetErrorCode() != NativeError.FileDeleted)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex3.ToString());
									}
									fILE_BASIC_INFORMATION2 = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								catch (Exception e3)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(e3.ToString());
									fILE_BASIC_INFORMATION2 = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								if (!flag7)
								{
									try
									{
										FileNode data2 = getData(num);
										if (data2.IsDirectory())
										{
											DirectoryInfo directoryInfo2 = new DirectoryInfo(data2.GetFullPath());
											dateTime = directoryInfo2.CreationTime;
											dateTime2 = directoryInfo2.LastWriteTime;
											dateTime3 = directoryInfo2.LastAccessTime;
										}
										else
										{
											FileInfo fileInfo2 = new FileInfo(data2.GetFullPath());
											dateTime = fileInfo2.CreationTime;
											dateTime2 = fileInfo2.LastWriteTime;
											dateTime3 = fileInfo2.LastAccessTime;
											num9 = fileInfo2.Length;
										}
										flag8 = true;
									}
									catch (FileNotFoundException)
									{
									}
									catch (Exception e4)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(e4.ToString());
									}
								}
							}
							else
							{
								try
								{
									if (flag6)
									{
										NativeFileInfo.QueryBasicInfoAndLinks(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION2, out data);
									}
									else
									{
										NativeFileInfo.QueryBasicInfo(safeFileHandle, liveRecord.Record.FileReferenceNumber, out fILE_BASIC_INFORMATION2);
									}
									flag7 = true;
								}
								catch (NativeException ex4)
								{
									if (ex4.GetErrorCode() != NativeError.InvalidParameter && ex4.GetErrorCode() != NativeError.DeletePending && ex4.GetErrorCode() != NativeError.FileDeleted)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex4.ToString());
									}
									fILE_BASIC_INFORMATION2 = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								catch (Exception e5)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(e5.ToString());
									fILE_BASIC_INFORMATION2 = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								if (!flag7)
								{
									try
									{
										FileNode data3 = getData(num);
										if (data3.IsDirectory())
										{
											DirectoryInfo directoryInfo3 = new DirectoryInfo(data3.GetFullPath());
											dateTime = directoryInfo3.CreationTime;
											dateTime2 = directoryInfo3.LastWriteTime;
											dateTime3 = directoryInfo3.LastAccessTime;
										}
										else
										{
											FileInfo fileInfo3 = new FileInfo(data3.GetFullPath());
											dateTime = fileInfo3.CreationTime;
											dateTime2 = fileInfo3.LastWriteTime;
											dateTime3 = fileInfo3.LastAccessTime;
										}
										flag8 = true;
									}
									catch (FileNotFoundException)
									{
									}
									catch (Exception e6)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(e6.ToString());
									}
								}
							}
							if (flag7)
							{
								dateTime = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION2.CreationTime);
								dateTime2 = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION2.LastWriteTime);
								dateTime3 = TimeZoneConverter.ConvertFromTicks(fILE_BASIC_INFORMATION2.LastAccessTime);
							}
							if (flag7 || flag8)
							{
								foreach (FileNode eu2 in GetDataList(num))
								{
									if (eu2 != null)
									{
										if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.BASIC_INFO_CHANGE) == DeviceTypes.UsnReason.BASIC_INFO_CHANGE)
										{
											eu2.Flags = (EntryFlags)(ushort)liveRecord.Record.FileAttributes;
										}
										if (flag5)
										{
											// Size changes are passed up as a delta so ancestor
											// folder totals stay consistent. For example, a file
											// going from 100 to 250 bytes adds 150 to each
											// ancestor.
											long offset = num9 - eu2.Size;
											eu2.Size = num9;
											AddWeightToAncestors(eu2, offset);
										}
										eu2.CreatedTime = dateTime;
										eu2.ModifiedTime = dateTime2;
										eu2.AccessedTime = dateTime3;
									}
								}
							}
							// Old-name half of a rename. It is only matched when the old parent is
							// known and current; the node whose parent and name equal the old ones
							// is remembered.
							if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_OLD_NAME) == DeviceTypes.UsnReason.RENAME_OLD_NAME && num3 < crfIDs.GetCapacity() && crfIDs.GetItem(num3) != 0u && NodeTable().GetItem(crfIDs.GetItem(num3)) != null && sequenceNumbers.GetItem(num3) == num4)
							{
								foreach (FileNode eu3 in GetDataList(num))
								{
									if (eu3 != null)
									{
										if (eu3.ParentIndex != crfIDs.GetItem(num3) || eu3.Name != liveRecord.Name)
										{
											continue;
										}
										list.Add(new KeyValuePair<ulong, FileNode>(liveRecord.Record.FileReferenceNumber, eu3));
										break;
									}
									// Reached only for a null entry before a match, because a
									// non-null entry either continues or breaks.
									Logger.Log(describeRecord("RenameTargetWarning ", liveRecord));
								}
							}
							// New-name half of a rename. It applies only if the old half was
							// recorded for the same file reference; it renames the node and moves
							// it under the new parent.
							if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_NEW_NAME) == DeviceTypes.UsnReason.RENAME_NEW_NAME)
							{
								FileNode eu4 = null;
								for (int j = 0; j < list.Count; j++)
								{
									if (list[j].Key == liveRecord.Record.FileReferenceNumber)
									{
										eu4 = list[j].Value;
										list.RemoveAt(j);
										break;
									}
								}
								if (eu4 != null)
								{
									foreach (FileNode eu5 in GetDataList(num))
									{
										if (eu5 == eu4)
										{
											try
											{
												eu5.Name = liveRecord.Name;
												uint num7;
												// A new parent that is unknown or beyond capacity
												// gets a fresh ID with no node, like a placeholder
												// parent.
												if (num3 >= crfIDs.GetCapacity() || crfIDs.GetItem(num3) == 0u)
												{
													Logger.Log("ErrorDetector ParentMFTRecordID " + liveRecord.Record.ParentFileReferenceNumber.ToString("d"));
													num7 = nextLocalID++;
													crfIDs.SetItem(num3, num7);
												}
												else
												{
													num7 = crfIDs.GetItem(num3);
												}
												MoveNode(eu5, num7);
											}
											catch (Exception ex5)
											{
												Logger.Log(ex5.ToString());
											}
											list2.Add(eu5);
											break;
										}
									}
								}
							}
							// Brings the hard links in line with the link list from the file
							// system. It adds nodes for links that are not indexed, then removes
							// nodes whose (parent, name) is no longer in the list. Each affected
							// parent folder is refreshed.
							if (flag6)
							{
								if (flag7)
								{
									if (Logger.IsDetailedLogging())
									{
										for (int k = 0; k < data.Count; k++)
										{
											object[] obj = new object[13]
											{
												"HardLinkEntry ",
												liveRecord.Record.FileReferenceNumber.ToString("d"),
												" ParentMFTRecordID ",
												liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
												" ",
												liveRecord.Name,
												" Name:",
												k,
												" ID:",
												data[k].ParentReference.ToString("d"),
												" ",
												data[k].Name,
												"\r\n"
											};
											Logger.Log(string.Concat(obj));
										}
									}
									for (int l = 0; l < data.Count; l++)
									{
										// Only links whose parent folder is already indexed get a
										// node; others are logged and skipped.
										if (!listContainsHLink(data[l], num))
										{
											long num10 = (long)data[l].ParentReference & 281474976710655L;
											if (num10 < crfIDs.GetCapacity() && crfIDs.GetItem(num10) != 0u && NodeTable().GetItem(crfIDs.GetItem(num10)) != null)
											{
												if (NodeTable().GetItem(crfIDs.GetItem(num)) != null)
												{
													// The new link node copies the primary node's data
													// and changes only name, parent and ID.
													FileNode eu6 = NodeTable().GetItem(crfIDs.GetItem(num)).ShallowCopy();
													eu6.Name = data[l].Name;
													eu6.ParentIndex = crfIDs.GetItem(num10);
													eu6.Index = nextLocalID++;
													ItemBuffer<uint> linkIDs;
													if (num < HLinkIDs.GetCapacity() && HLinkIDs.GetItem(num) != null)
													{
														linkIDs = HLinkIDs.GetItem(num);
													}
													else
													{
														linkIDs = new ItemBuffer<uint>();
														HLinkIDs.SetItem(num, linkIDs);
													}
													linkIDs.Add(eu6.Index);
													PublishNode(eu6);
													list2.Add(eu6);
													try
													{
														IEnumerable<FileNode> extendedInfo = GetExtendedInfo(safeFileHandle, data[l].ParentReference);
														list2.AddRange(extendedInfo);
													}
													catch (NativeException ex6)
													{
														if (ex6.GetErrorCode() != NativeError.InvalidParameter && ex6.GetErrorCode() != NativeError.DeletePending && ex6.GetErrorCode() != NativeError.FileDeleted)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(ex6.ToString());
														}
													}
													catch (Win32Exception ex7)
													{
														Logger.Log(describeRecord("MFTRecordID ", liveRecord));
														Logger.Log(ex7.ToString());
													}
													catch (Exception e7)
													{
														Logger.Log(describeRecord("MFTRecordID ", liveRecord));
														Logger.Log(e7.ToString());
													}
												}
												else
												{
													string[] array11 = new string[6]
													{
														"HardLinkCreateError ",
														liveRecord.Record.FileReferenceNumber.ToString("d"),
														" ParentMFTRecordID ",
														liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
														" ",
														liveRecord.Name
													};
													Logger.Log(string.Concat(array11));
												}
											}
											else
											{
												object[] array12 = new object[13]
												{
													"HardLinkSearcherNotAwareOfTheFile ",
													liveRecord.Record.FileReferenceNumber.ToString("d"),
													" ParentMFTRecordID ",
													liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
													" ",
													liveRecord.Name,
													" Name:",
													l,
													" ID:",
													data[l].ParentReference.ToString("d"),
													" ",
													data[l].Name,
													"\r\n"
												};
												Logger.Log(string.Concat(array12));
											}
										}
									}
									ItemBuffer<uint> list3 = null;
									if (num < HLinkIDs.GetCapacity())
									{
										list3 = HLinkIDs.GetItem(num);
										if (list3 != null)
										{
											// Runs backwards so RemoveAt(m) does not shift entries
											// not yet visited.
											for (int m = list3.Count - 1; m >= 0; m--)
											{
												if (list3[m] != 0u)
												{
													if (NodeTable().GetItem(list3[m]) == null)
													{
														object[] array13 = new object[10]
														{
															"FeatureCleaningBugAlert ",
															m,
															" index ",
															list3[m],
															" MFTRecordID ",
															liveRecord.Record.FileReferenceNumber.ToString("d"),
															" ParentMFTRecordID ",
															liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
															" ",
															liveRecord.Name
														};
														Logger.Log(string.Concat(array13));
													}
													else if (!hLinkDataContains(NodeTable().GetItem(list3[m]), data))
													{
														try
														{
															uint num15 = NodeTable().GetItem(list3[m]).ParentIndex;
															ulong qRefrence = GetQRefrenceFromID(num15);
															if (qRefrence != 0ul)
															{
																IEnumerable<FileNode> extendedInfo2 = GetExtendedInfo(safeFileHandle, qRefrence);
																list2.AddRange(extendedInfo2);
															}
														}
														catch (NativeException ex8)
														{
															if (ex8.GetErrorCode() != NativeError.InvalidParameter && ex8.GetErrorCode() != NativeError.DeletePending && ex8.GetErrorCode() != NativeError.FileDeleted)
															{
																Logger.Log(describeRecord("MFTRecordID ", liveRecord));
																Logger.Log(ex8.ToString());
															}
														}
														catch (Win32Exception ex9)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(ex9.ToString());
														}
														catch (Exception e8)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(e8.ToString());
														}
														RemoveNode(NodeTable().GetItem(list3[m]));
														list3.RemoveAt(m);
													}
												}
											}
										}
									}
									// When the primary name itself is gone, the last hard-link ID
									// is promoted to primary. If no other link is left, the slot
									// is cleared to 0.
									if (crfIDs.GetItem(num) != 0u && !hLinkDataContains(NodeTable().GetItem(crfIDs.GetItem(num)), data))
									{
										try
										{
											uint num16 = NodeTable().GetItem(crfIDs.GetItem(num)).ParentIndex;
											ulong qRefrence2 = GetQRefrenceFromID(num16);
											if (qRefrence2 != 0ul)
											{
												IEnumerable<FileNode> extendedInfo3 = GetExtendedInfo(safeFileHandle, qRefrence2);
												list2.AddRange(extendedInfo3);
											}
										}
										catch (NativeException ex10)
										{
											if (ex10.GetErrorCode() != NativeError.InvalidParameter && ex10.GetErrorCode() != NativeError.DeletePending && ex10.GetErrorCode() != NativeError.FileDeleted)
											{
												Logger.Log(describeRecord("MFTRecordID ", liveRecord));
												Logger.Log(ex10.ToString());
											}
										}
										catch (Win32Exception ex11)
										{
											Logger.Log(describeRecord("MFTRecordID ", liveRecord));
											Logger.Log(ex11.ToString());
										}
										catch (Exception e9)
										{
											Logger.Log(describeRecord("MFTRecordID ", liveRecord));
											Logger.Log(e9.ToString());
										}
										RemoveNode(NodeTable().GetItem(crfIDs.GetItem(num)));
										if (list3 == null || list3.Count == 0)
										{
											string[] array20 = new string[6]
											{
												"childClearingWarning ",
												liveRecord.Record.FileReferenceNumber.ToString("d"),
												" ParentMFTRecordID ",
												liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
												" ",
												liveRecord.Name
											};
											Logger.Log(string.Concat(array20));
											crfIDs.SetItem(num, 0u);
										}
										else
										{
											crfIDs.SetItem(num, list3[list3.Count - 1]);
											list3.RemoveAt(list3.Count - 1);
										}
									}
								}
								else
								{
									string[] array14 = new string[6]
									{
										"HLinkDeletingError ",
										liveRecord.Record.FileReferenceNumber.ToString("d"),
										" ParentMFTRecordID ",
										liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
										" ",
										liveRecord.Name
									};
									Logger.Log(string.Concat(array14));
								}
							}
						}
						else
						{
							flag = false;
						}
						// Structural changes also refresh the parent folder's times. If that
						// produced nodes, the record is published even when flag was cleared
						// above.
						if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_CREATE) == DeviceTypes.UsnReason.FILE_CREATE || (liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == DeviceTypes.UsnReason.FILE_DELETE || (liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_OLD_NAME) == DeviceTypes.UsnReason.RENAME_OLD_NAME || (liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_NEW_NAME) == DeviceTypes.UsnReason.RENAME_NEW_NAME)
						{
							int count = list2.Count;
							try
							{
								IEnumerable<FileNode> extendedInfo4 = GetExtendedInfo(safeFileHandle, liveRecord.Record.ParentFileReferenceNumber);
								list2.AddRange(extendedInfo4);
							}
							catch (NativeException ex12)
							{
								if (ex12.GetErrorCode() != NativeError.InvalidParameter && ex12.GetErrorCode() != NativeError.DeletePending && ex12.GetErrorCode() != NativeError.FileDeleted)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex12.ToString());
								}
							}
							catch (Win32Exception ex13)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(ex13.ToString());
							}
							catch (Exception e10)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(e10.ToString());
							}
							if (count < list2.Count)
							{
								flag = true;
							}
						}
					}
					finally
					{
						// Publishes all collected nodes, then signals completion, even when
						// processing the record threw.
						if (flag)
						{
							for (int n = 0; n < list2.Count; n++)
							{
								RaiseNodeReady(list2[n]);
							}
							list2.Clear();
							InvokeCompleted();
						}
					}
				}
			}
		}
		catch (Exception ex14)
		{
			isActive = false;
			Logger.Log("KernelOrProcessErrorDetected " + ex14.ToString());
		}
	}
	/// <summary>
	/// Linear scan of crfIDs to turn a local ID back into a full file reference. Returns 0 when no
	/// record holds it. Cost grows with the number of records.
	/// </summary>
	private ulong GetQRefrenceFromID(uint id)
	{
		foreach (KeyValuePair<int, uint> crfID in crfIDs.Enumerate())
		{
			if (crfID.Value == id)
			{
				return (ulong)crfID.Key | ((ulong)sequenceNumbers.GetItem(crfID.Key) << 48);
			}
		}
		return 0ul;
	}
	/// <summary>
	/// Lazy iterator: the query and the time updates run only when the result is enumerated.
	/// Callers enumerate it inside their own try blocks via AddRange. It yields nothing when the
	/// reference is unknown, beyond capacity, or has a stale sequence.
	/// </summary>
	private IEnumerable<FileNode> GetExtendedInfo(SafeFileHandle sfh, ulong pQRefrence)
	{
		long x = (long)pQRefrence & 281474976710655L;
		ushort num = (ushort)(pQRefrence >> 48);
		if (x < crfIDs.GetCapacity() && crfIDs.GetItem(x) != 0u && NodeTable().GetItem(crfIDs.GetItem(x)) != null && sequenceNumbers.GetItem(x) == num)
		{
			NativeFileInfo.FILE_BASIC_INFORMATION fr;
			NativeFileInfo.QueryBasicInfo(sfh, pQRefrence, out fr);
			DateTime creationTime = TimeZoneConverter.ConvertFromTicks(fr.CreationTime);
			DateTime lastWriteTime = TimeZoneConverter.ConvertFromTicks(fr.LastWriteTime);
			DateTime lastAccessTime = TimeZoneConverter.ConvertFromTicks(fr.LastAccessTime);
			foreach (FileNode data in GetDataList(x))
			{
				if (data != null)
				{
					data.CreatedTime = creationTime;
					data.ModifiedTime = lastWriteTime;
					data.AccessedTime = lastAccessTime;
					yield return data;
				}
			}
		}
	}
	/// <summary>
	/// True if some node of the record already sits under the link's parent with the link's name,
	/// and the parent's recorded sequence matches.
	/// </summary>
	private bool listContainsHLink(FileRef link, long recordID)
	{
		long parentID = (long)link.ParentReference & 281474976710655L;
		ushort parentSeqNo = (ushort)(link.ParentReference >> 48);
		if (parentID < crfIDs.GetCapacity() && crfIDs.GetItem(parentID) != 0u && NodeTable().GetItem(crfIDs.GetItem(parentID)) != null)
		{
			foreach (FileNode item in GetDataList(recordID))
			{
				if (item != null && item.ParentIndex == crfIDs.GetItem(parentID) && item.Name == link.Name && sequenceNumbers.GetItem(parentID) == parentSeqNo)
				{
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// True if the node's (parent, name) appears among the given links with a matching parent
	/// sequence.
	/// </summary>
	private bool hLinkDataContains(FileNode target, ItemBuffer<FileRef> hLinksData)
	{
		if (target == null)
		{
			Logger.Log("hLinkDataContains target is null");
		}
		for (int i = 0; i < hLinksData.Count; i++)
		{
			long parentID = (long)hLinksData[i].ParentReference & 281474976710655L;
			ushort parentSeqNo = (ushort)(hLinksData[i].ParentReference >> 48);
			if (crfIDs == null)
			{
				Logger.Log("hLinkDataContains error at " + target.Name);
				Logger.Log("crfIDs is null");
			}
			if (hLinksData == null)
			{
				Logger.Log("hLinkDataContains error at " + target.Name);
				Logger.Log("hLinksData is null");
			}
			if (sequenceNumbers == null)
			{
				Logger.Log("hLinkDataContains error at " + target.Name);
				Logger.Log("sequenceNumbers is null");
			}
			if (parentID < crfIDs.GetCapacity() && target.ParentIndex == crfIDs.GetItem(parentID) && target.Name == hLinksData[i].Name && sequenceNumbers.GetItem(parentID) == parentSeqNo)
			{
				return true;
			}
		}
		return false;
	}
	private static T firstOrDefault<T>(IEnumerable<T> items)
	{
		foreach (T item in items)
		{
			return item;
		}
		return default(T);
	}
	private FileNode getData(long recordID)
	{
		return firstOrDefault<FileNode>(GetDataList(recordID));
	}
	/// <summary>
	/// Yields the primary node first, then the hard-link nodes. Entries can be null when a table
	/// slot holds a placeholder, so callers check for null.
	/// </summary>
	private IEnumerable<FileNode> GetDataList(long recordID)
	{
		if (crfIDs.GetItem(recordID) != 0u)
		{
			yield return NodeTable().GetItem(crfIDs.GetItem(recordID));
		}
		if (recordID < HLinkIDs.GetCapacity())
		{
			ItemBuffer<uint> linkIDs = HLinkIDs.GetItem(recordID);
			if (linkIDs != null)
			{
				for (int i = 0; i < linkIDs.Count; i++)
				{
					if (linkIDs[i] != 0u)
					{
						yield return NodeTable().GetItem(linkIDs[i]);
					}
				}
			}
		}
	}
	/// <summary>
	/// While scanning, reports the reader's progress. Afterwards it reports the full size as both
	/// done and total.
	/// </summary>
	protected override void ReadBounds(out long currentSize, out long totalSize)
	{
		NtfsVolumeReader reader = scanReader;
		if (reader != null)
		{
			totalSize = reader.GetDataSize();
			currentSize = reader.GetBytesProcessed();
			return;
		}
		currentSize = parsedBlocks;
		totalSize = parsedBlocks;
	}
	/// <summary>
	/// Only stops the journal loop; the thread leaves at its next stop check.
	/// </summary>
	public override void Dispose()
	{
		isActive = false;
	}
}
