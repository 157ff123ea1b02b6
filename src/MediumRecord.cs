using System.Runtime.InteropServices;

/// <summary>
/// The start of a $STANDARD_INFORMATION attribute value (the part every NTFS version has).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 36)]
public struct MediumRecord {

	/// <summary>
	/// Creation time (FILETIME).
	/// </summary>
	[FieldOffset(0)]
	public long CreationTime;

	/// <summary>
	/// Modification time (FILETIME).
	/// </summary>
	[FieldOffset(8)]
	public long LastWriteTime;

	/// <summary>
	/// Access time (FILETIME).
	/// </summary>
	[FieldOffset(24)]
	public long LastAccessTime;

	/// <summary>
	/// File attributes.
	/// </summary>
	[FieldOffset(32)]
	public uint FileAttributes;

}
