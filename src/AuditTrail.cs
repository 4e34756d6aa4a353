using System;
using System.Diagnostics;
using System.IO;

using Agilent.MassSpectrometry.DataAnalysis;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;


namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
	{
	/// <summary>
	/// AuditTrail handles all the audit trail operations.
	/// </summary>
	public sealed class AuditTrail : IDisposable
		{
		private const string CatEnter   = "[ENTER] AuditTrail";
		private const string CatFinish  = "[FINISH] AuditTrail";

		public const string CmdNameValidateUser   = "ValidateUser";
		public const string CmdNameGenerateReport = "GenerateReport";

		private ComplianceLight    m_compliance;
		private AuditTrailFile     m_file;
		private AuditTrailDataSet  m_dataset;

		internal AuditTrail(ComplianceLight compliance)
			{
			m_compliance = compliance;
			m_file = new AuditTrailFile();
			AppCommandContext processor = m_compliance.Context;
			if (processor != null)
				processor.CommandStart += OnCommandStart;
			}

		/// <summary>
		/// The finalizer is empty. The event handler is detached and the file released only through
		/// Dispose.
		/// </summary>
		~AuditTrail()
			{
			}
		#region IDisposable Members

		public void Dispose()
			{
			if (m_compliance != null)
				{
				AppCommandContext processor = m_compliance.Context;
				if (processor != null)
					processor.CommandStart -= OnCommandStart;
				m_compliance = null;
				}

			if (m_file != null)
				{
				m_file.Dispose();
				m_file = null;
				}

			if (m_dataset != null)
				{
				m_dataset.Dispose();
				m_dataset = null;
				}

			GC.SuppressFinalize(this);
			}
		#endregion

		internal bool IsTrailing
			{
			get
				{
				return m_file.IsTrailing;
				}
			}

		internal void AddEntry(IComplianceLightCommand command, Exception exception, string reason)
			{
			Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AddEntry", CatEnter);
			try
				{
				// For user validation, we have to handle it specially
				// A validation done for this command is logged as a separate entry, and it is
				// written before the command's own entry.
				if (m_compliance.UserValidationExecuted)
					{
					m_file.AddUserValidationEntry(m_compliance.CommandPrincipal.User, m_compliance.UserValidated);
					}

				m_file.AddEntry(m_compliance.CommandPrincipal.User, command, exception, reason);
				// The file's trailing state follows the command's outcome only after the entry is
				// written. An exception here is still passed to the file, so it can react to a
				// failed new, save, close or save-as.
				if (command is CmdNewBatchTable)
					m_file.AfterNew(exception);
				else if (command is CmdSaveBatchTable)
					m_file.AfterSave(exception);
				else if (command is CmdCloseBatchTable)
					m_file.AfterClose(exception);
				else if (command is CmdSaveBatchTableAs)
					m_file.AfterSaveAs(exception);
				}
			finally
				{
				Trace.WriteLineIf(ComplianceTrace.TraceEnterFinish, "AddEntry", CatFinish);
				}
			}

		/// <summary>
		/// Only one viewer can hold the trail at a time. Until Unlock runs, a second Lock throws,
		/// and every trailed command is refused by CheckPreCommandCondition.
		/// </summary>
		internal AuditTrailDataSet Lock()
			{
			if (m_dataset != null)
				throw new AuditTrailException(Properties.Resources.Exp_AuditTrailLocked);
			AuditTrailDataSet dataset = new AuditTrailDataSet();
			m_file.Load(dataset);
			m_dataset = dataset;
			return m_dataset;
			}

		/// <summary>
		/// Whatever changed in the locked dataset is written back before it is released. It must
		/// follow a successful Lock, because m_dataset is used without a null check.
		/// </summary>
		internal void Unlock()
			{
			m_file.Save(m_dataset);
			m_dataset.Dispose();
			m_dataset = null;
			}

		private void CheckPreCommandCondition(IComplianceLightCommand command)
			{
			// You cannot change an audit trail while it's being viewed
			if (m_dataset != null)
				throw new AuditTrailException(Properties.Resources.Exp_AuditTrailLocked);

			// They must validate user name and password
			if (m_compliance.UserValidationRequired(command.Name) && !m_compliance.UserValidated)
				throw new AuditTrailException(Properties.Resources.Exp_ValidUserNameAndPasswordRequired);

			// They must enter a reason
			if (m_compliance.CommandReasonRequired(command.Name) && String.IsNullOrEmpty(m_compliance.CommandReason))
				throw new AuditTrailException(Properties.Resources.Exp_ReasonRequired);
			}

		/// <summary>
		/// Runs before every command. Batch commands are checked only when they take part in the
		/// trail, and any other command only while the current batch is being trailed. A failed
		/// check throws, which stops the command from running.
		/// </summary>
		private void OnCommandStart(object sender, CommandEventArgs e)
			{
			object[] parameters;

			if (e.Command is CmdNewBatchTable)
				{
				parameters = e.Command.GetParameters(); // Name, Comments, Audit Trail state
				// The third parameter is the audit trail switch for the new batch. When it is
				// false, no check is made and the file is not told.
				bool enable = (bool)parameters[2];
				if (enable)
					{
					CheckPreCommandCondition(e.Command);
					m_file.BeforeNew((string)parameters[0], (string)parameters[1], enable);
					}
				}
			else if (e.Command is CmdOpenBatchTable)
				{
				parameters = e.Command.GetParameters(); // Path, Comments, readonly?
				string batchHashCode = null;
				int version = -1;
				// The open is trailed only if the batch on disk already carries a trail. In that
				// case the batch hash and schema version are taken from it.
				bool enable = ComplianceUtils.IsBatchAuditTrail((string)parameters[0], (string)parameters[1], ref batchHashCode, ref version);
				if (enable)
					{
					CheckPreCommandCondition(e.Command);
					m_file.BeforeOpen((string)parameters[0], (string)parameters[1], (bool)parameters[2], batchHashCode, version);
					}
				}
			else if (e.Command is CmdSaveBatchTableAs)
				{
				// The check depends on whether the current batch is trailed. BeforeSaveAs is still
				// called when it is not, because the new copy's state is decided there.
				if (m_file.IsTrailing)
					CheckPreCommandCondition(e.Command);
				parameters = e.Command.GetParameters(); // Path1, Path2, Comments, 
				m_file.BeforeSaveAs((string)parameters[1], (string)parameters[2]);
				}
			else if (m_file.IsTrailing)
				CheckPreCommandCondition(e.Command);
			}
		}
	}
