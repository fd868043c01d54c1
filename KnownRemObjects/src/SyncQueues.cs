using System;
using System.Collections.Generic;
using System.Threading;

namespace RemotingRedirectionProvider
{
	/// <summary>
	/// A blocking queue of identifiable items. Listener threads wait in Dequeue for the next item,
	/// requestors wait in DequeueById for the reply to their request; expired items are dropped.
	/// A listener enters only through WaitDequeueEnterHandle, so whoever holds that handle keeps new
	/// listeners out. ReleaseAllThreads and Dispose send every waiting thread away with null.
	/// </summary>
	public class GenericSyncQueue<T> : IDisposable where T : class, IIdentifiableQueueItem
	{
		private readonly List<T> _items = new List<T>();
		private readonly object _waitDequeueEnterHandle = new object();
		private int _listenerThreads;
		private int _activeThreads;
		private bool _releaseThreads;
		private bool _disposed;

		/// <summary>
		/// Threads waiting in Dequeue for an item.
		/// </summary>
		public int ListenerThreads
		{
			get { return _listenerThreads; }
		}

		/// <summary>
		/// Threads in Dequeue, waiting for an item or for the enter handle.
		/// </summary>
		public int ActiveThreads
		{
			get { return _activeThreads; }
		}

		public object WaitDequeueEnterHandle
		{
			get { return _waitDequeueEnterHandle; }
		}

		/// <summary>
		/// While true, every Dequeue returns null at once.
		/// </summary>
		public bool ReleaseThreads
		{
			get { return _releaseThreads; }
			set
			{
				lock (_items)
				{
					_releaseThreads = value;
					Monitor.PulseAll(_items);
				}
			}
		}

		/// <summary>
		/// Adds an item; a null item sends one listener away.
		/// </summary>
		public void Enqueue(T item)
		{
			lock (_items)
			{
				_items.Add(item);
				Monitor.PulseAll(_items);
			}
		}

		public T Dequeue()
		{
			return Dequeue(Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Takes the next item, waiting at most timeout; throws TimeoutException when none came.
		/// </summary>
		public T Dequeue(TimeSpan timeout)
		{
			Interlocked.Increment(ref _activeThreads);
			try
			{
				lock (_waitDequeueEnterHandle)
				{
					Interlocked.Increment(ref _listenerThreads);
				}
				try
				{
					return Take(null, timeout);
				}
				finally
				{
					Interlocked.Decrement(ref _listenerThreads);
				}
			}
			finally
			{
				Interlocked.Decrement(ref _activeThreads);
			}
		}

		public T DequeueById(string id)
		{
			return Take(id, Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Takes the item with the given Id, waiting at most timeoutInSeconds; throws
		/// TimeoutException when it did not come.
		/// </summary>
		public T DequeueById(string id, int timeoutInSeconds)
		{
			return Take(id, TimeSpan.FromSeconds(timeoutInSeconds));
		}

		public void ReleaseAllThreads()
		{
			ReleaseThreads = true;
		}

		public void Dispose()
		{
			lock (_items)
			{
				_disposed = true;
				Monitor.PulseAll(_items);
			}
		}

		private T Take(string id, TimeSpan timeout)
		{
			DateTime end = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.Now + timeout;
			lock (_items)
			{
				while (true)
				{
					if (_releaseThreads || _disposed)
					{
						return null;
					}
					_items.RemoveAll(item => item != null && item.IsExpired);
					int index = id == null ? Math.Min(0, _items.Count - 1) : _items.FindIndex(item => item != null && item.Id == id);
					if (index >= 0)
					{
						T item = _items[index];
						_items.RemoveAt(index);
						return item;
					}
					if (end == DateTime.MaxValue)
					{
						Monitor.Wait(_items);
					}
					else
					{
						TimeSpan left = end - DateTime.Now;
						if (left <= TimeSpan.Zero)
						{
							throw new TimeoutException("No item arrived in the queue within " + timeout + ".");
						}
						Monitor.Wait(_items, left);
					}
				}
			}
		}
	}

	/// <summary>
	/// The queue of a Redirector client's requests and responses.
	/// </summary>
	public class SyncMessageQueue<T> : GenericSyncQueue<T> where T : class, IIdentifiableQueueItem
	{
	}
}
