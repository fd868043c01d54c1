using System;
using System.Collections;
using System.Threading;

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// SyncQueue Class.
    /// </summary>
    public class SyncQueue : Queue, IDisposable
    {
        private Semaphore sem;
        private bool _markedForDisposal;
        private string _macAddress;
        
        /// <summary>
        /// SyncQueue Class Constructor.
        /// </summary>
        public SyncQueue()
        {
            // With a maximum of zero, Acquire waits until a Release has pushed the count below
            // zero, so each Enqueue's Release lets one Dequeue through.
            sem = new Semaphore(0);
        }

        public string MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        /// <summary>
        /// Enqueue the the Queue.
        /// </summary>
        /// <param name="obj">obj to be Queue.</param>
        public override void Enqueue(object obj)
        {
            lock (SyncRoot) base.Enqueue(obj);
            sem.Release();
        }

        /// <summary>
        /// Dequeue the Queue.
        /// </summary>
        /// <returns>Dequeued object.</returns>
        public override object Dequeue()
        {
            // Once disposal has released the waiters, new callers get null instead of blocking.
            if (_markedForDisposal) return null;
            // Acquire must come before the base dequeue, so a caller waits until an item has been
            // enqueued.
            sem.Acquire();
            // A caller that got past the check above as disposal ended hands its release on.
            if (_markedForDisposal) { sem.Release(); return null; }
            lock (SyncRoot) return base.Dequeue();
        }

        //Release all the threads that are waiting on this queue
        private void ReleaseAllThreads()
        {
            // Each pass adds a dummy item and one release, waking one waiter; the loop stops once
            // the count reaches -1.
            while (sem.CurrentCount != -1)
            {
                lock (SyncRoot) base.Enqueue(new Object());
                sem.Release();
                // The pause lets a woken waiter take its dummy item before the count is checked
                // again.
                Thread.Sleep(200);
            }

            _markedForDisposal = true;
        }

        private bool disposed;
        
        /// <summary>
        /// Dispose Method.
        /// </summary>
        /// <param name="disposing">Boolean as per Dispose.</param>
        public void Dispose(bool disposing)
        {
            if(!this.disposed)
            {
                if (disposing)
                {
                    ReleaseAllThreads();
                }
                disposed = true;
            }
        }
        
        /// <summary>
        /// Dispose Method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
