using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Decodes a stream from UTF-7.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// Utf7Decoder decoder = new Utf7Decoder();
	/// decoder.Decode(source, destination); 
	/// </code>
	/// </remarks>
	public class Utf7Decoder : IDecoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="Utf7Decoder"/> class.
		/// </summary>
		public Utf7Decoder()
		{
		}

		/// <summary>
		/// Decodes the source stream to the specified
		/// <see cref="System.IO.Stream"/> destination.
		/// </summary>
		/// <param name="source">The source stream to decode.</param>
		/// <param name="destination">The destination stream for the decoded data.</param>
		public void Decode(Stream source, Stream destination)
		{
			BinaryWriter bw = new BinaryWriter(destination);

			byte[] buff = new byte[BUFFER_SIZE];
			char[] temp = null;
			int read = 0;
			int charcount = 0; 
			System.Text.Decoder decoder = System.Text.Encoding.UTF7.GetDecoder();
			while( ( read = source.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				charcount = decoder.GetCharCount(buff,0,read);
				temp = new char[charcount];
				read = decoder.GetChars(buff,0,read,temp,0);
				bw.Write(temp,0,read);
			}
		}

		/// <summary>
		/// Gets the <see cref="Utf7Decoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.UTF7.HeaderName; }
		}
	}
}
