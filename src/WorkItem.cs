/// <summary>
/// A queued piece of work that a worker runs.
/// </summary>
public abstract class WorkItem
{
    /// <summary>
    /// Runs the work.
    /// </summary>
    public abstract void RunCallback();
}
