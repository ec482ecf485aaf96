using System;
using System.IO;
using System.Text;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Encodes a stream in a quoted printable stream.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// QuotedPrintableEncoder encoder = new QuotedPrintableEncoder();
	/// encoder.Encode(source, destination); 
	/// </code>
	/// </remarks>
	public class QuotedPrintableEncoder : IEncoder
	{
		/// <summary>
		/// Default constructor for the <see cref="QuotedPrintableEncoder"/> class.
		/// </summary>
		public QuotedPrintableEncoder()
		{
		}

		/// <summary>
		/// Encodes the source stream to quoted printable.
		/// </summary>
		/// <param name="source">The source stream to be qp encoded.</param>
		/// <param name="destination">The encoded results of the source.</param>
		public void Encode(Stream source, Stream destination)
		{		
			StreamReader sr = new StreamReader(source);
			StreamWriter sw = new StreamWriter(destination);
			sw.NewLine = "\r\n";

			string line;
			int nByte;
			string hexString;
			int hexCode;
			System.Text.Encoder utf8 = System.Text.Encoding.UTF8.GetEncoder();
			byte[] bytes = new byte[8];
			int count;
			while( (line = sr.ReadLine()) != null )
			{
				string newLine = "";
				
				foreach(char cByte in line)
				{
					nByte = cByte;

					if( (nByte >= 33 && nByte <= 60) || 
						(nByte >= 62 && nByte <= 126) ||
						nByte == 9 || nByte == 32 )
					{
						newLine += cByte;
					}
					else
					{
						// Each byte of the character in UTF-8, the encoding the source is read in,
						// gets its own escape; a high surrogate's bytes come with the low one.
						count = utf8.GetBytes(new char[] { cByte }, 0, 1, bytes, 0, false);
						for( int i = 0; i < count; i++ )
						{
							hexString = bytes[i].ToString("X2");
							newLine += "=";

							if( hexString.Length < 2 )
								newLine += "0";

							newLine += hexString;
						}
					}
				}

				if( line.Length > 0 )
				{
					if( line[line.Length-1] == ' ' || line[line.Length-1] == '\t' )
					{
						hexCode = line[line.Length-1];

						newLine = newLine.Remove(newLine.Length-1,1) + "=" + hexCode.ToString("X2");
					}
				}

				sw.WriteLine(newLine);
				sw.Flush();
			}
		}

		/// <summary>
		/// Gets the <see cref="QuotedPrintableEncoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return "quoted-printable"; }
		}
	}
}
