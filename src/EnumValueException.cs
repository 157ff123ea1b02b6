/*
 * Exception that stores an ErrorKind. Its message joins table strings with the kind formatted
 * twice: once with a table format string and once with plain ToString.
 */
using System;

public sealed class EnumValueException : Exception
{
    private ErrorKind _errorKind;

    public EnumValueException(ErrorKind errorKind)
        : base(string.Concat(StringTable.Get(-302984484), errorKind.ToString(StringTable.Get(-302984497)), StringTable.Get(-302984649), errorKind.ToString()))
    {
        _errorKind = errorKind;
    }

    public ErrorKind GetErrorCode()
    {
        return _errorKind;
    }
}
