/*
 * Common base for ASN.1 values. Subclasses produce their full tag, length and contents in Encode,
 * and consume their own bytes from the front of the buffer in Decode. AsnApplication sets
 * Application when it creates an object from a tag.
 */
using System.IO;

namespace TorroVia.Encoding.Asn
{
	/// <summary>
	/// AsnObjectBase is an abstract class the Asn.1 classes shall inherit from.
	/// </summary>
	public abstract class AsnObjectBase
	{
		#region Class Members

		private AsnApplication _application = null;
		
		#endregion			// Class Members

		#region Class Constructors

		public AsnObjectBase()
		{
		}
		
		#endregion			// Class Constructors
		
		#region Class Properties

		public AsnApplication Application
		{
			get { return _application; }
			set { _application = value; }
		}
		
		#endregion			// Class Properties
		
		#region Algorithm Methods

		public abstract byte[] Encode();
		public abstract void Decode(ByteBuffer buffer);
		
		/// <summary>
		/// Returns the number of bytes written. A null encoding writes nothing and returns 0.
		/// </summary>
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
		
		#endregion		// Algorithm Stubs
	}
}
