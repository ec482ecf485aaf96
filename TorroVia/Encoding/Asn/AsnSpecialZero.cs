namespace TorroVia.Encoding.Asn
{
	/// <summary>
	/// Summary description for AsnSpecialZero.
	/// </summary>
	[DoNotDocument]
	public class AsnSpecialZero : AsnObjectBase
	{
		#region Class Constructors
		
		public AsnSpecialZero()
		{
		}

		#endregion			// Class Constructors
		
		#region Algorithm Methods
		
		/// <summary>
		/// Never produces output. It exists only to be matched on tag 0x00 while decoding.
		/// </summary>
		public override byte[] Encode()
		{
			return null;
		}

		/// <summary>
		/// Removes only the tag byte. A containing sequence or set never adds this object to its
		/// list.
		/// </summary>
		public override void Decode(ByteBuffer buffer)
		{
			// handle the termination special case
			// del the type
			AsnType.Decode(buffer);
		}
		
		#endregion			// Algorithm Methods
	}
}
