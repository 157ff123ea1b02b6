using System;
using System.IO;

/// <summary>
/// The change journal's data types.
/// </summary>
public static class DeviceTypes
{
    /// <summary>
    /// A journal's identity and the number of its next record, where reading starts.
    /// </summary>
    public struct JournalData
    {
        public ulong UsnJournalID;
        public long NextUsn;
    }

    /// <summary>
    /// One change to one file or folder.
    /// </summary>
    public struct USN_RECORD
    {
        public ulong FileReferenceNumber;
        public ulong ParentFileReferenceNumber;
        public UsnReason Reason;
        public FileAttributes FileAttributes;
    }

    [Flags]
    public enum UsnReason : uint
    {
        DATA_OVERWRITE = 0x00000001,
        DATA_EXTEND = 0x00000002,
        DATA_TRUNCATION = 0x00000004,
        FILE_CREATE = 0x00000100,
        FILE_DELETE = 0x00000200,
        RENAME_OLD_NAME = 0x00001000,
        RENAME_NEW_NAME = 0x00002000,
        BASIC_INFO_CHANGE = 0x00008000,
        HARD_LINK_CHANGE = 0x00010000
    }
}
