using System.Runtime.InteropServices;

/// <summary>
/// The header of an NTFS file record, as it lies on disk.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 48)]
public struct FileRecordHeader {

	/// <summary>
	/// Signature, "FILE".
	/// </summary>
	[FieldOffset(0)]
	public uint Signature;

	/// <summary>
	/// Number of words in the update sequence (fixup) array, the check value included.
	/// </summary>
	[FieldOffset(6)]
	public ushort UpdateSequenceCount;

	/// <summary>
	/// Sequence number of the record.
	/// </summary>
	[FieldOffset(16)]
	public ushort SequenceNumber;

	/// <summary>
	/// Number of hard links.
	/// </summary>
	[FieldOffset(18)]
	public ushort LinkCount;

	/// <summary>
	/// Offset of the first attribute.
	/// </summary>
	[FieldOffset(20)]
	public ushort FirstAttributeOffset;

	/// <summary>
	/// Flags: 1 in use, 2 directory.
	/// </summary>
	[FieldOffset(22)]
	public ushort Flags;

	/// <summary>
	/// Bytes of the record in use.
	/// </summary>
	[FieldOffset(24)]
	public int BytesInUse;

	/// <summary>
	/// Size of the record.
	/// </summary>
	[FieldOffset(28)]
	public int BytesAllocated;

	/// <summary>
	/// File reference of the base record; zero for a base record itself.
	/// </summary>
	[FieldOffset(32)]
	public long BaseRecord;

	/// <summary>
	/// Number of this record.
	/// </summary>
	[FieldOffset(44)]
	public uint RecordNumber;

}
