/*
 * Configures a server channel sink provider from a "customProviderData" element and serves calls
 * that a redirection server relays to it. Most state is static and shared by every instance and
 * listener thread: the redirector URL, the retry interval, the timeouts, the lazily created
 * redirector proxy and the next sink captured by CreateSink. StartWaitRedirectedMsg runs
 * WaitForRequest on a background delegate thread. That loop pings the server until it answers,
 * pulls the next request, runs it through the captured sink and returns any response through the
 * proxy. Each remote call goes through FireAndForgetDelegateWrapper, and the caller waits on its
 * handle so that a hung server yields false or a timeout.
 */
using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;
using System.Collections;
using System.IO;
//Using log4net components
using log4net;
using log4net.Layout;
using log4net.Appender;
using log4net.Core;

using KnownRemObjects;

namespace RemotingRedirectionProvider
{
	public class ServerSinkProvider : IServerChannelSinkProvider
	{
		/// <summary>
		/// Signature of WaitForRequest, so that StartWaitRedirectedMsg can run it with BeginInvoke.
		/// </summary>
		public delegate void WaitForRequestDelegate(bool isWaitForPingRequest,ListenerInitializedHandler notifyHandler);

		public delegate void ListenerInitializedHandler();

		private delegate bool PingDelegate();

		private delegate RequestMessageWrapper PingRequestDelegate();

		private delegate bool RefreshRequestListernes();

		private delegate RequestMessageWrapper RequestDelegate();

		/// <summary>
		/// The next sink in the chain, set by CreateSink. WaitForRequest feeds every relayed
		/// request into it, so CreateSink must run before a listener processes anything.
		/// </summary>
		public static IServerChannelSink _theSink;

		/// <summary>
		/// Serializes CanPingSelf and CanRefreshRequestListeners, so at most one of these checks is
		/// in flight at a time.
		/// </summary>
		private static readonly object _isConnectedSyncroot = new object();
		private static readonly object _listenerSyncRoot = new object();
		/// <summary>
		/// Cleared by ShouldWaitForRequests or at process exit. WaitForRequest checks it only at
		/// the top of each loop pass, so a listener stops after its current request cycle.
		/// </summary>
		private static bool _shouldWaitForRequests = true;
        private static readonly object _syncroot = new object();
        /// <summary>
        /// The last socket error code seen by PingServer. It keeps its value after a later
        /// successful ping.
        /// </summary>
        private static int _lastErrorCode = 0;
		private static IRedirector _redirectorProxy;
        /// <summary>
        /// The default of 10 minutes is replaced by the optional configuration attribute. It is
        /// used both as the remote timeout and as the local wait.
        /// </summary>
        private static double _pingrequestTimeoutInMinutes = 10;
        private static double _requestTimeoutInMinutes = 10;

		private IServerChannelSinkProvider _nextProvider;
		private static string _redirectorUrl;
		private static int _connectionRetryInterval;
        private static ReachabilityData _rdata = null;
        /// <summary>
        /// Held while a listener pings the server, so concurrent listeners retry the connection one
        /// at a time.
        /// </summary>
        private static object _contactServerSyncroot = new object();

		private const string UNIQUE_CLIENT_ID = "uniqueClientId";
		private const string REDIRECTOR_URL = "redirectorURL";
        private const string CONNECTION_RETRY_INTERVAL = "connectionRetryInterval";
        private const string PINGREQUEST_TIMEOUT_IN_MINUTES = "pingrequestTimeoutInMinutes";
        private const string REQUEST_TIMEOUT_IN_MINUTES = "requestTimeoutInMinutes";


        public static readonly ILog log = LogHelper.BrabenoLog.Instance.Log("RemotingRedirectionProvider");

        public delegate void DisconnectedEventHandler();

        public static event DisconnectedEventHandler Disconnected;


        public static bool ShouldWaitForRequests
		{
			get { return _shouldWaitForRequests; }
			set { _shouldWaitForRequests = value; }
		}

		public static IRedirector RedirectorProxy
		{
			get { return _redirectorProxy; }
		}

		public static string RedirectorUrl
		{
			get { return _redirectorUrl; }
		}

