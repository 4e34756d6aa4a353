/*
 * Decides whether a batch's result file is audit-trailed. It reads the file under the batch's
 * quant results directory as the binary format first, and as XML only when the binary header
 * cannot be read. Both readers return the stored hash and schema version through ref parameters.
 * Read failures are traced and rethrown as AuditTrailException. The file also decrypts a Base64,
 * RSA-encrypted password from a named key container into a SecureString.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text;
using System.Data;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.Compliance
{
	public sealed class ComplianceUtils
	{
		private ComplianceUtils()
		{
		}

		/// <summary>
		/// Discards the hash and schema version by passing throwaway locals that start at null and
		/// -1.
		/// </summary>
		public static bool IsBatchAuditTrail(string batchPath, string batchFile)
		{
			string hash = null;
			int schemaVersion = -1;
			return IsBatchAuditTrail(batchPath, batchFile, ref hash, ref schemaVersion);
		}

		/// <summary>
		/// A false return from the binary reader only means the file is not a readable binary
		/// batch, so the XML reader decides. schemaVersion may already hold whatever the binary
		/// header reader assigned.
		/// </summary>
		public static bool IsBatchAuditTrail(string batchPath, string batchFile, ref string batchHashCode, ref int schemaVersion)
		{
			// try bin file first, then xml
			string batchFilePath = Path.Combine(batchPath, BatchDataSet.QuantResultsDir);
			batchFilePath = Path.Combine(batchFilePath, batchFile);
			bool isAuditTrail = false;
			// The binary reader returns true once it has parsed a header, whether or not the batch
			// is audit-trailed; the real answer comes back in isAuditTrail.
			if (ComplianceUtils.IsBinBatchAuditTrail(batchFilePath, ref batchHashCode, ref isAuditTrail, ref schemaVersion))
				return isAuditTrail;
			return ComplianceUtils.IsXmlBatchAuditTrail(batchFilePath, ref batchHashCode, ref schemaVersion);
		}

		private static bool IsBinBatchAuditTrail(string batchFilePath, ref string batchHashCode, ref bool isAuditTrail, ref int schemaVersion)
		{
			try
			{
				using (FileStream stream = new FileStream(batchFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (BinaryReader binReader = new BinaryReader(stream))
				{
					// file type
					int fileVersion, fileType, numSubFiles;
					byte[] hashbytes;
					BatchAttributes fileAtts = new BatchAttributes();
					// Because schemaVersion is passed on as an out argument, ReadFileHeader
					// overwrites the caller's variable even when it rejects the header and returns
					// false.
					if (!BinaryBatch.ReadFileHeader(out fileVersion, out fileType, out schemaVersion, out numSubFiles, out hashbytes, binReader, fileAtts))
						return false;
					// Converting the stored hash bytes to a string lets both formats report the
					// hash the same way.
					batchHashCode = XmlHashWriter.BytesToString(hashbytes);
					isAuditTrail = fileAtts.AuditTrail;
					return true;
				}
			}
			catch (ApplicationCommandException)
			{
				// file version unrecognized
				return false;
			}
			catch (IOException e)
			{
				// I/O and access failures are not a format mismatch, so they are traced and
				// rethrown instead of falling through to the XML attempt.
				Trace.WriteLineIf(ComplianceTrace.TraceError, e, CatError);
				throw new AuditTrailException(Properties.Resources.Exp_BatchFileError, e);
			}
			catch (UnauthorizedAccessException e)
			{
				Trace.WriteLineIf(ComplianceTrace.TraceError, e, CatError);
				throw new AuditTrailException(Properties.Resources.Exp_BatchFileError, e);
			}
		}

		private static bool IsXmlBatchAuditTrail(string batchFilePath, ref string batchHashCode, ref int schemaVersion)
		{
			try
			{
				using (FileStream stream = new FileStream(batchFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (XmlTextReader reader = new XmlTextReader(stream))
				{
					// With no resolver, external DTDs and entities referenced by the file are not
					// fetched while reading.
					reader.XmlResolver = null;
					// If no QuantitationDataSet element exists, the reader is left off any
					// element, the attribute reads as null, and the method returns false.
					reader.ReadToDescendant("QuantitationDataSet");
					string auditTrail = reader.GetAttribute("AuditTrail");
					// A missing or empty attribute, or a false value ("false" or "0" for
					// XmlConvert), means the batch is not audit-trailed.
					if (string.IsNullOrEmpty(auditTrail))
						return false;
					else if (!XmlConvert.ToBoolean(auditTrail))
						return false;
					batchHashCode = reader.GetAttribute("HashCode");
					string versionValue = reader.GetAttribute("SchemaVersion");
					// XmlConvert.ToInt32 throws on a null or non-integer value; either case
					// becomes -1 instead of failing the check.
					try
					{
						schemaVersion = XmlConvert.ToInt32(versionValue);
					}
					catch
					{
						schemaVersion = -1;
					}

					// Rewinds the stream the XML reader consumed so the hash check reads the whole
					// file from the start. A hash mismatch throws, so an audit-trailed file that
					// fails the check is never reported as true.
					stream.Position = 0;
					if (!BatchWriter.CheckHashCode(stream))
						throw new AuditTrailException(Properties.Resources.Exp_BatchFileHashError);

					return true;
				}
			}
			catch (XmlException e)
			{
				Trace.WriteLineIf(ComplianceTrace.TraceError, e, CatError);
				throw new AuditTrailException(Properties.Resources.Exp_BatchFileError, e);
			}
			catch (IOException e)
			{
				Trace.WriteLineIf(ComplianceTrace.TraceError, e, CatError);
				throw new AuditTrailException(Properties.Resources.Exp_BatchFileError, e);
			}
			catch (UnauthorizedAccessException e)
			{
				Trace.WriteLineIf(ComplianceTrace.TraceError, e, CatError);
				throw new AuditTrailException(Properties.Resources.Exp_BatchFileError, e);
			}
		}

		#region static methods
		/// <summary>
		/// The input is Base64 RSA ciphertext decrypted with PKCS#1 v1.5 padding (false selects
		/// non-OAEP) using the key in the KeyContainerName container. The plaintext is read as
		/// UTF-16 and copied character by character into a new SecureString, which the caller owns.
		/// </summary>
		public static SecureString DecryptPassword(string encrypted)
		{
			byte[] data = Convert.FromBase64String(encrypted);
			CspParameters csp = new CspParameters();
			csp.KeyContainerName = KeyContainerName;
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
			{
				byte[] decrypted = rsa.Decrypt(data, false);
				UnicodeEncoding encoding = new UnicodeEncoding();
				SecureString plainPassword = new SecureString();
				foreach (char i in encoding.GetString(decrypted).ToCharArray())
				{
					plainPassword.AppendChar(i);
				}
				return (plainPassword);
			}
		}

		private const string CatError = "[ERROR] ComplianceUtils";
		internal const string KeyContainerName = "MassHunterQuant";
		#endregion
	}
}
