using System;
using System.Threading;

/// <summary>
/// A thread that runs the calls of its queue one after another; the thread is not started here.
/// </summary>
public sealed class WorkerThread
{
    private readonly IWorkQueue queue;
    private readonly Thread thread;
    private CyvoRo.Utils.FromDotNet35.Action idle;

    public WorkerThread(IWorkQueue queue)
    {
        this.queue = queue;
        thread = new Thread(Run);
    }

    public Thread GetThread()
    {
        return thread;
    }

    /// <summary>
    /// Sets what is called each time the worker has finished a call.
    /// </summary>
    public void SetIdleCallback(CyvoRo.Utils.FromDotNet35.Action callback)
    {
        idle = callback;
    }

    private void Run()
    {
        for (;;)
        {
            Record record = queue.Take();
            try
            {
                record.Run();
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
            CyvoRo.Utils.FromDotNet35.Action onIdle = idle;
            if (onIdle != null)
            {
                onIdle();
            }
        }
    }
}
