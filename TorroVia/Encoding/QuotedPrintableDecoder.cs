using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace TorroVia.Encoding
{
	/// <summary>
	/// Decodes a stream from quoted printable.
	/// </summary>
	/// <remarks>
	/// Usage: <code>
	/// QuotedPrintableDecoder decoder = new QuotedPrintableDecoder();
	/// decoder.Decode(source, destination); 
	/// </code>
	/// </remarks>
	public class QuotedPrintableDecoder : IDecoder
	{
		/// <summary>
		/// Default constructor for the <see cref="QuotedPrintableDecoder"/> class.
		/// </summary>
		public QuotedPrintableDecoder()
		{
		}

		/// <summary>
		/// Decodes the source stream from quoted printable.
		/// </summary>
		/// <param name="source">The source stream to decode.</param>
		/// <param name="destination">The destination stream for the results.</param>
		public void Decode(Stream source, Stream destination)
		{
			StreamReader sr = new StreamReader(source);

			string tempLine = null;
			string line;
			int index;
			bool addnewline = true;

			while( (tempLine = sr.ReadLine()) != null )
			{
				addnewline = true;
				if( tempLine.Length > 0 )
				{
					line = "";
					if( tempLine[tempLine.Length-1] == '=' )
					{
						tempLine = tempLine.Remove(tempLine.Length-1,1);
						addnewline = false;
					}
					while( ( index = tempLine.IndexOf("=") ) > -1 && index + 3 <= tempLine.Length )
					{
						line += tempLine.Substring(0,index);
						line += ConvertValue(tempLine.Substring(index,3));
						tempLine = tempLine.Remove(0,index+3);
					}
					if( tempLine.Length > 0 )
						line += tempLine;
					if( addnewline )
						line += "\r\n";
				
					// ISO-8859-1 turns each char back into the octet of the same code.
					byte[] buff = System.Text.Encoding.GetEncoding(28591).GetBytes(line);
					destination.Write(buff,0,buff.Length);
					destination.Flush();
				}
				else
				{ 
					byte[] buff = System.Text.Encoding.Default.GetBytes("\r\n");
					destination.Write(buff,0,buff.Length);
					destination.Flush();
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="QuotedPrintableDecoder"/> MIME type.
		/// </summary>
		/// <value>A <see cref="String"/> value containing the MIME type that identifies this encoder.</value>
		public string MimeType
		{
			get { return "quoted-printable"; }
		}

		private string ConvertValue(string val)
		{
			string temp = val.Remove(0,1);//remove the "="
			byte[] b = new byte[1];
			b[0] = byte.Parse(temp,NumberStyles.HexNumber);
			return System.Text.Encoding.GetEncoding(28591).GetString(b);
		}
	}
}
