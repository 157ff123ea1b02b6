/*
 * Builds an in-memory tree of an NTFS volume's files from a full record scan, then keeps it
 * current from the volume's change journal. BeginLoad creates and queries the journal and streams
 * every scanned record through ConvertItem. ConvertItem maps each 48-bit record number to a small
 * local ID in crfIDs, checks sequence numbers to drop stale references, and keeps extra IDs for
 * hard links in HLinkIDs. After loading, OnFinished starts a background thread running
 * waitRemoteData, which works on the same shared tables and turns each journal record into a
 * create, delete, attribute, size, rename or hard-link change, then announces the touched nodes.
 * Dispose stops that thread by clearing isActive, which also drives IsDetached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public sealed class ChangeJournalWatcher : GraphProcessor<FoundFile>
{
	/// <summary>
	/// Maps a record number to the local ID of its primary node. 0 means no ID yet, which is why
	/// nextLocalID starts at 1.
	/// </summary>
	private PagedArray<uint> crfIDs;
	/// <summary>
	/// Per record number, the local IDs of further names of the same record (hard links) beyond the
	/// one in crfIDs. It stays null until a second name appears.
	/// </summary>
	private PagedArray<ItemBuffer<uint>> HLinkIDs;
	/// <summary>
	/// Per record number, the sequence number (top 16 bits of a file reference) seen first; 0 means
	/// unseen. A reference whose sequence differs points at a reused record and is rejected or
	/// treated as new.
	/// </summary>
	private PagedArray<ushort> sequenceNumbers;
	/// <summary>
	/// Non-null only while the initial scan runs. It is volatile so that ReadBounds on another
	/// thread sees the change when it is cleared.
	/// </summary>
	private volatile NtfsVolumeReader scanReader;
	/// <summary>
	/// Journal state queried in BeginLoad and handed to NativeJournal.ReadRecords by the live loop.
	/// </summary>
	private DeviceTypes.JournalData journalData;
	/// <summary>
	/// True once the journal was created and queried. It gates the live thread, its stop signal and
	/// IsDetached, and is cleared by Dispose, a failed scan or a fatal error in the live loop.
	/// </summary>
	private volatile bool isActive;
	/// <summary>
	/// Next local ID to hand out, shared by ConvertItem and the live loop. Every new node, reserved
	/// parent and hard-link copy takes the next value.
	/// </summary>
	private uint nextLocalID = 1u;
	/// <summary>
	/// -1 until BeginLoad publishes the volume's data size; ReadBounds reports it once scanReader
	/// is gone.
	/// </summary>
	private long dataSize = -1L;
	public ChangeJournalWatcher(ArchiveSource source)
		: base(source)
	{
	}
	/// <summary>
	/// Opens the volume, tries to set up the journal, then scans all records. A journal failure is
	/// only logged: the scan still runs, but isActive stays false, so no live updates follow. The
	/// record count goes to completeCallback before scanning starts.
	/// </summary>
	protected override void BeginLoad(Action<int> completeCallback, Action<FoundFile> makeEntryCallback)
	{
		using (FileStream volHandle = AppServices.GetInstance().OpenVolumeStream(ProcessorName()))
		{
			try
			{
				NativeJournal.CreateJournal(volHandle.SafeFileHandle, 52428800ul, 1048576ul);
				journalData = DeviceIo.QueryStructure(volHandle.SafeFileHandle);
				isActive = true;
			}
			catch (Exception e)
			{
				Logger.Log("\r\n" + e.ToString());
			}
			// The reader shares the volume stream opened above, so it is only usable inside this
			// using block; the live loop later opens its own handle.
			scanReader = new NtfsVolumeReader(volHandle, ProcessorName());
			completeCallback.Invoke(scanReader.GetRecordCount());
			// Publishes the total size before scanning, so progress still reads as complete once
			// scanReader is nulled.
			Thread.VolatileWrite(ref dataSize, scanReader.GetDataSize());
			try
			{
				scanReader.ScanRecords(this, makeEntryCallback);
				// Cleared only on success; ReadBounds then falls back to dataSize.
				scanReader = null;
			}
			catch
			{
				// A failed scan leaves scanReader set and turns off live updates before the
				// exception propagates; the using block still closes the volume stream.
				isActive = false;
				throw;
			}
		}
	}
	/// <summary>
	/// Resets ID allocation and creates the three per-record arrays with TotalCount() slots.
	/// ConvertItem indexes them by record number, so it relies on this having run.
	/// </summary>
	protected override void Prepare()
	{
		nextLocalID = 1u;
		crfIDs = new PagedArray<uint>(TotalCount());
		HLinkIDs = new PagedArray<ItemBuffer<uint>>(TotalCount());
		sequenceNumbers = new PagedArray<ushort>(TotalCount());
	}
	/// <summary>
	/// Turns one scanned record into a node with a local Index and ParentIndex. It returns null
	/// when its own or its parent's sequence number disagrees with the one already stored for that
	/// record number. Files always get a fresh ID; a directory keeps a single ID and reuses one
	/// that a child reserved earlier.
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
		// The low 48 bits of a file reference are the record number and the high 16 bits the
		// sequence; e.g. 0x0003_0000_0000_002A gives record 42, sequence 3.
		long recordNumber = datum.FileReference & 281474976710655L;
		ushort sequence = (ushort)(datum.FileReference >> 48);
		bool conflict = false;
		// The first sighting of a record stores its sequence. Later sightings must match it;
		// otherwise this entry refers to another use of the same record and is dropped below.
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
				// For the log only: the node already holding this record's ID is named for
				// comparison, or marked when its table slot is still empty.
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
			// datum is released on each exit path, once its fields have been copied out.
			datum.Release();
			return null;
		}
		uint index;
		if (node.IsDirectory())
		{
			// A directory may already own an ID because a child seen earlier reserved it as its
			// parent; reusing it keeps that child's ParentIndex valid.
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
			// Each file name gets its own ID. If the record already has a primary ID, this is
			// another name of it; e.g. record 42 seen as a.txt (ID 7) and then as b.txt (ID 9)
			// gives crfIDs[42]=7 and HLinkIDs[42]=[9].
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
			// A known parent with a different sequence means the parent reference is stale, so the
			// child is dropped.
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
		// A record that is its own parent maps both IDs to the same value; e.g. record 5 with
		// parent 5 gets Index 1 and ParentIndex 1. That node is the root and takes ContextKey() as
		// its name.
		if (node.Index == node.ParentIndex)
		{
			node.Name = ContextKey();
		}
		return node;
	}
	/// <summary>
	/// Field-by-field node comparison.
	/// </summary>
	private bool AreEqual(FileNode source, FileNode target)
	{
		return source.AccessedTime == target.AccessedTime && source.ModifiedTime == target.ModifiedTime && source.Flags == target.Flags && source.CreatedTime == target.CreatedTime && source.GetFolderCount() == target.GetFolderCount() && source.Index == target.Index && source.GetFileCount() == target.GetFileCount() && source.Name == target.Name && source.ParentIndex == target.ParentIndex && source.Size == target.Size;
	}
	/// <summary>
	/// Delegates filter construction for a request to RuleBuilder, which also decides
	/// checkAncestors.
	/// </summary>
	protected override Matcher<FileNode> CreateFilter(ArchiveRequest request, SparseArray<FileNode> entries, out bool checkAncestors)
	{
		return RuleBuilder<FileNode>.CreateRule(request, entries, out checkAncestors);
	}
	/// <summary>
	/// Live updates start only when BeginLoad created the journal. The thread is a background
	/// thread, so it does not keep the process alive, and it ends once isActive goes false.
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
	/// Reports true while live journal updates are possible; it turns false after Dispose or after
	/// the live loop fails.
	/// </summary>
	public override bool IsDetached()
	{
		return isActive;
	}
	/// <summary>
	/// Builds the shared log line: label, full file reference, name and reason flags.
	/// </summary>
	private static string describeRecord(string label, Element liveRecord)
	{
		return string.Concat(new object[6]
		{
			label,
			liveRecord.Record.FileReferenceNumber.ToString("d"),
			" ",
			liveRecord.Name,
			" ",
			liveRecord.Record.Reason
		});
	}
	/// <summary>
	/// Live update loop. It reads journal records until isActive goes false, then applies each one
	/// as a create, a delete, or a change to existing nodes (attributes, size, times, rename, hard
	/// links). Nodes changed while handling a record are collected in changed and announced together
	/// in the finally block. The loop runs until Dispose or an error sets isActive false; any
	/// exception escaping it ends live updates for good.
	/// </summary>
	private void waitRemoteData()
	{
		try
		{
			// Pairs of full file reference and node, stashed by a RENAME_OLD_NAME record until the
			// RENAME_NEW_NAME record with the same reference arrives.
			ItemBuffer<KeyValuePair<ulong, FileNode>> pendingRenames = new ItemBuffer<KeyValuePair<ulong, FileNode>>();
			ItemBuffer<FileNode> changed = new ItemBuffer<FileNode>();
			// Names matching this filter are only left out of detailed logging; they are still
			// processed.
			NameFilter ignoredNames = new NameFilter("recordFileMapAdd");
			using (SafeFileHandle volumeHandle = FileOpener.OpenVolume(ProcessorName(), true))
			{
				// The lambda reads the volatile isActive on each call, so a Dispose on another
				// thread becomes visible to the signal.
				StopSignal<bool> stopSignal = new StopSignal<bool>(() => isActive);
				foreach (Element liveRecord in NativeJournal.ReadRecords(ProcessorName(), journalData, stopSignal))
				{
					// Stays true unless the record concerns an item the tree does not track. It
					// decides whether changed is announced in the finally block.
					bool publish = true;
					try
					{
						if (Logger.IsDetailedLogging() && !ignoredNames.Matches(liveRecord.Name))
						{
							Logger.Log(string.Concat(new object[8]
							{
								"MFTRecordID ",
								liveRecord.Record.FileReferenceNumber.ToString("d"),
								" ParentMFTRecordID ",
								liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
								" ",
								liveRecord.Name,
								" ",
								liveRecord.Record.Reason
							}));
						}
						long recordNumber = (long)liveRecord.Record.FileReferenceNumber & 281474976710655L;
						ushort sequence = (ushort)(liveRecord.Record.FileReferenceNumber >> 48);
						long parentRecordNumber = (long)liveRecord.Record.ParentFileReferenceNumber & 281474976710655L;
						ushort parentSequence = (ushort)(liveRecord.Record.ParentFileReferenceNumber >> 48);
						// Only a create record can set this false, so every other record falls
						// through to the delete or change branches.
						bool alreadyKnown = true;
						if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_CREATE) == DeviceTypes.UsnReason.FILE_CREATE && (liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == 0)
						{
							// Cases for a create. No ID, or a slot out of range, gives a new node.
							// The same sequence gives a new node only when the table slot is still
							// null (reserved). A lower stored sequence gives a new node unless a
							// live node remains, which is only logged. A higher stored sequence is
							// ignored. The same sequence with a deleted node keeps alreadyKnown
							// true, so the record is handled as a change.
							if (recordNumber < crfIDs.GetCapacity() && crfIDs.GetItem(recordNumber) != 0u)
							{
								if (sequenceNumbers.GetItem(recordNumber) == sequence)
								{
									FileNode current = NodeTable().GetItem(crfIDs.GetItem(recordNumber));
									if (current != null && !current.IsDeleted())
									{
										alreadyKnown = true;
									}
									else if (current == null)
									{
										// A folder whose slot a scanned child reserved has no node yet.
										alreadyKnown = false;
									}
								}
								else if (sequenceNumbers.GetItem(recordNumber) < sequence)
								{
									FileNode current = NodeTable().GetItem(crfIDs.GetItem(recordNumber));
									if (current != null && !current.IsDeleted())
									{
										alreadyKnown = true;
										object[] values = new object[4];
										values[0] = liveRecord.Record.FileReferenceNumber;
										values[1] = current.GetFullPath();
										values[2] = sequenceNumbers.GetItem(recordNumber);
										values[3] = liveRecord.Name;
										Logger.Log(string.Format("ItemRecreateWarning {0} {1} {2} {3}", values));
									}
									else
									{
										alreadyKnown = false;
									}
								}
								else
								{
									alreadyKnown = true;
								}
							}
							else
							{
								alreadyKnown = false;
							}
						}
						if (!alreadyKnown)
						{
							FileNode node = null;
							// The new node takes over this record's sequence, overwriting any
							// older one.
							sequenceNumbers.SetItem(recordNumber, sequence);
							if ((liveRecord.Record.FileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
							{
								LinkedEntry entry = new LinkedEntry();
								entry.fileCount = 0;
								entry.folderCount = 0;
								node = entry;
							}
							else
							{
								node = new FileNode();
							}
							node.tree = this;
							node.Name = liveRecord.Name;
							node.Flags = (EntryFlags)(ushort)liveRecord.Record.FileAttributes;
							uint index;
							if (node.IsDirectory())
							{
								if (crfIDs.GetItem(recordNumber) == 0u)
								{
									index = nextLocalID++;
									crfIDs.SetItem(recordNumber, index);
								}
								else
								{
									index = crfIDs.GetItem(recordNumber);
								}
							}
							else
							{
								// A file always takes a new ID and overwrites crfIDs, so unlike
								// ConvertItem it never becomes a hard-link entry here.
								index = nextLocalID++;
								crfIDs.SetItem(recordNumber, index);
							}
							uint parentIndex;
							// An unknown parent only gets an ID here; unlike ConvertItem, no
							// sequence number or null table slot is stored for it.
							if (crfIDs.GetItem(parentRecordNumber) == 0u)
							{
								parentIndex = nextLocalID++;
								crfIDs.SetItem(parentRecordNumber, parentIndex);
							}
							else
							{
								parentIndex = crfIDs.GetItem(parentRecordNumber);
							}
							node.Index = index;
							node.ParentIndex = parentIndex;
							bool queried = false;
							try
							{
								// Queries by file reference on the open volume handle.
								// InvalidParameter, DeletePending and FileDeleted show up when the
								// item is already gone and are not logged; the node is still
								// published with whatever fields were set.
								NativeFileInfo.FILE_BASIC_INFORMATION info;
								if (node.IsDirectory())
								{
									NativeFileInfo.QueryBasicInfo(volumeHandle, liveRecord.Record.FileReferenceNumber, out info);
								}
								else
								{
									node.Size = NativeFileInfo.QueryStandardInfo(volumeHandle, liveRecord.Record.FileReferenceNumber, out info);
								}
								node.CreatedTime = TimeZoneConverter.ConvertFromTicks(info.CreationTime);
								node.ModifiedTime = TimeZoneConverter.ConvertFromTicks(info.LastWriteTime);
								node.AccessedTime = TimeZoneConverter.ConvertFromTicks(info.LastAccessTime);
								queried = true;
							}
							catch (NativeException ex)
							{
								if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
								}
							}
							catch (Exception ex)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(ex.ToString());
							}
							// Falls back to reading by full path; an item that no longer exists is
							// passed over silently.
							if (!queried)
							{
								try
								{
									if (node.IsDirectory())
									{
										DirectoryInfo directoryInfo = new DirectoryInfo(node.GetFullPath());
										node.CreatedTime = directoryInfo.CreationTime;
										node.ModifiedTime = directoryInfo.LastWriteTime;
										node.AccessedTime = directoryInfo.LastAccessTime;
									}
									else
									{
										FileInfo fileInfo = new FileInfo(node.GetFullPath());
										node.CreatedTime = fileInfo.CreationTime;
										node.ModifiedTime = fileInfo.LastWriteTime;
										node.AccessedTime = fileInfo.LastAccessTime;
										node.Size = fileInfo.Length;
									}
								}
								catch (FileNotFoundException)
								{
								}
								catch (Exception ex)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
								}
							}
							if (node.Index == node.ParentIndex)
							{
								node.Name = ContextKey();
							}
							PublishNode(node);
							changed.Add(node);
						}
						else if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == DeviceTypes.UsnReason.FILE_DELETE)
						{
							if (recordNumber < sequenceNumbers.GetCapacity() && sequenceNumbers.GetItem(recordNumber) == sequence)
							{
								bool removed = false;
								foreach (FileNode item in GetDataList(recordNumber))
								{
									if (item != null)
									{
										RemoveNode(item);
										removed = true;
									}
								}
								if (!removed)
								{
									Logger.Log("TargetRecordIDs is EMPTY at deleting item in remote mode.");
								}
							}
						}
						else if (recordNumber < crfIDs.GetCapacity() && crfIDs.GetItem(recordNumber) != 0u && NodeTable().GetItem(crfIDs.GetItem(recordNumber)) != null && sequenceNumbers.GetItem(recordNumber) == sequence)
						{
							long size = 0L;
							ItemBuffer<FileRef> links = null;
							// Any of these three reasons means the data size may have changed, so
							// the query that also returns the size is used.
							bool sizeChanged = (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_TRUNCATION) == DeviceTypes.UsnReason.DATA_TRUNCATION || (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_EXTEND) == DeviceTypes.UsnReason.DATA_EXTEND || (liveRecord.Record.Reason & DeviceTypes.UsnReason.DATA_OVERWRITE) == DeviceTypes.UsnReason.DATA_OVERWRITE;
							bool linksChanged = (liveRecord.Record.Reason & DeviceTypes.UsnReason.HARD_LINK_CHANGE) == DeviceTypes.UsnReason.HARD_LINK_CHANGE;
							DateTime creationTime = default(DateTime);
							DateTime lastWriteTime = default(DateTime);
							DateTime lastAccessTime = default(DateTime);
							bool queried = false;
							bool readByPath = false;
							NativeFileInfo.FILE_BASIC_INFORMATION info;
							if (sizeChanged)
							{
								try
								{
									if (linksChanged)
									{
										size = NativeFileInfo.QueryStandardInfoAndLinks(volumeHandle, liveRecord.Record.FileReferenceNumber, out info, out links);
									}
									else
									{
										size = NativeFileInfo.QueryStandardInfo(volumeHandle, liveRecord.Record.FileReferenceNumber, out info);
									}
									queried = true;
								}
								catch (NativeException ex)
								{
									if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex.ToString());
									}
									info = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								catch (Exception ex)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
									info = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								// The path fallback reads through the record's first node
								// (getData).
								if (!queried)
								{
									try
									{
										FileNode node = getData(recordNumber);
										if (node.IsDirectory())
										{
											DirectoryInfo directoryInfo = new DirectoryInfo(node.GetFullPath());
											creationTime = directoryInfo.CreationTime;
											lastWriteTime = directoryInfo.LastWriteTime;
											lastAccessTime = directoryInfo.LastAccessTime;
										}
										else
										{
											FileInfo fileInfo = new FileInfo(node.GetFullPath());
											creationTime = fileInfo.CreationTime;
											lastWriteTime = fileInfo.LastWriteTime;
											lastAccessTime = fileInfo.LastAccessTime;
											size = fileInfo.Length;
										}
										readByPath = true;
									}
									catch (FileNotFoundException)
									{
									}
									catch (Exception ex)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex.ToString());
									}
								}
							}
							else
							{
								try
								{
									if (linksChanged)
									{
										NativeFileInfo.QueryBasicInfoAndLinks(volumeHandle, liveRecord.Record.FileReferenceNumber, out info, out links);
									}
									else
									{
										NativeFileInfo.QueryBasicInfo(volumeHandle, liveRecord.Record.FileReferenceNumber, out info);
									}
									queried = true;
								}
								catch (NativeException ex)
								{
									if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex.ToString());
									}
									info = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								catch (Exception ex)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
									info = default(NativeFileInfo.FILE_BASIC_INFORMATION);
								}
								if (!queried)
								{
									try
									{
										FileNode node = getData(recordNumber);
										if (node.IsDirectory())
										{
											DirectoryInfo directoryInfo = new DirectoryInfo(node.GetFullPath());
											creationTime = directoryInfo.CreationTime;
											lastWriteTime = directoryInfo.LastWriteTime;
											lastAccessTime = directoryInfo.LastAccessTime;
										}
										else
										{
											FileInfo fileInfo = new FileInfo(node.GetFullPath());
											creationTime = fileInfo.CreationTime;
											lastWriteTime = fileInfo.LastWriteTime;
											lastAccessTime = fileInfo.LastAccessTime;
										}
										readByPath = true;
									}
									catch (FileNotFoundException)
									{
									}
									catch (Exception ex)
									{
										Logger.Log(describeRecord("MFTRecordID ", liveRecord));
										Logger.Log(ex.ToString());
									}
								}
							}
							if (queried)
							{
								creationTime = TimeZoneConverter.ConvertFromTicks(info.CreationTime);
								lastWriteTime = TimeZoneConverter.ConvertFromTicks(info.LastWriteTime);
								lastAccessTime = TimeZoneConverter.ConvertFromTicks(info.LastAccessTime);
							}
							// Results go to every node of the record, since hard-link copies share
							// times and size. A size going from 100 to 250 gives delta 150, and a
							// truncation from 100 to 40 gives -60; delta is passed to
							// AddWeightToAncestors once per node.
							if (queried || readByPath)
							{
								foreach (FileNode node in GetDataList(recordNumber))
								{
									if (node != null)
									{
										if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.BASIC_INFO_CHANGE) == DeviceTypes.UsnReason.BASIC_INFO_CHANGE)
										{
											node.Flags = (EntryFlags)(ushort)liveRecord.Record.FileAttributes;
										}
										if (sizeChanged)
										{
											long delta = size - node.Size;
											node.Size = size;
											AddWeightToAncestors(node, delta);
										}
										node.CreatedTime = creationTime;
										node.ModifiedTime = lastWriteTime;
										node.AccessedTime = lastAccessTime;
									}
								}
							}
							// Stashes the node whose parent and name match this record's old
							// location, and only when that parent is known with a matching
							// sequence. Each null entry met in the list logs RenameTargetWarning.
							if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_OLD_NAME) == DeviceTypes.UsnReason.RENAME_OLD_NAME && parentRecordNumber < crfIDs.GetCapacity() && crfIDs.GetItem(parentRecordNumber) != 0u && NodeTable().GetItem(crfIDs.GetItem(parentRecordNumber)) != null && sequenceNumbers.GetItem(parentRecordNumber) == parentSequence)
							{
								foreach (FileNode node in GetDataList(recordNumber))
								{
									if (node != null)
									{
										if (node.ParentIndex != crfIDs.GetItem(parentRecordNumber) || node.Name != liveRecord.Name)
										{
											continue;
										}
										pendingRenames.Add(new KeyValuePair<ulong, FileNode>(liveRecord.Record.FileReferenceNumber, node));
										break;
									}
									Logger.Log(describeRecord("RenameTargetWarning ", liveRecord));
								}
							}
							// Matches on the full reference, sequence included, and removes the
							// stash entry. A new-name record with no stash entry changes nothing.
							if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_NEW_NAME) == DeviceTypes.UsnReason.RENAME_NEW_NAME)
							{
								FileNode renamed = null;
								for (int j = 0; j < pendingRenames.Count; j++)
								{
									if (pendingRenames[j].Key == liveRecord.Record.FileReferenceNumber)
									{
										renamed = pendingRenames[j].Value;
										pendingRenames.RemoveAt(j);
										break;
									}
								}
								if (renamed != null)
								{
									foreach (FileNode node in GetDataList(recordNumber))
									{
										if (node == renamed)
										{
											try
											{
												node.Name = liveRecord.Name;
												uint parentIndex;
												// An unknown new parent gets a fresh ID so MoveNode
												// has a target, and this is logged as ErrorDetector.
												if (parentRecordNumber >= crfIDs.GetCapacity() || crfIDs.GetItem(parentRecordNumber) == 0u)
												{
													Logger.Log("ErrorDetector ParentMFTRecordID " + liveRecord.Record.ParentFileReferenceNumber.ToString("d"));
													parentIndex = nextLocalID++;
													crfIDs.SetItem(parentRecordNumber, parentIndex);
												}
												else
												{
													parentIndex = crfIDs.GetItem(parentRecordNumber);
												}
												MoveNode(node, parentIndex);
											}
											catch (Exception ex)
											{
												Logger.Log(ex.ToString());
											}
											// Added even if the rename or move threw, so listeners
											// still receive the node.
											changed.Add(node);
											break;
										}
									}
								}
							}
							// Needs queried, since only a successful query filled links. It runs
							// three passes: add names the file system reports that the tree lacks,
							// remove hard-link copies no longer reported, then check the primary
							// node.
							if (linksChanged)
							{
								if (queried)
								{
									if (Logger.IsDetailedLogging())
									{
										for (int k = 0; k < links.Count; k++)
										{
											Logger.Log(string.Concat(new object[13]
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
												links[k].ParentReference.ToString("d"),
												" ",
												links[k].Name,
												"\r\n"
											}));
										}
									}
									for (int l = 0; l < links.Count; l++)
									{
										// A missing name becomes a copy of the primary node with
										// the link's name, its parent's ID and a fresh ID,
										// recorded in HLinkIDs. The parent folder's times are then
										// refreshed.
										if (!listContainsHLink(links[l], recordNumber))
										{
											long linkParentRecordNumber = (long)links[l].ParentReference & 281474976710655L;
											if (linkParentRecordNumber < crfIDs.GetCapacity() && crfIDs.GetItem(linkParentRecordNumber) != 0u && NodeTable().GetItem(crfIDs.GetItem(linkParentRecordNumber)) != null)
											{
												if (NodeTable().GetItem(crfIDs.GetItem(recordNumber)) != null)
												{
													FileNode link = NodeTable().GetItem(crfIDs.GetItem(recordNumber)).ShallowCopy();
													link.Name = links[l].Name;
													link.ParentIndex = crfIDs.GetItem(linkParentRecordNumber);
													link.Index = nextLocalID++;
													ItemBuffer<uint> linkIDs;
													if (recordNumber < HLinkIDs.GetCapacity() && HLinkIDs.GetItem(recordNumber) != null)
													{
														linkIDs = HLinkIDs.GetItem(recordNumber);
													}
													else
													{
														linkIDs = new ItemBuffer<uint>();
														HLinkIDs.SetItem(recordNumber, linkIDs);
													}
													linkIDs.Add(link.Index);
													PublishNode(link);
													changed.Add(link);
													try
													{
														// GetExtendedInfo is lazy, and AddRange enumerates
														// it inside this try, so a failing native query is
														// caught here.
														changed.AddRange(GetExtendedInfo(volumeHandle, links[l].ParentReference));
													}
													catch (NativeException ex)
													{
														if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(ex.ToString());
														}
													}
													catch (Win32Exception ex)
													{
														Logger.Log(describeRecord("MFTRecordID ", liveRecord));
														Logger.Log(ex.ToString());
													}
													catch (Exception ex)
													{
														Logger.Log(describeRecord("MFTRecordID ", liveRecord));
														Logger.Log(ex.ToString());
													}
												}
												else
												{
													Logger.Log(string.Concat(new string[6]
													{
														"HardLinkCreateError ",
														liveRecord.Record.FileReferenceNumber.ToString("d"),
														" ParentMFTRecordID ",
														liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
														" ",
														liveRecord.Name
													}));
												}
											}
											else
											{
												Logger.Log(string.Concat(new object[13]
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
													links[l].ParentReference.ToString("d"),
													" ",
													links[l].Name,
													"\r\n"
												}));
											}
										}
									}
									ItemBuffer<uint> hardLinkIDs = null;
									if (recordNumber < HLinkIDs.GetCapacity())
									{
										hardLinkIDs = HLinkIDs.GetItem(recordNumber);
										if (hardLinkIDs != null)
										{
											// Walks backwards so that RemoveAt(m) does not shift
											// entries still to be visited.
											for (int m = hardLinkIDs.Count - 1; m >= 0; m--)
											{
												if (hardLinkIDs[m] != 0u)
												{
													if (NodeTable().GetItem(hardLinkIDs[m]) == null)
													{
														Logger.Log(string.Concat(new object[10]
														{
															"FeatureCleaningBugAlert ",
															m,
															" index ",
															hardLinkIDs[m],
															" MFTRecordID ",
															liveRecord.Record.FileReferenceNumber.ToString("d"),
															" ParentMFTRecordID ",
															liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
															" ",
															liveRecord.Name
														}));
													}
													else if (!hLinkDataContains(NodeTable().GetItem(hardLinkIDs[m]), links))
													{
														try
														{
															// The old parent's reference is rebuilt from its ID.
															// 0 means the ID has no entry in crfIDs, and the
															// refresh is skipped.
															ulong parentReference = GetQRefrenceFromID(NodeTable().GetItem(hardLinkIDs[m]).ParentIndex);
															if (parentReference != 0ul)
															{
																changed.AddRange(GetExtendedInfo(volumeHandle, parentReference));
															}
														}
														catch (NativeException ex)
														{
															if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
															{
																Logger.Log(describeRecord("MFTRecordID ", liveRecord));
																Logger.Log(ex.ToString());
															}
														}
														catch (Win32Exception ex)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(ex.ToString());
														}
														catch (Exception ex)
														{
															Logger.Log(describeRecord("MFTRecordID ", liveRecord));
															Logger.Log(ex.ToString());
														}
														RemoveNode(NodeTable().GetItem(hardLinkIDs[m]));
														hardLinkIDs.RemoveAt(m);
													}
												}
											}
										}
									}
									// If the primary name is gone, its node is removed and the
									// last hard-link ID takes its place; e.g. crfIDs[r]=7 with
									// HLinkIDs[r]=[9,12] becomes crfIDs[r]=12 with
									// HLinkIDs[r]=[9]. With no hard links left, the slot is
									// cleared to 0.
									if (crfIDs.GetItem(recordNumber) != 0u && !hLinkDataContains(NodeTable().GetItem(crfIDs.GetItem(recordNumber)), links))
									{
										try
										{
											ulong parentReference = GetQRefrenceFromID(NodeTable().GetItem(crfIDs.GetItem(recordNumber)).ParentIndex);
											if (parentReference != 0ul)
											{
												changed.AddRange(GetExtendedInfo(volumeHandle, parentReference));
											}
										}
										catch (NativeException ex)
										{
											if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
											{
												Logger.Log(describeRecord("MFTRecordID ", liveRecord));
												Logger.Log(ex.ToString());
											}
										}
										catch (Win32Exception ex)
										{
											Logger.Log(describeRecord("MFTRecordID ", liveRecord));
											Logger.Log(ex.ToString());
										}
										catch (Exception ex)
										{
											Logger.Log(describeRecord("MFTRecordID ", liveRecord));
											Logger.Log(ex.ToString());
										}
										RemoveNode(NodeTable().GetItem(crfIDs.GetItem(recordNumber)));
										if (hardLinkIDs == null || hardLinkIDs.Count == 0)
										{
											Logger.Log(string.Concat(new string[6]
											{
												"childClearingWarning ",
												liveRecord.Record.FileReferenceNumber.ToString("d"),
												" ParentMFTRecordID ",
												liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
												" ",
												liveRecord.Name
											}));
											crfIDs.SetItem(recordNumber, 0u);
										}
										else
										{
											crfIDs.SetItem(recordNumber, hardLinkIDs[hardLinkIDs.Count - 1]);
											hardLinkIDs.RemoveAt(hardLinkIDs.Count - 1);
										}
									}
								}
								else
								{
									Logger.Log(string.Concat(new string[6]
									{
										"HLinkDeletingError ",
										liveRecord.Record.FileReferenceNumber.ToString("d"),
										" ParentMFTRecordID ",
										liveRecord.Record.ParentFileReferenceNumber.ToString("d"),
										" ",
										liveRecord.Name
									}));
								}
							}
						}
						else
						{
							publish = false;
						}
						// Structural changes also refresh the parent folder's times. If that
						// produced nodes, the record is published even when publish was cleared
						// above.
						if ((liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_CREATE) == DeviceTypes.UsnReason.FILE_CREATE || (liveRecord.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) == DeviceTypes.UsnReason.FILE_DELETE || (liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_OLD_NAME) == DeviceTypes.UsnReason.RENAME_OLD_NAME || (liveRecord.Record.Reason & DeviceTypes.UsnReason.RENAME_NEW_NAME) == DeviceTypes.UsnReason.RENAME_NEW_NAME)
						{
							// Counting before the refresh shows whether the parent lookup added
							// any nodes.
							int count = changed.Count;
							try
							{
								changed.AddRange(GetExtendedInfo(volumeHandle, liveRecord.Record.ParentFileReferenceNumber));
							}
							catch (NativeException ex)
							{
								if (ex.GetErrorCode() != NativeError.InvalidParameter && ex.GetErrorCode() != NativeError.DeletePending && ex.GetErrorCode() != NativeError.FileDeleted)
								{
									Logger.Log(describeRecord("MFTRecordID ", liveRecord));
									Logger.Log(ex.ToString());
								}
							}
							catch (Win32Exception ex)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(ex.ToString());
							}
							catch (Exception ex)
							{
								Logger.Log(describeRecord("MFTRecordID ", liveRecord));
								Logger.Log(ex.ToString());
							}
							if (count < changed.Count)
							{
								publish = true;
							}
						}
					}
					finally
					{
						// Also runs when an exception leaves the record's handling. publish is
						// still true then, so the nodes gathered so far are announced before the
						// outer catch ends the loop.
						if (publish)
						{
							for (int n = 0; n < changed.Count; n++)
							{
								RaiseNodeReady(changed[n]);
							}
							changed.Clear();
							InvokeCompleted();
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Clearing isActive makes IsDetached report false from now on.
			isActive = false;
			Logger.Log("KernelOrProcessErrorDetected " + ex.ToString());
		}
	}
	/// <summary>
	/// Reverse lookup by a linear scan over crfIDs, so IDs held only in HLinkIDs are not found. It
	/// rebuilds the full reference as record | sequence &lt;&lt; 48; e.g. record 42 with sequence 3
	/// gives 0x0003_0000_0000_002A. It returns 0 when no record maps to id.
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
	/// Refreshes the times of every node of a known record with a matching sequence and yields
	/// those nodes. As an iterator, nothing runs, the native query included, until it is
	/// enumerated; an unknown or stale reference yields nothing.
	/// </summary>
	private IEnumerable<FileNode> GetExtendedInfo(SafeFileHandle volumeHandle, ulong reference)
	{
		long recordNumber = (long)reference & 281474976710655L;
		ushort sequence = (ushort)(reference >> 48);
		if (recordNumber < crfIDs.GetCapacity() && crfIDs.GetItem(recordNumber) != 0u && NodeTable().GetItem(crfIDs.GetItem(recordNumber)) != null && sequenceNumbers.GetItem(recordNumber) == sequence)
		{
			NativeFileInfo.FILE_BASIC_INFORMATION info;
			NativeFileInfo.QueryBasicInfo(volumeHandle, reference, out info);
			DateTime creationTime = TimeZoneConverter.ConvertFromTicks(info.CreationTime);
			DateTime lastWriteTime = TimeZoneConverter.ConvertFromTicks(info.LastWriteTime);
			DateTime lastAccessTime = TimeZoneConverter.ConvertFromTicks(info.LastAccessTime);
			foreach (FileNode node in GetDataList(recordNumber))
			{
				if (node != null)
				{
					node.CreatedTime = creationTime;
					node.ModifiedTime = lastWriteTime;
					node.AccessedTime = lastAccessTime;
					yield return node;
				}
			}
		}
	}
	/// <summary>
	/// True when some node of the record already sits under the link's parent with the link's name,
	/// and the parent's stored sequence matches the link's.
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
	/// True when target's ParentIndex and Name equal those of any listed link whose parent sequence
	/// matches; false for an empty list.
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
	/// <summary>
	/// Returns the first element, or default(T) (null for FileNode), consuming only one item.
	/// </summary>
	private static T firstOrDefault<T>(IEnumerable<T> items)
	{
		foreach (T item in items)
		{
			return item;
		}
		return default(T);
	}
	/// <summary>
	/// First node of the record: the primary when crfIDs has an ID, otherwise the first hard-link
	/// entry. It may be null.
	/// </summary>
	private FileNode getData(long recordID)
	{
		return firstOrDefault<FileNode>(GetDataList(recordID));
	}
	/// <summary>
	/// Yields the primary node, then each hard-link node of the record. Zero IDs are skipped, but a
	/// table slot may still be null, so callers check each item.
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
	protected override void ReadBounds(out long currentSize, out long totalSize)
	{
		// Reads the volatile field once into a local, because BeginLoad can null it between the
		// check and the reads. Before BeginLoad publishes dataSize, both bounds come out as -1.
		NtfsVolumeReader reader = scanReader;
		if (reader != null)
		{
			totalSize = reader.GetDataSize();
			currentSize = reader.GetBytesProcessed();
			return;
		}
		currentSize = dataSize;
		totalSize = dataSize;
	}
	public override void Dispose()
	{
		// Only stops live updates: the loop's stop signal sees false and IsDetached reports false.
		// The tables and nodes are left as they are.
		isActive = false;
	}
}
