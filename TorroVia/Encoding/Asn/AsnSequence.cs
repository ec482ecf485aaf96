using System;
using System.Text;

namespace TorroVia.Encoding.Asn
{
	/// <summary>
	/// Summary description for AsnSequence.
	/// </summary>
	public class AsnSequence : AsnObjectBase
	{
		#region Class Members

		private AsnObjectCollection _objects = new AsnObjectCollection();
		
		#endregion			// Class Members
		
		#region Class Constructors

		public AsnSequence()
		{
		}
		
		#endregion			// Class Constructors

		#region Class Properties

		public AsnObjectCollection AsnObjects
		{
			get { return _objects; }
		}

		#endregion			// Class Properties
		
		#region Algorithm Methods
		
		/// <summary>
		/// The contents are encoded first because the definite length must be known before the
		/// header. The output always uses a definite length.
		/// </summary>
		public override byte[] Encode()
		{
			ByteBuffer contents = new ByteBuffer();
			
			// for each object in the collection, encode and add to the buffer
			foreach (AsnObjectBase o in _objects)
			{
				contents.Write(o.Encode());
			}
				
			ByteBuffer seq = new ByteBuffer();
			seq.Write(AsnType.Sequence);
			seq.Write(AsnLength.Encode((uint)contents.Length));
			seq.Write(contents.Cut(0, contents.Length));
			
			return seq.Cut(0, seq.Length);
		}

		/// <summary>
		/// Application must be set, because element types are created through its tag table.
		/// </summary>
		public override void Decode(ByteBuffer buffer)
		{
			if (AsnType.Decode(buffer,false) == AsnType.Sequence)
			{
				_objects.Clear();
				AsnType.Decode(buffer);
				bool bIndefinate = false;
				uint l = AsnLength.Decode(buffer);
				// A definite length cuts exactly the contents. An indefinite length takes the rest
				// of the buffer and stops at the 00 00 end marker.
				byte[] b = null;

				// length may be specified or indefinate
				if (l > 0)
				{
					// length is specified
					b = buffer.Cut(0, (int)l);
				}
				else if (AsnLength.Indefinate)
				{
					// length is indefinate
					b = buffer.Cut(0, buffer.Length);
					bIndefinate = true;
				}
				else
				{
					// length 0, so there are no contents to take
					return;
				}


				ByteBuffer bbuf = new ByteBuffer(b, false);
				byte t = 0;

				while (bbuf.Length > 0)
				{
					// Only a peek: each element's Decode removes its own tag.
					t = AsnType.Decode(bbuf, false);

					// allow for the special zero number
					if (bIndefinate && t == 0x00)
					{
						// clear the length
						bbuf.Cut(0, 2);
						// These two bytes are the 00 00 end-of-contents marker.
						break;
					}

					AsnObjectBase o = Application.CreateAsnObjectFromTag(t);
					if (o != null)
					{
						o.Decode(bbuf);

						// in this case, we are just interested in the fact that we
						// read the two zero bytes and are done, so don't add this
						// to the collection
						if (!o.GetType().Equals(typeof(AsnSpecialZero)))
						{
							_objects.Add(o);
						}
					}
					else
					{
						throw new AsnException("Unknown ASN.1 Type: " + t.ToString("X"));
					}
				}

				// if we read the indefinate length flag, increment the buffer
				if (bIndefinate && t == 0x00)
				{
					// Bytes after the end marker are put back into the caller's buffer, so the
					// following siblings can still be decoded.
					buffer.Clear();
					buffer.Write(bbuf.Cut(0, bbuf.Length));
				}
			}
			else
			{
				throw new AsnException("Not an ASN.1 Sequence type");
			}
		}
		
		#endregion		// Implementation Methods
	}
}
