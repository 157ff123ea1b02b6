/*
 * Reads fixed-layout records from a byte array by pinning it at an offset and copying the bytes
 * there into a struct through a pointer cast. Each reader first rejects an offset outside the
 * array, then requires a minimum number of bytes after it; only ReadOptionalEntry returns a marker
 * instead of throwing when too few remain.
 */
#pragma warning disable

using System;

public static class StructReader  {
   public static unsafe FileRecordHeader ReadHeaderBlock(byte[] data,int offset)  {
      // Casting to uint turns a negative offset into a large value, so one comparison rejects both
      // negative and past-the-end offsets.
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      if(data.Length-offset<48)throw new ArgumentOutOfRangeException();
      fixed(byte*source=&data[offset]){
         // Dereferencing copies the struct out while the array is pinned, with fields in the
         // machine's byte order.
         return *(FileRecordHeader*)source;
      }
   }
   public static unsafe OptionalEntry ReadOptionalEntry(byte[] data,int offset)  {
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      // A short tail is not an error here: it returns an entry with Value set to -1 as the absent
      // marker.
      if(data.Length-offset<10)return new OptionalEntry{Value=-1};
      fixed(byte*source=&data[offset]){
         return *(OptionalEntry*)source;
      }
   }
   public static unsafe ShortRecord ReadShortRecord(byte[] data,int offset)  {
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      // For a 30-byte array at offset 10, only 20 bytes remain, so this throws.
      if(data.Length-offset<22)throw new ArgumentOutOfRangeException();
      fixed(byte*source=&data[offset]){
         return *(ShortRecord*)source;
      }
   }
   public static unsafe LargeRecord ReadLargeRecord(byte[] data,int offset)  {
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      if(data.Length-offset<56)throw new ArgumentOutOfRangeException();
      fixed(byte*source=&data[offset]){
         return *(LargeRecord*)source;
      }
   }
   public static unsafe ExtendedRecord ReadExtendedRecord(byte[] data,int offset)  {
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      if(data.Length-offset<66)throw new ArgumentOutOfRangeException();
      fixed(byte*source=&data[offset]){
         return *(ExtendedRecord*)source;
      }
   }
   public static unsafe MediumRecord ReadMediumRecord(byte[] data,int offset)  {
      if((uint)offset>=(uint)data.Length)throw new ArgumentOutOfRangeException();
      if(data.Length-offset<36)throw new ArgumentOutOfRangeException();
      fixed(byte*source=&data[offset]){
         return *(MediumRecord*)source;
      }
   }
}
