using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Encodes a stream into BigEndian Unicode data.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// BigEndianUnicodeEncoder encoder = new BigEndianUnicodeEncoder();
	/// encoder.Encode(source, destination); 
	/// </code>
	/// </remarks>
	public class BigEndianUnicodeEncoder : IEncoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="BigEndianUnicodeEncoder"/> class.
		/// </summary>
		public BigEndianUnicodeEncoder()
		{
		}

		/// <summary>
		/// Encodes the source stream into BigEndian Unicode
		/// data.
		/// </summary>
		/// <param name="source">The source stream to be encoded.</param>
		/// <param name="destination">The encoded result of the source stream.</param>
		public void Encode(Stream source, Stream destination)
		{
			BinaryReader br = new BinaryReader(source);

			char[] buff = new char[BUFFER_SIZE];
			byte[] temp = null;
			int read = 0;
			int bytecount = 0;

			while( ( read = br.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				bytecount = System.Text.Encoding.BigEndianUnicode.GetEncoder().GetByteCount(buff,0,read,false);
				temp = new byte[bytecount];
				read = System.Text.Encoding.BigEndianUnicode.GetEncoder().GetBytes(buff,0,read,temp,0,true);
				destination.Write(temp,0,read);
			}
		}

		/// <summary>
		/// Gets the <see cref="BigEndianUnicodeEncoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.BigEndianUnicode.HeaderName; }
		}
	}
}
