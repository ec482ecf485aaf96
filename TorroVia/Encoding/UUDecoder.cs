using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Decodes UU data.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// UUDecoder decoder = new UUDecoder();
	/// decoder.Decode(source, destination); 
	/// </code>
	/// </remarks>
	public class UUDecoder : IDecoder
	{
		/// <summary>
		/// Default constructor for the <see cref="UUDecoder"/> class.
		/// </summary>
		public UUDecoder()
		{
		}

		/// <summary>
		/// Decodes the source stream to the destination
		/// stream in UUDecoder format.
		/// </summary>
		/// <param name="source">The source to decode.</param>
		/// <param name="destination">The destination stream containing the decoded results.</param>
		public void Decode(Stream source, Stream destination)
		{	
			StreamReader sr = new StreamReader(source);

			byte[] debuff = null;
			string line = null;

			int charcount = 0;

			while( (line = sr.ReadLine()) != null )
			{
				if( line.Length == 0 )
					continue;

				if( line[0] == '`' )
					charcount = 0;
				else
					charcount = ((((byte)line[0]) - 32) & 0x3f);
				
				//strip it off
				line = line.Remove(0,1);

				if( charcount > 0 ) 
				{
					// Spaces trimmed off the end are put back, up to the four-character groups
					// that the count needs.
					line = line.PadRight((charcount + 2) / 3 * 4);
					debuff = System.Text.Encoding.Default.GetBytes(line);
					debuff = DecodeLine(debuff);
					destination.Write(debuff,0,charcount);
				}
				else
				{
					// A line with a count of 0 ends the data; the "end" line follows it.
					break;
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="UUDecoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return "x-uuencode"; }
		}

		private byte[] DecodeBytes(byte[] buffer, int offset)
		{
			byte[] decoded = new byte[3];

			for(int i = offset; i < (offset+4); ++i)
			{
				if( buffer[i] == 0x60 )
					buffer[i] = 0x20;
			}
			byte b0 = (byte)(buffer[0+offset] - 0x20);
			byte b1 = (byte)(buffer[1+offset] - 0x20);
			byte b2 = (byte)(buffer[2+offset] - 0x20);
			byte b3 = (byte)(buffer[3+offset] - 0x20);

			decoded[0] = (byte)((b0 << 2) | (b1 >> 4)); 
			decoded[1] = (byte)((b1 << 4) | (b2 >> 2)); 
			decoded[2] = (byte)((b2 << 6) | b3);

			return decoded;
		}

		private byte[] DecodeLine(byte[] buffer)
		{
			ByteBuffer bb = new ByteBuffer();

			for(int i = 0; i < buffer.Length; i += 4)
				bb.Write(DecodeBytes(buffer,i));

			return bb.Cut(0,bb.Length);
		}
	}
}
