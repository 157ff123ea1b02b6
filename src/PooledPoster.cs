/*
 * Posts a four-argument action to WorkerPool using work items reused from a pool kept per closed
 * generic type. Post fills an item and enqueues it, and Recycle clears it and gives it back.
 */
using System;
using CyvoRo.Utils.FromDotNet35;

public static class PooledPoster<T0, T1, T2, T3> {
	private static IdPool<FourArgWorkItem<T0, T1, T2, T3>> pool;
	private static System.Action<WorkItem> recycleAction;

    static PooledPoster() {
		pool = new IdPool<FourArgWorkItem<T0, T1, T2, T3>>();
		recycleAction = Recycle;
	}

	public static void Post(FourArgAction<T0, T1, T2, T3> action, T0 arg0, T1 arg1, T2 arg2, T3 arg3) {
		FourArgWorkItem<T0, T1, T2, T3> item;
		if ( !pool.eoc(out item, 0) ) {
			item = new FourArgWorkItem<T0, T1, T2, T3>();
			// Only newly built items get the shared recycle delegate, since pooled ones already
			// carry it.
			item.akt(recycleAction);
		}
		item.fad(action);
		item.faf(arg0);
		item.fah(arg1);
		item.faj(arg2);
		item.fal(arg3);
		WorkerPool.Enqueue(item);
	}

	private static void Recycle(WorkItem workItem) {
		FourArgWorkItem<T0, T1, T2, T3> item = (FourArgWorkItem<T0, T1, T2, T3>)workItem;
		item.fad(null);
		item.faf(default(T0));
		item.fah(default(T1));
		item.faj(default(T2));
		item.fal(default(T3));
		pool.eob(item);
	}
}
