// Stand-in for the quantitation program that hosts the compliance module: its command processor,
// its batch commands and the open batch they work on. Only what the module, the example and the
// tests call is here.
using System;
using System.Collections.Generic;

namespace Agilent.MassSpectrometry.DataAnalysis
{
	/// <summary>
	/// The host's view of the compliance module.
	/// </summary>
	public interface IComplianceLight
	{
	}

	public interface IComplianceLightCommand
	{
		string Name { get; }
		string ActionString { get; }
	}

	[Serializable()]
	public class ApplicationCommandException : Exception
	{
		public ApplicationCommandException()
		{
		}
	}
}

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative
{
	public class CommandEventArgs : EventArgs
	{
		#region fields
		private AppCommandBase m_command;
		private Exception m_exception;
		#endregion

		public CommandEventArgs(AppCommandBase command, Exception exception)
		{
			m_command = command;
			m_exception = exception;
		}

		public AppCommandBase Command
		{
			get { return m_command; }
		}

		public Exception Exception
		{
			get { return m_exception; }
		}
	}

	/// <summary>
	/// Runs the host's commands on the open batch and tells the listeners before and after each.
	/// </summary>
	public class AppCommandContext
	{
		#region fields
		internal string m_batchPath;
		internal string m_batchFile;
		internal bool m_auditTrail;
		internal bool m_readOnly;
		internal List<string> m_samples;
		#endregion

		public event EventHandler<CommandEventArgs> CommandStart;
		public event EventHandler<CommandEventArgs> CommandEnd;

		/// <summary>
		/// An exception from a CommandStart handler refuses the command: it does not run and
		/// CommandEnd is not raised. An exception from the command is passed to CommandEnd and
		/// then to the caller.
		/// </summary>
		public void ExecuteCommand(AppCommandBase command)
		{
			command.m_context = this;
			if (null != CommandStart)
				CommandStart(this, new CommandEventArgs(command, null));
			try
			{
				command.Execute();
			}
			catch (Exception e)
			{
				RaiseCommandEnd(command, e);
				throw;
			}
			RaiseCommandEnd(command, null);
		}

		internal string BatchFilePath
		{
			get { return BatchDataSet.GetFilePath(m_batchPath, m_batchFile); }
		}

		internal void SetBatch(string batchPath, string batchFile, bool auditTrail, bool readOnly, List<string> samples)
		{
			m_batchPath = batchPath;
			m_batchFile = batchFile;
			m_auditTrail = auditTrail;
			m_readOnly = readOnly;
			m_samples = samples;
		}

		private void RaiseCommandEnd(AppCommandBase command, Exception exception)
		{
			if (null != CommandEnd)
				CommandEnd(this, new CommandEventArgs(command, exception));
		}
	}

	/// <summary>
	/// A command of the host: its name, its values and a readable sentence made of them.
	/// </summary>
	public abstract class AppCommandBase : IComplianceLightCommand
	{
		#region fields
		internal AppCommandContext m_context;
		private string m_name;
		private string m_actionFormat;
		private object[] m_parameters;
		#endregion

		protected AppCommandBase(string name, string actionFormat, params object[] parameters)
		{
			m_name = name;
			m_actionFormat = actionFormat;
			m_parameters = parameters;
		}

		public string Name
		{
			get { return m_name; }
		}

		public string ActionString
		{
			get { return string.Format(m_actionFormat, GetParameters()); }
		}

		public virtual object[] GetParameters()
		{
			return m_parameters;
		}

		internal abstract void Execute();
	}

	public sealed class CmdNewBatchTable : AppCommandBase
	{
		public CmdNewBatchTable(string batchPath, string batchFile, bool auditTrail)
			: base("NewBatchTable", "New batch {1} in {0}, audit trail {2}.", batchPath, batchFile, auditTrail)
		{
		}

		internal override void Execute()
		{
			object[] parameters = GetParameters();
			m_context.SetBatch((string)parameters[0], (string)parameters[1], (bool)parameters[2], false, new List<string>());
		}
	}

	public sealed class CmdOpenBatchTable : AppCommandBase
	{
		public CmdOpenBatchTable(string batchPath, string batchFile, bool readOnly)
			: base("OpenBatchTable", "Opened batch {1} in {0}, read-only {2}.", batchPath, batchFile, readOnly)
		{
		}

		internal override void Execute()
		{
			object[] parameters = GetParameters();
			BatchAttributes attributes = new BatchAttributes();
			List<string> samples = BinaryBatch.Read(BatchDataSet.GetFilePath((string)parameters[0], (string)parameters[1]), attributes);
			m_context.SetBatch((string)parameters[0], (string)parameters[1], attributes.AuditTrail, (bool)parameters[2], samples);
		}
	}

	public sealed class CmdSaveBatchTable : AppCommandBase
	{
		public CmdSaveBatchTable()
			: base("SaveBatchTable", "Saved the batch.")
		{
		}

		internal override void Execute()
		{
			BinaryBatch.Write(m_context.BatchFilePath, m_context.m_auditTrail, m_context.m_samples);
		}
	}

	public sealed class CmdSaveBatchTableAs : AppCommandBase
	{
		public CmdSaveBatchTableAs(string batchPath, string batchFile)
			: base("SaveBatchTableAs", "Saved batch {0} as {2} in {1}.", batchPath, batchFile)
		{
		}

		/// <summary>
		/// The open batch's file path, then the new folder and file name.
		/// </summary>
		public override object[] GetParameters()
		{
			object[] parameters = base.GetParameters();
			return new object[] { m_context.BatchFilePath, parameters[0], parameters[1] };
		}

		internal override void Execute()
		{
			object[] parameters = base.GetParameters();
			m_context.SetBatch((string)parameters[0], (string)parameters[1], m_context.m_auditTrail, false, m_context.m_samples);
			BinaryBatch.Write(m_context.BatchFilePath, m_context.m_auditTrail, m_context.m_samples);
		}
	}

	public sealed class CmdCloseBatchTable : AppCommandBase
	{
		public CmdCloseBatchTable()
			: base("CloseBatchTable", "Closed the batch.")
		{
		}

		internal override void Execute()
		{
			m_context.SetBatch(null, null, false, false, null);
		}
	}

	public sealed class CmdAddSample : AppCommandBase
	{
		public CmdAddSample(string sampleName)
			: base("AddSample", "Added sample {0}.", sampleName)
		{
		}

		internal override void Execute()
		{
			m_context.m_samples.Add((string)GetParameters()[0]);
		}
	}
}
