/*
 * Runs a background loop that checks connectivity to a redirection server through the static
 * ServerSinkProvider checks, and restarts receiving on the transport when the connection seems
 * lost. StartMonitoring sets the running flag and queues the loop on a fire-and-forget delegate.
 * Each pass pings the server, asks ConnectionManager about its ping and request listeners, and may
 * call BeginReceive, log client statistics or send a disconnected mail. It then waits a randomized
 * interval. StopMonitoring clears the flag and pulses the shared lock so a waiting loop wakes
 * early. The loop also ends itself once ShouldWaitForRequests turns false.
 */
using System;
using System.Threading;

using log4net;
using RemotingRedirectionProvider;
using LogHelper;
using MailSender;
using CommModHelpers;

namespace SoapRemotingRedirector
{
	public class RedirectorConnectivityMonitor
	{
		private static readonly ILog log = BrabenoLog.Instance.Log("RedirectorConnectivityMonitor");
		/// <summary>
		/// This lock is static, so every monitor instance shares it; a pulse from StopMonitoring
		/// wakes the waiting loops of all instances, but only a loop whose own flag is cleared then
		/// exits.
		/// </summary>
		private static readonly object _monitorlock = new object();

		private IRedirector _redirector;
		private bool _shouldBeMonitoring;
		private int _monitoringInterval;
		private SoapRemotingRedirectorTransport _transport;

		/// <summary>
		/// monitoringInterval is in seconds and is the base of the randomized wait between passes.
		/// </summary>
		public RedirectorConnectivityMonitor
			(SoapRemotingRedirectorTransport transport,	IRedirector redirector, int monitoringInterval)
		{
			_redirector = redirector;
			_monitoringInterval = monitoringInterval;
			_transport = transport;			
		}

		public bool IsMonitoring
		{
			get
			{
				return _shouldBeMonitoring;
			}			
		}

		/// <summary>
		/// delay is the number of seconds the background loop sleeps before its first pass; the
		/// flag is set here, before queueing, so IsMonitoring reports true at once.
		/// </summary>
		public void StartMonitoring(int delay)
		{									
			_shouldBeMonitoring = true;
						
			FireAndForgetDelegateWrapper wrapper = new FireAndForgetDelegateWrapper();		
			wrapper.Invoke(new StartMonitoringDelegate(MonitorRedirectorConnectivity), delay);

			if (log.IsInfoEnabled) 
				log.Info("RedirectionServerMonitor has been started.");
		}

