using System;
using System.Text;
using System.IO;

namespace TorroVia
{
	/// <summary>
	/// Provides ASN.1 Basic Encoding Rules (BER) feature set
	/// from Clause 8 of ISO 8825-1987E.
	/// Requires Framework v1.0 or later.
	/// This class is intended to be a utility wrapper class
	/// used for SSPI, LDAP, and SNMP classes.
	/// </summary>
	public class BasicEncodingRules
	{
		/// <summary>
		/// Decodes one base-128 subidentifier, big-endian, seven bits per byte, with the high bit
		/// marking that another byte follows. For example 0x86 0x48 gives (6 &lt;&lt; 7) | 0x48 =
		/// 840.
		/// </summary>
		private static uint ToSid(MemoryStream memorystream)
		{
			uint sid;

			int next = memorystream.ReadByte();
			// A stream already at its end reads as 0, so an empty or truncated OID ends with a
			// zero component instead of throwing.
			byte b = (byte)(next < 0 ? 0 : next);
			sid = Convert.ToByte(b & 0x7F);
			while((b & 0x80) > 0)
			{
				next = memorystream.ReadByte();
				// A continuation byte with nothing after it ends the value early, and the bits
				// gathered so far are returned.
				if(next < 0)
				{
					break;
				}
				b = (byte)next;
				sid <<= 7;
				sid |= Convert.ToByte(b & 0x7F);
			}

			return sid;
		}

		/// <summary>
		/// Caps a decoded length at the bytes left in the stream, so a bad length cannot make the
		/// decoders read past the end.
		/// </summary>
		private static UInt64 LimitToRemaining(MemoryStream memorystream, UInt64 len)
		{
			long remaining = memorystream.Length - memorystream.Position;
			if(remaining < 0)
			{
				remaining = 0;
			}
			if(len > (UInt64)remaining)
			{
				len = (UInt64)remaining;
			}

			return len;
		}

		/// <summary>
		/// GetBuffer returns the whole internal array, which can be longer than Length, so only the
		/// first Length bytes are copied out.
		/// </summary>
		private static byte[] TruncateToByteArray(MemoryStream memorystream)
		{
			byte[] truncatedbuffer = new byte[memorystream.Length];
			byte[] buf = memorystream.GetBuffer();

			for(int i = 0; i < truncatedbuffer.Length; i++)
			{
				truncatedbuffer[i] = buf[i];
			}

			return truncatedbuffer;
		}

		/// <summary>
		/// The encoders write bytes least significant first and call this to put them in wire
		/// order. It returns null for an empty stream.
		/// </summary>
		private static byte[] ReverseMemoryStreamBuffer(MemoryStream memorystream)
		{
			byte[] buffer = null;
			byte[] membuffer = memorystream.GetBuffer();

			if(memorystream.Length > 0)
			{
				bool done = false;
				UInt64 index1 = 0;
				UInt64 index2 = (UInt64)(memorystream.Length - 1);

				buffer = new byte[memorystream.Length];
				while(!done)
				{
					// index2 is unsigned, so the loop stops on the pass that copies element 0
					// rather than testing index2 >= 0, which would never turn false.
					if(index2 == 0)
					{
						done = true;
					}
					buffer[index1] = membuffer[index2];

					index2--;
					index1++;
				}
			}

			return buffer;
		}

		/// TAG = 1 byte.
		/// This static interface method accepts a single tag byte parameter
		/// and returns a byte array representing the BER encoded bytes.
		public static byte[] FromTag(byte tag)
		{
			byte[] tagBuffer = new byte[1];
			tagBuffer[0] = tag;

			return tagBuffer;
		}

		/// <summary>
		/// This static interface method returns byte array representing NULL
		/// value (BER encoded).
		/// </summary>
		public static byte[] FromNull()
		{
			return new byte[1];
		}

