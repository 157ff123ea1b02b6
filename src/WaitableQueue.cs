/*
 * Blocking FIFO queue: a lock guards the Queue, while count tracks the size through Interlocked so
 * callers can check it without the lock. The waiting flag, 0 or 1, lets Enqueue set the
 * AutoResetEvent only after a waiter has registered.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal sealed class WaitableQueue<T>
{
	private volatile int count;

	private int waiting;

	private Queue<T> items = new Queue<T>();

	private AutoResetEvent itemAvailable = new AutoResetEvent(initialState: false);

	public bool HasItems()
	{
		return CurrentCount() > 0;
	}

	public int CurrentCount()
	{
		return Interlocked.CompareExchange(ref count, 0, 0);
	}

	public void Enqueue(T item)
	{
		lock (items)
		{
			items.Enqueue(item);
		}
		int newCount = Interlocked.Increment(ref count);
		if (newCount <= 0)
		{
			Console.WriteLine(StringTable.Get(-302985900), newCount);
		}
		if (Interlocked.CompareExchange(ref waiting, 0, 1) == 1)
		{
			itemAvailable.Set();
		}
	}

	public void WaitForItem()
	{
		if (HasItems())
		{
			return;
		}
		if (Interlocked.CompareExchange(ref waiting, 1, 0) == 1)
		{
			Console.WriteLine(StringTable.Get(-302985918));
		}
		// If items have appeared and this call clears its own flag, no Set is coming, so waiting
		// is skipped. If Enqueue already cleared the flag, its Set is consumed here so the event
		// does not stay signaled.
		if (!HasItems() || Interlocked.CompareExchange(ref waiting, 0, 1) == 0)
		{
			itemAvailable.WaitOne();
		}
		int spins = 0;
		int current;
		while ((current = CurrentCount()) <= 0)
		{
			spins++;
		}
		if (spins > 0)
		{
			Console.WriteLine(StringTable.Get(-302985564), spins, current);
		}
	}

	public T Dequeue()
	{
		T result;
		lock (items)
		{
			result = items.Dequeue();
		}
		int newCount = Interlocked.Decrement(ref count);
		if (newCount < 0)
		{
			Console.WriteLine(StringTable.Get(-302985900), newCount);
		}
		return result;
	}
}
