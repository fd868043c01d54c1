/*
 * Holds one monitoring event as a serializable queue item: receiver, requestor, message and a
 * timestamp taken when the object is built. The two-argument constructor passes an empty requestor
 * to the three-argument one.
 */
using System;
using RemotingRedirectionProvider;

namespace KnownRemObjects
{
	[Serializable]
	public class MonitorEventArgs : IIdentifiableQueueItem
	{
		private string _receiver;
		private string _eventMessage;
		private string _dateTimeString;
		private string _requestor;
		private string _id;

		#region Constructors
		/// <summary>
		/// Neither constructor sets this, so it stays null until a caller assigns it.
		/// </summary>
		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public MonitorEventArgs( string receiver, string requestor, string eventMessage)
		{
			_receiver = receiver;
			_requestor = requestor;
			_eventMessage = eventMessage;
			// Local time, stamped once at construction, on a 24-hour clock.
			_dateTimeString = DateTime.Now.ToString( "dd-MM-yy HH.mm.ss" );
		}

		public MonitorEventArgs( string client, string eventMessage)
			: this( client, string.Empty, eventMessage )
		{}
		#endregion

		/// <summary>
		/// Hard-coded false, so the item never reports itself as expired.
		/// </summary>
		public bool IsExpired { 
			
			get
			{ 
				return false;
			}
		}

		/// <summary>
		/// Reads and writes the receiver field passed to the constructor.
		/// </summary>
		public string ClientId
		{
			get { return _receiver; }
			set { _receiver = value; }
		}

		public string EventMessage
		{
			get { return _eventMessage; }
			set { _eventMessage = value; }
		}

		public string DateTimeString
		{
			get { return _dateTimeString; }
			set { _dateTimeString = value; }
		}
	}
}