		/// <summary>
		/// This static interface method accepts a single 64-bit unsigned integer
		/// parameter representing the length of the following encoding,
		/// ranges between 0 and ulong.MaxValue, and returns a byte array
		/// representing the BER encoded bytes.
		/// </summary>
		public static byte[] FromLength(ulong length)
		{
			// 0x81 is the long form with one length byte, and it goes up by one for each extra
			// byte. For example 300 becomes 0x82 0x01 0x2C.
			byte lenlen = 0x81;

			MemoryStream memoryStream = new MemoryStream();
			// Lengths up to 127 use the one-byte short form.
			if(length > 0x7F)
			{
				memoryStream.WriteByte((byte)length);
				while((length >>= 8) != 0)
				{
					memoryStream.WriteByte((byte)length);
					lenlen++;
				}
				memoryStream.WriteByte(lenlen);
			}
			else
			{
				memoryStream.WriteByte(Convert.ToByte(length));
			}

			return ReverseMemoryStreamBuffer(memoryStream);
		}

		/// <summary>
		/// This static interface method accepts a single 32-bit signed integer
		/// parameter and returns a byte array representing the BER encoded bytes.
		/// </summary>
		public static byte[] FromInteger32(Int32 val)
		{
			MemoryStream memorystream = new MemoryStream();
			byte bytecount = 0x01;
			// bits above the lowest seven, shifted without sign extension
			UInt32 newval = (UInt32)val >> 7;

			memorystream.WriteByte((byte)val);
			while(newval != 0)
			{
				val >>= 8;
				memorystream.WriteByte((byte)val);
				newval >>= 8;
				bytecount++;
			}
			// The byte count is written last, so after reversal it comes first as the length
			// prefix.
			memorystream.WriteByte(bytecount);

			return ReverseMemoryStreamBuffer(memorystream);
		}

		/// <summary>
		/// This static interface method accepts a single 32-bit unsigned integer
		/// parameter and returns a byte array representing the BER encoded bytes.
		/// </summary>
		public static byte[] FromUnsignedInteger32(UInt32 val)
		{
			MemoryStream memorystream = new MemoryStream();
			byte bytecount = 0x01;

			memorystream.WriteByte(Convert.ToByte(val & 0xFF));
			// Shifting by 7 and then by 1 moves a whole byte each pass, but the test after the
			// 7-bit shift adds a leading byte whenever bit 7 is set. For example 200 becomes 02 00
			// C8, so the value is not read back as negative.
			while((val = val >> 7) != 0)
			{
				// Divide by 2
				val >>= 1;
				memorystream.WriteByte(Convert.ToByte(val & 0xFF));
				bytecount++;
			}
			memorystream.WriteByte(bytecount);

			return ReverseMemoryStreamBuffer(memorystream);
		}

		/// <summary>
		/// This static interface method accepts a single 64-bit unsigned integer
		/// parameter and returns a byte array representing the BER encoded bytes.
		/// </summary>
		public static byte[] FromUnsignedInteger64(UInt64 val)
		{
			MemoryStream memorystream = new MemoryStream();
			byte bytecount = 0x01;

			memorystream.WriteByte(Convert.ToByte(val & 0xFF));
			while((val = val >> 7) != 0)
			{
				// Divide by 2
				val >>= 1;
				memorystream.WriteByte(Convert.ToByte(val & 0xFF));
				bytecount++;
			}
			memorystream.WriteByte(bytecount);

			return ReverseMemoryStreamBuffer(memorystream);
		}

