using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Decodes data from UTF-8.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// Utf8Decoder decoder = new Utf8Decoder();
	/// decoder.Decode(source, destination); 
	/// </code>
	/// </remarks>
	public class Utf8Decoder : IDecoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="Utf8Decoder"/> class.
		/// </summary>
		public Utf8Decoder()
		{
		}

		/// <summary>
		/// Decodes the source stream from UTF-8 format.
		/// </summary>
		/// <param name="source">The source stream to decode.</param>
		/// <param name="destination">The destination stream for the resulting decoded data.</param>
		public void Decode(Stream source, Stream destination)
		{
			BinaryWriter bw = new BinaryWriter(destination);

			byte[] buff = new byte[BUFFER_SIZE];
			char[] temp = null;
			int read = 0;
			int charcount = 0; 
			System.Text.Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
			while( ( read = source.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				charcount = decoder.GetCharCount(buff,0,read);
				temp = new char[charcount];
				read = decoder.GetChars(buff,0,read,temp,0);
				bw.Write(temp,0,read);
			}
		}

		/// <summary>
		/// Gets the <see cref="Utf8Decoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.UTF8.HeaderName; }
		}
	}
}
