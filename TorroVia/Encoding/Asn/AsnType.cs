/*
 * Reads tag bytes and names the single-byte identifier values used by the ASN.1 classes. The class
 * goes in the top two bits, 0x20 marks a constructed type, and the tag number sits below. Decode
 * either peeks at the first byte (remove false) or removes it (remove true), and throws on an
 * empty buffer.
 */
namespace TorroVia.Encoding.Asn
{
	public class AsnType
	{
		public AsnType()
		{
		}

		// decode a type from the buffer
		public static byte Decode(ByteBuffer buffer, bool remove)
		{
			byte bType = 0;

			if (buffer.Length > 0)
			{
				byte[] b = null;
				if (remove)
				{
					b = buffer.Cut(0, 1);
				}
				else
				{
					b = buffer.Copy(0, 1);
				}

				bType = b[0];
			}
			else
			{
				throw new AsnException("Unable to decode AsnType due to truncated buffer.");
			}

			return bType;
		}
		
		/// <summary>
		/// Removes the tag byte. Callers peek first with the two-argument form, then call this to
		/// consume it.
		/// </summary>
		public static byte Decode(ByteBuffer buffer)
		{
			return Decode(buffer, true);
		}

		static public byte Universal
		{
			get { return (0x00); }
		}
		
		static public byte Application
		{
			get { return (0x40); }
		}

		static public byte ContextSpecific
		{
			get { return (0x80); }
		}

		static public byte Private
		{
			get { return (0xc0); }
		}

		static public byte Primitive
		{
			get { return (0x00); }
		}

		static public byte Construct
		{
			get { return (0x20); }
		}

		static public byte Integer
		{
			get { return (byte)(Universal | Primitive | 0x02); }
		}
		
		static public byte OctetString 
		{
			get { return (byte)(Universal | Primitive | 0x04); }
		}
		
		static public byte Null
		{
			get { return (byte)(Universal | Primitive | 0x05); }
		}
		
		static public byte ObjectIdentifier
		{
			get { return (byte)(Universal | Primitive | 0x06); }
		}

		/// <summary>
		/// 0x20 | 0x10 gives 0x30, and SetOf below gives 0x31.
		/// </summary>
		static public byte Sequence
		{
			get { return (byte)(Universal | Construct | 0x10); }
		}
		
		static public byte SetOf
		{
			get { return (byte)(Universal | Construct | 0x11); }
		}
	}
}