		/// <summary>
		/// This static interface method accepts a single string
		/// parameter and returns a byte array representing the BER encoded bytes.
		/// </summary>
		public static byte[] FromOID(string oid)
		{
			byte[] encOid = null;

			MemoryStream memorystream = new MemoryStream();
			// First tokenize to integers.
			string[] tokens = oid.Split('.');

			if(tokens.Length > 0)
			{
				bool done = false;
				uint val = 0;
				uint seqcount = 0;
				bool writesubid = false;

				// Components are encoded from last to first and reversed at the end. Index 1 is
				// skipped because the first two components share one subidentifier, 40 * first +
				// second.
				for(int i = tokens.Length - 1; !done; i--)
				{
					writesubid = false;
					if(i == 0)
					{
						done = true;
						val = uint.Parse(tokens[i]);
						val *= 40;
						if(tokens.Length > 1)
						{
							// A single-component OID encodes just 40 * first.
							val += uint.Parse(tokens[i + 1]);
						}
						writesubid = true;
					}
					else if(i > 1)
					{
						val = uint.Parse(tokens[i]);
						writesubid = true;
					}

					if(writesubid)
					{
						seqcount++;
						// The low seven bits are written without the continuation flag and the
						// higher groups with it. After reversal only the final byte of each
						// subidentifier has bit 7 clear.
						memorystream.WriteByte(Convert.ToByte(val & 0x7F));
						while((val = val >> 7) != 0)
						{
							seqcount++;
							memorystream.WriteByte(Convert.ToByte((val & 0x7F) | 0x80));
						}
					}
				}

				// The length is taken from seqcount, the number of content bytes written, before
				// the buffer is reversed and the stream reused.
				byte[] encprefix = BasicEncodingRules.FromLength(seqcount);

				byte[] oidsequence = BasicEncodingRules.ReverseMemoryStreamBuffer(memorystream);

				memorystream.SetLength(0);

				memorystream.Write(encprefix, 0, encprefix.Length);
				memorystream.Write(oidsequence, 0, oidsequence.Length);

				encOid = TruncateToByteArray(memorystream);
			}

			return encOid;
		}

		public static byte[] FromOctetString(string octet)
		{
			byte[] encOctet = null;

			// An empty string returns null, not a zero-length encoding.
			if(octet.Length > 0)
			{
				// ASCII encoding replaces characters outside 0 to 127 with '?'.
				byte[] val = new ASCIIEncoding().GetBytes(octet);
				byte[] enclength = BasicEncodingRules.FromLength((UInt64)val.Length);

				MemoryStream membuffer = new MemoryStream();
				membuffer.Write(enclength, 0, enclength.Length);
				membuffer.Write(val, 0, val.Length);

				encOctet = TruncateToByteArray(membuffer);
			}

			return encOctet;
		}

