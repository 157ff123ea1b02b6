using System;
using CyvoRo.Utils.FromDotNet35;

/// <summary>
/// Posts four-argument work with pooled items to avoid allocating one per call.
/// </summary>
public static class PooledPoster<T0, T1, T2, T3> {
	private static IdPool<FourArgWorkItem<T0, T1, T2, T3>> pool;
	private static System.Action<WorkItem> recycleAction;

    static PooledPoster() {
		pool = new IdPool<FourArgWorkItem<T0, T1, T2, T3>>();
		recycleAction = Recycle;
	}

	public static void Post(FourArgAction<T0, T1, T2, T3> oeInputSource, T0 t0InputSource, T1 t1InputSource, T2 t2InputSource, T3 t3InputSource) {
		FourArgWorkItem<T0, T1, T2, T3> tbOut;
		if ( !pool.eoc(out tbOut, 0) ) {
			tbOut = new FourArgWorkItem<T0, T1, T2, T3>();
			// The recycle callback is attached only when the item is created, and pooled items
			// keep it.
			tbOut.akt(recycleAction);
		}
		tbOut.fad(oeInputSource);
		tbOut.faf(t0InputSource);
		tbOut.fah(t1InputSource);
		tbOut.faj(t2InputSource);
		tbOut.fal(t3InputSource);
		WorkerPool.Enqueue(tbOut);
	}

	/// <summary>
	/// Clears the delegate and arguments before pooling so a pooled item holds no references.
	/// </summary>
	private static void Recycle(WorkItem amIn) {
		FourArgWorkItem<T0, T1, T2, T3> tbVarSource = (FourArgWorkItem<T0, T1, T2, T3>)amIn;
		tbVarSource.fad(null);
		tbVarSource.faf(default(T0));
		tbVarSource.fah(default(T1));
		tbVarSource.faj(default(T2));
		tbVarSource.fal(default(T3));
		pool.eob(tbVarSource);
	}
}
