/*
 * Runs delegates with arguments on worker threads fed from two blocking queues. A single STA
 * background thread serves the high-priority queue, while main-queue workers are made on demand by
 * EnsureWorker, up to a cap. pendingCount is raised on each main-queue submission and lowered by
 * each worker's idle callback, and it decides when another worker is needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using CyvoRo.Utils.FromDotNet35;

public static class WorkerPool2 {
	private static readonly int maxWorkers;
	private static List<WorkerThread> highPriorityWorkers;
	private static BlockingItemPool<Record> highPriorityQueue;
	private static List<WorkerThread> workers;
	private static BlockingItemPool<Record> queue;
	private static IWorkQueue workQueue;
	private static volatile int pendingCount;
	private static object syncRoot;
	static WorkerPool2() {
		// For example, 4 processors give a cap of 160 main workers and a thread pool limit of 400
		// for both worker and completion-port threads.
		maxWorkers = Environment.ProcessorCount*40;
		int threadLimit = Environment.ProcessorCount*100;
		ThreadPool.SetMaxThreads(threadLimit, threadLimit);
		ThreadPool.SetMinThreads(threadLimit, threadLimit);
		highPriorityQueue = new BlockingItemPool<Record>();
		IWorkQueue highPriorityWorkQueue = new WorkQueueAdapter(highPriorityQueue);
		highPriorityWorkers = new List<WorkerThread>();
		for ( int i = 0; i < 1; i++ ) {
			WorkerThread item = new WorkerThread(highPriorityWorkQueue);
			// STA is set before Start, since the apartment state cannot be changed once the thread
			// runs.
			item.GetThread().SetApartmentState(ApartmentState.STA);
			item.GetThread().IsBackground = true;
			item.GetThread().Start();
			highPriorityWorkers.Add(item);
		}
		queue = new BlockingItemPool<Record>();
		workQueue = new WorkQueueAdapter(queue);
		workers = new List<WorkerThread>();
		syncRoot = new object();
	}

	public static void QueueFront(ThreadStart callback) {
		EnqueueFront(callback, new object[0]);
	}

	public static void QueueFrontWithState(ParameterizedThreadStart callback, object state) {
		EnqueueFront(callback, new object[1] {
			state
		});
	}

	public static void QueueBack(ThreadStart callback) {
		EnqueueBack(callback, new object[0]);
	}

	public static void QueueBackWithState(ParameterizedThreadStart callback, object state) {
		EnqueueBack(callback, new object[1] {
			state
		});
	}

	public static void EnqueueFront(Delegate callback, object[] arguments) {
		queue.Push(new Record(callback, arguments));
		EnsureWorker();
	}

	public static void EnqueueBack(Delegate callback, object[] arguments) {
		queue.Enqueue(new Record(callback, arguments));
		EnsureWorker();
	}

	private static void EnsureWorker() {
		Interlocked.Increment(ref pendingCount);
		WorkerThread worker = null;
		lock ( syncRoot ) {
			// Adds a worker only while pending items outnumber workers and the cap allows, so 3
			// pending and 2 workers give a third. The thread starts after the lock is released.
			if ( pendingCount > workers.Count && workers.Count < maxWorkers ) {
				worker = new WorkerThread(workQueue);
				workers.Add(worker);
			}
		}
		if ( worker != null ) {
			worker.SetIdleCallback(OnWorkerIdle);
			worker.GetThread().IsBackground = true;
			worker.GetThread().Start();
		}
	}

	private static void OnWorkerIdle() {
		Interlocked.Decrement(ref pendingCount);
	}

	/// <summary>
	/// High and low calls both feed the single high-priority thread and never start new workers.
	/// </summary>
	public static void EnqueueHigh(Delegate callback, object[] arguments) {
		highPriorityQueue.Push(new Record(callback, arguments));
	}

	public static void EnqueueLow(Delegate callback, object[] arguments) {
		highPriorityQueue.Enqueue(new Record(callback, arguments));
	}
}