		public static byte[] FromIpAddress(string ipaddress)
		{
			byte[] encIp = null;

			string[] tokens = ipaddress.Split('.');

			// Anything that does not split into exactly four dotted parts returns null. byte.Parse
			// throws on a part that is not a number from 0 to 255.
			if(tokens.Length == 4)
			{
				MemoryStream memorystream = new MemoryStream();

				byte[] enclength = BasicEncodingRules.FromLength(4);
				memorystream.Write(enclength, 0, enclength.Length);

				for(int i = 0; i < 4; i++)
				{
					memorystream.WriteByte(byte.Parse(tokens[i]));
				}

				encIp = TruncateToByteArray(memorystream);
			}

			return encIp;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns the tag from BER encoded data.
		/// </summary>
		public static byte ToTag(MemoryStream memorystream)
		{
			// At end of stream ReadByte returns -1, which this cast turns into 0xFF.
			return (byte)memorystream.ReadByte();
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter moves the position to the next block of encoded data.
		/// </summary>
		public static byte ToNull(MemoryStream memorystream)
		{
			return (byte)memorystream.ReadByte();
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns the length from BER encoded data.
		/// </summary>
		public static UInt64 ToLength(MemoryStream memorystream)
		{
			UInt64 len = 0;

			byte b = (byte)memorystream.ReadByte();
			if(b < 0x80)
			{
				len = b;
			}
			else
			{
				// The low seven bits of the first byte count how many length bytes follow, and
				// they are read big-endian. The form 0x80, with a count of zero, makes b-- wrap to
				// 255.
				UInt64 multib = (byte)memorystream.ReadByte();
				b &= 0x7F;
				b--;
				while(b > 0)
				{
					multib <<= 8;
					multib |= (byte)memorystream.ReadByte();
					b--;
				}
				len = multib;
			}

			return len;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns a 32-bit signed Integer value from Basic Encoded Rule
		/// encoded data.
		/// </summary>
		public static Int32 ToInteger32(MemoryStream memorystream)
		{
			// Bytes are shifted into a 32-bit value, so only the last four survive a longer
			// encoding. No sign extension is applied, so 0xFF reads back as 255.
			UInt64 len = LimitToRemaining(memorystream, ToLength(memorystream));
			Int32 val = 0;

			if(len > 0)
			{
				val = (byte)memorystream.ReadByte();
				len--;
				while(len > 0)
				{
					val <<= 8;
					val |= (byte)memorystream.ReadByte();
					len--;
				}
			}

			return val;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns a 32-bit unsigned Integer value from Basic Encoded Rule
		/// encoded data.
		/// </summary>
		public static UInt32 ToUnsignedInteger32(MemoryStream memorystream)
		{
			// The 32-bit decoder does the work, and the cast only reinterprets the bits.
			return (UInt32)ToInteger32(memorystream);
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns a 64-bit unsigned Integer value from Basic Encoded Rule
		/// encoded data.
		/// </summary>
		public static UInt64 ToUnsignedInteger64(MemoryStream memorystream)
		{
			UInt64 len = LimitToRemaining(memorystream, ToLength(memorystream));
			UInt64 val = 0;

			if(len > 0)
			{
				val = (byte)memorystream.ReadByte();
				len--;
				while(len > 0)
				{
					val <<= 8;
					val |= (byte)memorystream.ReadByte();
					len--;
				}
			}

			return val;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns a string representing the OID value
		/// from Basic Encoded Rule encoded data.
		/// </summary>
		public static string ToOID(MemoryStream memorystream)
		{
			string decOid = "";

			MemoryStream memoid = new MemoryStream();

			UInt64 seqcount = 0;
			UInt64 len = LimitToRemaining(memorystream, ToLength(memorystream));

			uint sid = 0;

			for(seqcount = 0; seqcount < len; seqcount++)
			{
				memoid.WriteByte((byte)memorystream.ReadByte());
			}
			memoid.Position = 0;

			sid = ToSid(memoid);

			// The first subidentifier holds two components. For example 43 gives "1.3"; from 80
			// on the first is 2, so 120 gives "2.40".
			decOid += Convert.ToString(sid < 80 ? sid / 40 : 2);
			decOid += ".";
			decOid += Convert.ToString(sid < 80 ? sid % 40 : sid - 80);

			while(memoid.Length != memoid.Position)
			{
				decOid += ".";

				sid = ToSid(memoid);

				decOid += Convert.ToString(sid);
			}

			return decOid;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns a string value from Basic Encoded Rule
		/// encoded data.
		/// </summary>
		public static string ToOctetString(MemoryStream memorystream)
		{
			string decOctet = "";

			UInt64 len = LimitToRemaining(memorystream, ToLength(memorystream));

			UInt64 seqcount = 0;
			for(seqcount = 0; seqcount < len; seqcount++)
			{
				// Each byte maps directly to a char code 0 to 255, without text decoding.
				decOctet += (char)memorystream.ReadByte();
			}

			return decOctet;
		}

		/// <summary>
		/// This static interface method accepts a single memory stream
		/// parameter and returns an ip address value in the form x.x.x.x
		/// from Basic Encoded Rule encoded data.
		/// </summary>
		public static string ToIpAddress(MemoryStream memorystream)
		{
			string decIp = "";

			UInt64 len = LimitToRemaining(memorystream, ToLength(memorystream));

			bool first = true;
			for(UInt64 seqcount = 0; seqcount < len; seqcount++)
			{
				if(first)
				{
					first = false;
				}
				else
				{
					decIp += ".";
				}

				decIp += memorystream.ReadByte().ToString();
			}

			return decIp;
		}
	}
}
