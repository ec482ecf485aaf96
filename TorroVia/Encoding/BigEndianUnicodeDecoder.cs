/*
 * Converts big-endian UTF-16 bytes read from a stream into characters, in reads of up to 4096
 * bytes, and writes them to the destination through a BinaryWriter.
 */
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// BIG-ENDIAN-UNICODE CHARACTER SET (IETF RFC 1641)
	/// </summary>
	public class BigEndianUnicodeDecoder : IDecoder
	{
		public BigEndianUnicodeDecoder()
		{
		}

		public void Decode(Stream source, Stream destination)
		{
			BinaryWriter bw = new BinaryWriter(destination);
			byte[] buffer = new byte[4096];
			char[] cbuffer = null;
			int iRead = 0;
			int cRead = 0;
			// A single Decoder keeps its state between reads, so a character split across two
			// reads is still decoded whole.
			System.Text.Decoder decoder = System.Text.Encoding.BigEndianUnicode.GetDecoder();
			while ((iRead = source.Read(buffer, 0, 4096)) > 0)
			{
				cRead = decoder.GetCharCount(buffer, 0, iRead);
				cbuffer = new char[cRead];
				iRead = decoder.GetChars(buffer, 0, iRead, cbuffer, 0);
				// BinaryWriter built on a stream alone writes characters as UTF-8, so the
				// destination receives UTF-8 rather than UTF-16.
				bw.Write(cbuffer, 0, iRead);
			}
		}
		
		public string MimeType
		{
			get { return System.Text.Encoding.BigEndianUnicode.HeaderName; }
		}		
	}
}
