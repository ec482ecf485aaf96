using System;
using System.Text;

namespace TorroVia.Encoding.Asn
{
	/// <summary>
	/// Implemented from section 8.8 of the X.690 recommendation.
	/// </summary>
	public class AsnInteger : AsnObjectBase
	{
		#region Class Members

		private int _integer = 0;
		
		#endregion			// Class Members
		
		#region Class Constructors

		public AsnInteger()
		{
		}
		
		public AsnInteger(int integer)
		{
			_integer = integer;
		}
		
		#endregion			// Class Constructors

		#region Class Methods
		
		public int Value
		{
			get { return _integer; }
		}
		
		#endregion			// Class Methods
		
		#region Algorithm Methods

		/// <summary>
		/// Bytes are collected least significant first with the tag written last, then the whole
		/// array is reversed. For example, 300 encodes as 02 02 01 2C.
		/// </summary>
		public override byte[] Encode()
		{
			byte[] buffer = null;
			ByteBuffer b = new ByteBuffer();
			int  value = _integer;
			byte l = 1;		// length of value
			// Shifting by 7 keeps the top bit free for the sign, so 128 encodes as 02 02 00 80
			// rather than 02 01 80. A negative value counts the bits of ~value, so -128 is 02 01 80.
			uint bits = (uint)((value < 0 ? ~value : value) >> 7);

			b.Write( (byte)(value & 0xff) );
			while (bits > 0)
			{
				value >>= 8;
				b.Write( (byte)(value & 0xff) );
				l++;
				bits >>= 8;
			}

			b.Write(l);
			b.Write(AsnType.Integer);

			buffer = b.Cut(0, b.Length);
			Array.Reverse(buffer);

			return buffer;
		}

		public override void Decode(ByteBuffer buffer)
		{
			if (AsnType.Decode(buffer,false) == AsnType.Integer)
			{
				byte v = AsnType.Decode(buffer);
				long l = AsnLength.Decode(buffer);
				long n;
				int value = 0;

				// The first content byte is sign-extended, so 02 01 FF decodes to -1. A zero
				// length leaves the current value unchanged.
				if (l > 0)
				{
					// get first byte
					v = buffer.Cut(0, 1)[0];

					// convert to signed number
					value = (sbyte)v;

					// count of bytes left
					n = l - 1;

					// convert next bytes if there are any
					while (n > 0)
					{
						// multiply by 256 is same thing as left shift by 8 bits
						value <<= 8;
						value |= buffer.Cut(0, 1)[0];
						
						n -= 1;
					}

					_integer = value;
				}
			}
			else
			{
				throw new AsnException("Not an ASN.1 Integer type");
			}
		}
		
		#endregion		// Implementation Methods
	}
}
