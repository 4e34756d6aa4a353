/*
 * Exercises the ComplianceLight module through an AppCommandContext, each test with a fresh temp
 * folder, context and module that has two accounts and the analyst logged on. Commands go through
 * Run, which sets the reason first. Results are checked through exceptions, the locked trail, and
 * the trail file read back as XML from the QuantResults folder. Dispose releases the module and
 * deletes the folder if a batch was written. The last two tests cover ComplianceUtils: whether a
 * binary or XML batch is trailed, and password decryption.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Agilent.MassSpectrometry.DataAnalysis;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance.Properties;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The module on the stand-in host, joined as the host joins it, in a new folder each test.
	/// </summary>
	public sealed class ComplianceTests : IDisposable
	{
		#region fields
		private const string Password = "pw";
		private const string Batch = "B.batch.bin";
		/// <summary>
		/// A random name that does not exist yet; the folder appears only when a batch file is
		/// first written, which is why Dispose checks for it.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly AppCommandContext m_context = new AppCommandContext();
		private readonly ComplianceLight m_compliance;
		#endregion

		public ComplianceTests()
		{
			// Add overwrites an existing account, so repeating it for each test instance keeps the
			// accounts the same.
			UserAccounts.Add("analyst", Password, "Analyst");
			UserAccounts.Add("reviewer", Password, "Reviewer");
			m_compliance = new ComplianceLight(m_context);
			m_compliance.InitConfiguration();
			m_compliance.Logon("analyst", Password);
		}

		public void Dispose()
		{
			m_compliance.Dispose();
			if (Directory.Exists(m_folder))
				Directory.Delete(m_folder, true);
		}

		#region jobs
		/// <summary>
		/// The trail file holds the entries of the first session and of the reopen, in order.
		/// Closing leaves no entry, a command run without a reason stores an empty one, and the
		/// file carries an intact hash seal. A trailed batch closed unsaved, and a batch saved
		/// without audit trail, leave no trail file.
		/// </summary>
		[Fact]
		public void AuditTrailOfBatch()
		{
			CreateSavedBatch(Batch);
			Run(new CmdOpenBatchTable(m_folder, Batch, false));
			Run(new CmdAddSample("S2"), "second");
			Save();
			Run(new CmdCloseBatchTable());

			XElement[] entries = Entries("B");
			Assert.Equal(new[] { "NewBatchTable", "AddSample", "ValidateUser", "SaveBatchTable", "OpenBatchTable", "AddSample", "ValidateUser", "SaveBatchTable" },
				entries.Select(entry => (string)entry.Attribute("name")));
			Assert.Equal(new[] { "", "first", "", "save", "", "second", "", "save" }, entries.Select(entry => (string)entry.Attribute("reason")));
			Assert.All(entries, entry => Assert.Equal("analyst", (string)entry.Attribute("user")));
			Assert.All(entries, entry => Assert.Equal("true", (string)entry.Attribute("succeeded")));
			using (Stream stream = File.OpenRead(AuditPath("B")))
				Assert.True(XmlHashWriter.CheckHashCode(stream, AuditTrailFile.Tag_HashCode));

			Run(new CmdNewBatchTable(m_folder, "Unsaved.batch.bin", true));
			Run(new CmdCloseBatchTable());
			Assert.False(File.Exists(AuditPath("Unsaved")));

			Run(new CmdNewBatchTable(m_folder, "Plain.batch.bin", false));
			Run(new CmdAddSample("S1"));
			Run(new CmdSaveBatchTable());
			Assert.False(File.Exists(AuditPath("Plain")));
		}

		[Fact]
		public void TrailedCommandNeedsReasonAndValidation()
		{
			// NewBatchTable succeeds with no reason, but AddSample without one is refused. A save
			// without validation is refused too, as is validating a user other than the one logged
			// on.
			Run(new CmdNewBatchTable(m_folder, Batch, true));
			Assert.Equal(Resources.Exp_ReasonRequired, Assert.Throws<AuditTrailException>(() => Run(new CmdAddSample("S1"))).Message);
			Assert.Equal(Resources.Exp_ValidUserNameAndPasswordRequired, Assert.Throws<AuditTrailException>(() => Run(new CmdSaveBatchTable(), "save")).Message);
			Assert.Equal(Resources.Exp_UserNotMatch, Assert.Throws<AuthenticationException>(() => m_compliance.Validate("reviewer", Password)).Message);
			Assert.False(m_compliance.UserValidated);

			// Only the NewBatchTable entry is in the trail, so the refused commands added none.
			AuditTrailDataSet trail = m_compliance.LockAuditTrail();
			Assert.Equal("NewBatchTable", trail.Entry[0].Name);
			Assert.Equal(1, trail.Entry.Count);
			m_compliance.UnlockAuditTrail();
		}

		[Fact]
		public void OpenRefusesFilesChangedOutside()
		{
			CreateSavedBatch(Batch);
			string auditPath = AuditPath("B");
			// Changing the trail text breaks its hash seal, so opening the batch fails.
			File.WriteAllText(auditPath, File.ReadAllText(auditPath).Replace("first", "altered"), Encoding.UTF8);
			Assert.Equal(Resources.Exp_AuditTrailHashError, Assert.Throws<AuditTrailException>(() => Run(new CmdOpenBatchTable(m_folder, Batch, false))).Message);

			CreateSavedBatch("C.batch.bin");
			// A context without the module saves the batch and leaves its trail alone, so the
			// batch no longer matches the batch hash recorded in the trail.
			AppCommandContext plain = new AppCommandContext();
			plain.ExecuteCommand(new CmdOpenBatchTable(m_folder, "C.batch.bin", false));
			plain.ExecuteCommand(new CmdAddSample("S2"));
			plain.ExecuteCommand(new CmdSaveBatchTable());
			Assert.Equal(Resources.Exp_AudiTrailBatchHashError, Assert.Throws<AuditTrailException>(() => Run(new CmdOpenBatchTable(m_folder, "C.batch.bin", false))).Message);
		}

		[Fact]
		public void SaveAsCarriesTheTrail()
		{
			CreateSavedBatch(Batch);
			Run(new CmdOpenBatchTable(m_folder, Batch, false));
			m_compliance.Validate("analyst", Password);
			Run(new CmdSaveBatchTableAs(m_folder, "C.batch.bin"), "copy");
			Run(new CmdCloseBatchTable());

			// C's trail starts with B's four entries and goes on with this session's entries; B's
			// own file keeps four because B was not saved again.
			Assert.Equal(new[] { "NewBatchTable", "AddSample", "ValidateUser", "SaveBatchTable", "OpenBatchTable", "ValidateUser", "SaveBatchTableAs" },
				Entries("C").Select(entry => (string)entry.Attribute("name")));
			Assert.Equal(4, Entries("B").Length);
		}

		[Fact]
		public void LockedTrailIsViewedAndCommented()
		{
			// No batch is open, so there is no trail to load; the failed lock must not hold it.
			Assert.Throws<ArgumentNullException>(() => m_compliance.LockAuditTrail());
			CreateSavedBatch(Batch);
			Run(new CmdOpenBatchTable(m_folder, Batch, false));
			AuditTrailDataSet trail = m_compliance.LockAuditTrail();
			// The four entries loaded from the file are outside the session; only the open made
			// now is inside it.
			Assert.Equal(new[] { false, false, false, false, true }, Enumerable.Range(0, trail.Entry.Count).Select(i => trail.Entry[i].InSession));
			Assert.Equal(Resources.Exp_AuditTrailLocked, Assert.Throws<AuditTrailException>(() => m_compliance.LockAuditTrail()).Message);
			Assert.Equal(Resources.Exp_AuditTrailLocked, Assert.Throws<AuditTrailException>(() => Run(new CmdAddSample("S2"), "second")).Message);
			// EntryRow properties are read-only, so the comment goes in through the DataRow
			// indexer, and the next save writes it to the file.
			trail.Entry[4]["Comment"] = "checked";
			m_compliance.UnlockAuditTrail();
			Save();
			Run(new CmdCloseBatchTable());

			XElement open = Entries("B")[4];
			Assert.Equal("OpenBatchTable", (string)open.Attribute("name"));
			Assert.Equal("checked", (string)open.Attribute("comment"));
		}

		[Fact]
		public void LogonAndPermissions()
		{
			// A failed logon leaves no user, although the analyst was logged on before, and with
			// no user no permission is granted.
			Assert.Throws<AuthenticationException>(() => m_compliance.Logon("analyst", "wrong"));
			Assert.Null(m_compliance.User);
			Assert.False(m_compliance.HasPermission("GenerateReport"));

			m_compliance.Logon("reviewer", Password);
			// The reviewer may generate reports but not create a trailed batch, and the refusal
			// leaves no trail file behind.
			Assert.Equal(Resources.Exp_Permission, Assert.Throws<SecurityException>(() => Run(new CmdNewBatchTable(m_folder, Batch, true))).Message);
			Assert.False(File.Exists(AuditPath("B")));
			Assert.True(m_compliance.HasPermission("GenerateReport"));
		}

		[Fact]
		public void CommandGroupSharesValidationAndReason()
		{
			Run(new CmdNewBatchTable(m_folder, Batch, true), "new");
			Assert.Null(m_compliance.CommandReason);
			m_compliance.BeginCommandGroup();
			m_compliance.Validate("analyst", Password);
			m_compliance.CommandReason = "group";
			// ExecuteCommand is called directly because Run would reset the reason; inside the
			// group, one validation and one reason cover both commands.
			m_context.ExecuteCommand(new CmdAddSample("S1"));
			m_context.ExecuteCommand(new CmdSaveBatchTable());
			m_compliance.EndCommandGroup();

			// Ending the group clears validation and reason, so the next trailed command is
			// refused again.
			Assert.False(m_compliance.UserValidated);
			Assert.Null(m_compliance.CommandReason);
			Assert.Throws<AuditTrailException>(() => m_context.ExecuteCommand(new CmdAddSample("S2")));
		}
		#endregion

		#region ComplianceUtils
		[Fact]
		public void IsBatchAuditTrailReadsBinaryAndXmlBatches()
		{
			CreateSavedBatch(Batch);
			string hash = null;
			int schemaVersion = -1;
			// With the ref overload, the hash returned is the batch hash attribute on the root of
			// the trail file.
			Assert.True(ComplianceUtils.IsBatchAuditTrail(m_folder, Batch, ref hash, ref schemaVersion));
			Assert.Equal((string)XDocument.Load(AuditPath("B")).Root.Attribute(AuditTrailFile.Tag_BatchHashCode), hash);
			Run(new CmdNewBatchTable(m_folder, "Plain.batch.bin", false));
			Run(new CmdSaveBatchTable());
			Assert.False(ComplianceUtils.IsBatchAuditTrail(m_folder, "Plain.batch.bin"));

			string xmlPath = WriteXmlBatch("X.batch.xml", "true");
			// An XML batch counts as trailed by its AuditTrail attribute, and its HashCode seal is
			// checked, so an edited file throws instead of returning.
			Assert.True(ComplianceUtils.IsBatchAuditTrail(m_folder, "X.batch.xml"));
			File.WriteAllText(xmlPath, File.ReadAllText(xmlPath).Replace("S1", "S2"), Encoding.UTF8);
			Assert.Equal(Resources.Exp_BatchFileHashError, Assert.Throws<AuditTrailException>(() => ComplianceUtils.IsBatchAuditTrail(m_folder, "X.batch.xml")).Message);
			WriteXmlBatch("Y.batch.xml", "false");
			Assert.False(ComplianceUtils.IsBatchAuditTrail(m_folder, "Y.batch.xml"));
		}

		[Fact]
		public void DecryptPasswordWithTheSameKeyContainer()
		{
			// The RSA key comes from the named key container, so this encrypts with the key
			// DecryptPassword reads; false selects PKCS#1 v1.5 padding, and the text is encoded as
			// UTF-16.
			CspParameters csp = new CspParameters();
			csp.KeyContainerName = ComplianceUtils.KeyContainerName;
			string encrypted;
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
				encrypted = Convert.ToBase64String(rsa.Encrypt(Encoding.Unicode.GetBytes("secret"), false));
			Assert.Equal("secret", new NetworkCredential(string.Empty, ComplianceUtils.DecryptPassword(encrypted)).Password);
		}
		#endregion

		#region helpers
		private void Run(AppCommandBase command, string reason = null)
		{
			// The reason is set every time, null included, so none carries over from the previous
			// call.
			m_compliance.CommandReason = reason;
			m_context.ExecuteCommand(command);
		}

		private void Save()
		{
			m_compliance.Validate("analyst", Password);
			Run(new CmdSaveBatchTable(), "save");
		}

		/// <summary>
		/// New trailed batch, one sample, saved and closed: four entries.
		/// </summary>
		private void CreateSavedBatch(string batchFile)
		{
			Run(new CmdNewBatchTable(m_folder, batchFile, true));
			Run(new CmdAddSample("S1"), "first");
			Save();
			Run(new CmdCloseBatchTable());
		}

		private string AuditPath(string name)
		{
			// The trail file sits beside the batch in QuantResults, named by the batch name
			// without its .batch.bin suffix; for "B" that is QuantResults/B plus the trail
			// extension.
			return Path.Combine(m_folder, BatchDataSet.QuantResultsDir, name + AuditTrailFile.FileExtention);
		}

		private XElement[] Entries(string name)
		{
			return XDocument.Load(AuditPath(name)).Root.Elements("Entry").ToArray();
		}

		private string WriteXmlBatch(string batchFile, string auditTrail)
		{
			string path = Path.Combine(m_folder, BatchDataSet.QuantResultsDir, batchFile);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// The stream is opened for reading too, because ComputeAndWriteHash reads the whole
			// document back to hash it and then rewrites it from the root element on.
			using (Stream stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
			using (XmlHashWriter writer = new XmlHashWriter(stream, Encoding.UTF8, "HashCode"))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("QuantitationDataSet");
				writer.WriteAttributeString("AuditTrail", auditTrail);
				writer.WriteAttributeString("SchemaVersion", "65554");
				writer.WriteElementString("Sample", "S1");
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				writer.ComputeAndWriteHash();
			}
			return path;
		}
		#endregion
	}
}