		public static int ConnectionRetryInterval
		{
			get { return _connectionRetryInterval; }
		}
		
		public static int LastErrorCode
		{
			get { return _lastErrorCode; }
		}

        /// <summary>
        /// The local wait is timeoutInSeconds plus 5; for example, 10 waits up to 15 seconds,
        /// giving the remote PingSelf its own timeout first. No completion returns false, and an
        /// exception result is rethrown wrapped in a new Exception with an empty message.
        /// </summary>
        public static bool CanPingSelf(int timeoutInSeconds)
        {
			Monitor.Enter(_isConnectedSyncroot);
			try
			{
				PingDelegate pingDelegate = delegate()
				{
					try
					{
						if (_redirectorProxy == null)
						{
							_redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector;
						}

						return _redirectorProxy.PingSelf(timeoutInSeconds);
					}
					catch (System.Runtime.Remoting.RemotingException e)
					{
						// This exact text means the server has no PingSelf overload that takes a
						// timeout, so only a hint is logged; any other remoting failure is logged
						// as is. Both return false.
						if (e.Message == "1 arguments were passed to 'RemotingRedirectionProvider.IRedirector::PingSelf'. 0 arguments were expected by this method.")
						{
							if (log.IsDebugEnabled) log.Debug("DataQueryService is connected to the old server version 1.0, please contact a supervisor.");
						}
						else if (log.IsDebugEnabled) log.Debug("CanPingSelf caught exception: " + e.ToString());

						return false;
					}
				};

				CommModHelpers.FireAndForgetDelegateWrapper wrapper = new CommModHelpers.FireAndForgetDelegateWrapper();
                                System.IAsyncResult result = wrapper.Invoke(pingDelegate, null);
                                result.AsyncWaitHandle.WaitOne(System.TimeSpan.FromSeconds(timeoutInSeconds + 5), false);
                                if (!result.IsCompleted) { return false; }
                                else if (wrapper.Result is Exception) { throw new Exception(String.Empty, wrapper.Result as Exception); };
                                return (bool)wrapper.Result;
			}
			finally
			{
				Monitor.Exit(_isConnectedSyncroot);
			}
        }

        /// <summary>
        /// Unlike CanPingSelf, it waits exactly timeoutInSeconds and rethrows an exception result
        /// unwrapped. The delegate itself turns every exception into false.
        /// </summary>
        public static bool CanRefreshRequestListeners(int timeoutInSeconds)
        {
			Monitor.Enter(_isConnectedSyncroot);
			try
			{
				RefreshRequestListernes refreshRequestListernes = delegate()
				{
					try
					{
						if (_redirectorProxy == null)
						{
							_redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector;
						}

						return _redirectorProxy.RefreshRequestListeners(timeoutInSeconds);
					}
					catch (Exception e)
					{
						if (log.IsDebugEnabled) log.Debug("CanRefreshRequestListeners caught exception: " + e.ToString());

						return false;
					}
				};

				CommModHelpers.FireAndForgetDelegateWrapper wrapper = new CommModHelpers.FireAndForgetDelegateWrapper();
				System.IAsyncResult result = wrapper.Invoke(refreshRequestListernes, null);
				result.AsyncWaitHandle.WaitOne(System.TimeSpan.FromSeconds(timeoutInSeconds), false);
				if (!result.IsCompleted) { return false; }
				else if (wrapper.Result is Exception) { throw (Exception)wrapper.Result; }
				return (bool)wrapper.Result;
			}
			finally
			{
				Monitor.Exit(_isConnectedSyncroot);
			}
        }

        /// <summary>
        /// A synchronous remote call that creates the proxy on first use; it has no timeout guard.
        /// </summary>
        public static int ActiveRequestListeners
        {
			get
			{
				if (_redirectorProxy == null)
				{
					_redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector;
				}
				return _redirectorProxy.GetActiveRequestListeners();
			}
        }
        
        public static void RevokeRequestListeners()
        {
			if (_redirectorProxy == null)
			{
				_redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector;
			}
			_redirectorProxy.RevokeRequestListeners();
        }

