using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace KnownRemObjects
{
	/// <summary>
	/// Transport headers that can travel inside queued messages; ContentType and RequestUri are the
	/// entries that the channel sinks read.
	/// </summary>
	[Serializable]
	public class BaseTransportHeaders : ITransportHeaders
	{
		private readonly Hashtable _headers = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public object this[object key]
		{
			get { return _headers[key]; }
			set { _headers[key] = value; }
		}

		public IEnumerator GetEnumerator()
		{
			return _headers.GetEnumerator();
		}

		public string ContentType
		{
			get { return (string)this["Content-Type"]; }
			set { this["Content-Type"] = value; }
		}

		public string RequestUri
		{
			get { return (string)this[CommonTransportKeys.RequestUri]; }
			set { this[CommonTransportKeys.RequestUri] = value; }
		}
	}

	/// <summary>
	/// Gives a deserialized method call the object URI it is addressed to.
	/// </summary>
	public class UriHeaderHandler
	{
		private readonly string _uri;

		public UriHeaderHandler(string uri)
		{
			_uri = uri;
		}

		public object HeaderHandler(Header[] headers)
		{
			return _uri;
		}
	}
}
