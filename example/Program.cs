/*
 * Creates an audit-trailed batch in the folder named by the first argument, adds two samples,
 * saves and closes it, then reopens it and prints each entry of its audit trail. Every command
 * goes through one AppCommandContext that the ComplianceLight module is bound to, and a reason is
 * set before each trailed command. An AuditTrailException ends the run with exit code 1 and its
 * message on standard error.
 */
using System;
using Agilent.MassSpectrometry.DataAnalysis;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance;

namespace Example
{
	/// <summary>
	/// Does the host's part: one account, the command context with the compliance module on it,
	/// and an audit-trailed batch in the folder given, whose trail is then printed.
	/// </summary>
	internal static class Program
	{
		private const string UserName = "analyst";
		private const string Password = "analyst-password";
		private const string BatchFile = "Example.batch.bin";

		private static int Main(string[] args)
		{
			string folder = args[0];
			UserAccounts.Add(UserName, Password, "Analyst");
			AppCommandContext context = new AppCommandContext();
			try
			{
				using (ComplianceLight compliance = new ComplianceLight(context))
				{
					compliance.InitConfiguration();
					compliance.Logon(UserName, Password);

					context.ExecuteCommand(new CmdNewBatchTable(folder, BatchFile, true));
					compliance.CommandReason = "Calibration standard";
					context.ExecuteCommand(new CmdAddSample("Standard 1"));
					compliance.CommandReason = "Patient sample";
					context.ExecuteCommand(new CmdAddSample("Sample 1"));
					// Saving a trailed batch needs a validated user as well as a reason, so
					// Validate comes right before the save.
					compliance.Validate(UserName, Password);
					compliance.CommandReason = "Batch set up";
					context.ExecuteCommand(new CmdSaveBatchTable());
					context.ExecuteCommand(new CmdCloseBatchTable());

					context.ExecuteCommand(new CmdOpenBatchTable(folder, BatchFile, false));
					// The rows read here are the saved entries plus the entry for the reopen
					// itself, and the trail stays locked until UnlockAuditTrail.
					AuditTrailDataSet trail = compliance.LockAuditTrail();
					for (int i = 0; i < trail.Entry.Count; ++i)
					{
						AuditTrailDataSet.EntryRow row = trail.Entry[i];
						Console.WriteLine("{0:s}  {1}  {2}  reason: {3}  succeeded: {4}  {5}", row.Time, row.User, row.Action, row.Reason, row.Succeeded, row.Message);
					}
					compliance.UnlockAuditTrail();
					context.ExecuteCommand(new CmdCloseBatchTable());
				}
				return 0;
			}
			catch (AuditTrailException e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
