using System;

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// Semaphore Class.
    /// </summary>
    public class Semaphore
    {
        private int _maxCount;
        private int _currentCount;

        /// <summary>
        /// Semaphore Class Constructor.
        /// </summary>
        /// <param name="maxCount">Maximum count to be assigned.</param>
        public Semaphore(int maxCount)
        {
            // The count starts at zero, so up to maxCount callers can hold the semaphore before
            // Acquire blocks.
            _maxCount = maxCount;
            _currentCount = 0;
        }
        
        public int CurrentCount
        {
            get { return _currentCount; }
        }

        /// <summary>
        /// Applies lock till current count is less than max count.
        /// </summary>
        public void Acquire()
        {
            lock (this)
            {
                while (_currentCount >= _maxCount)
                {
                    // The timed wait only re-checks the condition every 30 seconds; the loop keeps
                    // waiting until a Release pulses or space frees.
                    System.Threading.Monitor.Wait(this, TimeSpan.FromSeconds(30));
                }
                _currentCount++;
            }
        }

        /// <summary>
        /// Releases lock.
        /// </summary>
        public void Release()
        {
            lock (this)
            {
                // Release never checks a lower bound, so the count can go below zero.
                _currentCount--;
                System.Threading.Monitor.PulseAll(this);
            }
        }
    }
}
