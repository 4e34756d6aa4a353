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

		internal static bool TraceEnterFinish
		{
			// Entry and exit tracing is tied to the Info level.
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
		/// The switch named "Compliance" is read from the application configuration and controls
		/// every level below.
		/// </summary>
		private static TraceSwitch _ts = new TraceSwitch("Compliance", "Compliance");
		#endregion
	}

	/// <summary>
	/// Combines logon, the light interface and command permission checks with audit-trail locking;
	/// implementations hold resources released by Dispose.
	/// </summary>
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

		/// <summary>
		/// Each successful lock must be paired with UnlockAuditTrail.
		/// </summary>
		AuditTrailDataSet LockAuditTrail();
		void UnlockAuditTrail();
		/// <summary>
		/// Commands between BeginCommandGroup and EndCommandGroup are grouped together; calls
		/// should be paired.
		/// </summary>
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

		/// <summary>
		/// Checks credentials without logging on, as Logon does.
		/// </summary>
		void Validate(string user, string password);
		void Validate(SecureString user, SecureString password);
	}

	#endregion
}
