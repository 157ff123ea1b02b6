using System;
using System.Threading;

/// <summary>
/// Runs queued work items one at a time on a dedicated thread, raising completed after every item
/// whether it failed or not, and stopped once the queue wait returns false.
/// </summary>
public sealed class WorkerPump
{
    private Thread worker;
    private IdPool<WorkItem> queue;
    private int timeout;
    private Action<Exception> errorHandlers;
    private Action<WorkItem> completedHandlers;
    private CyvoRo.Utils.FromDotNet35.Action stoppedHandlers;

    public WorkerPump(IdPool<WorkItem> queue, int timeout)
    {
        this.queue = queue;
        this.timeout = timeout;
        // The thread is created here but not started; starting it is the caller's job through the
        // exposed worker.
        this.worker = new Thread(new ThreadStart(() =>
        {
            try
            {
                WorkItem item;
                Action<Exception> onError;
                Action<WorkItem> onCompleted;
                while (this.queue.TryTake(out item, this.timeout))
                {
                    try
                    {
                        item.RunCallback();
                    }
                    catch (Exception ex)
                    {
                        // Handler fields are read into locals before invoking so that a concurrent
                        // add or remove cannot swap them between the null check and the call.
                        onError = this.errorHandlers;
                        if (onError != null)
                        {
                            onError.Invoke(ex);
                        }
                    }
                    finally
                    {
                        // Completion fires in finally, so handlers such as pool release run even
                        // when the callback threw.
                        onCompleted = this.completedHandlers;
                        if (onCompleted != null)
                        {
                            onCompleted.Invoke(item);
                        }
                    }
                }
                // Stopped is raised only when the loop ends normally; an exception escaping the
                // loop goes to the error handlers instead.
                CyvoRo.Utils.FromDotNet35.Action onStopped = this.stoppedHandlers;
                if (onStopped != null)
                {
                    onStopped.Invoke();
                }
            }
            catch (Exception ex)
            {
                Action<Exception> onError = this.errorHandlers;
                if (onError != null)
                {
                    onError.Invoke(ex);
                }
            }
        }));
    }

    public void AddErrorHandler(Action<Exception> handler)
    {
        // Lock-free update: the combined delegate is published only if the field still holds the
        // value it was built from, otherwise the loop retries with the newer value.
        Action<Exception> current = this.errorHandlers;
        Action<Exception> expected;
        do
        {
            expected = current;
            Action<Exception> combined = (Action<Exception>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<Action<Exception>>(ref this.errorHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveErrorHandler(Action<Exception> handler)
    {
        Action<Exception> current = this.errorHandlers;
        Action<Exception> expected;
        do
        {
            expected = current;
            Action<Exception> remaining = (Action<Exception>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<Action<Exception>>(ref this.errorHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public void AddCompletedHandler(Action<WorkItem> handler)
    {
        Action<WorkItem> current = this.completedHandlers;
        Action<WorkItem> expected;
        do
        {
            expected = current;
            Action<WorkItem> combined = (Action<WorkItem>)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<Action<WorkItem>>(ref this.completedHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveCompletedHandler(Action<WorkItem> handler)
    {
        Action<WorkItem> current = this.completedHandlers;
        Action<WorkItem> expected;
        do
        {
            expected = current;
            Action<WorkItem> remaining = (Action<WorkItem>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<Action<WorkItem>>(ref this.completedHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public void AddStoppedHandler(CyvoRo.Utils.FromDotNet35.Action handler)
    {
        CyvoRo.Utils.FromDotNet35.Action current = this.stoppedHandlers;
        CyvoRo.Utils.FromDotNet35.Action expected;
        do
        {
            expected = current;
            CyvoRo.Utils.FromDotNet35.Action combined = (CyvoRo.Utils.FromDotNet35.Action)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange<CyvoRo.Utils.FromDotNet35.Action>(ref this.stoppedHandlers, combined, expected);
        }
        while ((object)current != (object)expected);
    }

    public void RemoveStoppedHandler(CyvoRo.Utils.FromDotNet35.Action handler)
    {
        CyvoRo.Utils.FromDotNet35.Action current = this.stoppedHandlers;
        CyvoRo.Utils.FromDotNet35.Action expected;
        do
        {
            expected = current;
            CyvoRo.Utils.FromDotNet35.Action remaining = (CyvoRo.Utils.FromDotNet35.Action)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange<CyvoRo.Utils.FromDotNet35.Action>(ref this.stoppedHandlers, remaining, expected);
        }
        while ((object)current != (object)expected);
    }

    public Thread GetWorker()
    {
        return this.worker;
    }

    public void SetWorker(Thread value)
    {
        this.worker = value;
    }
}
