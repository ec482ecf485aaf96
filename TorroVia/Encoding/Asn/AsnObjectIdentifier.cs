using System;
using System.Text;

namespace TorroVia.Encoding.Asn
{
	/// <summary>
	/// Implemented from section 8.20 of the X.690 recommendation.
	/// </summary>
	public class AsnObjectIdentifier : AsnObjectBase
	{
		#region Class Members

		private string _objectidentifier = "";

		#endregion			// Class Members

		#region Class Constructors

		public AsnObjectIdentifier()
		{
		}

		public AsnObjectIdentifier(string objectidentifier)
		{
			if (objectidentifier != null)
			{
				_objectidentifier = objectidentifier;
			}
		}

		#endregion			// Class Constructors
		
		#region Class Methods
		
		public string Value
		{
			get { return _objectidentifier; }
		}

		/// <summary>
		/// Base-128 digits, most significant first, with the high bit set on every byte except the
		/// last. For example, 840 gives 86 48.
		/// </summary>
		private byte[] GetSubIdBytes(uint subid)
		{
			uint ui = subid;
			ByteBuffer b = new ByteBuffer();

			// first byte has high bit cleared
			b.Write( (byte)(ui & 0x7f) );

			// remaining bytes are as defined below in the enclosed shift loop
			while ((ui >>= 7) > 0)
			{
				b.Write( (byte)((ui | 0x80) & 0xff) );
			}

			byte[] buffer = b.Cut(0, b.Length);
			Array.Reverse(buffer, 0, buffer.Length);
			return buffer;
		}
		
		#endregion			// Class Methods
		
		#region Algorithm Methods

		public override byte[] Encode()
		{
			ByteBuffer buffer = new ByteBuffer();
			// break up the object identifier into the various integral pieces
			string[] arcs;
			uint subid;
			
			// uint.Parse throws on an empty or non-numeric arc, such as the middle of "1..2".
			arcs = _objectidentifier.Split('.');
			// The first two arcs share one value, X*40+Y, so "1.2.840" encodes as 06 03 2A 86 48.
			if (arcs.Length > 1)
			{
				// the first two subid s are encoded into 1 byte (X*40+Y)
				subid = uint.Parse(arcs[0]);
				subid *= 40;
				subid += uint.Parse(arcs[1]);
				buffer.Write(GetSubIdBytes(subid));

				// the remaining subid s are directly encoded as their integers
				for (int i = 2; i < arcs.Length; i++)
				{
					subid = uint.Parse(arcs[i]);
					buffer.Write(GetSubIdBytes(subid));
				}
			}
			else if (_objectidentifier.Length > 0)
			{
				// A single arc is encoded as X*40, so "1" decodes back as "1.0".
				subid = uint.Parse(arcs[0]);
				subid *= 40;						// encode as the hi order bits of msb
				buffer.Write(GetSubIdBytes(subid));
			}
			
			ByteBuffer b = new ByteBuffer();
			b.Write(AsnType.ObjectIdentifier);
			b.Write(AsnLength.Encode((uint)buffer.Length));
			b.Write(buffer.Cut(0, buffer.Length));

			return b.Cut(0, b.Length);
		}

		/// <summary>
		/// Reads bytes until one has the high bit clear. Each byte contributes seven bits.
		/// </summary>
		private uint ParseSubId(ByteBuffer buffer)
		{
			byte c = buffer.Cut(0, 1)[0];
			uint ui = ((uint)c) & 0x7f;
			
			while ((c & 0x80) > 0)
			{
				c = buffer.Cut(0, 1)[0];
				ui <<= 7;
				ui |= (uint)c & 0x7f;
			}
			
			return ui;
		}

		public override void Decode(ByteBuffer buffer)
		{
			string val = "";
			if (AsnType.Decode(buffer,false) == AsnType.ObjectIdentifier)
			{
				AsnType.Decode(buffer);
				uint l = AsnLength.Decode(buffer);
				// Only the declared length is cut out, so sub-identifier parsing stays inside this
				// element.
				byte[] b = buffer.Cut(0, (int)l);
				if (l == 0)
				{
					// no contents, the empty identifier
					_objectidentifier = val;
					return;
				}
				ByteBuffer bbuf = new ByteBuffer(b, 0, (int)l);
				uint ui = ParseSubId(bbuf);
				// Splits the first value back into two arcs, so 42 becomes "1.2"; from 80 on the
				// first arc is 2, so 120 becomes "2.40".
				uint lo = ui < 80 ? ui % 40 : ui - 80;

				val += ((ui - lo) / 40).ToString();
				val += ".";
				val += lo.ToString();

				while (bbuf.Length > 0)
				{
					ui = ParseSubId(bbuf);
					val += ".";
					val += ui.ToString();
				}

				_objectidentifier = val;
			}
			else
			{
				throw new AsnException("Not an ASN.1 Object Identifier type");
			}
		}
			
		#endregion		// Implementation Methods
	}
}
