using System.Runtime.InteropServices;

/// <summary>
/// A 10-byte record read by <see cref="StructReader"/>; <see cref="Value"/> is -1 when the data is too short to hold it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 10)]
public struct OptionalEntry {

	[FieldOffset(0)]
	public int Value;

}
