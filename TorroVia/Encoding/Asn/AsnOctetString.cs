/*
 * Holds an ASN.1 OCTET STRING as raw bytes. The string constructor and Value convert with the
 * platform default encoding. Encode writes tag 04, the length and the bytes, and Decode takes back
 * exactly the decoded length of contents.
 */
using System;
using System.Text;

namespace TorroVia.Encoding.Asn
{
	public class AsnOctetString : AsnObjectBase
	{
		#region Class Members

		byte[] _octetstring = null;

		#endregion			// Class Members

		#region Class Constructors

		public AsnOctetString(string octetstring)
			: this(System.Text.Encoding.Default.GetBytes(octetstring))
		{
		}

		public AsnOctetString(byte[] octetstring)
		{
			// Stores the array reference, so later changes to the caller's array change what
			// Encode writes.
			_octetstring = octetstring;
		}

		public AsnOctetString()
		{
		}
		#endregion			// Class Constructors
		
		#region Class Methods

		public string Value
		{
			get 
			{
				string s = "";
				if (_octetstring != null)
				{
					s = System.Text.Encoding.Default.GetString(_octetstring);
				}
				return s;
			}
		}

		public byte[] ValueByteArray
		{
			get { return _octetstring; }
			set { _octetstring = value; }
		}
		
		#endregion			// Class Methods

		#region Algorithm Methods
		
		public override byte[] Encode()
		{
			ByteBuffer b = new ByteBuffer();
			b.Write(AsnType.OctetString);
			// A null value encodes the same as an empty one: 04 00.
			if (_octetstring != null)
			{
				b.Write(AsnLength.Encode((uint)_octetstring.Length));
				if (_octetstring.Length > 0) 
					b.Write(_octetstring);
			}
			else
			{
				// write a zero length
				b.Write((byte)0);
			}

			return b.Cut(0, b.Length);
		}

		public override void Decode(ByteBuffer buffer)
		{
			if (AsnType.Decode(buffer,false) == AsnType.OctetString)
			{
				AsnType.Decode(buffer);
				uint l = AsnLength.Decode(buffer);
				// AsnLength.Decode has already checked this length against the remaining bytes.
				byte[] b = buffer.Cut(0, (int)l);

				if (b == null)	// allow streams to be destroyed
				{
					b = new byte[0];
				}

				_octetstring = b;
			}
			else
			{
				throw new AsnException("Not an ASN.1 Octet String type");
			}
		}
		
		#endregion		// Implementation Methods
	}
}
