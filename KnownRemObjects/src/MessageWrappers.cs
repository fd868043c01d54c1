/*
 * Wraps remoting requests and replies as serializable queue items, keeping the call's bytes and
 * headers so they can be passed on later. A request gets a fresh Id and expires after its valid
 * time. A response copies its headers into a serializable table, buffers its stream into bytes and
 * never expires.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
	/// <summary>
	/// A request queued for a listening client: the serialized call, its transport headers and the
	/// principal of the caller that the listener runs it under.
	/// </summary>
	[Serializable]
	public class RequestMessageWrapper : IIdentifiableQueueItem
	{
		public string _methodName;
		public ITransportHeaders _requestHeaders;
		public byte[] _requestStream;
		public IPrincipal _callerPrincipal;
		public bool _oneway;
		private DateTime _validTime;
		/// <summary>
		/// A new GUID string per request, so each request Id is distinct.
		/// </summary>
		private string _id = Guid.NewGuid().ToString();

		public RequestMessageWrapper(IMessage msg, ITransportHeaders requestHeaders, byte[] requestStream,
			IPrincipal callerPrincipal, bool oneway, DateTime validTime)
		{
			_methodName = ((IMethodMessage)msg).MethodName;
			_requestHeaders = requestHeaders;
			_requestStream = requestStream;
			_callerPrincipal = callerPrincipal;
			_oneway = oneway;
			_validTime = validTime;
		}

		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public bool IsExpired
		{
			// Compared with local time, so validTime is read as local time.
			get { return DateTime.Now > _validTime; }
		}
	}

	/// <summary>
	/// The serialized reply of a listening client, returned under the Id of its request.
	/// </summary>
	[Serializable]
	public class ResponseMessageWrapper : IIdentifiableQueueItem
	{
		public string _methodName;
		public string _requestor;
		public BaseTransportHeaders _responseHeaders;
		public byte[] _responseStream;
		/// <summary>
		/// Stays null until a caller sets Id.
		/// </summary>
		private string _id;

		public ResponseMessageWrapper(IMessage msg, ITransportHeaders responseHeaders, Stream responseStream)
		{
			_methodName = ((IMethodMessage)msg).MethodName;
			_requestor = Thread.CurrentPrincipal.Identity.Name;
			_responseHeaders = responseHeaders as BaseTransportHeaders;
			// Headers of any other type are copied entry by entry into a new BaseTransportHeaders,
			// whose keys ignore case.
			if (_responseHeaders == null)
			{
				_responseHeaders = new BaseTransportHeaders();
				foreach (DictionaryEntry header in responseHeaders)
				{
					_responseHeaders[header.Key] = header.Value;
				}
			}
			MemoryStream buffer = new MemoryStream();
			// Copies from the stream's current position to its end.
			responseStream.CopyTo(buffer);
			_responseStream = buffer.ToArray();
		}

		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public bool IsExpired
		{
			// Responses never expire, so the queue's expiry sweep never drops them.
			get { return false; }
		}
	}
}