		/// <summary>
		/// Returns false if the ping does not complete within timeout seconds. Socket failures
		/// inside the delegate are logged and become false, while other exceptions surfacing as the
		/// wrapper's result are rethrown wrapped.
		/// </summary>
		public static bool PingServer(int timeout)
		{
			if (_redirectorProxy == null) { _redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector; }

			PingDelegate pingDelegate = delegate()
			{
				// Taken before the call, so the logged fail time is how long the socket attempt
				// took, for example 21.3 seconds to a timeout.
				System.DateTime failTime = DateTime.Now;
				try
				{
					return _redirectorProxy.Ping();
				}
				catch (SocketException se)
				{
					System.TimeSpan failSpan = DateTime.Now.Subtract(failTime);
					string failCause = "";
					_lastErrorCode = se.ErrorCode;
					switch (se.ErrorCode)
					{
						case (int)SocketError.NetworkUnreachable:
							failCause = "Network is unreachable: No known route to remote host (" + _redirectorUrl + ") after " + failSpan.TotalSeconds + " seconds.";
							break;
						case (int)SocketError.TimedOut:
							failCause = "Connection timed out: Remote host (" + _redirectorUrl + ") failed to respond in " + failSpan.TotalSeconds + " seconds.";
							break;
						case (int)SocketError.ConnectionRefused:
							failCause = "Connection refused: Remote host (" + _redirectorUrl + ") refused connection in " + failSpan.TotalSeconds + " seconds.";
							break;
						case (int)SocketError.HostUnreachable:
							failCause = "No route to host or no network. Remote host: " + _redirectorUrl + " Failtime: " + failSpan.TotalSeconds + " seconds.";
							break;
						case (int)SocketError.HostNotFound:
							failCause = "Host not found - (in dns lookup) or dns offline. (Unknown) hostname: " + _redirectorUrl + " Failtime: " + failSpan.TotalSeconds + " seconds.";
							break;
						default:
							failCause = "Unknow errorcode: " + se.ErrorCode + " Remote host: (" + _redirectorUrl + ") Failtime: " + failSpan.TotalSeconds + " seconds.";
							break;
					}
					if (log.IsErrorEnabled) log.Error("Unable to ping Redirection Server. Cause:: " + failCause);
					return false;
				}
			};

			CommModHelpers.FireAndForgetDelegateWrapper wrapper = new CommModHelpers.FireAndForgetDelegateWrapper();
			System.IAsyncResult result = wrapper.Invoke(pingDelegate, null);
			result.AsyncWaitHandle.WaitOne(System.TimeSpan.FromSeconds(timeout), false);
			if (!result.IsCompleted) { return false; }
			else if (wrapper.Result is Exception) { throw new Exception(String.Empty, wrapper.Result as Exception); };
			return (bool)wrapper.Result;
		}

		/// <summary>
		/// Uses the existing proxy without creating it, so an earlier call must already have
		/// created it.
		/// </summary>
		public static void RevokeRequestListener()
		{
			_redirectorProxy.RevokeRequestListener();
		}

		/// <summary>
		/// Each construction overwrites the shared static settings. Without the redirectorURL or
		/// connectionRetryInterval attribute it throws ApplicationException, and Int32.Parse or
		/// double.Parse throw on text that is not numeric.
		/// </summary>
		public ServerSinkProvider(IDictionary properties, ICollection providerData)
		{
			SinkProviderData _myData = null;
			// There is no break, so if several entries are named "customProviderData" the last one
			// wins.
			foreach (SinkProviderData data in providerData)
			{
				if (data.Name.Equals("customProviderData")) { _myData = data; }
			}

			string exText = @"An element named ""customProviderData"" must be specified as a child element to the " +
				@"providers element under serverProviders";

			if (_myData == null) throw new ApplicationException(exText);

			if (!_myData.Properties.Contains(REDIRECTOR_URL))
			{
				exText = String.Format("customProviderData element must have an attribute named \"{0}\"", REDIRECTOR_URL);
				throw new ApplicationException(exText);
			}
			_redirectorUrl = (string)_myData.Properties[REDIRECTOR_URL];

			if (!_myData.Properties.Contains(CONNECTION_RETRY_INTERVAL))
			{
				exText = String.Format("customProviderData element must have an attribute named \"{0}\"", CONNECTION_RETRY_INTERVAL);
				throw new ApplicationException(exText);
			}
			_connectionRetryInterval = Int32.Parse((string) _myData.Properties[CONNECTION_RETRY_INTERVAL]);

			if (_myData.Properties.Contains(PINGREQUEST_TIMEOUT_IN_MINUTES))
			{
				_pingrequestTimeoutInMinutes = double.Parse((string) _myData.Properties[PINGREQUEST_TIMEOUT_IN_MINUTES]);
			}

            if (_myData.Properties.Contains(REQUEST_TIMEOUT_IN_MINUTES))
            {
                _requestTimeoutInMinutes = double.Parse((string)_myData.Properties[REQUEST_TIMEOUT_IN_MINUTES]);
            }

            _rdata = new ReachabilityData(_redirectorUrl);
			// Registered on every construction. The handler only clears the static loop flag, so
			// extra registrations have no further effect.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			_shouldWaitForRequests = false;
		}

