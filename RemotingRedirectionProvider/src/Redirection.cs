using System;
using System.Collections.Generic;
using System.Collections;
using log4net;
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// This class holds certain objects needed for further processing within
    /// the Massengine's Inbound Redirection
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Ctor - Creates normal ListenerConnection objects.
        /// </summary>
        private ConnectionManager()
        {
            // The singleton starts with one expected ping listener and one expected request
            // listener. CreateNewConnectionManagers can replace both.
            _pingConnectionManager = new PingConnectionManager(PINGLISTENERS);
            _requestConnectionManager = new RequestConnectionManager(REQUEST_LISTENERS);
        }

        /// <summary>
        /// Creates new ListenerConnection objects.
        /// </summary>
        /// <param name="pinglisteners">Number of ping listeners</param>
        /// <param name="requestlisteners">Number of request listeners</param>
        public void CreateNewConnectionManagers(int pinglisteners,
            int requestlisteners)
        {
            // Both connection objects are replaced with fresh ones: all counts go back to zero and
            // IsStateInitialized to false. This holds until a new ConnectionState is created for
            // each type. States created earlier still point at the old objects.
            _pingConnectionManager = new PingConnectionManager(pinglisteners);
            _requestConnectionManager = new RequestConnectionManager(requestlisteners);
        }

        /// <summary>
        /// Checks whether all connection states are initialized.
        /// </summary>
        /// <returns>True if the manager is in initialized state</returns>
        public bool IsConnectionStateInitialized
        {
            get
            {
                // This is true only after a ConnectionState has been created for both the ping
                // type and the request type against the current connection objects.
                return _pingConnectionManager.IsStateInitialized
                    && _requestConnectionManager.IsStateInitialized;
            }
        }
        
        /// <summary>
        /// Singleton implementation
        /// </summary>
        public static ConnectionManager Instance
        {
            get
            {
                // The instance is built by the static field initializer, so it exists before the
                // first access. Every access returns the same object.
                return _instance;
            }
        }
        /// <summary>
        /// Gets the ping connection object.
        /// </summary>
        public ListenerConnection PingConnectionManager
        {
            get
            {
                return _pingConnectionManager;
            }
        }
        /// <summary>
        /// Gets the request connection object.
        /// </summary>
        public ListenerConnection RequestConnectionManager
        {
            get
            {
                return _requestConnectionManager;
            }
        }

        /// <summary>
        /// Holder of the singleton instance.
        /// </summary>
        private static ConnectionManager _instance = new ConnectionManager();
        /// <summary>
        /// Connection object for the ping listeners.
        /// </summary>
        private PingConnectionManager _pingConnectionManager;
        /// <summary>
        /// Connection object for the regular request listeners.
        /// </summary>
        private RequestConnectionManager _requestConnectionManager;

        /// <summary>
        /// Number of expected ping listeners.
        /// </summary>
        private const int PINGLISTENERS = 1;
        /// <summary>
        /// Number of expected request listeners.
        /// </summary>
        private const int REQUEST_LISTENERS = 1;
    }

    /// <summary>
    /// This class is the central object that holds all connection state
    /// based on the current implementation of the connection object.
    /// </summary>
    public class ConnectionState
    {
        /// <summary>
        /// Triggers starting condition of the state of the connection
        /// </summary>
        /// <param name="connectionType">Type of connection</param>
        public ConnectionState(ConnectionType connectionType)
        {
            // This uses the managers ConnectionManager.Instance holds right now. If
            // CreateNewConnectionManagers runs later, this state keeps counting on the old
            // connection object.
            switch (connectionType)
            {
                case ConnectionType.PING_CONNECTION:
                    _connection = ConnectionManager.Instance.PingConnectionManager;
                    // This marks the shared connection as initialized once any ConnectionState of
                    // this type exists. IsConnectionStateInitialized needs this for both types.
                    _connection.IsStateInitialized = true;
                    break;
                case ConnectionType.REQUEST_CONNECTION:
                    _connection = ConnectionManager.Instance.RequestConnectionManager;
                    _connection.IsStateInitialized = true;
                    break;
                default:
                    // Unknown types throw before any counter is touched.
                    throw new NotImplementedException(connectionType.ToString());
            }
            // Every new ConnectionState starts in InitState and is counted at once through Enter.
            _state = new InitState(_connection);
            _state.Enter();
        }

        /// <summary>
        /// Gets one of the specific states based on the current implementation of
        /// the connection implementation.
        /// </summary>
        public ConnectionListenerState State
        {
            get 
            {
                // InitState is reported as DEFAULT. Any ListenerState subclass without a case here
                // makes this getter throw.
                if (_state is InitState)
                {
                    return ConnectionListenerState.DEFAULT;
                }
                else if (_state is PendingState)
                {
                    return ConnectionListenerState.PENDING;
                }
                else if (_state is ListeningState)
                {
                    return ConnectionListenerState.LISTENING;
                }
                else if (_state is DoingRequestState)
                {
                    return ConnectionListenerState.DOING_REQUEST;
                }
                else if (_state is DisconnectedState)
                {
                    return ConnectionListenerState.DISCONNECTED;
                }
                else
                {
                    throw new NotSupportedException(_state.GetType().ToString());
                }
            }
        }

        /// <summary>
        /// Changes the state.
        /// </summary>
        /// <param name="state">New state</param>
        public void ChangeState(ConnectionListenerState state)
        {
            // The current state validates the transition and returns the next one. _state is
            // assigned only if that call returns, so a rejected or failed transition leaves the
            // old state in place. Allowed moves: Init to Pending; Pending to Listening or
            // Disconnected; Listening to DoingRequest or Disconnected; DoingRequest to Pending or
            // Disconnected; Disconnected to Pending.
            _state = _state.ChangeState(state);
        }

        /// <summary>
        /// Connection object
        /// </summary>
        private ListenerConnection _connection;
        /// <summary>
        /// Current state
        /// </summary>
        private ListenerState _state;
    }
    /// <summary>
    /// This abstract class will be the base implementation of the States.
    /// </summary>
    public abstract class ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public ListenerState(ListenerConnection connection)
        {
            _connection = connection;
        }
        /// <summary>
        /// All states must be able to change state to another.
        /// </summary>
        /// <param name="state">New state</param>
        /// <returns>New state</returns>
        public abstract ListenerState ChangeState(ConnectionListenerState state);
        /// <summary>
        /// Entry point into the state.
        /// </summary>
        public abstract void Enter();

        /// <summary>
        /// Connection object passed to the state.
        /// </summary>
        protected ListenerConnection _connection;
    }
    /// <summary>
    /// This is the init state of the state machine.
    /// </summary>
    public class InitState : ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public InitState(ListenerConnection connection)
            : base(connection)
        {
        }
        /// <summary>
        /// Register the state
        /// </summary>
        public override void Enter()
        {
            // Holds Syncroot across both steps so that readers of the counters, who take the same
            // lock, see the disconnected count fall and the init count rise as one change. Monitor
            // locks are re-entrant, so the nested locks taken by the counter methods do not block.
            lock (_connection.Syncroot)
            {
                // A new listener is counted as one coming back from a disconnect while any
                // disconnect is on record, so one disconnected entry is moved to init. Example:
                // intended 1, one disconnected; after Enter the counts are init 1, disconnected 0.
                // With nothing disconnected, only init rises.
                if (_connection.NumDisconnected() > 0)
                {
                    _connection.UnregisterDisconnected();
                }
                _connection.RegisterInit();
            }
        }
        /// <summary>
        /// Only pending state is accepted.
        /// </summary>
        /// <param name="state">States</param>
        /// <returns>Pending state</returns>
        /// <exception cref="NotSupportedException">If passed state is not allowed.</exception>
        public override ListenerState ChangeState(
            ConnectionListenerState state)
        {
            ListenerState newState = null;
            // This is the only exit from init. Any other target throws before a new state is
            // built, so no count changes.
            if (state != ConnectionListenerState.PENDING)
            {
                throw new NotSupportedException(
                    String.Format("Invalid state {0}", state.ToString()));
            }
            else
            {
                // As with the other transitions, pending is counted before init is released, under
                // one lock.
                lock (_connection.Syncroot)
                {
                    newState = new PendingState(_connection);
                    newState.Enter();
                    _connection.UnRegisterInit();
                }
            }
            return newState;
        }
    }
    /// <summary>
    /// Denotes the pending state of the state machine.
    /// </summary>
    public class PendingState : ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public PendingState(ListenerConnection connection)
            : base(connection)
        {
        }
        /// <summary>
        /// Register to the state
        /// </summary>
        public override void Enter()
        {
            _connection.RegisterPending();
        }
        /// <summary>
        /// Allows either listening or disconnected state to be entered.
        /// </summary>
        /// <param name="state">Listening or disconnected</param>
        /// <returns>New state</returns>
        /// <exception cref="NotSupportedException">If passed state is not allowed</exception>
        public override ListenerState ChangeState(
            ConnectionListenerState state)
        {
            // The target is checked before the lock is taken, so an invalid request leaves every
            // count unchanged.
            ListenerState newState;
            if (state == ConnectionListenerState.LISTENING)
            {
                newState = new ListeningState(_connection);
            }
            else if (state == ConnectionListenerState.DISCONNECTED)
            {
                newState = new DisconnectedState(_connection);
            }
            else
            {
                throw new NotSupportedException(
                    String.Format("Invalid state {0}", state.ToString()));
            }
            // The new state is counted before the old one is released, all under Syncroot. A
            // reader holding the same lock never sees the listener in neither count, so
            // NumOfListenersActive does not dip by one during a move.
            lock (_connection.Syncroot)
            {
                newState.Enter();
                // UnRegisterPending takes no lock of its own, so it relies on the caller holding
                // Syncroot. If it throws, the new state has already been counted and
                // ConnectionState keeps its old _state, because the assignment there never
                // happens.
                _connection.UnRegisterPending();
            }
            return newState;
        }
    }
    /// <summary>
    /// Denotes the idle state of the state machine.
    /// </summary>
    public class ListeningState : ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public ListeningState(ListenerConnection connection)
            : base(connection)
        {
        }

        /// <summary>
        /// Allows the doing request and the disconnected state only.
        /// </summary>
        /// <param name="state">Doing request or disconnected state</param>
        /// <returns>New state</returns>
        /// <exception cref="NotSupportedException">If passed state is not allowed</exception>
        public override ListenerState ChangeState(
            ConnectionListenerState state)
        {
            ListenerState newState;
            if (state == ConnectionListenerState.DOING_REQUEST)
            {
                newState = new DoingRequestState(_connection);
            }
            else if (state == ConnectionListenerState.DISCONNECTED)
            {
                newState = new DisconnectedState(_connection);
            }
            else
            {
                throw new NotSupportedException(
                    String.Format("Invalid state {0}", state.ToString()));
            }
            // This moves the listener from the listen count to the doing-request or disconnected
            // count as one locked step. UnRegisterListen relies on this lock.
            lock (_connection.Syncroot)
            {
                newState.Enter();
                _connection.UnRegisterListen();
            }
            return newState;
        }
        /// <summary>
        /// Enter into the state. 
        /// </summary>
        public override void Enter()
        {
            _connection.RegisterListen();
        }
    }
    /// <summary>
    /// Denotes the doing request state of the state machine.
    /// </summary>
    public class DoingRequestState : ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public DoingRequestState(ListenerConnection connection)
            : base(connection)
        {
        }
        /// <summary>
        /// Allows the pending and the disconnect state only.
        /// </summary>
        /// <param name="state">Pending or disconnect</param>
        /// <returns>New state</returns>
        /// <exception cref="NotSupportedException">If the passed state is not allowed</exception>
        public override ListenerState ChangeState(
            ConnectionListenerState state)
        {
            ListenerState newState;
            if (state == ConnectionListenerState.PENDING)
            {
                newState = new PendingState(_connection);
            }
            else if (state == ConnectionListenerState.DISCONNECTED)
            {
                newState = new DisconnectedState(_connection);
            }
            else
            {
                throw new NotSupportedException(
                    String.Format("Invalid state {0}", state.ToString()));
            }
            // This moves the listener out of the doing-request count as one locked step.
            // UnRegisterDoingRequest relies on this lock.
            lock (_connection.Syncroot)
            {
                newState.Enter();
                _connection.UnRegisterDoingRequest();
            }
            return newState;
        }
        /// <summary>
        /// Enter into the doing request state
        /// </summary>
        public override void Enter()
        {
            _connection.RegisterDoingRequest();
        }
    }
    /// <summary>
    /// Denotes the disconnected state of the state machine.
    /// </summary>
    public class DisconnectedState : ListenerState
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="connection">Connection object</param>
        public DisconnectedState(ListenerConnection connection)
            : base(connection)
        {
        }
        /// <summary>
        /// Allows the pending state only.
        /// </summary>
        /// <param name="state">Pending state</param>
        /// <returns>New state</returns>
        /// <exception cref="NotSupportedException">If passed state is not allowed</exception>
        public override ListenerState ChangeState(
            ConnectionListenerState state)
        {
            ListenerState newState;
            // Pending is the only way out of disconnected. InitState.Enter can also release a
            // disconnected entry, when a new ConnectionState is created.
            if (state == ConnectionListenerState.PENDING)
            {
                newState = new PendingState(_connection);
            }
            else
            {
                throw new NotSupportedException(
                    String.Format("Invalid state {0}", state.ToString()));
            }
            // Pending is counted before disconnected is released, under Syncroot.
            lock (_connection.Syncroot)
            {
                newState.Enter();
                _connection.UnregisterDisconnected();
            }
            return newState;
        }
        /// <summary>
        /// Enter into the disconnected state
        /// </summary>
        public override void Enter()
        {
            _connection.RegisterDisconnected();
        }
    }

    /// <summary>
    /// Defines the BRABENO Host client used as clients to be listened by
    /// the BRABENO Ping client and BRABENO Ping Listener.
    /// </summary>
    public class BRABENOHostClient : IDisposable
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="clientId">Machine name of the BRABENO Host client</param>
        /// <param name="macAddress">MAC Address of the BRABENO Host client</param>
        public BRABENOHostClient(string clientId, string macAddress)
        {
            _clientId = clientId;
            _macAddress = macAddress;
            // This is local time, taken once at construction.
            _dateTimeConnected = DateTime.Now;
            // Each client has separate queues for regular and ping traffic, so ping messages and
            // regular requests are queued apart.
            _requestQueue = new SyncMessageQueue<RequestMessageWrapper>();
            _responseQueue = new SyncMessageQueue<ResponseMessageWrapper>();
            _pingRequestQueue = new SyncMessageQueue<RequestMessageWrapper>();
            _pingResponseQueue = new SyncMessageQueue<ResponseMessageWrapper>();
            // A client counts as connected from construction until IsConnected is set false.
            _isConnected = true;
        }

        /// <summary>
        /// Getter for the mac address
        /// </summary>
        public string MacAddress
        {
            get
            {
                return _macAddress;
            }
        }
        /// <summary>
        /// Getter for the clientid
        /// </summary>
        public string ClientId
        {
            get
            {
                return _clientId;
            }
        }
        /// <summary>
        /// Gets the regular request queue.
        /// </summary>
        public SyncMessageQueue<RequestMessageWrapper> RequestQueue
        {
            get 
            {
                return _requestQueue;
            }
        }
        /// <summary>
        /// Gets the regular response queue.
        /// </summary>
        public SyncMessageQueue<ResponseMessageWrapper> ResponseQueue
        {
            get
            {
                return _responseQueue;
            }
        }
        /// <summary>
        /// Gets the ping request queue.
        /// </summary>
        public SyncMessageQueue<RequestMessageWrapper> PingRequestQueue
        {
            get
            {
                return _pingRequestQueue;
            }
        }
        /// <summary>
        /// Gets the ping response queue.
        /// </summary>
        public SyncMessageQueue<ResponseMessageWrapper> PingResponseQueue
        {
            get 
            {
                return _pingResponseQueue;
            }
        }
        /// <summary>
        /// Gets and sets the state of the BRABENO Host client.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
            }
        }
        /// <summary>
        /// Disposes the BRABENO Host client.
        /// </summary>
        /// <param name="disposing">Disposes if set to true.</param>
        public void Dispose(bool disposing)
        {
            // _disposed makes repeated calls do nothing. With disposing false, the client is only
            // marked disposed and the four queues are left as they are.
            if (!_disposed)
            {
                if (disposing)
                {
                    _requestQueue.Dispose();
                    _responseQueue.Dispose();
                    _pingRequestQueue.Dispose();
                    _pingResponseQueue.Dispose();
                }
                _disposed = true;
            }
        }
        /// <summary>
        /// Disposes the BRABENO Host client via the IDisposable.
        /// </summary>
        public void Dispose()
        {
            // The public Dispose always releases the queues.
            Dispose(true);
        }

        /// <summary>
        /// Regular request queue.
        /// </summary>
        private SyncMessageQueue<RequestMessageWrapper> _requestQueue;
        /// <summary>
        /// Regular response queue.
        /// </summary>
        private SyncMessageQueue<ResponseMessageWrapper> _responseQueue;
        /// <summary>
        /// Ping request queue.
        /// </summary>
        private SyncMessageQueue<RequestMessageWrapper> _pingRequestQueue;
        /// <summary>
        /// Ping response queue.
        /// </summary>
        private SyncMessageQueue<ResponseMessageWrapper> _pingResponseQueue;
        /// <summary>
        /// Machine name.
        /// </summary>
        private string _clientId;
        /// <summary>
        /// MAC address.
        /// </summary>
        private string _macAddress;
        /// <summary>
        /// Date and time this connection was created.
        /// </summary>
        private DateTime _dateTimeConnected;
        /// <summary>
        /// Flag to indicate the client has been disposed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Flag to indicate whether the client is connected.
        /// </summary>
        private bool _isConnected;
    }

    /// <summary>
    /// This is the abstract class that will serve as the base class
    /// to the real impementation of the Listener connections.
    /// </summary>
    public abstract class ListenerConnection
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="intendedListeners">The number of intended listeners</param>
        public ListenerConnection(int intendedListeners)
        {
            // This value is only a target for the All* checks. Nothing prevents more or fewer
            // listeners from registering.
            _intendedListenersCount = intendedListeners;

            // The stacks are used only as counters. The pushed bool values are never read; only
            // Count matters, and each Register and UnRegister pair changes it by one.
            _initStack = new Stack<bool>();
            _pendingStack = new Stack<bool>();
            _listensStack = new Stack<bool>();
            _doingRequestStack = new Stack<bool>();
            _disconnectStack = new Stack<bool>();
        }

        /// <summary>
        /// Gets and sets the flag for initialized state.
        /// </summary>
        public bool IsStateInitialized
        {
            get
            {
                return _isStateInitialized;
            }
            set
            {
                _isStateInitialized = value;
            }
        }
        /// <summary>
        /// The syncroot object of the connection.
        /// </summary>
        public object Syncroot
        {
            get
            {
                return _syncroot;
            }
        }
        /// <summary>
        /// Gets and sets the intendedListeners
        /// </summary>
        public int IntendedListenersCount
        {
            get
            {
                return _intendedListenersCount;
            }
            // Changing this only moves the target the All* checks compare against. The counts
            // already recorded stay as they are.
            set
            {
                _intendedListenersCount = value;
            }
        }
        
        /// <summary>
        /// Registers to the init state.
        /// </summary>
        public void RegisterInit()
        {
            lock (_syncroot)
            {
                _initStack.Push(true);
            }
        }
        /// <summary>
        /// Notifies the connection to unregister to the init state.
        /// </summary>
        public void UnRegisterInit()
        {
            lock (_syncroot)
            {
                // There is no explicit empty check here. Stack.Pop throws
                // InvalidOperationException on an empty stack, so an unmatched call still fails.
                _initStack.Pop();
            }
        }
        /// <summary>
        /// Checks whether the state is all in init state.
        /// </summary>
        /// <returns>True if all are in init state</returns>
        public bool AllInit()
        {
            lock (_syncroot)
            {
                // This uses == rather than >=, so it is false when more listeners are registered
                // than intended. The other All* methods follow the same rule.
                return _initStack.Count == _intendedListenersCount;
            }
        }
        /// <summary>
        /// Checks whether any of the connections is in init state.
        /// </summary>
        /// <returns>True if any of the connections is in init state</returns>
        public bool AnyInit()
        {
            lock (_syncroot)
            {
                return _initStack.Count > 0;
            }
        }
        /// <summary>
        /// Get the number of connections that is in init state
        /// </summary>
        /// <returns>Number of connections that is in init state</returns>
        public int NumInit()
        {
            lock (_syncroot)
            {
                return _initStack.Count;
            }
        }

        /// <summary>
        /// Registers to the pending state
        /// </summary>
        public void RegisterPending()
        {
            lock (_syncroot)
            {
                _pendingStack.Push(true);
            }
        }
        /// <summary>
        /// Notifies the connection to unregister from the pending state.
        /// </summary>
        public void UnRegisterPending()
        {
            // Callers must hold Syncroot because this method takes no lock. A Pop with no matching
            // Register throws here instead of letting the count go negative.
            if (_pendingStack.Count == 0)
            {
                throw new InvalidOperationException(
                    "pendingStack is zero.");
            }
            _pendingStack.Pop();
        }
        /// <summary>
        /// Checks whether the state is all in pending state.
        /// </summary>
        /// <returns>True if all are in pending state</returns>
        public bool AllPending()
        {
            lock (_syncroot)
            {
                return _pendingStack.Count == _intendedListenersCount;
            }
        }
        /// <summary>
        /// Checks whether any of the connections is in pending state.
        /// </summary>
        /// <returns>True if any of the connections is in pending state</returns>
        public bool AnyPending()
        {
            lock (_syncroot)
            {
                return _pendingStack.Count > 0;
            }
        }
        /// <summary>
        /// Get the number of connections that is in pending state
        /// </summary>
        /// <returns>Number of connections that is in pending state</returns>
        public int NumPending()
        {
            lock (_syncroot)
            {
                return _pendingStack.Count;
            }
        }

        /// <summary>
        /// Registers to the listen state
        /// </summary>
        public void RegisterListen()
        {
            lock (_syncroot)
            {
                _listensStack.Push(true);
            }
        }
        /// <summary>
        /// Notifies the connection to unregister from the listen state.
        /// </summary>
        public void UnRegisterListen()
        {
            // Same rule as UnRegisterPending: the caller holds Syncroot, and an unmatched Pop
            // throws.
            if (_listensStack.Count == 0)
            {
                throw new InvalidOperationException(
                    "listensStack is zero.");
            }
            _listensStack.Pop();
        }
        /// <summary>
        /// Checks whether the state is all in listen state.
        /// </summary>
        /// <returns>True if all are in listen state</returns>
        public bool AllListens()
        {
            lock (_syncroot)
            {
                return _listensStack.Count == _intendedListenersCount;
            }
        }
        /// <summary>
        /// Checks whether any of the connections is in listen state.
        /// </summary>
        /// <returns>True if any of the connections is in listen state</returns>
        public bool AnyListens()
        {
            lock (_syncroot)
            {
                return _listensStack.Count > 0;
            }
        }
        /// <summary>
        /// Get the number of connections that is in listen state
        /// </summary>
        /// <returns>Number of connections that in listen state</returns>
        public int NumListens()
        {
            lock (_syncroot)
            {
                return _listensStack.Count;
            }
        }

        /// <summary>
        /// Registers to the doing request state
        /// </summary>
        public void RegisterDoingRequest()
        {
            lock (_syncroot)
            {
                _doingRequestStack.Push(true);
            }
        }
        /// <summary>
        /// Notifies the connection to unregister from the doing request state.
        /// </summary>
        public void UnRegisterDoingRequest()
        {
            // Same rule as UnRegisterPending: the caller holds Syncroot, and an unmatched Pop
            // throws.
            if (_doingRequestStack.Count == 0)
            {
                throw new InvalidOperationException(
                    "doingRequestStack is zero.");
            }
            _doingRequestStack.Pop();
        }
        /// <summary>
        /// Checks whether the state is all in doing request state.
        /// </summary>
        /// <returns>True if all are in doing request state</returns>
        public bool AllDoingRequest()
        {
            lock (_syncroot)
            {
                return _doingRequestStack.Count == _intendedListenersCount;
            }
        }
        /// <summary>
        /// Checks whether any of the connections is in doing request state.
        /// </summary>
        /// <returns>True if any of the connections is in doing request state</returns>
        public bool AnyDoingRequest()
        {
            lock (_syncroot)
            {
                return _doingRequestStack.Count > 0;
            }
        }
        /// <summary>
        /// Get the number of connections that is in doing request state
        /// </summary>
        /// <returns>Number of connections that in doing request state</returns>
        public int NumDoingRequest()
        {
            lock (_syncroot)
            {
                return _doingRequestStack.Count;
            }
        }

        /// <summary>
        /// Registers to the disconnected state
        /// </summary>
        public void RegisterDisconnected()
        {
            lock (_disconnectStack)
            {
                _disconnectStack.Push(true);
            }
        }
        /// <summary>
        /// Notifies the connection to unregister from the disconnected state.
        /// </summary>
        public void UnregisterDisconnected()
        {
            // Same rule as UnRegisterPending: the caller holds Syncroot. InitState.Enter also
            // calls this once per restart while NumDisconnected is above zero.
            if (_disconnectStack.Count == 0)
            {
                throw new InvalidOperationException(
                    "disconnectedStack is zero.");
            }
            _disconnectStack.Pop();
        }
        /// <summary>
        /// Checks whether the state is all in disconnected state.
        /// </summary>
        /// <returns>True if all are in disconnected state</returns>
        public bool AllDisconnected()
        {
            lock (_syncroot)
            {
                return _disconnectStack.Count == _intendedListenersCount;
            }
        }
        /// <summary>
        /// Checks whether any of the connections is in disconnected state.
        /// </summary>
        /// <returns>True if any of the connections is in disconnected state</returns>
        public bool AnyDisconnected()
        {
            lock (_syncroot)
            {
                return _disconnectStack.Count > 0;
            }
        }
        /// <summary>
        /// Get the number of connections that is in disconnected state
        /// </summary>
        /// <returns>Number of connections that is in disconnected state</returns>
        public int NumDisconnected()
        {
            lock (_disconnectStack)
            {
                return _disconnectStack.Count;
            }
        }

        /// <summary>
        /// Checks whether all intended listeners are active.
        /// </summary>
        /// <returns>True if all intended listeners are active</returns>
        public bool AllIntendedListenersActive()
        {
            lock (_syncroot)
            {
                // Disconnected listeners are left out, and the test uses >= so extra listeners
                // above the target still count as all active. Example: intended 2, with one
                // listening and one disconnected, gives 1 >= 2, which is false.
                return ((_initStack.Count + _pendingStack.Count
                    + _listensStack.Count + _doingRequestStack.Count)
                    >= _intendedListenersCount);
            }
        }
        /// <summary>
        /// Gets the number of listeners active.
        /// </summary>
        /// <returns>Number of currently active listeners</returns>
        public int NumOfListenersActive()
        {
            lock (_syncroot)
            {
                // This is the same sum as AllIntendedListenersActive: every state except
                // disconnected counts as active.
                return (_initStack.Count + _pendingStack.Count
                    + _listensStack.Count + _doingRequestStack.Count);
            }
        }

        /// <summary>
        /// Syncroot
        /// </summary>
        private readonly object _syncroot = new object();

        /// <summary>
        /// Holder of the intended listeners
        /// </summary>
        private int _intendedListenersCount;

        /// <summary>
        /// Holder of the listeners in init state
        /// </summary>
        private Stack<bool> _initStack;
        /// <summary>
        /// Holder of the listeners in pending state
        /// </summary>
        private Stack<bool> _pendingStack;
        /// <summary>
        /// Holder of the listeners in listens state
        /// </summary>
        private Stack<bool> _listensStack;
        /// <summary>
        /// Holder of the listeners in doing request state
        /// </summary>
        private Stack<bool> _doingRequestStack;
        /// <summary>
        /// Holder of the listeners in disconnected state
        /// </summary>
        private Stack<bool> _disconnectStack;
        /// <summary>
        /// state initialization flag.
        /// </summary>
        private bool _isStateInitialized;
    }
}
