// Stand-in for the quantitation program's hash-sealing XML writer: it seals a finished document
// with a SHA-256 hash of it, in an attribute of the root element, and checks that seal.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Agilent.MassSpectrometry.DataAnalysis
{
	public class XmlHashWriter : XmlTextWriter
	{
		#region fields
		private Stream m_stream;
		private Encoding m_encoding;
		private string m_hashAttribute;
		/// <summary>
		/// Where the root element's name ends in the stream, so where the hash attribute goes.
		/// </summary>
		private long m_rootPosition = -1;
		#endregion

		public XmlHashWriter(Stream stream, Encoding encoding, string hashAttribute)
			: base(stream, encoding)
		{
			m_stream = stream;
			m_encoding = encoding;
			m_hashAttribute = hashAttribute;
		}

		public override void WriteStartElement(string prefix, string localName, string ns)
		{
			base.WriteStartElement(prefix, localName, ns);
			if (0 > m_rootPosition)
			{
				Flush();
				m_rootPosition = m_stream.Position;
			}
		}

		/// <summary>
		/// Seals the finished document: the hash of all its bytes goes into the root element.
		/// </summary>
		public void ComputeAndWriteHash()
		{
			Flush();
			byte[] document = ReadAll(m_stream);
			byte[] attribute = m_encoding.GetBytes(HashAttributeText(m_hashAttribute, BytesToString(ComputeHash(document))));
			m_stream.Position = m_rootPosition;
			m_stream.Write(attribute, 0, attribute.Length);
			m_stream.Write(document, (int)m_rootPosition, document.Length - (int)m_rootPosition);
			m_stream.Flush();
		}

		/// <summary>
		/// True only when the hash in the root element matches the rest of the document. The
		/// stream is left at position 0.
		/// </summary>
		public static bool CheckHashCode(Stream stream, string hashAttribute)
		{
			byte[] document = ReadAll(stream);
			stream.Position = 0;
			string hash;
			using (XmlTextReader reader = new XmlTextReader(new MemoryStream(document)))
			{
				reader.XmlResolver = null;
				reader.MoveToContent();
				hash = reader.GetAttribute(hashAttribute);
			}
			if (null == hash)
				return false;
			// Latin-1 maps each byte to one character, so the index found is the byte offset.
			string attribute = HashAttributeText(hashAttribute, hash);
			int index = Encoding.GetEncoding(28591).GetString(document).IndexOf(attribute, StringComparison.Ordinal);
			if (0 > index)
				return false;
			byte[] unsealed = new byte[document.Length - attribute.Length];
			Buffer.BlockCopy(document, 0, unsealed, 0, index);
			Buffer.BlockCopy(document, index + attribute.Length, unsealed, index, unsealed.Length - index);
			return hash == BytesToString(ComputeHash(unsealed));
		}

		public static string BytesToString(byte[] bytes)
		{
			return BitConverter.ToString(bytes).Replace("-", string.Empty);
		}

		#region implementation
		private static string HashAttributeText(string name, string hash)
		{
			return " " + name + "=\"" + hash + "\"";
		}

		private static byte[] ComputeHash(byte[] bytes)
		{
			using (SHA256 sha = SHA256.Create())
				return sha.ComputeHash(bytes);
		}

		private static byte[] ReadAll(Stream stream)
		{
			using (MemoryStream copy = new MemoryStream())
			{
				stream.Position = 0;
				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}
		#endregion
	}
}
