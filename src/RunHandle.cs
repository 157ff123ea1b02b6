/// <summary>
/// A search run as the host holds it.
/// </summary>
public interface RunHandle
{
    /// <summary>
    /// Starts the run on a worker thread.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the run; a run waiting for entries still being loaded ends too.
    /// </summary>
    void Stop();

    /// <summary>
    /// Takes the next match, waiting up to the given milliseconds (-1 until the run is over);
    /// false once the run is over and every match was taken, or on timeout.
    /// </summary>
    bool TryTakeMatch(out FileNode node, int timeout);
}
