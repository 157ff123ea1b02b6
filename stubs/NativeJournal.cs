// Stand-in for the Windows change journal and the queries of a file by its reference (device
// calls of the operating system). Each volume gets an in-memory journal: a caller appends change
// records together with the file's information, ReadRecords yields the records in order, and the
// queries answer from the last information given for a file reference. Volumes are image files,
// opened through FileOpener.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public static class FileOpener
{
    private static readonly Dictionary<SafeFileHandle, FileStream> volumes = new Dictionary<SafeFileHandle, FileStream>();

    public static SafeFileHandle OpenVolume(string name, bool overlapped)
    {
        FileStream stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        lock (volumes)
        {
            volumes[stream.SafeFileHandle] = stream;
        }
        return stream.SafeFileHandle;
    }

    internal static string GetVolumeName(SafeFileHandle handle)
    {
        lock (volumes)
        {
            return volumes[handle].Name;
        }
    }
}

public static class NativeJournal
{
    internal sealed class FileState
    {
        public NativeFileInfo.FILE_BASIC_INFORMATION Info;
        public long Size;
        public ItemBuffer<FileRef> Links;
    }

    internal sealed class Journal
    {
        public ulong Id;
        public readonly List<Element> Records = new List<Element>();
        public readonly Dictionary<ulong, FileState> Files = new Dictionary<ulong, FileState>();
    }

    private static readonly Dictionary<string, Journal> journals = new Dictionary<string, Journal>();

    internal static Journal GetJournal(string volume)
    {
        lock (journals)
        {
            Journal journal;
            if (!journals.TryGetValue(Path.GetFullPath(volume), out journal))
            {
                journal = new Journal { Id = (ulong)journals.Count + 1 };
                journals.Add(Path.GetFullPath(volume), journal);
            }
            return journal;
        }
    }

    public static void CreateJournal(SafeFileHandle volume, ulong maximumSize, ulong allocationDelta)
    {
        GetJournal(FileOpener.GetVolumeName(volume));
    }

    /// <summary>
    /// Adds a change record and what the file is after it; a deleted file is forgotten.
    /// </summary>
    public static void Append(string volume, Element record, NativeFileInfo.FILE_BASIC_INFORMATION info, long size, ItemBuffer<FileRef> links)
    {
        Journal journal = GetJournal(volume);
        lock (journal)
        {
            if ((record.Record.Reason & DeviceTypes.UsnReason.FILE_DELETE) != 0)
            {
                journal.Files.Remove(record.Record.FileReferenceNumber);
            }
            else
            {
                journal.Files[record.Record.FileReferenceNumber] = new FileState { Info = info, Size = size, Links = links };
            }
            journal.Records.Add(record);
            Monitor.PulseAll(journal);
        }
    }

    /// <summary>
    /// Yields the records from the journal position on, waiting for new ones until the stop
    /// signal turns false.
    /// </summary>
    public static IEnumerable<Element> ReadRecords(string volume, DeviceTypes.JournalData data, StopSignal<bool> running)
    {
        Journal journal = GetJournal(volume);
        int next = (int)data.NextUsn;
        while (running.GetValue())
        {
            Element record = null;
            lock (journal)
            {
                if (next < journal.Records.Count)
                {
                    record = journal.Records[next++];
                }
                else
                {
                    Monitor.Wait(journal, 50);
                }
            }
            if (record != null)
            {
                yield return record;
            }
        }
    }

    internal static FileState GetFile(SafeFileHandle volume, ulong fileReference)
    {
        Journal journal = GetJournal(FileOpener.GetVolumeName(volume));
        lock (journal)
        {
            FileState state;
            if (!journal.Files.TryGetValue(fileReference, out state))
            {
                throw new NativeException(NativeError.FileDeleted);
            }
            return state;
        }
    }
}

public static class DeviceIo
{
    public static DeviceTypes.JournalData QueryStructure(SafeFileHandle volume)
    {
        NativeJournal.Journal journal = NativeJournal.GetJournal(FileOpener.GetVolumeName(volume));
        lock (journal)
        {
            return new DeviceTypes.JournalData { UsnJournalID = journal.Id, NextUsn = journal.Records.Count };
        }
    }
}

public static partial class NativeFileInfo
{
    public static void QueryBasicInfo(SafeFileHandle volume, ulong fileReference, out FILE_BASIC_INFORMATION info)
    {
        info = NativeJournal.GetFile(volume, fileReference).Info;
    }

    public static long QueryStandardInfo(SafeFileHandle volume, ulong fileReference, out FILE_BASIC_INFORMATION info)
    {
        NativeJournal.FileState state = NativeJournal.GetFile(volume, fileReference);
        info = state.Info;
        return state.Size;
    }

    public static void QueryBasicInfoAndLinks(SafeFileHandle volume, ulong fileReference, out FILE_BASIC_INFORMATION info, out ItemBuffer<FileRef> links)
    {
        NativeJournal.FileState state = NativeJournal.GetFile(volume, fileReference);
        info = state.Info;
        links = state.Links;
    }

    public static long QueryStandardInfoAndLinks(SafeFileHandle volume, ulong fileReference, out FILE_BASIC_INFORMATION info, out ItemBuffer<FileRef> links)
    {
        NativeJournal.FileState state = NativeJournal.GetFile(volume, fileReference);
        info = state.Info;
        links = state.Links;
        return state.Size;
    }
}
