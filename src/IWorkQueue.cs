/// <summary>
/// Hands a worker its next call, waiting until there is one.
/// </summary>
public interface IWorkQueue
{
    Record Take();
}
