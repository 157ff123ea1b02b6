using System.Runtime.InteropServices;

/// <summary>
/// A 22-byte record read by <see cref="StructReader"/>.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 22)]
public struct ShortRecord {
}
