using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Encodes a stream as UTF-8.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// Utf8Encoder encoder = new Utf8Encoder();
	/// encoder.Encode(source, destination); 
	/// </code>
	/// </remarks>
	public class Utf8Encoder : IEncoder
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// Default constructor for the <see cref="Utf8Encoder"/> class.
		/// </summary>
		public Utf8Encoder()
		{
		}

		/// <summary>
		/// Encodes the source stream as UTF-8.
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
			// One encoder for the whole stream keeps a high surrogate that ends one read for the
			// low one that starts the next.
			System.Text.Encoder encoder = System.Text.Encoding.UTF8.GetEncoder();
			while( ( read = sr.Read(buff,0,BUFFER_SIZE) ) > 0 )
			{
				bytecount = encoder.GetByteCount(buff,0,read,false);
				temp = new byte[bytecount];
				read = encoder.GetBytes(buff,0,read,temp,0,false);
				destination.Write(temp,0,read);
			}
		}		
		
		/// <summary>
		/// Gets the <see cref="Utf8Encoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return System.Text.Encoding.UTF8.HeaderName; }
		}
	}
}
