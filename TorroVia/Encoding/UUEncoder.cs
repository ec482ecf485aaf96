using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// UUEncoder works with streams and ByteBuffer.
	/// 
	/// As input it accepts bytes and encodes each 3 bytes to 4 bytes
	/// and writes the result to the destination stream.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// UUEncoder encoder = new UUEncoder();
	/// encoder.Encode(source, destination); 
	/// </code>
	/// </remarks>
	public class UUEncoder : IEncoder
	{
		/// <summary>
		/// Default constructor for the <see cref="UUEncoder"/> class.
		/// </summary>
		public UUEncoder()
		{
		}

		/// <summary>
		/// Encodes the source stream to the destination stream using
		/// UUEncoding. A full line holds 45 encoded bytes.
		/// </summary>
		/// <param name="source">The source stream to encode.</param>
		/// <param name="destination">The destination stream for the encoded data.</param>
		public void Encode(Stream source, Stream destination)
		{
			const int LINE_LEN = 45;
			const int BUFFER_LEN = 768 * 4; 

			byte[] buff = new byte[BUFFER_LEN];

			int read = 0;
				
			Array.Clear(buff,0,BUFFER_LEN);

			byte[] outbuff = null;

			int loops = 0;
			int partial = 0;
			int offset = 0;
			
			while( (read = source.Read(buff,0,BUFFER_LEN)) > 0 )
			{  			
				loops = read/LINE_LEN;
				partial = read%LINE_LEN;
				
				offset = 0;
				for(int i = 0; i < loops; ++i)
				{
					outbuff = EncodePerfectLine(buff,offset);
					destination.Write(outbuff,0,outbuff.Length);
					offset += LINE_LEN;
				}
				if( partial > 0 )
				{
					ByteBuffer bb = new ByteBuffer();

					bb.Write((byte)(partial + 0x20));

					loops = partial/3;
					partial = partial % 3;
					if( partial > 0 )
						loops++;
					for(int i = 0; i < loops; ++i)
					{
						bb.Write(EncodeBytes(buff,offset));
						offset += 3;
					}
					
					bb.Write((byte)(13));
					bb.Write((byte)(10));

					outbuff = bb.Cut(0,bb.Length);
					destination.Write(outbuff,0,outbuff.Length);
				}
				
				Array.Clear(buff,0,BUFFER_LEN);
			}
		}

		/// <summary>
		/// Gets the <see cref="UUEncoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return "x-uuencode"; }
		}

		private byte[] EncodeBytes(byte[] buffer, int offset)
		{
			byte[] ascii = new byte[4];
			ascii[0] = (byte)((buffer[0+offset] >> 2) + 0x20); 
			ascii[1] = (byte)(((((buffer[0+offset] & 3) << 4) | (buffer[1+offset] >> 4)) & 0x3f) + 0x20);
			ascii[2] = (byte)(((((buffer[1+offset] & 0xF) << 2) | (buffer[2+offset] >> 6)) & 0x3f) + 0x20); 
			ascii[3] = (byte)((buffer[2+offset] & 0x3F) + 0x20); 
			return ascii;
		}

		private byte[] EncodePerfectLine(byte[] buffer, int offset)
		{
			const int LINE_LEN = 45;

			ByteBuffer bb = new ByteBuffer();

			bb.Write((byte)(0x4d)); //all perfect lines are 45 bytes

			for(int i = offset; i < ( offset + LINE_LEN); i += 3 )
				bb.Write(EncodeBytes(buffer,i));

			bb.Write((byte)(13));
			bb.Write((byte)(10));

			return bb.Cut(0,bb.Length);
		}
	}
}
