/*
 * Parses one NTFS master file table record from a byte buffer. It checks the FILE signature and
 * the in-use flag, restores the sector-end bytes with ApplyFixups, reads the header fields, and
 * then walks the attributes through RecordReader.ReadAttribute. Clone and WithAttributes copy
 * through the copy constructor.
 */
using System.Collections.Generic;
using System;
using System.IO;
using CyvoRo.Utils;

public sealed class MftRecord
{
    private uint number;
    private ushort sequenceNumber;
    private ushort linkCount;
    private long fileReference;
    private RecordFlags flags;
    private int bytesInUse;
    private ushort attributeOffset;
    private int attributeStart;
    private int attributeEnd;
    private long baseRecordReference;
    private Attribute[] attributes;
    private bool hasAttributeList;

    public MftRecord(MftRecord other)
    {
        number = other.number;
        sequenceNumber = other.sequenceNumber;
        linkCount = other.linkCount;
        fileReference = other.fileReference;
        flags = other.flags;
        bytesInUse = other.bytesInUse;
        attributeOffset = other.attributeOffset;
        attributeStart = other.attributeStart;
        attributeEnd = other.attributeEnd;
        baseRecordReference = other.baseRecordReference;
        // Copies the array reference, so a clone and its source share one attribute array until
        // WithAttributes gives the copy a new one.
        attributes = other.attributes;
        hasAttributeList = other.hasAttributeList;
    }

    public MftRecord(byte[] data, int offset, int length, int sectorSize)
    {
        // Requires the ASCII signature FILE at bytes 0-3 and bit 0 of the flags at byte 22 (in
        // use); any other record ends in InvalidDataException.
        if (data[offset + 0] == (byte)'F' && data[offset + 1] == (byte)'I' && data[offset + 2] == (byte)'L' && data[offset + 3] == (byte)'E' && (data[offset + 22] & 1) == 1) {
            // Until fixups run, the last two bytes of each sector hold the check value, so this
            // must come first; it rewrites the caller's buffer in place.
            ApplyFixups(data, offset, length, sectorSize);
            number = BitConverter.ToUInt32(data, offset + 44);
            sequenceNumber = BitConverter.ToUInt16(data, offset + 16);
            linkCount = BitConverter.ToUInt16(data, offset + 18);
            flags = (RecordFlags)BitConverter.ToUInt16(data, offset + 22);
            bytesInUse = BitConverter.ToInt32(data, offset + 24);
            attributeOffset = BitConverter.ToUInt16(data, offset + 20);
            baseRecordReference = BitConverter.ToInt64(data, offset + 32);
            // Puts the record number in the low bits and the sequence number in the top 16: number
            // 5 with sequence 3 gives 0x0003000000000005.
            fileReference = number | ((long)sequenceNumber << 48);
            // Both bounds are absolute positions in data. attributeStart then serves as the
            // reading cursor, so after construction it holds where reading stopped.
            attributeStart = offset + attributeOffset;
            attributeEnd = offset + bytesInUse;
            List<Attribute> attributeList = new List<Attribute>();
            while (attributeStart < attributeEnd) {
                Attribute attribute = RecordReader.ReadAttribute(data, attributeStart);
                // A null attribute ends the walk early, and the attributes read so far are kept.
                if (attribute == null) {
                    break;
                }

                // Type 32 (0x20) is the NTFS attribute list, so some of this file's attributes
                // live in other records.
                if (attribute.GetAttributeType() == 32) {
                    hasAttributeList = true;
                }
                attributeList.Add(attribute);
                attributeStart += attribute.GetLength();
            }
            attributes = attributeList.ToArray();
            return;
        }

        throw new InvalidDataException(StringTable.Get(-302975441));
    }

    public uint GetNumber()
    {
        return number;
    }

    public ushort GetSequenceNumber()
    {
        return sequenceNumber;
    }

    public long GetFileReference()
    {
        return fileReference;
    }

    internal RecordFlags GetFlags()
    {
        return flags;
    }

    public int GetBytesInUse()
    {
        return bytesInUse;
    }

    public ushort GetAttributeOffset()
    {
        return attributeOffset;
    }

    public ushort GetLinkCount()
    {
        return linkCount;
    }

    public int GetAttributeStart()
    {
        return attributeStart;
    }

    public int GetAttributeEnd()
    {
        return attributeEnd;
    }

    public long GetBaseRecordReference()
    {
        return baseRecordReference;
    }

    public Attribute[] GetAttributes()
    {
        return attributes;
    }

    public bool HasAttributeList()
    {
        return hasAttributeList;
    }

    private bool ApplyFixups(byte[] data, int offset, int length, int sectorSize)
    {
        bool valid = true;
        int end = offset + length;
        // Bytes 4 and 6 give the start and word count of the update sequence array. Its first word
        // is the check value; the words after it are the saved sector-end bytes.
        ushort updateSequenceOffset = BitConverter.ToUInt16(data, offset + 4);
        ushort updateSequenceCount = BitConverter.ToUInt16(data, offset + 6);
        int position = offset + updateSequenceOffset;
        byte checkLow = data[position++];
        byte checkHigh = data[position++];
        // The count is never decremented; the loop stops only when offset reaches offset + length.
        // One saved word is consumed per sector, also for a sector whose check bytes don't match.
        for (; updateSequenceCount > 0 && offset < end; offset += sectorSize) {
            // With sectorSize 512 and length 1024, bytes 510-511 and 1022-1023 are compared with
            // the check value. On a match, they are replaced by the second and third words of the
            // array.
            if (data[offset + sectorSize - 2] == checkLow && data[offset + sectorSize - 1] == checkHigh) {
                data[offset + sectorSize - 2] = data[position++];
                data[offset + sectorSize - 1] = data[position++];
            } else {
                valid = false;
                position += 2;
            }
        }

        return valid;
    }

    public MftRecord Clone()
    {
        return new MftRecord(this);
    }

    public MftRecord WithAttributes(Attribute[] newAttributes)
    {
        MftRecord copy = new MftRecord(this);
        copy.attributes = newAttributes;
        return copy;
    }

    public override string ToString()
    {
        return base.ToString() + StringTable.Get(-302975464) + attributes.Length;
    }
}
