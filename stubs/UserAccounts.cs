// Stand-in for the machine's user accounts and their sign-in: the accounts that the example and
// the tests add, each with its password and roles.
using System.Collections.Generic;
using System.Security.Authentication;
using System.Security.Principal;

namespace Agilent.MassSpectrometry.DataAnalysis
{
	public sealed class UserAccounts
	{
		#region fields
		private static Dictionary<string, string> m_passwords = new Dictionary<string, string>();
		private static Dictionary<string, string[]> m_roles = new Dictionary<string, string[]>();
		#endregion

		private UserAccounts()
		{
		}

		public static void Add(string user, string password, params string[] roles)
		{
			m_passwords[user] = password;
			m_roles[user] = roles;
		}

		/// <summary>
		/// Throws AuthenticationException for an unknown user or a wrong password.
		/// </summary>
		public static IPrincipal Logon(string user, string password)
		{
			string known;
			if (!m_passwords.TryGetValue(user, out known) || known != password)
				throw new AuthenticationException();
			return new GenericPrincipal(new GenericIdentity(user), m_roles[user]);
		}
	}
}
