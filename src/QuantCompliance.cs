/*
 * Gates compliance tracing on a TraceSwitch named Compliance and defines the compliance contract.
 * ComplianceLight implements it by subscribing to the command context. Each command start demands
 * permission from the XML configuration. Each command end writes an audit trail entry with the
 * current reason and then clears validation and reason, unless a command group is open.
 * InitConfiguration has to run before any per-command check, since FindCommand reads the loaded
 * configuration.
 */
using System;
using System.Security;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics;
using System.Xml.XPath;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
{
	#region compliance implementation
	internal sealed class ComplianceTrace
	{
		#region static properties
		internal static bool TraceError
		{
			get { return _ts.TraceError; }
		}

		internal static bool TraceWarning
		{
			get { return _ts.TraceWarning; }
		}

		/// <summary>
		/// Enter/finish tracing is tied to the Info level.
		/// </summary>
		internal static bool TraceEnterFinish
		{
			get { return _ts.TraceInfo; }
		}

		internal static bool TraceVerbose
		{
			get { return _ts.TraceVerbose; }
		}
		#endregion

		#region implementation
		private ComplianceTrace()
		{
		}

		/// <summary>
		/// The switch level comes from the application's trace switch settings; without one it is
		/// Off, so every property reads false.
		/// </summary>
		private static TraceSwitch _ts = new TraceSwitch("Compliance", "Compliance");
		#endregion
	}

	public interface ICompliance : IComplianceLogon, IComplianceLight, IDisposable
	{
		#region properties
		string CommandReason { get; set; }
		bool UserValidated { get; }
		bool UserValidationExecuted { get; set; }
		bool AlwaysAuditTrail { get; }
		bool IsAuditTrailing { get; }
		#endregion
		#region methods
		void InitConfiguration();
		bool HasPermission(string commandName);
		void DemandPermission(string command);
		bool UserValidationRequired(string commandName);
		bool CommandReasonRequired(string commandName);

		AuditTrailDataSet LockAuditTrail();
		void UnlockAuditTrail();
		void BeginCommandGroup();
		void EndCommandGroup();
		#endregion
	}

	public interface IComplianceLogon
	{
		bool LogonRequired { get; }
		void Logon(string user, string password);
		void Logon(SecureString user, SecureString password);
		bool IsInRole(string role);
		string User { get; }

		void Validate(string user, string password);
		void Validate(SecureString user, SecureString password);
	}


	/// <summary>
	/// The compliance module that the host creates on its command context: it checks each
	/// command's permission, validation and reason, and keeps the audit trail of the open batch.
	/// </summary>
	public sealed class ComplianceLight : ICompliance
	{
		#region constants
		private const string CatError = "[ERROR] ComplianceLight";
		#endregion

		#region fields
		private AppCommandContext m_context;
		private AuditTrail m_auditTrail;
		private XPathNavigator m_configuration;
		private IPrincipal m_principal;
		private string m_commandReason;
		private bool m_userValidated;
		private bool m_userValidationExecuted;
		/// <summary>
		/// Nesting depth of BeginCommandGroup calls; while it is above zero, a validation and
		/// reason carry over from command to command.
		/// </summary>
		private int m_commandGroups;
		#endregion

		/// <summary>
		/// The permission handler comes first, so a command without permission is refused before
		/// the audit trail creates any file.
		/// </summary>
		public ComplianceLight(AppCommandContext context)
		{
			m_context = context;
			m_context.CommandStart += OnCommandStart;
			m_auditTrail = new AuditTrail(this);
			m_context.CommandEnd += OnCommandEnd;
		}

		/// <summary>
		/// Unsubscribing releases the context's references to this object before the audit trail is
		/// disposed.
		/// </summary>
		public void Dispose()
		{
			m_context.CommandStart -= OnCommandStart;
			m_context.CommandEnd -= OnCommandEnd;
			m_auditTrail.Dispose();
		}

		#region properties
		internal AppCommandContext Context
		{
			get { return m_context; }
		}

		internal IComplianceLogon CommandPrincipal
		{
			get { return this; }
		}

		public string CommandReason
		{
			get { return m_commandReason; }
			set { m_commandReason = value; }
		}

		public bool UserValidated
		{
			get { return m_userValidated; }
		}

		public bool UserValidationExecuted
		{
			get { return m_userValidationExecuted; }
			set { m_userValidationExecuted = value; }
		}

		public bool LogonRequired
		{
			// Before InitConfiguration runs, the configuration is null and IsSet returns false.
			get { return IsSet(m_configuration, "LogonRequired"); }
		}

		public bool AlwaysAuditTrail
		{
			get { return IsSet(m_configuration, "AlwaysAuditTrail"); }
		}

		public bool IsAuditTrailing
		{
			get { return m_auditTrail.IsTrailing; }
		}

		public string User
		{
			get { return null == m_principal ? null : m_principal.Identity.Name; }
		}
		#endregion

		#region methods
		public void InitConfiguration()
		{
			// The configuration comes from embedded resource bytes, not a file; each call replaces
			// the previous navigator.
			XPathDocument document = new XPathDocument(new System.IO.MemoryStream(Properties.Resources.DefaultComplianceConfiguration));
			m_configuration = document.CreateNavigator().SelectSingleNode("ComplianceConfiguration");
		}

		/// <summary>
		/// A command that is not listed, or lists no roles, is open to everyone.
		/// </summary>
		public bool HasPermission(string commandName)
		{
			XPathNavigator command = FindCommand(commandName);
			// GetAttribute gives an empty string for a missing attribute, so roles is never null.
			// For example, Roles="Admin, Reviewer" splits into "Admin" and " Reviewer", trimmed to
			// "Reviewer", and a user in either role passes.
			string roles = null == command ? string.Empty : command.GetAttribute("Roles", string.Empty);
			if (0 == roles.Length)
				return true;
			foreach (string role in roles.Split(','))
			{
				if (IsInRole(role.Trim()))
					return true;
			}
			// When nobody is logged on, IsInRole is false for every role, so any command that
			// lists roles is refused.
			return false;
		}

		public void DemandPermission(string command)
		{
			if (!HasPermission(command))
			{
				Trace.WriteLineIf(ComplianceTrace.TraceError, command, CatError);
				throw new SecurityException(Properties.Resources.Exp_Permission);
			}
		}

		public bool UserValidationRequired(string commandName)
		{
			return IsSet(FindCommand(commandName), "UserValidation");
		}

		public bool CommandReasonRequired(string commandName)
		{
			return IsSet(FindCommand(commandName), "Reason");
		}

		public AuditTrailDataSet LockAuditTrail()
		{
			return m_auditTrail.Lock();
		}

		public void UnlockAuditTrail()
		{
			m_auditTrail.Unlock();
		}

		public void BeginCommandGroup()
		{
			++m_commandGroups;
		}

		/// <summary>
		/// When the outermost group ends, the next command needs its own validation and reason.
		/// </summary>
		public void EndCommandGroup()
		{
			// With two nested groups, the first End takes the count from 2 to 1 and keeps the
			// validation; the second takes it from 1 to 0 and clears it.
			if (0 == --m_commandGroups)
				ClearValidation();
		}

		/// <summary>
		/// On failure the AuthenticationException goes to the caller and nobody is logged on.
		/// </summary>
		public void Logon(string user, string password)
		{
			// Clearing first matters because if UserAccounts.Logon throws, the assignment below
			// never runs.
			m_principal = null;
			m_principal = UserAccounts.Logon(user, password);
		}

		public void Logon(SecureString user, SecureString password)
		{
			// Both secure strings are turned into plain managed strings before the logon call.
			Logon(ToPlainString(user), ToPlainString(password));
		}

		public bool IsInRole(string role)
		{
			return null != m_principal && m_principal.IsInRole(role);
		}

		/// <summary>
		/// Only the logged-on user can be validated; who is logged on does not change.
		/// </summary>
		public void Validate(string user, string password)
		{
			// Setting these before the checks means a failed attempt, by name mismatch or bad
			// password, leaves UserValidated false and UserValidationExecuted true.
			m_userValidationExecuted = true;
			m_userValidated = false;
			// Ordinal string comparison; with nobody logged on User is null, so any non-null name
			// fails.
			if (user != User)
				throw new AuthenticationException(Properties.Resources.Exp_UserNotMatch);
			// The returned principal is discarded; only whether the call throws matters.
			UserAccounts.Logon(user, password);
			m_userValidated = true;
		}

		public void Validate(SecureString user, SecureString password)
		{
			Validate(ToPlainString(user), ToPlainString(password));
		}
		#endregion

		#region implementation
		private void OnCommandStart(object sender, CommandEventArgs e)
		{
			DemandPermission(e.Command.Name);
		}

		/// <summary>
		/// Logs the finished command; the next command needs its own validation and reason unless
		/// a command group is open.
		/// </summary>
		private void OnCommandEnd(object sender, CommandEventArgs e)
		{
			// The entry records the reason before it is cleared below.
			m_auditTrail.AddEntry(e.Command, e.Exception, m_commandReason);
			// The executed flag resets after every command, even inside a group, while the
			// validated flag and reason survive until the group ends.
			m_userValidationExecuted = false;
			if (0 == m_commandGroups)
				ClearValidation();
		}

		private void ClearValidation()
		{
			m_userValidated = false;
			m_commandReason = null;
		}

		private XPathNavigator FindCommand(string commandName)
		{
			foreach (XPathNavigator command in m_configuration.Select("Command"))
			{
				if (command.GetAttribute("Name", string.Empty) == commandName)
					return command;
			}
			return null;
		}

		private static bool IsSet(XPathNavigator node, string attribute)
		{
			// Only the exact lowercase "true" counts; "True" or "1" reads as not set.
			return null != node && "true" == node.GetAttribute(attribute, string.Empty);
		}

		private static string ToPlainString(SecureString value)
		{
			// NetworkCredential exposes the SecureString's contents as a plain Password string.
			return new System.Net.NetworkCredential(string.Empty, value).Password;
		}
		#endregion
	}
	#endregion
}
