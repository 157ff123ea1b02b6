using System;
using System.Text;

/// <summary>
/// A $FILE_NAME attribute: one name of a file and the folder it is in.
/// </summary>
public sealed class FileNameAttribute : Attribute
{
    private long parentReference;
    private byte nameSpace;
    private string name;

    public FileNameAttribute(byte[] data, int offset)
        : base(data, offset)
    {
        int value = offset + BitConverter.ToUInt16(data, offset + 20);
        parentReference = BitConverter.ToInt64(data, value);
        nameSpace = data[value + 65];
        name = Encoding.Unicode.GetString(data, value + 66, 2 * data[value + 64]);
    }

    /// <summary>
    /// The file reference of the parent folder.
    /// </summary>
    public long GetParentReference()
    {
        return parentReference;
    }

    /// <summary>
    /// The namespace of the name: 0 POSIX, 1 Win32, 2 DOS, 3 Win32 and DOS.
    /// </summary>
    public byte GetNamespace()
    {
        return nameSpace;
    }

    /// <summary>
    /// The name.
    /// </summary>
    public string GetName()
    {
        return name;
    }
}
