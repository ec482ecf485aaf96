using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Encodes a stream to UTF-7.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// Utf7Encoder encoder = new Utf7Encoder();
	/// encoder.Encode(source, destination); 
	/// </code>
	/// </remarks>
	public class Utf7Encoder : IEncoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="Utf7Encoder"/> class.
		/// </summary>
		public Utf7Encoder()
		{
		}

		/// <summary>
		/// Encodes the source stream to the 
		/// <see cref="System.IO.Stream"/> destination in UTF-7 format.
		/// </summary>
		/// <param name="source">The source stream to encode.</param>
		/// <param name="destination">The destination stream for the encoded results.</param>
		public void Encode(Stream source, Stream destination)
		{
			// A StreamReader, unlike BinaryReader, can end a read between the two halves of a
			// surrogate pair instead of throwing.
			StreamReader sr = new StreamReader(source, new UTF8Encoding(false), false);

			char[] buff = new char[BUFFER_SIZE];
			byte[] temp = null;
			int read = 0;
			int bytecount = 0; 
			while( ( read = sr.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				bytecount = System.Text.Encoding.UTF7.GetEncoder().GetByteCount(buff,0,read,true);
				temp = new byte[bytecount];
				read = System.Text.Encoding.UTF7.GetEncoder().GetBytes(buff,0,read,temp,0,true);
				destination.Write(temp,0,read);
			}			
		}

		/// <summary>
		/// Gets the <see cref="Utf7Encoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.UTF7.HeaderName; }
		}
	}
}
