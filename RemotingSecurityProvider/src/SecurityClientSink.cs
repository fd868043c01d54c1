/*
 * Adds a user name, password and MAC address to the transport headers of every outgoing remoting
 * call. The provider reads the credentials once from its configuration and wraps each sink that
 * the next provider creates. The sink writes the headers before passing a request on, and turns a
 * refused tcp connection reported as RemotingException back into a SocketException.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace RemotingSecurityProvider
{
	/// <summary>
	/// Client provider that sends the credentials of its securityProviderData element
	/// (username, password) and this machine's MAC address with every call.
	/// </summary>
	public class SecurityClientSinkProvider : IClientChannelSinkProvider
	{
		private IClientChannelSinkProvider _next;
		private readonly string _username;
		private readonly string _password;

		public SecurityClientSinkProvider(IDictionary properties, ICollection providerData)
		{
			// If several securityProviderData elements are given, the last one's values win; other
			// elements are ignored.
			foreach (SinkProviderData data in providerData)
			{
				if (data.Name == "securityProviderData")
				{
					_username = (string)data.Properties["username"];
					_password = (string)data.Properties["password"];
				}
			}
			// Fails at channel setup, not on the first call, when either attribute is absent.
			if (_username == null || _password == null)
			{
				throw new ApplicationException("A securityProviderData element with the attributes username and password must be given to the security client provider.");
			}
		}

		public IClientChannelSinkProvider Next
		{
			get { return _next; }
			set { _next = value; }
		}

		/// <summary>
		/// Next must be set by the channel before this runs; the new sink sits in front of the one
		/// it creates.
		/// </summary>
		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			return new SecurityClientSink(_next.CreateSink(channel, url, remoteChannelData), _username, _password);
		}
	}

	/// <summary>
	/// Puts the credentials into the transport headers of each request.
	/// </summary>
	public class SecurityClientSink : BaseChannelSinkWithProperties, IClientChannelSink
	{
		internal const string USERNAME = "SecurityUsername";
		internal const string PASSWORD = "SecurityPassword";
		internal const string MAC_ADDRESS = "SecurityMacAddress";

		/// <summary>
		/// Non-loopback interfaces sort first, since false orders before true. The first address
		/// that is non-empty and not all zeros wins, so 000000000000 is skipped, and with none left
		/// the header carries an empty string. Computed once per AppDomain.
		/// </summary>
		private static readonly string macAddress = NetworkInterface.GetAllNetworkInterfaces()
			.OrderBy(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
			.Select(nic => nic.GetPhysicalAddress().ToString())
			.FirstOrDefault(address => address.Length > 0 && address.Trim('0').Length > 0) ?? string.Empty;

		/// <summary>
		/// Built only for its Message text, which the catch filter compares against.
		/// </summary>
		private static readonly SocketException refused = new SocketException((int)SocketError.ConnectionRefused);

		private readonly IClientChannelSink _next;
		private readonly string _username;
		private readonly string _password;

		public SecurityClientSink(IClientChannelSink next, string username, string password)
		{
			_next = next;
			_username = username;
			_password = password;
		}

		public IClientChannelSink NextChannelSink
		{
			get { return _next; }
		}

		/// <summary>
		/// Overwrites any headers already under these keys, so a request carries exactly one set of
		/// credentials.
		/// </summary>
		private void AddCredentials(ITransportHeaders headers)
		{
			headers[USERNAME] = _username;
			headers[PASSWORD] = _password;
			headers[MAC_ADDRESS] = macAddress;
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			AddCredentials(requestHeaders);
			try
			{
				_next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
			}
			catch (RemotingException ex) when (ex.InnerException == null && ex.Message == refused.Message)
			{
				// Mono's tcp channel reports a refused connection as a RemotingException carrying
				// the socket's message; callers handle it as the SocketException it is.
				throw new SocketException((int)SocketError.ConnectionRefused);
			}
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			AddCredentials(headers);
			_next.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			// Responses pass straight up the stack; the credentials go one way only.
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			// Returning null lets the formatter create the request stream itself.
			return null;
		}
	}
}
