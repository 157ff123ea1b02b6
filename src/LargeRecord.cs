using System.Runtime.InteropServices;

/// <summary>
/// A 56-byte record read by <see cref="StructReader"/>.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 56)]
public struct LargeRecord {
}