		public IServerChannelSinkProvider Next
		{
			get { return _nextProvider; }
			set { _nextProvider = value; }
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			// Inserts this provider's ServerSink in front of the next provider's sink and keeps
			// that next sink in the static _theSink for WaitForRequest.
			return new ServerSink(_theSink = _nextProvider.CreateSink(channel));
		}

        public void GetChannelData(IChannelDataStore channelData)
        {
			// Publishes the redirector's reachability data to the channel data; nothing is added
			// if no instance has been constructed yet.
			if (_rdata != null)
			{
				_rdata.Save(channelData);
			}
        }

        public static void RevokeDestinationSlot()
		{
			// A fresh proxy is created here rather than the cached one.
			IRedirector proxy = Activator.GetObject(typeof(IRedirector),_redirectorUrl) as IRedirector;
			try
			{
				proxy.RevokeDestinationSlot();
			}
				// Nothing to do really. We are going to quit.
			catch {}
		}

		/// <summary>
		/// Runs WaitForRequest on a thread-pool thread. The callback fires when the loop ends, and
		/// a rethrown exception surfaces when the caller calls EndInvoke.
		/// </summary>
		public static void StartWaitRedirectedMsg(System.AsyncCallback callback, bool isWaitForPingRequest,ListenerInitializedHandler handler)
		{
			WaitForRequestDelegate waitFormRequestDelegate = WaitForRequest;
			waitFormRequestDelegate.BeginInvoke(isWaitForPingRequest,handler,callback, null);
		}
		
