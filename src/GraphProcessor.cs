/*
 * Loads entries from an archive source in two stages and keeps per-folder totals. Start has the
 * subclass's BeginLoad push raw items into a pending pool and report the final count. A worker
 * then drains the pool in ProcessPendingItems, converting each item into a node stored by its
 * index and copying it into the queues of searches still running. Once the pool is drained, those
 * queues are completed, folder sizes and counts are built from every node, and the completion
 * handlers run. ExecuteRun waits for the count and the table, scans what is loaded, then follows
 * its live queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using LegacyAction = CyvoRo.Utils.FromDotNet35.Action;

/// <summary>
/// Base class for processors that load entries and keep the totals of their folders.
/// </summary>
public abstract class GraphProcessor<T> : FileSystem, IDisposable
{
    /// <summary>
    /// Each processor starts with an empty pending pool and an empty queue table; nodes stays null
    /// until ProcessPendingItems creates it from the final count.
    /// </summary>
    public GraphProcessor(ArchiveSource source)
    {
        this.source = source;
        this.name = source.GetName();
        this.contextKey = source.GetContextKey();
        this.pending = new ObjectPool<T>();
        this.indexCompleted = false;
        this.registeredQueues = new SparseArray<ObjectPool<FileNode>>(5L);
        this.queueHandles = new IdPool<int>(100);
    }
    #region Fields

    private string name;

    private string contextKey;

    /// <summary>
    /// All loaded entries, by their index.
    /// </summary>
    private volatile SparseArray<FileNode> nodes;

    /// <summary>
    /// Items that were read but not converted yet.
    /// </summary>
    private volatile ObjectPool<T> pending;

    /// <summary>
    /// Determines whether all pending items are converted. 
    /// </summary>
    private volatile bool indexCompleted;

    /// <summary>
    /// Source the processor was constructed from.
    /// </summary>
    private ArchiveSource source;

    /// <summary>
    /// Set when Start catches an exception; GetBounds then returns a fixed pair instead of asking
    /// ReadBounds.
    /// </summary>
    private volatile bool parseFailed;

    /// <summary>
    /// Queues of running searches that receive newly converted entries.
    /// </summary>
    private volatile SparseArray<ObjectPool<FileNode>> registeredQueues;

    /// <summary>
    /// Handles of released search queues, reused by GetQueueHandle before new numbers are taken.
    /// </summary>
    private IdPool<int> queueHandles;

    /// <summary>
    /// These handler lists change only through the Add/Remove pairs below: FileIndexRetrieved runs
    /// in InvokeCompleted, FileEntryIndexed in RaiseNodeReady and FileParsed at the end of
    /// ProcessPendingItems.
    /// </summary>
    private LegacyAction FileIndexRetrieved;
    private Action<FileNode> FileEntryIndexed;
    private LegacyAction FileParsed;

    /// <summary>
    /// Holds the number of entries. -1 while it is not known yet.
    /// </summary>
    private long totalCount = -1L;

    /// <summary>
    /// Last handle handed out; starting at -1 makes the first new handle 0.
    /// </summary>
    private int currentQueueHandleIndex = -1;
    #endregion

    #region Abstract Methods
    /// <summary>
    /// Must pass each raw item to makeEntryCallback and the final count to completeCallback; Start
    /// marks the pending pool complete as soon as this returns.
    /// </summary>
    protected abstract void BeginLoad(Action<int> completeCallback, Action<T> makeEntryCallback);

    protected abstract void OnFinished();

    /// <summary>
    /// Runs on the worker after the node table is created and before the first pending item is
    /// taken.
    /// </summary>
    protected abstract void Prepare();

    /// <summary>
    /// A null result is skipped; an exception drops that item only.
    /// </summary>
    protected abstract FileNode ConvertItem(T input);

    /// <summary>
    /// Gets the node table as it stands and reports through checkAncestors whether a match must
    /// have its whole folder chain loaded before it is reported.
    /// </summary>
    protected abstract Matcher<FileNode> CreateFilter(ArchiveRequest request, SparseArray<FileNode> entries, out bool checkAncestors);

    protected abstract void ReadBounds(out long currentSize, out long totalSize);
    #endregion

    #region Properties
    /// <summary>
    /// Null until ProcessPendingItems has created the table.
    /// </summary>
    public SparseArray<FileNode> NodeTable()
    {
        return nodes;
    }

    /// <summary>
    /// Lock-free add: the combined list is written only if the field still holds the list it was
    /// built from; otherwise the loop retries with the newer value, so concurrent adds and removes
    /// don't lose each other. The other five Add/Remove methods work the same way.
    /// </summary>
    public void AddCompleted(LegacyAction value)
    {
        LegacyAction oldvalue = FileIndexRetrieved;
        LegacyAction fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            LegacyAction newValue = (LegacyAction)Delegate.Combine(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileIndexRetrieved, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public void RemoveCompleted(LegacyAction value)
    {
        LegacyAction oldvalue = FileIndexRetrieved;
        LegacyAction fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            LegacyAction newValue = (LegacyAction)Delegate.Remove(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileIndexRetrieved, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public void AddNodeReady(Action<FileNode> value)
    {
        Action<FileNode> oldvalue = FileEntryIndexed;
        Action<FileNode> fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            Action<FileNode> newValue = (Action<FileNode>)Delegate.Combine(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileEntryIndexed, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public void RemoveNodeReady(Action<FileNode> value)
    {
        Action<FileNode> oldvalue = FileEntryIndexed;
        Action<FileNode> fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            Action<FileNode> newValue = (Action<FileNode>)Delegate.Remove(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileEntryIndexed, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public void AddDrained(LegacyAction value)
    {
        LegacyAction oldvalue = FileParsed;
        LegacyAction fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            LegacyAction newValue = (LegacyAction)Delegate.Combine(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileParsed, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public void RemoveDrained(LegacyAction value)
    {
        LegacyAction oldvalue = FileParsed;
        LegacyAction fieldvalue;
        do
        {
            fieldvalue = oldvalue;
            LegacyAction newValue = (LegacyAction)Delegate.Remove(fieldvalue, value);
            oldvalue = Interlocked.CompareExchange(ref FileParsed, newValue, fieldvalue);
        } while (!ReferenceEquals(oldvalue, fieldvalue));
    }

    public string ProcessorName()
    {
        return name;
    }

    public string ContextKey()
    {
        return contextKey;
    }

    public long TotalCount()
    {
        return totalCount;
    }

    public ArchiveSource Context()
    {
        return source;
    }

    public virtual bool IsDetached()
    {
        return false;
    }
    #endregion

    /// <summary>
    /// TryTake with a zero timeout only takes a handle already returned by DeregisterQueue;
    /// otherwise a new one comes from the counter, giving 0, 1, 2 and so on.
    /// </summary>
    private int GetQueueHandle()
    {
        int newHandle;
        if (!queueHandles.TryTake(out newHandle, 0))
        {
            newHandle = Interlocked.Increment(ref currentQueueHandleIndex);
        }
        return newHandle;
    }

    /// <summary>
    /// Returns -1 when indexing has finished and the queue table is gone, or when it was cleared
    /// between the read and the store; ExecuteRun then reads only the finished table and waits on
    /// no queue.
    /// </summary>
    private int RegisterQueue(ObjectPool<FileNode> queue)
    {
        int newHandle = GetQueueHandle();

        var currentRegistered = registeredQueues;
        if (currentRegistered != null)
        {
            currentRegistered.SetItem(newHandle, queue);
            if (registeredQueues == null)
            {
                return -1;
            }
            return newHandle;
        }
        return -1;
    }

    /// <summary>
    /// Clears the slot so ProcessPendingItems stops feeding that queue, and hands the handle back
    /// for reuse; nothing is done once the table has been cleared.
    /// </summary>
    private void DeregisterQueue(int handle)
    {
        if (handle != -1)
        {
            var currentRegistered = registeredQueues;
            if (currentRegistered != null)
            {
                currentRegistered.SetItem(handle, null);
                queueHandles.Add(handle);
            }
        }
    }

    /// <summary>
    /// Runs the load on the calling thread; conversion runs later on a pool worker queued by the
    /// completion callback.
    /// </summary>
    public void Start()
    {
        Logger.Log(StringTable.Get(-302982955) + name);
        bool loadCompleted = false;
        try
        {
            Action<int> onComplete = (count) =>
            {
                // The count is stored before the worker is queued because ProcessPendingItems
                // sizes the node table from it, and ExecuteRun waits on it.
                Interlocked.Exchange(ref totalCount, count);
                WorkerPool2.QueueBack(ProcessPendingItems);
                loadCompleted = true;
            };
            Action<T> addNewItem = (input) => pending.Add(input);

            BeginLoad(onComplete, addNewItem);
            // Completing the pool lets the worker's blocking TryTake return false once all items
            // are taken, which ends its loop.
            pending.Complete(true);
            Logger.Log(StringTable.Get(-302982963) + name);
        }
        catch (Exception e)
        {
            parseFailed = true;
            Logger.Log(StringTable.Get(-302983128) + name + StringTable.Get(-302983159) + e.ToString());
            if (pending == null)
            {
                Logger.Log(StringTable.Get(-302983128) + name + StringTable.Get(-302983054));
            }
            else
            {
                pending.Complete(true);
            }

            // If the completion callback never ran, no worker was queued, so the count is set to 0
            // and the items are processed here; waiting searches and the completion handlers still
            // finish.
            if (!loadCompleted)
            {
                totalCount = 0L;
                ProcessPendingItems();
            }
        }
    }

    /// <summary>
    /// Adds a single entry after loading; the deleted flag is cleared before it is stored
    /// and the entry is counted into its folders at once.
    /// </summary>
    protected void PublishNode(FileNode node)
    {
        node.Flags = node.Flags & ~EntryFlags.Deleted;
        // Needs the table that ProcessPendingItems creates; unlike converted items, the node is
        // not copied into search queues.
        nodes.SetItem(node.Index, node);
        try
        {
            // Unlike the batch pass, totals are updated at once, so the parents must already be
            // loaded for the sums to reach them.
            AggregateIntoAncestors(node, -302983089, -302982661, -302982771);
            if (node.IsDirectory())
            {
                Interlocked.Exchange(ref node.Size, node.Size);
            }
        }
        catch (Exception e)
        {
            Logger.Log(e.ToString());
        }
    }

    /// <summary>
    /// Adds weight to the size of every loaded folder above a file without changing any counts;
    /// directories are refused with a log entry. The walk stops at the root, whose parent index is
    /// its own index, or at the first missing or non-folder ancestor. A folder whose size is still
    /// unknown (-1) is logged and skipped, but the walk goes on above it.
    /// </summary>
    protected void AddWeightToAncestors(FileNode node, long weight)
    {
        if (node == null)
        {
            return;
        }
        if (node.IsDirectory())
        {
            Logger.Log(StringTable.Get(-302982852));
            return;
        }

        FileNode ancestor = node;
        do
        {
            ancestor = FindNode(ancestor.ParentIndex);
            if (ancestor == null)
            {
                return;
            }
            if (!ancestor.IsDirectory())
            {
                LogAncestorError(-302982791, node, -302982771, ancestor);
                return;
            }

            if (ancestor.Size == -1L)
            {
                Logger.Log(StringTable.Get(-302982887));
            }
            else
            {
                ancestor.Size += weight;
            }
        } while (ancestor.ParentIndex != ancestor.Index);
    }

    /// <summary>
    /// The old chain must be debited before ParentIndex changes, because AdjustAncestors finds the
    /// chain through it; the same subtotals are then credited to the new chain.
    /// </summary>
    protected void MoveNode(FileNode node, uint newParentIndex)
    {
        if (node.ParentIndex == newParentIndex)
        {
            return;
        }
        AdjustAncestors(node, -1, -302982442);
        node.ParentIndex = newParentIndex;
        AdjustAncestors(node, 1, -302982630);
    }

    /// <summary>
    /// Leaves the node and totals alone when IsDetached returns true, which the base class never
    /// does.
    /// </summary>
    public void Detach(FileNode node)
    {
        if (!IsDetached())
        {
            RemoveNode(node);
        }
    }

    /// <summary>
    /// Totals are subtracted only when TryMarkDeleted reports success, so a node is debited once
    /// per successful mark.
    /// </summary>
    public void RemoveNode(FileNode node)
    {
        if (node.TryMarkDeleted())
        {
            AdjustAncestors(node, -1, -302982578);
        }
    }

    /// <summary>
    /// Adds a newly known entry to the totals of its folders.
    /// </summary>
    private void AggregateIntoAncestors(FileNode node, int directoryMessageId, int fileMessageId, int separatorId)
    {
        // Each node adds only itself: a folder adds 1 to each ancestor's folder count, and a file
        // adds its size and 1 file. Running this over every node therefore builds full subtree
        // totals without counting twice. For a file of size 10 in folder B under root A, B and A
        // each gain 10 bytes and 1 file. A folder's own unknown (-1) totals are first set to 0, so
        // later additions start from zero.
        bool isDirectory = node.IsDirectory();
        if (isDirectory)
        {
            if (node.Size == -1L)
            {
                node.Size = 0L;
            }
            if (node.GetFileCount() == -1)
            {
                node.SetFileCount(0);
            }
            if (node.GetFolderCount() == -1)
            {
                node.SetFolderCount(0);
            }
        }

        FileNode ancestor = node;
        // The root's parent index equals its own index, so a root adds nothing; the walk also
        // stops at a missing ancestor, or logs and stops at one that isn't a folder.
        while (ancestor.ParentIndex != ancestor.Index)
        {
            ancestor = FindNode(ancestor.ParentIndex);
            if (ancestor == null)
            {
                return;
            }
            if (!ancestor.IsDirectory())
            {
                LogAncestorError(isDirectory ? directoryMessageId : fileMessageId, node, separatorId, ancestor);
                return;
            }

            if (isDirectory)
            {
                ancestor.SetFolderCount(ancestor.GetFolderCount() == -1 ? 1 : ancestor.GetFolderCount() + 1);
            }
            else
            {
                ancestor.Size = ancestor.Size == -1L ? node.Size : ancestor.Size + node.Size;
                ancestor.SetFileCount(ancestor.GetFileCount() == -1 ? 1 : ancestor.GetFileCount() + 1);
            }
        }
    }

    /// <summary>
    /// Adds (sign 1) or subtracts (sign -1) an entry's totals to or from its folders.
    /// </summary>
    private void AdjustAncestors(FileNode node, int sign, int messageId)
    {
        // A folder moves its whole subtree: its size, its folder count plus one for itself, and
        // its file count; a file moves its size and one file. Removing a folder of 30 bytes that
        // holds 2 folders and 5 files takes 30 bytes, 3 folders and 5 files from each ancestor.
        // Any total that is -1 on either side is logged and left unchanged, and the others are
        // still adjusted.
        bool isDirectory = node.IsDirectory();
        FileNode ancestor = node;
        do
        {
            ancestor = FindNode(ancestor.ParentIndex);
            if (ancestor == null)
            {
                return;
            }
            if (!ancestor.IsDirectory())
            {
                LogAncestorError(messageId, node, -302982771, ancestor);
                return;
            }

            if (ancestor.Size == -1L || (isDirectory && node.Size == -1L))
            {
                Logger.Log(StringTable.Get(-302982470));
            }
            else
            {
                ancestor.Size += sign * node.Size;
            }

            if (isDirectory)
            {
                if (ancestor.GetFolderCount() == -1 || node.GetFolderCount() == -1)
                {
                    Logger.Log(StringTable.Get(-302982512));
                }
                else
                {
                    ancestor.SetFolderCount(ancestor.GetFolderCount() + sign * (node.GetFolderCount() + 1));
                }
            }

            if (ancestor.GetFileCount() == -1 || (isDirectory && node.GetFileCount() == -1))
            {
                Logger.Log(StringTable.Get(-302982414));
            }
            else
            {
                ancestor.SetFileCount(ancestor.GetFileCount() + sign * (isDirectory ? node.GetFileCount() : 1));
            }
        } while (ancestor.ParentIndex != ancestor.Index);
    }

    /// <summary>
    /// Builds one log line from the message id, the node's path, the separator id, the ancestor's
    /// path and a fixed closing string.
    /// </summary>
    private void LogAncestorError(int messageId, FileNode node, int separatorId, FileNode ancestor)
    {
        Logger.Log(StringTable.Get(messageId) + node.GetFullPath() + StringTable.Get(separatorId) + ancestor.GetFullPath() + StringTable.Get(-302987021));
    }

    /// <summary>
    /// Blocks on the pending pool until Start completes it, so it runs on a worker thread, except
    /// when Start calls it after a failed load.
    /// </summary>
    private void ProcessPendingItems()
    {
        try
        {
            try
            {
                // Sized from the count BeginLoad reported; ExecuteRun waits for this table to be
                // non-null.
                nodes = new SparseArray<FileNode>(totalCount);
                Prepare();

                T item;
                while (pending.TryTake(out item, -1))
                {
                    // An item that fails to convert is left out; the others are still converted.
                    FileNode node;
                    try
                    {
                        node = ConvertItem(item);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e.ToString());
                        continue;
                    }
                    if (node != null)
                    {
                        node.Flags = node.Flags & ~EntryFlags.Deleted;
                        nodes.SetItem(node.Index, node);

                        // Every running search gets each new node in its queue; ExecuteRun's
                        // visited array keeps it from evaluating a node twice.
                        for (int i = 0; i < registeredQueues.GetLongLength(); i++)
                        {
                            ObjectPool<FileNode> queue = registeredQueues.GetItem(i);
                            if (queue != null)
                            {
                                queue.Add(node);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }
        finally
        {
            // indexCompleted is set and the queue table cleared before the queues are completed. A
            // search that registers afterwards gets -1, and one already registered sees its
            // TryTake end.
            indexCompleted = true;
            pending = null;

            var queues = registeredQueues;
            registeredQueues = null;
            for (int i = 0; i < queues.GetLongLength(); i++)
            {
                if (queues.GetItem(i) != null)
                {
                    queues.GetItem(i).Complete(true);
                }
            }

            try
            {
                try
                {
                    // Totals are built only after all nodes are stored, because each node's walk
                    // needs its ancestors in the table; searches that ran earlier saw folder
                    // totals not yet aggregated.
                    for (int i = 0; i < nodes.GetLongLength(); i++)
                    {
                        FileNode node = nodes.GetItem(i);
                        if (node != null)
                        {
                            AggregateIntoAncestors(node, -302982257, -302982337, -302982184);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                }
            }
            finally
            {
                // The handlers sit in a finally block, so they run even if aggregation throws;
                // OnFinished comes last.
                InvokeCompleted();
                LegacyAction onFileParsed = FileParsed;
                if (onFileParsed != null)
                {
                    onFileParsed();
                }
            }
            OnFinished();
        }
    }

    /// <summary>
    /// Indexes beyond the table give null, which ends every ancestor walk.
    /// </summary>
    private FileNode FindNode(uint index)
    {
        if (index < nodes.GetLongLength())
        {
            return nodes.GetItem(index);
        }
        return null;
    }

    /// <summary>
    /// Reports a matching entry, or keeps it until its missing folder is known.
    /// </summary>
    private void EvaluateNode(Matcher<FileNode> matcher, FileNode node, ref PagedArray<List<FileNode>> orphans, ProcessorRun run, bool checkAncestors)
    {
        // While indexing runs and checkAncestors is set, the folder chain is checked before
        // matching. An entry with a missing folder is held as an orphan under that folder's index,
        // whether it matches or not, and is evaluated again when the folder arrives. Otherwise the
        // matcher runs first and the chain is checked only for matches. The completed flag is read
        // once, so no entry is held after indexing has finished; an unresolved match is then
        // dropped.
        int pathLength = 0;
        uint missingIndex = 0u;
        bool resolvedEarly;
        bool resolved;
        if (!indexCompleted && checkAncestors)
        {
            resolvedEarly = true;
            resolved = ResolveAncestors(node, out pathLength, out missingIndex);
        }
        else
        {
            resolvedEarly = false;
            resolved = false;
        }

        bool completed = indexCompleted;
        if (completed || !checkAncestors || (resolvedEarly && resolved))
        {
            if (matcher.Matches(node))
            {
                // The chain is checked again when indexing finished after the first check, or when
                // no early check was made.
                if (!resolvedEarly || completed)
                {
                    resolved = ResolveAncestors(node, out pathLength, out missingIndex);
                }
                if (resolved)
                {
                    run.ReportMatch(node);
                    return;
                }
                if (!completed)
                {
                    AddOrphan(ref orphans, missingIndex, node);
                }
                return;
            }
        }

        if (resolvedEarly && !resolved && !completed)
        {
            AddOrphan(ref orphans, missingIndex, node);
        }
    }

    /// <summary>
    /// Orphans are grouped in lists keyed by the missing folder's index. The array is created on
    /// first use with the total count as its capacity, and the capacity check avoids reading past
    /// it.
    /// </summary>
    private void AddOrphan(ref PagedArray<List<FileNode>> orphans, uint missingIndex, FileNode node)
    {
        if (orphans == null)
        {
            orphans = new PagedArray<List<FileNode>>(Interlocked.Read(ref totalCount));
        }

        List<FileNode> waiting = null;
        if (missingIndex < orphans.GetCapacity())
        {
            waiting = orphans.GetItem(missingIndex);
        }
        if (waiting == null)
        {
            waiting = new List<FileNode>();
            orphans.SetItem(missingIndex, waiting);
        }
        waiting.Add(node);
    }

    /// <summary>
    /// Walks up the folders of an entry; returns false and the first missing folder when one isn't loaded yet.
    /// </summary>
    private bool ResolveAncestors(FileNode node, out int pathLength, out uint missingIndex)
    {
        // pathLength adds one separator plus the name length for each ancestor up to the root:
        // ancestors named docs and a give 5 + 2 = 7. The node's own name is not counted.
        bool complete = true;
        pathLength = 0;
        missingIndex = 0u;
        FileNode current = node;
        while (complete && current.ParentIndex != current.Index)
        {
            uint parentIndex = current.ParentIndex;
            current = nodes.GetItem(parentIndex);
            complete = current != null;
            if (complete)
            {
                pathLength += 1 + current.Name.Length;
            }
            else
            {
                missingIndex = parentIndex;
            }
        }
        return complete;
    }

    /// <summary>
    /// Runs one search on the caller's thread and leaves the run Idle on every exit path.
    /// </summary>
    public void ExecuteRun(ProcessorRun run)
    {
        try
        {
            run.ChangeState(RunState.Running, RunState.Idle);
            // Polls every 2 ms until Start's callback has set the count, then until the worker has
            // created the table, giving up as soon as the run stops.
            while (Interlocked.Read(ref totalCount) == -1L && run.IsRunning())
            {
                Thread.Sleep(2);
            }
            if (!run.IsRunning())
            {
                return;
            }

            while (nodes == null && run.IsRunning())
            {
                Thread.Sleep(2);
            }

            bool checkAncestors;
            Matcher<FileNode> matcher = CreateFilter(run.Request(), nodes, out checkAncestors);
            if (!run.IsRunning())
            {
                return;
            }

            PagedArray<List<FileNode>> orphans = null;
            bool[] visited = null;
            ObjectPool<FileNode> liveQueue = null;
            int handle = -1;
            // While indexing still runs, a live queue is registered before the scan so nodes
            // converted during or after it still reach this search; visited marks the indexes the
            // scan has evaluated so the queue skips them. If registration returns -1, indexing has
            // finished and the scan alone sees every node.
            if (!indexCompleted)
            {
                liveQueue = new ObjectPool<FileNode>();
                handle = RegisterQueue(liveQueue);
                if (handle == -1)
                {
                    liveQueue = null;
                }
                else
                {
                    run.AttachQueue(liveQueue);
                    visited = new bool[nodes.GetLongLength()];
                }
            }

            if (nodes != null)
            {
                int count = (int)nodes.GetLongLength();
                for (int i = 0; i < count; i++)
                {
                    FileNode node = nodes.GetItem(i);
                    if (node != null)
                    {
                        EvaluateNode(matcher, node, ref orphans, run, checkAncestors);
                        if (visited != null)
                        {
                            visited[node.Index] = true;
                        }
                        if (!run.IsRunning())
                        {
                            break;
                        }
                    }
                }
            }

            if (liveQueue != null)
            {
                bool more = true;
                while (more && run.IsRunning())
                {
                    FileNode node;
                    // Blocks until a node arrives and returns false once ProcessPendingItems
                    // completes the queue, which ends the loop; indexes beyond the visited array
                    // were never marked, so they are always evaluated.
                    more = liveQueue.TryTake(out node, -1);
                    if (more && (node.Index >= visited.Length || !visited[node.Index]))
                    {
                        EvaluateNode(matcher, node, ref orphans, run, checkAncestors);
                    }
                    // When a folder arrives, entries held back for it are evaluated again, also when
                    // the scan has already visited the folder itself.
                    if (more && orphans != null && node.IsDirectory() && node.Index < orphans.GetCapacity())
                    {
                        List<FileNode> waiting = orphans.GetItem(node.Index);
                        if (waiting != null)
                        {
                            // The slot is cleared first, so entries held again for a higher
                            // missing folder go into new lists.
                            orphans.SetItem(node.Index, null);
                            for (int i = 0; i < waiting.Count; i++)
                            {
                                EvaluateNode(matcher, waiting[i], ref orphans, run, checkAncestors);
                                if (!run.IsRunning())
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                DeregisterQueue(handle);
            }

            // Whatever is still held now waits on folders that never arrived; these are logged
            // with the folder index and the names of the waiting entries.
            if (orphans != null && run.IsRunning())
            {
                StringBuilder report = null;
                for (uint i = 0u; i < orphans.GetCapacity() && run.IsRunning(); i++)
                {
                    List<FileNode> waiting = orphans.GetItem(i);
                    if (waiting == null)
                    {
                        continue;
                    }

                    bool hasRealEntries = false;
                    foreach (FileNode orphan in waiting)
                    {
                        // Lists whose entries all match the pattern from the string table are left
                        // out of the report.
                        if (!PatternMatching.IsMatch(orphan.Name, StringTable.Get(-302985847)))
                        {
                            hasRealEntries = true;
                            break;
                        }
                    }

                    if (hasRealEntries)
                    {
                        if (report == null)
                        {
                            report = new StringBuilder(StringTable.Get(-302982397));
                            report.AppendLine(name);
                        }
                        report.Append(StringTable.Get(-302982320));
                        report.AppendLine(i.ToString());
                        foreach (FileNode orphan in waiting)
                        {
                            report.Append(StringTable.Get(-302982334));
                            report.AppendLine(orphan.Name);
                        }
                    }
                }
                if (report != null)
                {
                    Logger.Log(report.ToString());
                }
            }
        }
        catch (Exception e)
        {
            Logger.Log(e.ToString());
        }
        finally
        {
            run.SetState(RunState.Idle);
        }
    }

    public RunHandle CreateRun(ArchiveRequest request, bool flag)
    {
        return new ProcessorRun(this, request, flag);
    }

    /// <summary>
    /// After a failed load the fixed pair is returned and ReadBounds is not called.
    /// </summary>
    public void GetBounds(out long currentSize, out long totalSize)
    {
        if (parseFailed)
        {
            currentSize = -1L;
            totalSize = -5L;
            return;
        }
        ReadBounds(out currentSize, out totalSize);
    }

    /// <summary>
    /// The handler list is copied to a local first, so a concurrent remove can't empty it between
    /// the null check and the call.
    /// </summary>
    protected void InvokeCompleted()
    {
        LegacyAction onFileIndexRetrieved = FileIndexRetrieved;
        if (onFileIndexRetrieved != null)
        {
            onFileIndexRetrieved();
        }
    }

    /// <summary>
    /// Uses the same copy-then-call pattern as InvokeCompleted.
    /// </summary>
    protected void RaiseNodeReady(FileNode node)
    {
        Action<FileNode> onFileEntryIndexed = FileEntryIndexed;
        if (onFileEntryIndexed != null)
        {
            onFileEntryIndexed(node);
        }
    }

    public virtual void Dispose()
    {
    }
}
