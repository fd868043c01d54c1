using System;
using System.Security.Principal;

namespace RemotingSecurityProvider
{
	/// <summary>
	/// The caller as the security provider authenticated it: its name and the MAC address of the
	/// machine it called from. Serializable, since queued requests carry it to the listening side.
	/// </summary>
	[Serializable]
	public class CustomIdentity : IIdentity
	{
		private readonly string _name;
		private readonly string _macAddress;

		public CustomIdentity(string name, string macAddress)
		{
			_name = name;
			_macAddress = macAddress;
		}

		public string Name
		{
			get { return _name; }
		}

		public string MacAddress
		{
			get { return _macAddress; }
		}

		public string AuthenticationType
		{
			get { return "RemotingSecurityProvider"; }
		}

		public bool IsAuthenticated
		{
			get { return true; }
		}
	}

	/// <summary>
	/// An authenticated caller with the roles it has and the rights that those roles give.
	/// </summary>
	[Serializable]
	public class CustomPrincipal : IPrincipal
	{
		private readonly CustomIdentity _identity;
		private readonly string[] _roles;
		private readonly string[] _rights;

		public CustomPrincipal(CustomIdentity identity, string[] roles, string[] rights)
		{
			_identity = identity;
			_roles = roles;
			_rights = rights;
		}

		public IIdentity Identity
		{
			get { return _identity; }
		}

		public bool IsInRole(string role)
		{
			return Array.IndexOf(_roles, role) >= 0;
		}

		public bool IsAuthorized(string right)
		{
			return Array.IndexOf(_rights, right) >= 0;
		}
	}
}
