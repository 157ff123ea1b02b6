using System.Runtime.InteropServices;

/// <summary>
/// The header of an attribute in an NTFS file record, as it lies on disk; the fields from offset 16 on differ
/// between resident and non-resident attributes.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct AttributeHeader {

	/// <summary>
	/// Attribute type; 0xFFFFFFFF ends the list.
	/// </summary>
	[FieldOffset(0)]
	public uint Type;

	/// <summary>
	/// Length of the whole attribute.
	/// </summary>
	[FieldOffset(4)]
	public int Length;

	/// <summary>
	/// Whether the value lies outside the record.
	/// </summary>
	[FieldOffset(8)]
	public bool NonResident;

	/// <summary>
	/// Resident: length of the value.
	/// </summary>
	[FieldOffset(16)]
	public uint ValueLength;

	/// <summary>
	/// Resident: offset of the value from the start of the attribute.
	/// </summary>
	[FieldOffset(20)]
	public ushort ValueOffset;

	/// <summary>
	/// Non-resident: first cluster of the value that these runs describe (starting VCN).
	/// </summary>
	[FieldOffset(16)]
	public long StartingVcn;

	/// <summary>
	/// Non-resident: size of the value in bytes.
	/// </summary>
	[FieldOffset(48)]
	public long DataSize;

}
