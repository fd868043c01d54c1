/*
 * Wraps a Redirector so its registered clients can be checked and managed, and passes monitor
 * messages to subscribers of RedirectorServerEvent. The constructor starts a background loop that
 * takes MonitorEventArgs off a shared queue and raises the event for each one, and Dispose stops
 * that loop and disposes the queue. Every client operation looks the id up in the redirector's
 * Clients hashtable as a BRABENOHostClient. Pinging and listener refresh both call the client
 * through a transparent proxy on a FireAndForgetDelegateWrapper and wait on the returned
 * IAsyncResult for a bounded time. Removing a slot takes the entry out under the table's SyncRoot
 * lock, disposes it and logs a monitor message.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using CommModHelpers;
using log4net;
using log4net.Config;
using KnownRemObjects;
using System.Collections.Generic;
using System.Security.Principal;
using LogHelper;
using System.Runtime.Remoting.Proxies;

using RemotingSecurityProvider;

[assembly: log4net.Config.XmlConfigurator(ConfigFileExtension = "log4net", Watch = true)]

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// Helps to manipulating the com+ Redirector Objects.
    /// </summary>
    public class RedirectorHelper : IDisposable
    {
        #region Initialize

        /// <summary>
        /// Get logger information.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Provide logging function to the BRABENO host.
        /// </summary>
        public event RedirectorEventHandler RedirectorServerEvent;
        /// <summary>
        /// The redirector instance.
        /// </summary>
        private Redirector _redirector;

        /// <summary>
        /// Whether the client is logging.
        /// </summary>
        private bool isLogging;

        /// <summary>
        /// log event args.
        /// </summary>
        private SyncMessageQueue<MonitorEventArgs> _logQueue;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="redirector"></param>
        public RedirectorHelper(Redirector redirector)
        {
            _redirector = redirector;
            // The queue has to exist before StartLogger runs, because the background loop begins
            // reading from it at once.
            _logQueue = new SyncMessageQueue<MonitorEventArgs>();
            StartLogger();
        }

        /// <summary>
        /// Once this is set, later Dispose calls do nothing, so the logger is stopped and the queue
        /// disposed at most once.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// dispose all resources.
        /// </summary>
        /// <param name="disposing"></param>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // With disposing false, only the flag is set and the logger and queue are left as
                // they are.
                if (disposing)
                {
                    //release all managed resources.
                    StopLogger();
                    // The logging loop checks isLogging only between dequeues, so it sees the stop
                    // once its current iteration has finished.
                    _logQueue.Dispose();
                }

                disposed = true;
            }
        }
        /// <summary>
        /// dispose all resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        #region Log Helper

        /// <summary>
        /// Start logging
        /// </summary>
        private void StartLogger()
        {
            // The flag is set before the worker is handed off, so the loop's first check passes
            // and Log accepts messages from now on.
            isLogging = true;

            WaitCallback waitCallback = delegate(object nothing)
            {
                // Each pass takes one queued item and raises the event for it, and any exception
                // from the dequeue or a handler is logged and the loop continues.
                while (isLogging)
                {
                    try
                    {
                        object message = _logQueue.Dequeue();
                        if (message is MonitorEventArgs)
                        {
                            MonitorEventArgs args = (MonitorEventArgs)message;

                            // A message dequeued while nobody is subscribed is dropped, not
                            // requeued.
                            if (RedirectorServerEvent != null)
                            {
                                RedirectorServerEvent(args);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (log.IsErrorEnabled)
                        {
                            log.Error("An error occured during logging.", ex);
                        }
                    }
                }
            };
            FireAndForgetDelegateWrapper invoker = new FireAndForgetDelegateWrapper();
            // The one-element array supplies a single null for the callback's one object
            // parameter.
            invoker.Invoke(waitCallback, new object[1]);
        }

        /// <summary>
        /// Stop logging
        /// </summary>
        private void StopLogger()
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Stopping logger.");
            }

            // Clearing the flag ends the loop at its next check and makes Log drop any further
            // messages.
            isLogging = false;
        }
        /// <summary>
        /// Enqueue a log message
        /// </summary>
        /// <param name="args">log message</param>
        public void Log(MonitorEventArgs args)
        {
            // Messages arriving after StopLogger are discarded rather than queued.
            if (!isLogging)
            {
                return;
            }
            // Callers in the "monitor" role are skipped, so their calls put nothing on the queue.
            if (SecurityHelper.ClientIsInRole("monitor"))
            {
                return;
            }
            _logQueue.Enqueue(args);
        }
        #endregion

        #region Ping

        /// <summary>
        /// delegate of PingBRABENOClient
        /// </summary>
        /// <returns></returns>
        private delegate bool PingDelegate();

        /// <summary>
        /// Pings the brabeno client.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <param name="timeoutInSeconds">The timeout in seconds.</param>
        /// <returns></returns>
        public bool PingBRABENOClient(string clientId, int timeoutInSeconds)
        {
            // Returns false at once when the client id is not registered as a BRABENOHostClient.
            IDQSRequestReceiver client = GetBRABENOClientProxy(clientId);

            // An unknown id, or an entry that is not a BRABENOHostClient, yields false without any
            // remote call.
            if (client == null)
            {
                return false;
            }

            // The delegate catches its own failures and returns false, so a failed Ping counts as
            // an unreachable client.
            PingDelegate pingDelegate = delegate
            {
                try
                {
                    return client.Ping();
                }
                catch (Exception ex)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("PingBRABENOClient caught exception: " + ex.ToString());
                    }

                    return false;
                }
            };

            FireAndForgetDelegateWrapper invoker = new FireAndForgetDelegateWrapper();
            IAsyncResult result = invoker.Invoke(pingDelegate, null);
            // The wait is capped, for example with timeoutInSeconds 5 and a Ping taking 8 seconds,
            // IsCompleted is still false and the method returns false, and nothing here cancels
            // the running call.
            result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutInSeconds), false);
            if (!result.IsCompleted)
            {
                return false;
            }
            else if (invoker.Result is Exception)
            {
                // A TimeoutException reported by the wrapper counts as an unreachable client, and
                // any other exception is rethrown to the caller.
                if (invoker.Result is TimeoutException)
                {
                    return false;
                }
                else
                {
                    throw invoker.Result as Exception;
                }
            }
            else
            {
                return (bool)invoker.Result;
            }
        }
        #endregion

        #region Refresh the listener thread of the client

        /// <summary>
        /// delegate of the echo message call
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private delegate string EchoMessageDelegate(string message);

        /// <summary>
        /// Refreshes the Client's listener threads and Reconnect the client to the Replayer.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <param name="timeoutInSeconds">The timeout in seconds.</param>
        /// <returns></returns>
        public bool RefreshRequestListenerConnection(string clientId, int timeoutInSeconds)
        {
            // There are three preconditions: the slot exists, a proxy can be built, and at least
            // one listener thread is counted. Each failure returns false before any echo is sent.
            BRABENOHostClient client = _redirector.Clients[clientId] as BRABENOHostClient;
            if (client == null)//Client doesn't exist.
            {
                return false;
            }

            IDQSRequestReceiver clientProxy = GetBRABENOClientProxy(clientId);

            if (clientProxy == null)
            {
                return false;
            }

            if (client.RequestQueue.ListenerThreads == 0)//Client dosn't have any active listener thread.
            {
                return false;
            }

            // The anonymous delegate ignores its parameter and sends this captured variable, which
            // is set to "Ping" before each call.
            string echoMessage = string.Empty;

            //Checks whether client has a response thread.
            EchoMessageDelegate pingDelegate = delegate
            {
                try
                {
                    return clientProxy.EchoMessage(echoMessage);
                }
                catch (Exception ex)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("EchoMessageDelegate caught exception: " + ex.ToString());
                    }

                    return "";
                }
            };

            FireAndForgetDelegateWrapper invoker = new FireAndForgetDelegateWrapper();
            Stack<bool> result = new Stack<bool>();

            // The lock on WaitDequeueEnterHandle is held for the whole probe, and echo calls
            // repeat until ListenerThreads reaches zero, which this method never changes itself.
            lock (client.RequestQueue.WaitDequeueEnterHandle)
            {
                while (client.RequestQueue.ListenerThreads != 0)
                {
                    echoMessage = "Ping";
                    IAsyncResult asyncResult = invoker.Invoke(pingDelegate, new object[] { "Ping" });
                    asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutInSeconds), false);

                    // Each attempt that finishes or times out pushes one result.
                    if (!asyncResult.IsCompleted)
                    {//timeout
                        result.Push(false);
                    }
                    else if (invoker.Result is Exception)
                    {//exception
                        // An exception other than TimeoutException pushes nothing, so on its own
                        // it does not make the method return false.
                        if (invoker.Result is TimeoutException)
                        {
                            result.Push(false);
                        }
                    }
                    else if (!string.IsNullOrEmpty(invoker.Result as string))
                    {//has listenr thread.
                        result.Push(true);
                    }
                    else
                    {
                        result.Push(false);
                    }
                }
            }

            // The result is true only if no attempt pushed false, for example pushes of true,
            // true, false give false, and an empty stack gives true.
            if (result.Contains(false))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region Get brabeno client proxy

        /// <summary>
        /// Gets the brabeno client proxy.
        /// </summary>
        /// <param name="clientId">The client id.</param>
        /// <returns></returns>
        public IDQSRequestReceiver GetBRABENOClientProxy(string clientId)
        {
            // The Hashtable indexer returns null for a missing key, and the "as" cast turns
            // entries of another type into null as well.
            BRABENOHostClient client = _redirector.Clients[clientId] as BRABENOHostClient;
            if (client == null)
            {
                return null;
            }
            else
            {
                // Each call builds a new proxy for the client at the "/BRABENOMsgReceiver.rem"
                // path and casts its transparent proxy to the interface.
                return (IDQSRequestReceiver)new BRABENOMsgReceiverProxy(typeof(IDQSRequestReceiver), "/BRABENOMsgReceiver.rem", client).GetTransparentProxy();
            }

        }
        #endregion

        #region Remove client slot from the BRABENO host.

        /// <summary>
        /// Removes the client slot.
        /// </summary>
        /// <param name="uniqueClientId">The unique client id.</param>
        public void RemoveClientSlot(string uniqueClientId)
        {
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.Debug(string.Format("Removing client slot \"{0}\".", uniqueClientId));
                }
                // The client is looked up before the lock is taken, and only the removal itself
                // happens inside it.
                BRABENOHostClient client = _redirector.Clients[uniqueClientId] as BRABENOHostClient;
                Hashtable clientList = _redirector.Clients;

                //Dispose BRABENO Host side client slot.
                if (client != null)
                {

                    // Locking SyncRoot keeps this removal from running at the same time as other
                    // code that locks the same table.
                    lock (clientList.SyncRoot)
                    {
                        clientList.Remove(uniqueClientId);
                    }

                    //Release all resources.
                    client.Dispose();
                }

                // The debug line and the monitor message are written even when no slot existed for
                // the id.
                if (log.IsDebugEnabled)
                {
                    log.Debug(string.Format("client \"{0}\" removed.", uniqueClientId));
                }

                //Log removal message.
                Log(
                    new MonitorEventArgs(
                        uniqueClientId,
                        string.Format("Client slot removed for \"{0}\"",
                        uniqueClientId)));

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

    }
}