		/// <summary>
		/// Runs one listener until it is disconnected, the flag is cleared or an exception escapes.
		/// The state machine goes PENDING, then LISTENING, then DOING_REQUEST, and ends in
		/// DISCONNECTED.
		/// </summary>
		private static void WaitForRequest(bool isWaitForPingRequest, ListenerInitializedHandler notifyListenerInitializedHandler)
		{
			ConnectionState connectionState = null;
			if (isWaitForPingRequest)
			{
				connectionState = new ConnectionState(ConnectionType.PING_CONNECTION);
			}
			else
			{
				connectionState = new ConnectionState(ConnectionType.REQUEST_CONNECTION);
			}

			// Callback to caller that we are initialized.
			notifyListenerInitializedHandler();
			
			RequestMessageWrapper requestMessageWrapper = null;
			String message = String.Empty;
			if (_redirectorProxy == null) { _redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector; }

			while (_shouldWaitForRequests)
			{
				try
				{
					connectionState.ChangeState(ConnectionListenerState.PENDING);
					if (isWaitForPingRequest)
					{
						if (log.IsDebugEnabled) log.Debug("Pinglistener is trying to (re)establishing connection to redirection server..");
					}
					else
					{
						if (log.IsDebugEnabled) log.Debug("Listener is trying to (re)establishing connection to redirection server..");
					}

					Monitor.Enter(_contactServerSyncroot);
					try
					{
						while (true)
						{
							// The ping timeout is 5 seconds shorter than the retry interval when
							// that interval exceeds 5; for example, 30 gives 25, while 3 stays 3.
							// Failures sleep the full interval and retry indefinitely while
							// holding the lock.
							if (PingServer(ConnectionRetryInterval > 5 ? ConnectionRetryInterval - 5 : ConnectionRetryInterval))
							{
								if (log.IsDebugEnabled)
								{
									message = String.Format("Redirector server at \"{0}\" pinged succesfully by listener thread.",_redirectorUrl);
									log.Info(message);
								}
								
								break;
							}
							if (log.IsInfoEnabled)
							{
								log.Info(String.Format("Unable to establish connection to server. Retry attempt will start in \"{0}\" seconds.",ConnectionRetryInterval));
							}
							Thread.Sleep(TimeSpan.FromSeconds(ConnectionRetryInterval));
						}
					}
					finally
					{
						Monitor.Exit(_contactServerSyncroot);
					}

					if (isWaitForPingRequest)
					{
						connectionState.ChangeState(ConnectionListenerState.LISTENING);
						message = "PingListener connected to server.";
						log.Debug(message);
						// Blocks for up to the configured ping request timeout; a timeout throws
						// and ends this listener through the catch below.
						requestMessageWrapper = GetNextPingRequest(_pingrequestTimeoutInMinutes);
						connectionState.ChangeState(ConnectionListenerState.DOING_REQUEST);
					}
					else 
					{
						connectionState.ChangeState(ConnectionListenerState.LISTENING);
						message = "RequestListener connected to server.";
						log.Debug(message);

						System.Runtime.Remoting.RemotingServices.GetRealProxy(_redirectorProxy);
						requestMessageWrapper = GetNextRequest(_requestTimeoutInMinutes);
						connectionState.ChangeState(ConnectionListenerState.DOING_REQUEST);
					}

					// A null wrapper, which includes a result of another type, is treated as the
					// server disconnecting this listener, and the thread ends without error.
					if (requestMessageWrapper == null)
					{
						connectionState.ChangeState(ConnectionListenerState.DISCONNECTED);
						if (log.IsDebugEnabled) log.Debug("Message received from redirection server was null. We are being disconnected.");
						if (isWaitForPingRequest)
						{
							log.Debug("Pinglistener disconnected from server.");
						}
						else
						{
							log.Debug("Listener disconnected from server.");
						}
						return;
					}

					// The relayed caller's principal is applied to this thread, so code further
					// down the sink chain sees the remote caller's identity.
					Thread.CurrentPrincipal = requestMessageWrapper._callerPrincipal;
					if (log.IsInfoEnabled)
					{
						log.Info(String.Format("Processing incoming request \"{0}\" received from \"{1}\"",requestMessageWrapper._methodName, requestMessageWrapper._callerPrincipal.Identity.Name));
					}

					IMessage responseMsg = null;
					ITransportHeaders responseHeaders = null;
					Stream responseStream = null;

                    ServerChannelSinkStack stack = new ServerChannelSinkStack();
                    // The redirector proxy becomes the state for ServerSink.AsyncProcessResponse,
                    // so asynchronously completed responses are returned to it as well.
                    stack.Push(new ServerSink(_theSink), _redirectorProxy);
					if (log.IsDebugEnabled)
					{
						if (requestMessageWrapper._oneway)
						{
							log.Debug("Start processing request. No return data..");
						}
						else
						{
							log.Debug("Start processing request. Return data expected.");
						}
					}
					// No deserialized request message is passed; the next sink works from the
					// relayed headers and the raw request bytes wrapped in a MemoryStream.
					_theSink.ProcessMessage(
						stack, null,requestMessageWrapper._requestHeaders, new MemoryStream(requestMessageWrapper._requestStream),
						out responseMsg, out responseHeaders, out responseStream);

					// For one-way calls nothing is sent back. Otherwise the request's Id is copied
					// onto the response so the server can route it to the waiting client.
					if (!requestMessageWrapper._oneway)
					{
						if (log.IsDebugEnabled)
						{
							log.Debug(String.Format("Returning response \"{0}\" to requestor \"{1}\"",requestMessageWrapper._methodName, requestMessageWrapper._callerPrincipal.Identity.Name));
						}
                        ResponseMessageWrapper responseMessageWrapper = new ResponseMessageWrapper(responseMsg,responseHeaders,responseStream);
						responseMessageWrapper.Id = requestMessageWrapper.Id;
						_redirectorProxy.ReturnResponse(responseMessageWrapper);
					}
					if (log.IsDebugEnabled)
					{
						log.Debug("Processing of incoming request done succesfully.");
					}
				}
				catch
				{
					// Any failure marks the listener disconnected and rethrows, which ends the
					// loop and this thread.
					connectionState.ChangeState(ConnectionListenerState.DISCONNECTED);
					throw;
				}
			}
			connectionState.ChangeState(ConnectionListenerState.DISCONNECTED);
		}

