using System;

/// <summary>
/// A node's file attributes (low bits) and its deleted mark.
/// </summary>
[Flags]
public enum EntryFlags : ushort
{
    Directory = 0x10,
    Deleted = 0x8000
}
