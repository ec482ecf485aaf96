using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Summary description for Base64Encoder.
	/// </summary>
	public class Base64Encoder : IEncoder
	{
		#region Class Constructors

		public Base64Encoder()
		{
		}
		
		#endregion			// Class Constructors

		#region Algorithm Methods
		
		/// <summary>
		/// Every three input bytes become four characters, and a CR LF follows every 19 groups,
		/// which is 76 characters. For example, 57 bytes give one full line plus CR LF.
		/// </summary>
		public string Encode(byte[] buffer)
		{
			ToBase64Transform etransform = new ToBase64Transform();
			byte[] inbytes = new byte[3];
			byte[] outbytes = new byte[4];
			int count = 0;
			int linelen = 0;
			StringBuilder sb = new StringBuilder();
			// A null buffer makes MemoryStream throw ArgumentNullException.
			MemoryStream source = new MemoryStream(buffer);
			
			// read 3, write 4
			while ((count = source.Read(inbytes, 0, 3)) == 3)
			{
				count = etransform.TransformBlock(inbytes, 0, 3, outbytes, 0);
				sb.Append(System.Text.Encoding.Default.GetString(outbytes, 0, count));
				// Each full group adds exactly 4, so linelen reaches 76 exactly and an equality
				// test is enough.
				linelen += count;
				
				// limit lines to 76 output octets
				if (linelen == 76)
				{
					sb.Append("\r\n");
					linelen = 0;
				}
			}
			
			// One or two leftover bytes are padded with '=', so 4 input bytes yield 8 characters.
			// Non-empty output always ends in exactly one CR LF, and empty input returns an empty
			// string.
			if (count > 0)
			{
				outbytes = etransform.TransformFinalBlock(inbytes, 0, count);
				sb.Append(System.Text.Encoding.Default.GetString(outbytes, 0, outbytes.Length));
				linelen += outbytes.Length;
			}

			// ensure that we put in a final CRLF if there is data present, as per specifications
			if (linelen > 0)
			{
				sb.Append("\r\n");
			}
			 
			return sb.ToString();
		}

		/// <summary>
		/// Same framing as Encode(byte[]), written as bytes straight to the destination. The
		/// destination is neither flushed nor closed here.
		/// </summary>
		public void Encode(Stream source, Stream destination)
		{
			ToBase64Transform etransform = new ToBase64Transform();
			byte[] inbytes = new byte[3];
			byte[] outbytes = new byte[4];
			int count = 0;
			int linelen = 0;

			// read 3, write 4
			while ((count = source.Read(inbytes, 0, 3)) == 3)
			{
				count = etransform.TransformBlock(inbytes, 0, 3, outbytes, 0);
				destination.Write(outbytes, 0, count);
				linelen += count;
				
				// limit lines to 76 output octets
				if (linelen == 76)
				{
					destination.Write(System.Text.Encoding.Default.GetBytes("\r\n"), 0, 2);
					linelen = 0;
				}
			}
			
			if (count > 0)
			{
				outbytes = etransform.TransformFinalBlock(inbytes, 0, count);
				destination.Write(outbytes, 0, outbytes.Length);
				linelen += outbytes.Length;
			}

			// ensure that we put in a final CRLF if there is data present, as per specifications
			if (linelen > 0)
			{
				destination.Write(System.Text.Encoding.Default.GetBytes("\r\n"), 0, 2);
			}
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
