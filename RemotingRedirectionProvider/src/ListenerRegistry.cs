/*
 * Keeps two thread-safe counters in a process-wide singleton, one for ping requests and one for
 * ordinary requests. Each Doing...Request call adds one, each matching ...Listening call removes
 * one, and the Is... methods report whether any remain.
 */
using System.Collections.Generic;

namespace RemotingRedirectionProvider
{
    public class ListenerRegistry
    {
        /// <summary>
        /// Created eagerly by the static initializer, so Instance never returns null.
        /// </summary>
        private static ListenerRegistry _instance = new ListenerRegistry();

        /// <summary>
        /// Separate locks let the ping and request counters change without blocking each other.
        /// </summary>
        private readonly object _prwSyncroot = new object();
        private readonly object _rlSyncroot  = new object();

        /// <summary>
        /// Only the count of these stacks is read; the pushed values are never inspected.
        /// </summary>
        private Stack<bool> _pingRequestWorkers;
        private Stack<bool> _requestWorkers;

        private ListenerRegistry()
        {
            this._pingRequestWorkers = new Stack<bool>();
            this._requestWorkers = new Stack<bool>();
        }

        public static ListenerRegistry Instance
        {
            get
            {
                return _instance;
            }
        }

        public void RegisteringPingListener()
        { 

        }

        public void DoingPingRequest()
        {
            lock(this._prwSyncroot)
            {
                this._pingRequestWorkers.Push(true);
            }
        }

        public void DoingPingListening()
        {
            lock (this._prwSyncroot)
            {
                // Popping only when non-empty keeps the count from going below zero when listening
                // calls outnumber request calls.
                if (this._pingRequestWorkers.Count > 0)
                {
                    this._pingRequestWorkers.Pop();
                }
            }
        }

        public bool IsDoingPingRequest()
        {
            lock (this._prwSyncroot)
            {
                return this._pingRequestWorkers.Count > 0;
            }
        }

        public void DoingRequest()
        {
            lock (this._rlSyncroot)
            {
                this._requestWorkers.Push(true);
            }
        }

        public void DoingRequestListening()
        {
            lock (this._rlSyncroot)
            {
                if (this._requestWorkers.Count > 0)
                {
                    this._requestWorkers.Pop();
                }
            }
        }

        public bool IsDoingRequest()
        {
            lock (this._rlSyncroot)
            {
                return this._requestWorkers.Count > 0;
            }
        }
    }

}
