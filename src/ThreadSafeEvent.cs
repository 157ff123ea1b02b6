/*
 * Keeps a lock-protected handler delegate and raises it for a stored sender. It can optionally run
 * the handlers on the thread of an ISynchronizeInvoke target, and optionally without waiting for
 * them. AddHandler, RemoveHandler and Raise hold the lock only to read or replace the combined
 * delegate. Raise invokes a snapshot outside the lock, so handlers added or removed during a raise
 * affect only later raises. Sender, synchronizer and the asynchronous flag are volatile fields
 * that may change between raises.
 */
using System;
using System.ComponentModel;
using System.Threading;

public sealed class ThreadSafeEvent<T> where T : EventArgs
{
    private volatile object sender;
    private volatile ISynchronizeInvoke synchronizer;
    private EventHandler<T> handlers;
    private object syncRoot;
    private volatile bool asynchronous;

    public ThreadSafeEvent() : this(null, null, null, false)
    {
    }

    public ThreadSafeEvent(object sender) : this(sender, null, null, false)
    {
    }

    public ThreadSafeEvent(object sender, EventHandler<T> handlers) : this(sender, handlers, null, false)
    {
    }

    public ThreadSafeEvent(object sender, bool asynchronous) : this(sender, null, null, asynchronous)
    {
    }

    public ThreadSafeEvent(object sender, EventHandler<T> handlers, bool asynchronous) : this(sender, handlers, null, asynchronous)
    {
    }

    /// <summary>
    /// All other constructors forward here, and syncRoot is created only here, so each instance has
    /// its own lock.
    /// </summary>
    public ThreadSafeEvent(object sender, EventHandler<T> handlers, ISynchronizeInvoke synchronizer, bool asynchronous)
    {
        this.sender = sender;
        this.handlers = handlers;
        this.synchronizer = synchronizer;
        this.asynchronous = asynchronous;
        this.syncRoot = new object();
    }

    public ThreadSafeEvent(object sender, ISynchronizeInvoke synchronizer) : this(sender, null, synchronizer, false)
    {
    }

    public ThreadSafeEvent(object sender, ISynchronizeInvoke synchronizer, bool asynchronous) : this(sender, null, synchronizer, asynchronous)
    {
    }

    public void AddHandler(EventHandler<T> handler)
    {
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            this.handlers = (EventHandler<T>) Delegate.Combine(this.handlers, handler);
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
    }

    public void RemoveHandler(EventHandler<T> handler)
    {
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            this.handlers = (EventHandler<T>) Delegate.Remove(this.handlers, handler);
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
    }

    public ISynchronizeInvoke GetSynchronizer() =>
        this.synchronizer;

    public void SetSynchronizer(ISynchronizeInvoke value)
    {
        this.synchronizer = value;
    }

    public object GetSender() =>
        this.sender;

    public void SetSender(object value)
    {
        this.sender = value;
    }

    public bool IsAsynchronous() =>
        this.asynchronous;

    public void SetAsynchronous(bool value)
    {
        this.asynchronous = value;
    }

    public void Raise(T args)
    {
        EventHandler<T> current;
        object syncObject;
        Monitor.Enter(syncObject = this.syncRoot);
        try
        {
            current = this.handlers;
        }
        finally
        {
            Monitor.Exit(syncObject);
        }
        // The snapshot is null when no handlers are attached, and InvokeHandlers then does
        // nothing.
        InvokeHandlers(current, this.GetSender(), args, this.GetSynchronizer(), this.IsAsynchronous());
    }

    /// <summary>
    /// If the synchronizer needs marshalling, the handlers run on its thread; otherwise they run
    /// here.
    /// </summary>
    public static void InvokeHandlers(EventHandler<T> handlers, object sender, T args, ISynchronizeInvoke synchronizer, bool asynchronous)
    {
        if (handlers != null)
        {
            bool invokeHere = false;
            bool handlersCalled = false;
            // With no synchronizer, or one that reports no marshalling is needed, the handlers run
            // on the calling thread.
            if (synchronizer != null)
            {
                try
                {
                    if (synchronizer.InvokeRequired)
                    {
                        if (asynchronous)
                        {
                            // BeginInvoke posts the whole delegate to the target and returns
                            // without waiting.
                            synchronizer.BeginInvoke(handlers, new object[] { sender, args });
                        }
                        else
                        {
                            // The wrapper sets handlersCalled before the handlers run. An
                            // ObjectDisposedException raised after they started is therefore not
                            // caught, and the handlers are not run a second time here.
                            synchronizer.Invoke(new EventHandler<T>((s, e) => { handlersCalled = true; handlers(s, e); }), new object[] { sender, args });
                        }
                    }
                    else
                    {
                        invokeHere = true;
                    }
                }
                catch (ObjectDisposedException) when (!handlersCalled)
                {
                    // If the target was disposed before any handler ran, the handlers fall back to
                    // running on this thread.
                    invokeHere = true;
                }
            }
            else
            {
                invokeHere = true;
            }
            if (invokeHere)
            {
                if (asynchronous)
                {
                    // Asynchronous local calls go through BeginInvokeEach, because BeginInvoke on
                    // a delegate requires a single target.
                    BeginInvokeEach(handlers, sender, args);
                }
                else
                {
                    handlers(sender, args);
                }
            }
        }
    }

    private static void BeginInvokeEach(EventHandler<T> handlers, object sender, T args)
    {
        foreach (EventHandler<T> handler in handlers.GetInvocationList())
        {
            BeginInvokeHandler(handler, sender, args);
        }
    }

    private static void BeginInvokeHandler(EventHandler<T> handler, object sender, T args)
    {
        // Starts the handler asynchronously with no callback, and nothing here waits for it to
        // finish.
        handler.BeginInvoke(sender, args, null, null);
    }
}
