/*
 * Reads and writes ASN.1 length octets in two forms. The short form is one byte holding 0 to 127.
 * The long form is 0x80 plus a byte count, followed by big-endian length bytes. Decode consumes
 * the length bytes from the buffer and records in a static flag whether the indefinite form 0x80
 * was seen. That flag is shared by all callers and is reset on every Decode call.
 */
using System;
using System.IO;

namespace TorroVia.Encoding.Asn
{
	public class AsnLength
	{
		#region Class Members

		private static bool _indefinate = false;

		#endregion		// Class Members
		
		#region Class Constructors

		public AsnLength()
		{
		}
		
		#endregion		// Class Constructors
		
		#region Class Methods

		static public bool Indefinate
		{
			get { return _indefinate; }
		}
		
		static public uint Decode(ByteBuffer buffer)
		{
			_indefinate = false;

			uint uiLength = 0;
			if (buffer.Length > 0)
			{
				byte b = buffer.Cut(0, 1)[0];
				if ((b & 0x80) == 0)
				{
					// just the size, not a length of length and a length
					uiLength = b;
				}
				else
				{
					uint ui = 0;
					b &= 0x7f;
					if (b > 0) 
					{
						if (b > buffer.Length)
						{
							throw new AsnException("Unable to decode AsnLength due to truncated buffer.");
						}

						ui = buffer.Cut(0, 1)[0];
						// Each extra byte shifts the value left by 8 bits. The check above refuses
						// a fifth significant byte, which keeps lengths within 32 bits. For
						// example, 82 01 F4 decodes to 0x01F4, which is 500.
						while ((b -= 1) > 0) 
						{
							if ((ui & 0xff000000u) != 0)
							{
								throw new AsnException("ASN.1 length exceeds the supported size.");
							}

							ui <<= 8;
							ui |= buffer.Cut(0, 1)[0];
						}
					}
					else
					{
						_indefinate = true;
					}

					uiLength = ui;
				}

				// Any decoded length larger than the bytes left after the length octets throws. An
				// indefinite length decodes as 0 and passes this check.
				if (uiLength > buffer.Length)
				{
					throw new AsnException("ASN.1 length exceeds the remaining buffer.");
				}
			}

			return uiLength;
		}
		
		static public void Encode(uint length, Stream stream)
		{
			byte[] encoding = Encode(length);
			if (encoding != null)
			{
				stream.Write(encoding, 0, encoding.Length);
			}
		}

		/// <summary>
		/// Builds the bytes least significant first and then reverses them. For example, 500 writes
		/// F4, then 01, then 0x82, giving 82 01 F4 after the reverse. A length of 127 stays the
		/// single byte 7F.
		/// </summary>
		static public byte[] Encode(uint length)
		{
			ByteBuffer b = new ByteBuffer();

			uint ui = length;

			byte lenlen;

			// short size?
			if (ui > 127) 
			{
				/* long form */
				lenlen = 0x81;
				b.Write( (byte)(ui & 0xffu));
				while ((ui >>= 8) > 0) 
				{
					b.Write( (byte)(ui & 0xffu));
					lenlen++;
				}

				b.Write(lenlen);
			}
			else 
			{
				/* short form */
				b.Write( (byte)(ui & 0xffu));
			}

			byte[] buffer = b.Cut(0, b.Length);
			Array.Reverse(buffer);

			return buffer;
		}

		#endregion		// Class Methods
	}
}
