/*
 * Checks each incoming remoting call on the server against users and roles read from the channel's
 * provider configuration. The provider's constructor fills three maps: user to password, user to
 * roles, and role to rights. Each sink it creates calls back into its Authenticate with the
 * username, password and MAC address headers named by SecurityClientSink's constants. A call whose
 * password does not match gets an exception response and goes no further. A matching call runs
 * down the rest of the sink chain with Thread.CurrentPrincipal set to the caller's principal, and
 * the earlier principal is restored afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using CommModHelpers;

namespace RemotingSecurityProvider
{
	/// <summary>
	/// Server provider that checks each caller's credentials against the users and roles of its
	/// configuration:
	///   &lt;roles&gt;&lt;role name="receiver" rights="receiveRequests,removeAsListener" /&gt;&lt;/roles&gt;
	///   &lt;users&gt;&lt;user name="dqs" password="..." roles="receiver" /&gt;&lt;/users&gt;
	/// </summary>
	public class SecurityServerSinkProvider : IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider _next;
		private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
		private readonly Dictionary<string, string[]> _userRoles = new Dictionary<string, string[]>();
		private readonly Dictionary<string, string[]> _roleRights = new Dictionary<string, string[]>();

		public SecurityServerSinkProvider(IDictionary properties, ICollection providerData)
		{
			// Each providerData item is a child element of the provider's configuration element;
			// only user entries under "users" and role entries under "roles" are read, and any
			// other element is skipped.
			foreach (SinkProviderData data in providerData)
			{
				foreach (SinkProviderData entry in data.Children)
				{
					// A later user or role with the same name replaces the earlier one, since the
					// maps are filled by indexer assignment.
					if (data.Name == "users" && entry.Name == "user")
					{
						string name = (string)entry.Properties["name"];
						_passwords[name] = (string)entry.Properties["password"];
						_userRoles[name] = List(entry.Properties["roles"]);
					}
					else if (data.Name == "roles" && entry.Name == "role")
					{
						_roleRights[(string)entry.Properties["name"]] = List(entry.Properties["rights"]);
					}
				}
			}
		}

		/// <summary>
		/// Splits a comma-separated attribute, for example "receiveRequests, removeAsListener,,"
		/// gives the two trimmed names; a missing attribute gives an empty array. Empty entries are
		/// dropped before trimming, so "a, ,b" still yields an empty string between "a" and "b".
		/// </summary>
		private static string[] List(object value)
		{
			return ((string)value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
		}

		public IServerChannelSinkProvider Next
		{
			get { return _next; }
			set { _next = value; }
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			// The security sink is placed ahead of the sink built by the next provider, so Next
			// must already be set when remoting calls CreateSink.
			return new SecurityServerSink(_next.CreateSink(channel), this);
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
		}

		/// <summary>
		/// The principal for a caller whose password matches, else null.
		/// </summary>
		internal CustomPrincipal Authenticate(string username, string password, string macAddress)
		{
			string expected;
			if (username == null || !_passwords.TryGetValue(username, out expected) || expected != password)
			{
				return null;
			}
			// Cannot miss: the constructor stores a roles entry for every user it stores a
			// password for.
			string[] roles = _userRoles[username];
			// Roles with no role element are skipped, and the rights are the union of those of the
			// remaining roles without repeats; for example roles whose rights are "a,b" and "b,c"
			// give a, b, c.
			string[] rights = roles.Where(_roleRights.ContainsKey).SelectMany(role => _roleRights[role]).Distinct().ToArray();
			return new CustomPrincipal(new CustomIdentity(username, macAddress), roles, rights);
		}
	}

	/// <summary>
	/// Refuses a call whose credentials do not match and runs the others under the caller's
	/// CustomPrincipal.
	/// </summary>
	public class SecurityServerSink : IServerChannelSink
	{
		private readonly IServerChannelSink _next;
		private readonly SecurityServerSinkProvider _provider;

		public SecurityServerSink(IServerChannelSink next, SecurityServerSinkProvider provider)
		{
			_next = next;
			_provider = provider;
		}

		public IServerChannelSink NextChannelSink
		{
			get { return _next; }
		}

		public IDictionary Properties
		{
			get { return null; }
		}

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream,
			out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			string username = (string)requestHeaders[SecurityClientSink.USERNAME];
			CustomPrincipal principal = _provider.Authenticate(username, (string)requestHeaders[SecurityClientSink.PASSWORD],
				(string)requestHeaders[SecurityClientSink.MAC_ADDRESS]);
			if (principal == null)
			{
				// The request body is buffered so its bytes can be given to
				// CreateExceptionResponse, which builds the response headers and body from them.
				MemoryStream request = new MemoryStream();
				requestStream.CopyTo(request);
				byte[] response;
				RemotingHelper.CreateExceptionResponse(string.Format("Authentication failed for user \"{0}\".", username),
					request.ToArray(), out responseHeaders, out response);
				responseMsg = null;
				// Complete tells remoting that the response is ready here, so no later sink sees
				// an unauthenticated call.
				responseStream = new MemoryStream(response, 0, response.Length, false, true);
				return ServerProcessing.Complete;
			}

			// The earlier principal is kept and restored in finally, so the thread does not carry
			// this caller's identity into later work, even when the next sink throws.
			System.Security.Principal.IPrincipal previous = Thread.CurrentPrincipal;
			Thread.CurrentPrincipal = principal;
			try
			{
				return _next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				Thread.CurrentPrincipal = previous;
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers, Stream stream)
		{
			// This sink adds no state of its own to the stack, so asynchronous responses are
			// passed straight on.
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
