/*
 * A spin lock that records its owning thread. Acquire keeps trying to swap in the current thread,
 * sleeping sleepInterval milliseconds between tries, and returns the lock for use in a using
 * block. Dispose releases the lock, and throws if the calling thread is not the owner.
 */
using System;
using System.Threading;

public sealed class ThreadOwnershipLock : IDisposable {
    private int sleepInterval;
    private Thread ownerThread;
    public ThreadOwnershipLock() : this(2) {
    }
    public ThreadOwnershipLock(int sleepInterval) {
        this.sleepInterval = sleepInterval;
    }
    public ThreadOwnershipLock Acquire() {
        // Not reentrant: a second Acquire on the owning thread keeps waiting.
        while (Interlocked.CompareExchange(ref ownerThread, Thread.CurrentThread, null) != null) {
            Thread.Sleep(sleepInterval);
        }
        return this;
    }
    public void Dispose() {
        if (Interlocked.CompareExchange(ref ownerThread, null, Thread.CurrentThread) != Thread.CurrentThread) {
            throw new InvalidOperationException(StringTable.Get(-302988492));
        }
    }
}
