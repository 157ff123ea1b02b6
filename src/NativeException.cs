using System;

/// <summary>
/// A failed query of the operating system.
/// </summary>
public sealed class NativeException : Exception
{
    private readonly NativeError errorCode;

    public NativeException(NativeError errorCode)
        : base(errorCode.ToString())
    {
        this.errorCode = errorCode;
    }

    public NativeError GetErrorCode()
    {
        return errorCode;
    }
}
