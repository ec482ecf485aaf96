/*
 * Decodes a byte buffer into a list of top-level ASN.1 objects and encodes that list back to
 * bytes. A tag table maps each one-byte tag to an AsnObjectBase subclass. Decode peeks at each
 * tag, creates the registered type through Activator and lets that object consume its own bytes
 * from the buffer. Each created object gets a reference back to this instance, which nested
 * sequences and sets use to create their children. The constructor registers six universal types,
 * plus tag 0x00 for the end-of-contents marker.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;

namespace TorroVia.Encoding.Asn
{
	public class AsnApplication
	{
		#region Class Members

		private Hashtable _tagtable = new Hashtable();
		private AsnObjectCollection _objects = new AsnObjectCollection();
		
		#endregion			// Class Members
		
		#region Class Constructors

		public AsnApplication()
		{
			RegisterAsnType(AsnType.Integer, typeof(AsnInteger));
			RegisterAsnType(AsnType.Null, typeof(AsnNull));
			RegisterAsnType(AsnType.ObjectIdentifier, typeof(AsnObjectIdentifier));
			RegisterAsnType(AsnType.OctetString, typeof(AsnOctetString));
			RegisterAsnType(AsnType.Sequence, typeof(AsnSequence));
			RegisterAsnType(AsnType.SetOf, typeof(AsnSet));

			// register special undefined length type
			RegisterAsnType(0x00, typeof(AsnSpecialZero));
		}
		
		#endregion			// Class Constructors

		#region Class Helper Methods
		
		/// <summary>
		/// Walks up the chain of base types and returns true only when AsnObjectBase appears as a
		/// base. AsnObjectBase itself therefore returns false.
		/// </summary>
		private bool IsAsnObject(Type type)
		{
			bool bResult = false;
			bool bDone = false;
			Type t = type;

			while (!bDone)
			{
				if (t.BaseType == null)
				{
					bDone = true;
				}
				else if (t.BaseType == typeof(AsnObjectBase))
				{
					bResult = true;
					bDone = true;
				}
				else
				{
					t = t.BaseType;
				}
			}

			return bResult;
		}
		
		#endregion		// Class Helper Methods

		#region Class Methods

		/// <summary>
		/// A tag can be registered only once. Registering it again throws, so replacing a type
		/// requires UnregisterAsnType first.
		/// </summary>
		public void RegisterAsnType(uint asntype, Type type)
		{
			if (IsAsnObject(type))
			{
				if (!_tagtable.ContainsKey(asntype))
				{
					_tagtable.Add(asntype, type);
				}
				else
				{
					throw new AsnException("Asn type " + asntype.ToString("X") + " already registered.");
				}
			}
			else
			{
				throw new AsnException("The type is not a decendent of AsnObjectBase.");
			}
		}

		public void UnregisterAsnType(uint asntype)
		{
			if (_tagtable.ContainsKey(asntype))
			{
				_tagtable.Remove(asntype);
			}
			else
			{
				throw new AsnException("Asn type " + asntype.ToString("X") + " not registered.");
			}
		}
		
		public AsnObjectBase CreateAsnObjectFromTag(uint asntype)
		{
			AsnObjectBase o = null;
			
			if (_tagtable.ContainsKey(asntype))
			{
				Type t = (Type)_tagtable[asntype];
				// Activator needs a public parameterless constructor on the registered type.
				o = (AsnObjectBase)Activator.CreateInstance(t);
				o.Application = this;
			}
			else
			{
				throw new AsnException("Asn type " + asntype.ToString("X") + " not registered.");
			}

			return o;
		}

		public AsnObjectCollection AsnObjects
		{
			get { return _objects; }
		}
		
		public int Encode(Stream stream)
		{
			int iLength = 0;
			byte[] buffer = this.Encode();
			if (buffer != null)
			{
				stream.Write(buffer, 0, buffer.Length);
				iLength = buffer.Length;
			}

			return iLength;
		}
		
		public byte[] Encode()
		{
			ByteBuffer b = new ByteBuffer();

			// for each object in the collection, encode and add to the buffer
			foreach (AsnObjectBase o in _objects)
			{
				b.Write(o.Encode());
			}

			return b.Cut(0, b.Length);
		}

		public void Decode(ByteBuffer buffer)
		{
			byte t = 0;
			
			// Clearing first means a failed decode leaves only the objects read before the
			// failure.
			_objects.Clear();
			
			// Decoding continues until the buffer is empty, so every byte must belong to a
			// complete top-level object.
			while (buffer.Length > 0)
			{

				// The tag is only peeked at, not removed, because each object's Decode reads its
				// own tag.
				t = AsnType.Decode(buffer, false);
				AsnObjectBase o = CreateAsnObjectFromTag(t);
				if (o != null)
				{
					o.Decode(buffer);
					_objects.Add(o);
				}
				else
				{
					throw new AsnException("Unknown ASN.1 Type: " + t.ToString("X"));
				}
			}
		}

		#endregion		// Class Methods
	}
}
