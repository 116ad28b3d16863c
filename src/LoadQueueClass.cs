/*
 * Holds web requests in two first-in first-out queues and starts them from a timer, with a cap on
 * how many clients run at once. Callers add entries with Enqueue or PriorityEnqueue. Every 100 ms
 * a tick drains the queues, priority entries first. For each entry it creates a WebClient_fixed,
 * attaches the entry's completion handler and starts the matching asynchronous call. Each queue
 * has its own reader-writer lock, and the inTimer check runs under a lock on the client list so
 * that only one tick at a time runs the dispatch loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace tor2
{
    public class LoadQueueClass
    {
        private Queue<QueueEntry> queue;
        private Queue<QueueEntry> priorityQueue;
        private List<WebClient_fixed> clients;

        private readonly int maxThreads;
        private Timer refreshTimer;
        private bool inTimer;

        ReaderWriterLockSlim QueueSlim;
        ReaderWriterLockSlim PriorityQueueSlim;

        public LoadQueueClass(int maxThreads)
        {
            this.maxThreads = maxThreads;
            QueueSlim = new ReaderWriterLockSlim();
            PriorityQueueSlim = new ReaderWriterLockSlim();

            queue = new Queue<QueueEntry>();
            priorityQueue = new Queue<QueueEntry>();
            clients = new List<WebClient_fixed>();

            // A due time of 0 fires the first tick at once, then every 100 ms, each on a
            // thread-pool thread.
            refreshTimer = new Timer(this.RefreshTick, null, 0, 100);
        }

        /// <summary>
        /// Stops the timer first so no new tick dispatches work. Queued entries are dropped without
        /// running. An exception from one client's Dispose is swallowed so the remaining clients
        /// are still disposed.
        /// </summary>
        public void Dispose()
        {
            refreshTimer.Dispose();
            refreshTimer = null;

            queue.Clear();
            priorityQueue.Clear();

            foreach (WebClient_fixed wc in clients)
            {
                try
                {
                    wc.Dispose();
                }
                catch (Exception)
                {

                }
            }
            clients.Clear();
        }

        private void RefreshTick(object state)
        {
            lock (clients)//тики таймера идут в разных потоках пула
            {
                // If an earlier tick is still inside the loop, this tick leaves at once, so
                // entries are taken by only one tick at a time.
                if (inTimer)
                    return;
                inTimer = true;
            }

            try
            {
                while (true)
                {
                    bool priorityQueueIsEmpty = true;
                    bool queueIsEmpty = true;

                    // Each queue's emptiness is read under its own read lock. An entry enqueued
                    // after these checks is picked up on a later pass or tick.
                    PriorityQueueSlim.EnterReadLock();
                    priorityQueueIsEmpty = priorityQueue.Count == 0;
                    PriorityQueueSlim.ExitReadLock();

                    QueueSlim.EnterReadLock();
                    queueIsEmpty = queue.Count == 0;
                    QueueSlim.ExitReadLock();

                    if (priorityQueueIsEmpty && queueIsEmpty)
                        break;

                    // Walks backward so that RemoveAt does not shift entries that have not been
                    // visited yet. Clients that no longer report busy are disposed, which frees
                    // their slots.
                    for (int i = clients.Count - 1; i >= 0; i--)
                    {
                        if (clients[i] == null || !clients[i].IsBusy)
                        {
                            if(clients[i] != null) clients[i].Dispose();
                            clients.RemoveAt(i);
                        }
                    }

                    // With maxThreads 4, up to 6 clients may run while priority entries wait,
                    // otherwise 4. At the limit the pass ends and the next tick tries again.
                    if ((!priorityQueueIsEmpty && clients.Count >= maxThreads + 2) ||
                        (priorityQueueIsEmpty && clients.Count >= maxThreads))
                        break;

                    QueueEntry tempHolder = null;

                    // Priority entries are always taken before ordinary ones.
                    if (!priorityQueueIsEmpty)
                    {
                        PriorityQueueSlim.EnterWriteLock();
                        tempHolder = priorityQueue.Dequeue();
                        PriorityQueueSlim.ExitWriteLock();
                    }
                    else if (!queueIsEmpty)
                    {
                        QueueSlim.EnterWriteLock();
                        tempHolder = queue.Dequeue();
                        QueueSlim.ExitWriteLock();
                    }

                    // A null entry placed in either queue ends this pass, and later entries wait
                    // for the next tick.
                    if (tempHolder == null)
                        break;

                    // Each entry gets its own client, built with the entry's cookies and proxy
                    // choice.
                    WebClient_fixed t_wc = new WebClient_fixed(tempHolder.cookies, tempHolder.useProxy);
                    clients.Add(t_wc);

                    // The QueueEntry constructors set one of the four handlers each, so normally
                    // only one of these blocks starts an operation per entry.
                    if (tempHolder.DownloadComplete != null)
                    {
                        t_wc.DownloadStringCompleted += tempHolder.DownloadComplete;
                        t_wc.DownloadStringAsync(tempHolder.uri);
                    }

                    if (tempHolder.DownloadDataComplete != null)
                    {
                        t_wc.DownloadDataCompleted += tempHolder.DownloadDataComplete;
                        t_wc.DownloadDataAsync(tempHolder.uri);
                    }

                    if (tempHolder.UploadComplete != null)
                    {
                        t_wc.UploadValuesCompleted += tempHolder.UploadComplete;
                        t_wc.UploadValuesAsync(tempHolder.uri, "POST", tempHolder.postParams);
                    }

                    if (tempHolder.FileDownloadComplete != null)
                    {
                        t_wc.DownloadFileCompleted += tempHolder.FileDownloadComplete;
                        t_wc.DownloadFileAsync(tempHolder.uri, tempHolder.filename);

                    }

                }
            }
            catch (Exception)
            { }

            // Any exception in the loop is swallowed and ends the pass. The flag is still reset
            // here, so later ticks resume dispatching.
            inTimer = false;
            return;
        }

        /// <summary>
        /// Adds to the ordinary queue under its write lock. This can be called from any thread
        /// while ticks run.
        /// </summary>
        public void Enqueue(QueueEntry query)
        {
            QueueSlim.EnterWriteLock();
            queue.Enqueue(query);
            QueueSlim.ExitWriteLock();
        }

        /// <summary>
        /// Same as Enqueue, but these entries run first and may use two client slots beyond
        /// maxThreads.
        /// </summary>
        public void PriorityEnqueue(QueueEntry query)
        {
            PriorityQueueSlim.EnterWriteLock();
            priorityQueue.Enqueue(query);
            PriorityQueueSlim.ExitWriteLock();
        }
    }
}
