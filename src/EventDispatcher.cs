using System;
using System.ComponentModel;

/// <summary>
/// Represents a concurrent event dispatcher bound to a sender.
/// </summary>
/// <typeparam name="T">The type of the data for the event.</typeparam>
public sealed class EventDispatcher<T> where T : EventArgs
{
    /// <summary>
    /// The sender passed to the event handlers.
    /// </summary>
    private volatile object target;

    /// <summary>
    /// The synchronize invoker to be used when calling event handlers.
    /// </summary>
    private volatile ISynchronizeInvoke synchronizeInvoke;

    /// <summary>
    /// The event handlers to call.
    /// </summary>
    private EventHandler<T> eventHandler;

    /// <summary>
    /// The lock that guards the event handlers.
    /// </summary>
    private readonly object syncLock;

    /// <summary>
    /// Whether the event handlers are called asynchronously.
    /// </summary>
    private volatile bool useAsyncCalling;

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class.
    /// </summary>
    public EventDispatcher() : this(null, null, null, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    public EventDispatcher(object target) : this(target, null, null, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target and event handler.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="eventHandler">The event handler associated with this event.</param>
    public EventDispatcher(object target, EventHandler<T> eventHandler) : this(target, eventHandler, null, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target and synchronize invoker.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="synchronizeInvoke">The synchronize invoker to be used when calling event handlers.</param>
    public EventDispatcher(object target, ISynchronizeInvoke synchronizeInvoke) : this(target, null, synchronizeInvoke, false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target and calling method.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="useAsyncCalling">Whether to call the event handlers asynchronously.</param>
    public EventDispatcher(object target, bool useAsyncCalling) : this(target, null, null, useAsyncCalling)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target, event handler and calling method.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="eventHandler">The event handler associated with this event.</param>
    /// <param name="useAsyncCalling">Whether to call the event handlers asynchronously.</param>
    public EventDispatcher(object target, EventHandler<T> eventHandler, bool useAsyncCalling) : this(target, eventHandler, null, useAsyncCalling)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target, synchronize invoker and calling method.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="synchronizeInvoke">The synchronize invoker to be used when calling event handlers.</param>
    /// <param name="useAsyncCalling">Whether to call the event handlers asynchronously.</param>
    public EventDispatcher(object target, ISynchronizeInvoke synchronizeInvoke, bool useAsyncCalling) : this(target, null, synchronizeInvoke, useAsyncCalling)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EventDispatcher{T}"/> class with the specified target, event handler, synchronizer and calling method.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    /// <param name="eventHandler">The event handler associated with this event.</param>
    /// <param name="synchronizeInvoke">The synchronize invoker to be used when calling event handlers.</param>
    /// <param name="useAsyncCalling">Whether to call the event handlers asynchronously.</param>
    public EventDispatcher(object target, EventHandler<T> eventHandler, ISynchronizeInvoke synchronizeInvoke, bool useAsyncCalling)
    {
        // The sender, synchronizer and async flag are volatile and may be swapped at any time;
        // each raise reads them once and works with those values.
        this.target = target;
        this.eventHandler = eventHandler;
        this.synchronizeInvoke = synchronizeInvoke;
        this.useAsyncCalling = useAsyncCalling;
        syncLock = new object();
    }

    /// <summary>
    /// Adds the specified event handler.
    /// </summary>
    /// <param name="eventHandler">The event handler for the event.</param>
    public void AddHandler(EventHandler<T> eventHandler)
    {
        // Ensure no other thread changes the event handler during this operation.
        lock (syncLock)
        {
            // Delegates are immutable, so combining creates a new delegate; the lock keeps a
            // concurrent add and remove from losing one another's update.
            this.eventHandler += eventHandler;
        }
    }

    /// <summary>
    /// Removes the specified event handler.
    /// </summary>
    /// <param name="eventHandler">The event handler for the event.</param>
    public void RemoveHandler(EventHandler<T> eventHandler)
    {
        // Ensure no other thread changes the event handler during this operation.
        lock (syncLock)
        {
            // Removing a handler that was never added leaves the list unchanged; removing the last
            // one leaves the field null.
            this.eventHandler -= eventHandler;
        }
    }

    /// <summary>
    /// Returns the <see cref="ISynchronizeInvoke"/> that invokes the event handler.
    /// </summary>
    /// <returns>The <see cref="ISynchronizeInvoke"/> used when calling event handlers.</returns>
    public ISynchronizeInvoke GetSynchronizer()
    {
        return synchronizeInvoke;
    }

    /// <summary>
    /// Sets the <see cref="ISynchronizeInvoke"/> that invokes the event handler.
    /// </summary>
    /// <param name="synchronizeInvoke">The synchronize invoker to be used for subsequent calls.</param>
    public void SetSynchronizer(ISynchronizeInvoke synchronizeInvoke)
    {
        this.synchronizeInvoke = synchronizeInvoke;
    }

    /// <summary>
    /// Returns the sender passed to the event handlers.
    /// </summary>
    /// <returns>The sender passed to the event handlers.</returns>
    public object GetSender()
    {
        return target;
    }

    /// <summary>
    /// Sets the sender passed to the event handlers.
    /// </summary>
    /// <param name="target">The sender passed to the event handlers.</param>
    public void SetSender(object target)
    {
        this.target = target;
    }

    /// <summary>
    /// Returns whether the event handlers are called asynchronously.
    /// </summary>
    /// <returns>Whether the event handlers are called asynchronously.</returns>
    public bool IsAsync()
    {
        return useAsyncCalling;
    }

    /// <summary>
    /// Sets whether the event handlers are called asynchronously.
    /// </summary>
    /// <param name="useAsyncCalling">Whether to call the event handlers asynchronously.</param>
    public void SetAsync(bool useAsyncCalling)
    {
        this.useAsyncCalling = useAsyncCalling;
    }

    /// <summary>
    /// Calls the event handlers with the sender and the specified event data.
    /// </summary>
    /// <param name="data">The event data.</param>
    public void Raise(T data)
    {
        object targetObj = GetSender();
        ISynchronizeInvoke syncObj = GetSynchronizer();
        // These three settings are read separately without the lock, so a raise that runs during a
        // change can mix old and new values.
        bool asynchronous = IsAsync();

        EventHandler<T> invokeEventHandler;

        // Ensure no other thread changes the event handler during this operation.
        lock (syncLock)
        {
            // The copy is taken under the lock, so handlers added or removed after this point do
            // not affect this raise.
            invokeEventHandler = eventHandler;
        }

        // Ensure a non-null event handler.
        if (invokeEventHandler != null)
        {
            bool invokeStandard = false;
            bool handlersCalled = false;

            if (syncObj != null)
            {
                try
                {
                    // When the caller is already on the synchronizer's thread, the handlers run
                    // directly rather than being marshalled back onto that same thread.
                    if (syncObj.InvokeRequired)
                    {
                        if (asynchronous)
                        {
                            // Marshalled asynchronous calls go to the synchronizer as one combined
                            // delegate, so all handlers run in a single queued call on its thread.
                            syncObj.BeginInvoke(invokeEventHandler, new[] { targetObj, data });
                        }
                        else
                        {
                            // Invoke blocks until the handlers finish on the synchronizer's
                            // thread, and any exception they throw reaches this caller.
                            syncObj.Invoke(new EventHandler<T>((s, e) => { handlersCalled = true; invokeEventHandler(s, e); }), new[] { targetObj, data });
                        }
                    }
                    else
                    {
                        invokeStandard = true;
                    }
                }
                catch (ObjectDisposedException) when (!handlersCalled)
                {
                    // The synchronizer may already be disposed; the event is then raised directly.
                    invokeStandard = true;
                }
            }
            else
            {
                // Without a synchronizer, the handlers run on the raising thread, or on the thread
                // pool when asynchronous calling is on.
                invokeStandard = true;
            }

            if (invokeStandard)
            {
                if (asynchronous)
                {
                    // Without a synchronizer thread to run them, asynchronous handlers are started
                    // one at a time, because BeginInvoke works only on a delegate with a single
                    // target.
                    CallAsyncEvent(invokeEventHandler, targetObj, data);
                }
                else
                {
                    // A synchronous direct call runs the handlers in order on this thread; an
                    // exception in one stops the rest.
                    invokeEventHandler(targetObj, data);
                }
            }
        }
    }

    /// <summary>
    /// Calls each handler of the specified event handler asynchronously.
    /// </summary>
    /// <param name="invokeEventHandler">The event handler to call.</param>
    /// <param name="targetObj">The sender to use when calling the event handler.</param>
    /// <param name="data">The event data.</param>
    private static void CallAsyncEvent(EventHandler<T> invokeEventHandler, object targetObj, T data)
    {
        // The invocation list is read from the copy taken under the lock, so changes to the
        // handlers do not alter this loop.
        foreach (EventHandler<T> handler in invokeEventHandler.GetInvocationList())
        {
            BeginCallHandler(handler, targetObj, data);
        }
    }

    /// <summary>
    /// Calls the specified event handler asynchronously.
    /// </summary>
    /// <param name="handler">The event handler to call.</param>
    /// <param name="targetObj">The sender to use when calling the delegate.</param>
    /// <param name="data">The event data.</param>
    private static void BeginCallHandler(EventHandler<T> handler, object targetObj, T data)
    {
        // No callback is given and EndInvoke is never called, so the handler's result and any
        // exception it throws are not seen here.
        handler.BeginInvoke(targetObj, data, null, null);
    }
}
