/*
 * Periodically pings every client registered with the redirector from a background thread and
 * drops those that do not answer. StartMonitoring sets _isMonitoring and starts a thread running
 * MonitorClients. Each pass takes a snapshot of the client ids, logs them, and pings each one.
 * Remote monitors are pinged through MonitorManager and other clients through the redirector's
 * helper, and reachable ordinary clients also get their request listener connection refreshed.
 * Between passes the thread waits on _monitorlock for MonitorInterval seconds, and StopMonitoring
 * clears the flag and pulses that lock so the loop ends without waiting out the interval.
 */
using System;
using System.Threading; 
using System.Reflection;
using log4net;
using KnownRemObjects;
using System.Collections;

namespace RemotingRedirectionProvider
{
	public class ClientConnectivityMonitor
	{ 
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Redirector _redirector;
		/// <summary>
		/// Read again on every ping and refresh call, so a change through ClientPingTimeout applies
		/// from the next call onward.
		/// </summary>
		private int _pingTimeout;//in seconds
		private int _monitorInterval;//in seconds
		/// <summary>
		/// Loop condition of the monitor thread; it is checked again under _monitorlock just before
		/// each wait.
		/// </summary>
		private bool _isMonitoring; 

		readonly object _monitorlock = new object(); 
		//initialized using parmaeterised constructor
		public ClientConnectivityMonitor(Redirector redirector,int pingTimeout,int monitorInterval)
		{
			_redirector = redirector;
			_pingTimeout = pingTimeout;
			_monitorInterval = monitorInterval;
		} 
		public int ClientPingTimeout
		{
			get 
			{
				return _pingTimeout;
			}
			set 
			{
				_pingTimeout = value;
			}
		}
		public int MonitorInterval 
		{ 
			get 
			{
				return _monitorInterval;
			}
			set 
			{
				_monitorInterval = value;
			}
		}

		/// <summary>
		/// Calling Dispose(false) marks the object disposed without stopping the thread; any later
		/// Dispose call then does nothing.
		/// </summary>
		private bool disposed = false;

		public void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					StopMonitoring(); 
				}
				disposed = true;
			}
		}

		public void Dispose()
		{ 
			if(log.IsDebugEnabled){log.Debug("Dispose called.");}
			Dispose(true); 
		}

		public void StartMonitoring()
		{ 
			_isMonitoring = true;
			// The thread is neither stored nor joined; it ends on its own once MonitorClients sees
			// _isMonitoring false.
			Thread thread = new Thread(new ThreadStart(MonitorClients));
			thread.Start(); 

			string message = "ClientConnectivityMonitor has been started";
			if(log.IsDebugEnabled){log.Debug(message);}
			_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
		} 
		public void StopMonitoring()
		{
			_isMonitoring = false;

			string message = "ClientConnectivityMonitor is being stopped";
			if(log.IsDebugEnabled){log.Debug(message);}
			_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));

			//to exit from the lock so that the _isMonitoring=false scenarion is executed
			lock(_monitorlock)
			{
				// Wakes the monitor thread if it is inside Monitor.Wait, so it rechecks the
				// cleared flag at once instead of sleeping the rest of the interval.
				Monitor.PulseAll(_monitorlock);
			}
		} 

		private void MonitorClients()
		{ 
			while(_isMonitoring)
			{
				string message = "ClientConnectivityMonitor initiated.";
				if(log.IsDebugEnabled){log.Debug(message);}
				_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));

                Hashtable clients = _redirector.Clients;
				//call a method to log all whcih this monitor is monitoring
				string[] keys = null;
				// Copy the keys under SyncRoot so the pings and removals below iterate a fixed
				// array rather than the live key collection.
				lock(clients.SyncRoot)
				{
					keys = new string[clients.Keys.Count];
					clients.Keys.CopyTo(keys,0);
				}

				message = String.Format("{0} clients connected and is being monitored: ",clients.Count);

				// For keys "A" and "B" this builds "2 clients connected and is being monitored:
				// {A, B}"; with no keys no braces are added.
				for(int i=0;i<keys.Length;i++)
				{ 
					if(i==0)	
					{
						message += "{";
					}

					message += keys[i];
					message +=(i==keys.Length-1) ? "}" : ", ";
				}
				
				if(log.IsInfoEnabled){log.Info(message);}
				_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));

				foreach(string clientId in keys)
				{ 
					// Ids found in RemoteEventMonitors are treated as remote monitors: a failed
					// ping both removes the client slot and unregisters the monitor.
					if(MonitorManager.Instance.RemoteEventMonitors[clientId]!= null)
					{ 
						message = String.Format("Client \"{0}\" is a remote monitor and is being pinged.",clientId);
						if(log.IsDebugEnabled){log.Debug(message);}
						_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
						//then ping ip etc.
						if(!MonitorManager.Instance.PingMonitor(clientId,_pingTimeout))
						{
							_redirector.Helper.RemoveClientSlot(clientId);
							MonitorManager.Instance.UnregisterMonitor(clientId);

							message = String.Format("Remote monitor \"{0}\" could not be pinged and has been removed and unregistered from server.",clientId);
							if(log.IsDebugEnabled){log.Debug(message);}
							_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
						}
						else
						{
							message = String.Format("Remote monitor \"{0}\" was pinged succesfully.",clientId);
							if(log.IsDebugEnabled){log.Debug(message);}
							_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
						}
					} 
					else
					{   
						if(log.IsDebugEnabled){log.Debug("Pinging client: " + clientId);}

						// For ordinary clients a failed ping only removes the slot; a successful
						// one also refreshes the request listener connection using the same
						// timeout.
						if(!_redirector.Helper.PingBRABENOClient(clientId,_pingTimeout))
						{
							_redirector.Helper.RemoveClientSlot(clientId);

							message = String.Format("Client \"{0}\" could not be pinged and has been removed from server.",clientId);
							if(log.IsDebugEnabled){log.Debug(message);}
							_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
						}
						else
						{
							message = String.Format("Client \"{0}\" was pinged succesfully.",clientId);
							if(log.IsDebugEnabled){log.Debug(message);}
							_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
						
							if(_redirector.Helper.RefreshRequestListenerConnection(clientId,_pingTimeout))
							{
								message = String.Format("RequestListener connection for Client \"{0}\" was refreshed succesfully.",clientId);
								if(log.IsDebugEnabled){log.Debug(message);}
								_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
							}
							else
							{
								message = String.Format("Unable to refresh RequestListener connection for Client \"{0}\".",clientId);
								if(log.IsDebugEnabled){log.Debug(message);}
								_redirector.Helper.Log(new MonitorEventArgs("ClientConnectivityMonitor", message));
							}							
						} 
					} 
				} 
				lock(_monitorlock)
				{
					// The flag is tested inside the lock that StopMonitoring pulses, so a stop
					// issued during the pass skips the wait instead of sleeping a full interval.
					if(_isMonitoring) Monitor.Wait(_monitorlock,TimeSpan.FromSeconds(_monitorInterval));
				}
			} 
		} 
	} 
}
