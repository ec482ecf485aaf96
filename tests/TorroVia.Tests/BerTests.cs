/*
 * Checks the static BasicEncodingRules helpers against X.690 byte strings. Each From method
 * returns bytes and each To method reads the same item back from a Stream, advancing its position.
 * Apart from FromTag, the helpers emit a length and contents without a tag, so a message is built
 * by writing tags and values one after another and read back with the matching calls in the same
 * order.
 */
using System.IO;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// BasicEncodingRules helpers: lengths and contents without the tag, per X.690.
	/// </summary>
	public class BerTests
	{
		private static MemoryStream Stream(string hex)
		{
			// Reuses the AsnTests hex parser, so the input takes the same single-space format.
			return new MemoryStream(AsnTests.Hex(hex));
		}

		[Fact]
		public void MessageBuiltWithFromIsReadBackWithTo()
		{
			MemoryStream m = new MemoryStream();
			byte[][] parts = new byte[][] {
				BasicEncodingRules.FromTag(0x30), BasicEncodingRules.FromLength(24),
				BasicEncodingRules.FromInteger32(300),
				BasicEncodingRules.FromOID("1.2.840.113549.1.1.1"),
				BasicEncodingRules.FromOctetString("hi"),
				BasicEncodingRules.FromIpAddress("10.0.0.1"),
				BasicEncodingRules.FromTag(0x05), BasicEncodingRules.FromNull() };
			foreach( byte[] p in parts )
			{
				m.Write(p, 0, p.Length);
			}
			// Tags appear only where FromTag wrote them: 02 01 2C is the length and contents of
			// 300, and 09 is the length of the nine OID bytes after it.
			Assert.Equal("30 18 02 01 2C 09 2A 86 48 86 F7 0D 01 01 01 02 68 69 04 0A 00 00 01 05 00", AsnTests.Hex(m.ToArray()));

			// The stream must be rewound before reading; each To call then starts where the
			// previous one stopped.
			m.Position = 0;
			Assert.Equal(0x30, BasicEncodingRules.ToTag(m));
			Assert.Equal(24UL, BasicEncodingRules.ToLength(m));
			Assert.Equal(300, BasicEncodingRules.ToInteger32(m));
			Assert.Equal("1.2.840.113549.1.1.1", BasicEncodingRules.ToOID(m));
			Assert.Equal("hi", BasicEncodingRules.ToOctetString(m));
			Assert.Equal("10.0.0.1", BasicEncodingRules.ToIpAddress(m));
			Assert.Equal(0x05, BasicEncodingRules.ToTag(m));
			Assert.Equal(0, BasicEncodingRules.ToNull(m));
			// Position equal to Length proves the reads consumed every byte the writes produced.
			Assert.Equal(m.Length, m.Position);
		}

		[Theory]
		[InlineData(0, "01 00")]
		[InlineData(128, "02 00 80")]
		[InlineData(int.MaxValue, "04 7F FF FF FF")]
		public void IntegersUseMinimalTwosComplement(int value, string hex)
		{
			// The first byte here is the content length, not the INTEGER tag 02 seen in AsnTests.
			Assert.Equal(hex, AsnTests.Hex(BasicEncodingRules.FromInteger32(value)));
			Assert.Equal(value, BasicEncodingRules.ToInteger32(Stream(hex)));
		}

		[Fact]
		public void UnsignedIntegersGetALeadingZeroWhenTheTopBitIsSet()
		{
			// 200 is C8, whose top bit is set, so a leading 00 keeps it positive; uint.MaxValue
			// therefore needs five content bytes and ulong.MaxValue nine.
			Assert.Equal("02 00 C8", AsnTests.Hex(BasicEncodingRules.FromUnsignedInteger32(200)));
			Assert.Equal("05 00 FF FF FF FF", AsnTests.Hex(BasicEncodingRules.FromUnsignedInteger32(uint.MaxValue)));
			Assert.Equal(uint.MaxValue, BasicEncodingRules.ToUnsignedInteger32(Stream("05 00 FF FF FF FF")));
			Assert.Equal("09 00 FF FF FF FF FF FF FF FF", AsnTests.Hex(BasicEncodingRules.FromUnsignedInteger64(ulong.MaxValue)));
			Assert.Equal(ulong.MaxValue, BasicEncodingRules.ToUnsignedInteger64(Stream("09 00 FF FF FF FF FF FF FF FF")));
		}

		[Theory]
		[InlineData(0UL, "00")]
		[InlineData(127UL, "7F")]
		[InlineData(128UL, "81 80")]
		[InlineData(300UL, "82 01 2C")]
		[InlineData(65536UL, "83 01 00 00")]
		public void LengthsUseShortAndLongForm(ulong length, string hex)
		{
			// Only the length octets are produced, with no tag and no contents.
			Assert.Equal(hex, AsnTests.Hex(BasicEncodingRules.FromLength(length)));
			Assert.Equal(length, BasicEncodingRules.ToLength(Stream(hex)));
		}

		// X.690 8.19: base 128, high bit on all but the last octet of each arc.
		[Theory]
		[InlineData("1.2.840", "03 2A 86 48")]
		[InlineData("1.3.6.1.4.1.311.21.20", "09 2B 06 01 04 01 82 37 15 14")]
		[InlineData("2.5.29.17", "03 55 1D 11")]
		[InlineData("1.2.4294967295", "06 2A 8F FF FF FF 7F")]
		public void OidsWithLargeArcs(string oid, string hex)
		{
			// The arc 4294967295 is 32 one bits, split into five 7-bit groups (4+7+7+7+7 bits),
			// giving 8F FF FF FF 7F; 311 likewise becomes 82 37.
			Assert.Equal(hex, AsnTests.Hex(BasicEncodingRules.FromOID(oid)));
			Assert.Equal(oid, BasicEncodingRules.ToOID(Stream(hex)));
		}
	}
}
