using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Summary description for Base64Decoder.
	/// </summary>
	public class Base64Decoder : IDecoder
	{
		#region Class Constructors

		public Base64Decoder()
		{
		}
		
		#endregion			// Class Constructors

		#region Algorithm Methods

		/// <summary>
		/// Decodes in blocks of four input bytes. A trailing group of one to three bytes goes to
		/// TransformFinalBlock.
		/// </summary>
		public void Decode(Stream source, Stream destination)
		{
			FromBase64Transform dtransform = new FromBase64Transform();
			// base64 works on 4 bytes at a time
			byte[] inbytes = new byte[4];
			byte[] outbytes = new byte[3];
			int count = 0;
			
			// read 4, write 3
			while ((count = source.Read(inbytes, 0, 4)) == 4)
			{
				// FromBase64Transform skips whitespace, so a block containing CR LF can yield
				// fewer than three bytes. count holds the number actually written.
				count = dtransform.TransformBlock(inbytes, 0, 4, outbytes, 0);
				destination.Write(outbytes, 0, count);
			}
			
			// this could get sketchy
			// Transform Final Block so far has been very picky about the sizes of the buffers
			// this means that in order to meet these requirements, we have to read as much as possible of the stream
			// convert it into an array, and give to the TransformFinalBlock method.
			// This works....for our purposes, 
			if (count > 0)
			{
				outbytes = dtransform.TransformFinalBlock(inbytes, 0, count);
				destination.Write(outbytes, 0, outbytes.Length);
			}
		}

		public byte[] Decode(string buffer)
		{
			MemoryStream output = new MemoryStream();
			// The text is converted to bytes with the system default code page before decoding.
			MemoryStream input = new MemoryStream(System.Text.Encoding.Default.GetBytes(buffer));
			Decode(input, output);

			return output.ToArray();
		}
		
		#endregion				// Algorithm Methods
	
		#region Interface IEncoder
		
		public string MimeType
		{
			get { return "base64"; }
		}
	
		#endregion				// Interface IEncoder
	}
}
