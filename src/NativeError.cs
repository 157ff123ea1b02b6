/// <summary>
/// Why a query by file reference failed.
/// </summary>
public enum NativeError
{
    InvalidParameter,
    DeletePending,
    FileDeleted
}
