using System;

namespace TorroVia.Debug
{
	/// <summary>
	/// Hex dump with 16 bytes per line: an eight-digit hex offset, the hex bytes, then the
	/// characters.
	/// </summary>
	public class MemoryFormat
	{
		/// <summary>
		/// The internal constructor keeps the users from trying to instantiate an
		/// instance of the MemoryFormat class.
		/// </summary>
		internal MemoryFormat()
		{
		}
		
		/// <summary>
		/// Static class method that returns a formated string of the contents of
		/// the memory passed in.
		/// addressh:  41 41 41 41 41 41 41 41 41 41 41 41 41 41 41 41  AAAAAAAAAAAAAAAA
		/// </summary>
		/// <param name="buffer">Memory to be formatted.</param>
		/// <returns>Formatted string.</returns>
		static public string Format(byte[] buffer)
		{
			string s = "";

			if (buffer != null)
			{
				int iSize = buffer.Length;
				int iAddress = 0;
				int i = 0, j;
				int iCount;
				
				while (i < iSize)
				{
					// The last line may be short, and blanks pad its hex column so the character
					// column stays aligned. For example, 20 bytes give a line of 16 and a line of
					// 4.
					if (iSize - i < 0x10)
					{
						iCount = iSize - i;
					}
					else
					{
						iCount = 0x10;
					}

					s += iAddress.ToString("X8");
					s += "h:  ";

					// Write the hex value section
					for (j = 0; j < 0x10; j++)
					{
						if (j < iCount)
						{
							s += buffer[i + j].ToString("X2");
						}
						else
						{
							s += "  ";
						}

						s += " ";
					}

					s += " ";

					// Write the character section
					for (j = 0; j < iCount; j++)
					{
						// Bytes up to 32, including space, print as a dot.
						if (buffer[i + j] > 32)
						{
							s += (char)buffer[i + j];
						}
						else
						{
							s += ".";
						}
					}

					s += "\r\n";
					i += iCount;
					iAddress += 0x10;
				}
			}
			
			// A trailing CR LF is always added, so null or empty input returns just "\r\n".
			s += "\r\n";

			return s;
		}
	}
}
