/*
 * Runs a five-argument action through a static pool of work items, kept separately for each closed
 * generic type. Post reuses an item from pool.eoc or builds one wired to Release, sets the action
 * and arguments, and hands it to WorkerPool. Release resets those fields before pool.eob, so idle
 * pooled items hold no references to earlier actions or arguments.
 */
using System;

public static class PooledDispatcher<T0, T1, T2, T3, T4>
{
	private static IdPool<FiveArgWorkItem<T0, T1, T2, T3, T4>> pool;

	private static Action<WorkItem> releaseAction;

	static PooledDispatcher()
	{
		pool = new IdPool<FiveArgWorkItem<T0, T1, T2, T3, T4>>();
		releaseAction = Release;
	}

	public static void Post(FiveArgAction<T0, T1, T2, T3, T4> action, T0 arg0, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
	{
		if (!pool.eoc(out FiveArgWorkItem<T0, T1, T2, T3, T4> item, 0))
		{
			item = new FiveArgWorkItem<T0, T1, T2, T3, T4>();
			item.akt(releaseAction);
		}
		item.eku(action);
		item.ekw(arg0);
		item.eky(arg1);
		item.ela(arg2);
		item.elc(arg3);
		item.ele(arg4);
		WorkerPool.Enqueue(item);
	}

	private static void Release(WorkItem workItem)
	{
		FiveArgWorkItem<T0, T1, T2, T3, T4> item = (FiveArgWorkItem<T0, T1, T2, T3, T4>)workItem;
		item.eku(null);
		item.ekw(default(T0));
		item.eky(default(T1));
		item.ela(default(T2));
		item.elc(default(T3));
		item.ele(default(T4));
		pool.eob(item);
	}
}
