using System.Runtime.InteropServices;

/// <summary>
/// The fixed part of a $FILE_NAME attribute value; the name, in UTF-16, follows it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 66)]
public struct ExtendedRecord {

	/// <summary>
	/// File reference of the parent folder.
	/// </summary>
	[FieldOffset(0)]
	public long ParentReference;

	/// <summary>
	/// Length of the name, in characters.
	/// </summary>
	[FieldOffset(64)]
	public byte NameLength;

	/// <summary>
	/// Namespace of the name: 0 POSIX, 1 Win32, 2 DOS, 3 Win32 and DOS.
	/// </summary>
	[FieldOffset(65)]
	public byte Namespace;

}
