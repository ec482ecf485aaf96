/*
 * Encodes ASN.1 NULL as tag 05 with length 00. On decode it checks the tag and then removes those
 * two bytes.
 */
namespace TorroVia.Encoding.Asn
{
	public class AsnNull : AsnObjectBase
	{
		public AsnNull()
		{
		}

		public override byte[] Encode()
		{
			byte[] buffer = new byte[2];
			buffer[0] = AsnType.Null;
			buffer[1] = 0;

			return buffer;
		}

		public override void Decode(ByteBuffer buffer)
		{
			if (AsnType.Decode(buffer, false) == AsnType.Null)
			{
				AsnType.Decode(buffer);
				// Drops the single length byte, since no contents follow a NULL.
				buffer.Cut(0, 1);
			}
			else
			{
				throw new AsnException("Not an ASN.1 NULL type");
			}
		}
	}
}
