// Stand-in for the quantitation program's batch files: where they lie, the binary batch file with
// its header, and the hash check of an XML batch. Only what the module, the example and the tests
// call is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative
{
	public sealed class BatchDataSet
	{
		public const string QuantResultsDir = "QuantResults";

		private BatchDataSet()
		{
		}

		internal static string GetFilePath(string batchPath, string batchFile)
		{
			return Path.Combine(Path.Combine(batchPath, QuantResultsDir), batchFile);
		}
	}

	public class BatchAttributes
	{
		#region fields
		private bool m_auditTrail;
		#endregion

		public bool AuditTrail
		{
			get { return m_auditTrail; }
			set { m_auditTrail = value; }
		}
	}

	/// <summary>
	/// A binary batch file: a marker, the file version, file type, schema version, number of
	/// sub-files, the hash of the content, the attributes, then the content (the sample names).
	/// </summary>
	public sealed class BinaryBatch
	{
		#region constants
		private const int Marker = 0x54414251;
		private const int FileVersion = 1;
		private const int FileType = 1;
		private const int SchemaVersion = 65554;
		private const int NumSubFiles = 1;
		#endregion

		private BinaryBatch()
		{
		}

		public static bool ReadFileHeader(ref int fileVersion, ref int fileType, ref int schemaVersion, ref int numSubFiles, ref byte[] hashBytes, BinaryReader reader)
		{
			return ReadFileHeader(out fileVersion, out fileType, out schemaVersion, out numSubFiles, out hashBytes, reader, new BatchAttributes());
		}

		/// <summary>
		/// False when the file does not start with the marker; ApplicationCommandException when
		/// the file version is unknown.
		/// </summary>
		public static bool ReadFileHeader(out int fileVersion, out int fileType, out int schemaVersion, out int numSubFiles, out byte[] hashBytes, BinaryReader reader, BatchAttributes attributes)
		{
			fileVersion = fileType = schemaVersion = numSubFiles = 0;
			hashBytes = null;
			if (reader.BaseStream.Length < sizeof(int) || Marker != reader.ReadInt32())
				return false;
			fileVersion = reader.ReadInt32();
			if (FileVersion != fileVersion)
				throw new ApplicationCommandException();
			fileType = reader.ReadInt32();
			schemaVersion = reader.ReadInt32();
			numSubFiles = reader.ReadInt32();
			hashBytes = reader.ReadBytes(reader.ReadInt32());
			attributes.AuditTrail = reader.ReadBoolean();
			return true;
		}

		internal static void Write(string filePath, bool auditTrail, List<string> samples)
		{
			byte[] content;
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				writer.Write(samples.Count);
				foreach (string sample in samples)
					writer.Write(sample);
				writer.Flush();
				content = stream.ToArray();
			}
			byte[] hashBytes;
			using (SHA256 sha = SHA256.Create())
				hashBytes = sha.ComputeHash(content);

			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			using (BinaryWriter writer = new BinaryWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read)))
			{
				writer.Write(Marker);
				writer.Write(FileVersion);
				writer.Write(FileType);
				writer.Write(SchemaVersion);
				writer.Write(NumSubFiles);
				writer.Write(hashBytes.Length);
				writer.Write(hashBytes);
				writer.Write(auditTrail);
				writer.Write(content);
			}
		}

		internal static List<string> Read(string filePath, BatchAttributes attributes)
		{
			using (BinaryReader reader = new BinaryReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
			{
				int fileVersion, fileType, schemaVersion, numSubFiles;
				byte[] hashBytes;
				if (!ReadFileHeader(out fileVersion, out fileType, out schemaVersion, out numSubFiles, out hashBytes, reader, attributes))
					throw new ApplicationCommandException();
				List<string> samples = new List<string>();
				for (int count = reader.ReadInt32(); 0 < count; --count)
					samples.Add(reader.ReadString());
				return samples;
			}
		}
	}

	public sealed class BatchWriter
	{
		private BatchWriter()
		{
		}

		/// <summary>
		/// Checks the HashCode attribute that seals an XML batch.
		/// </summary>
		public static bool CheckHashCode(Stream stream)
		{
			return XmlHashWriter.CheckHashCode(stream, "HashCode");
		}
	}
}