		// Background code
		private void MonitorRedirectorConnectivity(int delayInSeconds)
		{						
			string msg = "RedirectorServer Connectivity Monitor initiated. Monitoring starts in " + 
				delayInSeconds + " seconds";

			if (log.IsInfoEnabled) 
				log.Info(msg);

			Random rnd = new Random();
			Thread.Sleep(TimeSpan.FromSeconds(delayInSeconds));
			
			while (_shouldBeMonitoring)
			{											
				// ShouldWaitForRequests is set false on process exit by the input channel; the
				// loop then clears its flag so IsMonitoring reports false, and it stops.
				if (ServerSinkProvider.ShouldWaitForRequests == false)
				{
					if (log.IsDebugEnabled) 
						log.Debug("I'm not supposed to be monitoring. Stopping self.");

					_shouldBeMonitoring = false;
					break;
				}
                
				if (log.IsDebugEnabled)
					log.Debug("Pinging RedirectionServer.");

				// 10 is passed on unchanged as the timeout of ServerSinkProvider.PingServer.
				if (PingRedirectorServer(10))
				{
					if (log.IsDebugEnabled)
						log.Debug("Server was pinged successfully.");

					if (log.IsDebugEnabled)
						log.Debug("Checking if we are able to ping self.");

					// unnecessary, but wont hurt
					ConnectionManager.Instance.RequestConnectionManager.AnyListens();								

					// The flag and ShouldWaitForRequests are checked again here because
					// StopMonitoring or process exit may have run while the ping was in progress.
					if (	ConnectionManager.Instance.PingConnectionManager.AnyDisconnected() &&
							_shouldBeMonitoring && 
							ServerSinkProvider.ShouldWaitForRequests)
					{
						if (log.IsDebugEnabled)
							log.Debug("Calling BeginReceive because ConnectionManager says we are disconnected.");

						_transport.BeginReceive(5);
					}
						
					// The self-ping, statistics and listener refresh run only when some ping
					// connection listens; otherwise this pass only logs and goes to the wait.
					if (ConnectionManager.Instance.PingConnectionManager.AnyListens())
					{  
						if (ServerSinkProvider.CanPingSelf(20))
						{
							if (log.IsDebugEnabled)
								log.Debug("I was pinged succesfully by self.");

							if (log.IsDebugEnabled)
								log.Debug("Im connected allright to RedirectionServer.\r\n");

							try
							{
								if (log.IsDebugEnabled)
									log.Debug("Retrieving client statistics.");

								// get client statistics and log it
								KnownRemObjects.BRABENOClientStatsDTO stats = _redirector.GetBRABENOClientStatistics();

								string statsString = 
									"\r\n*******************************************************\r\n";

								statsString += "Ping threads: " + stats.PingThreads + "\r\n";
								statsString += "Active Ping threads: " + stats.ActivePingThreads + "\r\n";
								statsString += "Request threads: " + stats.ListenerThreads + "\r\n";
								statsString += "Active Request threads: " + stats.ActiveListenerThreads + "\r\n";
								statsString += "*******************************************************\r\n";
								
								if (log.IsDebugEnabled)
									log.Debug(statsString);

								if (log.IsDebugEnabled)
									log.Debug("Checking for listener inconsistency...");
								
								// call and check if our listeners are in order, refresh if not
								// this code is here because we are unable to use ServerSinkProvider.ShouldWaitForRequest
								// in the RequestListener class.
								if (ConnectionManager.Instance.RequestConnectionManager.AnyListens())
								{
									if (ServerSinkProvider.CanRefreshRequestListeners(20))
									{
										if (log.IsDebugEnabled)
											log.Debug("RequestListeners refreshed succesfully.");
									}
									else
									{
										if (log.IsDebugEnabled)
											log.Debug("Unable to refresh RequestListeners.");
									}
								}
								
							}
							catch (Exception ex)
							{
								// A failure while fetching or logging statistics is logged and
								// does not end the loop.
								if (log.IsErrorEnabled)
									log.Error("An error ocurred.", ex);								
							}
						}
						else
						{
							// we should reconnect								
							if (_shouldBeMonitoring)
							{
								if (log.IsDebugEnabled)
									log.Debug("I am for some reason currently not connected to server. Will try to reconnect");									

								// The mail body ends with the output of PackageLog.GetLog(true); a
								// send failure is logged and does not prevent the BeginReceive
								// below.
								if (_transport.Options.SendDisconnectedMail)
								{
									try
									{
										if (log.IsDebugEnabled)
											log.Debug("Sending I was disconnected mail.");

										Mail mail = new Mail();
										string mailBody = "I was for some reason unexpectedly disconnected from server. ";
										mailBody += "Would you mind finding out why?\r\n";
										mailBody += PackageLog.GetLog(true);

										mail.SendMail(mailBody);
									}
									catch(Exception ex)
									{
										if (log.IsErrorEnabled)
											log.Error("An error occurred during sending disconnected mail.", ex);
									}
								}

								if (ServerSinkProvider.ShouldWaitForRequests)
								{
									if (log.IsDebugEnabled)
										log.Debug("Calling BeginReceive().");

									_transport.BeginReceive(5);
								}
							}
						}
					}
					else
					{
						if (log.IsDebugEnabled)
							log.Debug("IsDoingPingRequest. Delaying connectivity check.");
					}
				}
				else
				{
					if (log.IsDebugEnabled)
						log.Debug("Unable to ping RedirectorServer.");
				}

				lock (_monitorlock)
				{
					// The wait is a random value between one and two times the interval. For
					// example, an interval of 60 with NextDouble 0.25 gives 75 seconds, which
					// spreads the passes over time.
					int next = Convert.ToInt32((1.0 + rnd.NextDouble()) * _monitoringInterval);
					if (log.IsDebugEnabled)
						log.Debug("Rediretor Monitor waits for " + next + " seconds.");

					// Monitor.Wait releases the lock while waiting and returns early when
					// StopMonitoring pulses it.
					Monitor.Wait(_monitorlock, TimeSpan.FromSeconds(next));
				}
			}
			if (log.IsDebugEnabled)
				log.Debug("RedirectorMonitor Thread has exited.");								
		}

		private bool PingRedirectorServer(int pingTimeout)
		{
			return ServerSinkProvider.PingServer(pingTimeout);
		}

		public void StopMonitoring()
		{
			// The flag is cleared before the pulse, so a woken loop sees false at its while check
			// and exits.
			_shouldBeMonitoring = false;		
			string msg = "RedirectorConnectivityMonitor is being stopped";
			if (log.IsDebugEnabled) 
				log.Debug(msg);

			lock (_monitorlock)
			{
				Monitor.PulseAll(_monitorlock);
			}						
		}

		private delegate void BeginReceiveDelegate();
		private delegate void StartMonitoringDelegate(int delay);
	}
}