		/// <summary>
		/// Waits timeoutInMinutes locally, for example 10 minutes, and the same value is passed to
		/// the server. No completion throws TimeoutException, and the result is cast with as, so an
		/// unexpected type becomes null.
		/// </summary>
		private static RequestMessageWrapper GetNextRequest(double timeoutInMinutes)
		{
			if (_redirectorProxy == null) { _redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector; }

			RequestDelegate requestDelegate = delegate()
			{
				try
				{
					return _redirectorProxy.GetNextRequest(timeoutInMinutes);
				}
				catch (Exception e)
				{
					// When the server reports that the overload taking a timeout is not found, the
					// parameterless overload is tried once. If that also fails, its exception is
					// the one logged and thrown.
					if (e is System.Runtime.Remoting.RemotingException && e.Message == "The method 'GetNextRequest' was not found on the interface/type 'RemotingRedirectionProvider.IRedirector, KnownRemObjects, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null'.")
					{
						try
						{
							return _redirectorProxy.GetNextRequest();
						}
						catch (Exception ex)
						{
							e = ex;
						}
					}
					if (log.IsErrorEnabled) log.Error("An error occurred getting next request", e);
					throw e;
				}
			};

			CommModHelpers.FireAndForgetDelegateWrapper wrapper = new CommModHelpers.FireAndForgetDelegateWrapper();
			System.IAsyncResult asyncResult = wrapper.Invoke(requestDelegate, null);
			asyncResult.AsyncWaitHandle.WaitOne(System.TimeSpan.FromMinutes(timeoutInMinutes), false);
			if (!asyncResult.IsCompleted) throw new System.TimeoutException("Timeout occured while getting next request");
			if (wrapper.Result is Exception) { throw (Exception)wrapper.Result; }
			return wrapper.Result as RequestMessageWrapper;
		}

        /// <summary>
        /// Mirrors GetNextRequest for the ping listener, with its own timeout message and
        /// GetNextPingRequest overloads.
        /// </summary>
        private static RequestMessageWrapper GetNextPingRequest(double timeoutInMinutes)
        {
            if (_redirectorProxy == null) { _redirectorProxy = Activator.GetObject(typeof(IRedirector), _redirectorUrl) as IRedirector; }

            PingRequestDelegate pingDelegate = delegate()
            {
                try
                {
                    return _redirectorProxy.GetNextPingRequest(timeoutInMinutes);
                }
                catch (Exception e)
                {
                    if (e is System.Runtime.Remoting.RemotingException && e.Message == "The method 'GetNextPingRequest' was not found on the interface/type 'RemotingRedirectionProvider.IRedirector, KnownRemObjects, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null'.")
                    {
                        try
                        {
                            return _redirectorProxy.GetNextPingRequest();
                        }
                        catch (Exception ex)
                        {
                            e = ex;
                        }
                    }
                    if (log.IsErrorEnabled) log.Error("An error occurred getting next ping request", e);
                    throw e;
                }
            };

			CommModHelpers.FireAndForgetDelegateWrapper wrapper = new CommModHelpers.FireAndForgetDelegateWrapper();
            System.IAsyncResult asyncResult = wrapper.Invoke(pingDelegate, null);
            asyncResult.AsyncWaitHandle.WaitOne(System.TimeSpan.FromMinutes(timeoutInMinutes), false);
            if (!asyncResult.IsCompleted) throw new System.TimeoutException("Timeout occured while getting next ping request");
            if (wrapper.Result is Exception) { throw (Exception)wrapper.Result; }
            return wrapper.Result as RequestMessageWrapper;
        }
	}
}
