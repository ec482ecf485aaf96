using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Decodes Unicode data into a stream.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// UnicodeDecoder decoder = new UnicodeDecoder();
	/// decoder.Decode(source, destination); 
	/// </code>
	/// </remarks>
	public class UnicodeDecoder : IDecoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="UnicodeDecoder"/> class.
		/// </summary>
		public UnicodeDecoder()
		{
		}

		/// <summary>
		/// Decodes Unicode data to the specified destination stream.
		/// </summary>
		/// <param name="source">The source stream to decode.</param>
		/// <param name="destination">The resultant decoded stream.</param>
		public void Decode(Stream source, Stream destination)
		{
			BinaryWriter bw = new BinaryWriter(destination);

			byte[] buff = new byte[BUFFER_SIZE];
			char[] temp = null;
			int read = 0;
			int charcount = 0; 
			System.Text.Decoder decoder = System.Text.Encoding.Unicode.GetDecoder();
			while( ( read = source.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				charcount = decoder.GetCharCount(buff,0,read);
				temp = new char[charcount];
				read = decoder.GetChars(buff,0,read,temp,0);
				bw.Write(temp,0,read);
			}
		}

		/// <summary>
		/// Gets the <see cref="UnicodeDecoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.Unicode.HeaderName; }
		}
	}
}
