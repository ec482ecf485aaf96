/*
 * Checks that ASN.1 objects built in code encode to the expected BER bytes through AsnApplication
 * and decode back to the same tree. It covers integer and length forms, indefinite lengths, bad
 * input and tag registration. Bytes are compared as strings of uppercase hex pairs: Hex(string)
 * turns such a string into bytes for decoding, and Hex(byte[]) turns encoder output back into one.
 * Decode feeds the bytes to a fresh AsnApplication, whose AsnObjects then hold the top-level
 * objects in order.
 */
using System;
using TorroVia.Encoding.Asn;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// ASN.1 objects through AsnApplication. Expected bytes follow X.690 (BER). AsnLength
	/// keeps the indefinite flag in a static field, so all decoding tests stay in this class.
	/// </summary>
	public class AsnTests
	{
		internal static byte[] Hex(string hex)
		{
			// Splits on single spaces only, so the input must be pairs separated by exactly one
			// space; an empty string gives one empty part, which Convert.ToByte rejects.
			string[] parts = hex.Split(' ');
			byte[] b = new byte[parts.Length];
			for( int i = 0; i < parts.Length; i++ )
			{
				b[i] = Convert.ToByte(parts[i], 16);
			}
			return b;
		}

		internal static string Hex(byte[] b)
		{
			// BitConverter writes "01-2C"; swapping the dashes for spaces gives the same uppercase
			// form Hex(string) reads, so expected strings here use uppercase digits.
			return BitConverter.ToString(b).Replace("-", " ");
		}

		private static AsnApplication Decode(string hex)
		{
			AsnApplication app = new AsnApplication();
			// The whole buffer is decoded, so every top-level object in the hex ends up in
			// app.AsnObjects.
			app.Decode(new ByteBuffer(Hex(hex), true));
			return app;
		}

		[Fact]
		public void ApplicationEncodesAndDecodesNestedObjects()
		{
			AsnApplication app = new AsnApplication();
			AsnSequence seq = new AsnSequence();
			AsnSet inner = new AsnSet();
			inner.AsnObjects.Add(new AsnInteger(-1));
			seq.AsnObjects.Add(new AsnInteger(300));
			seq.AsnObjects.Add(new AsnOctetString("hi"));
			seq.AsnObjects.Add(new AsnNull());
			seq.AsnObjects.Add(new AsnObjectIdentifier("1.2.840.113549"));
			seq.AsnObjects.Add(new AsnSequence());
			seq.AsnObjects.Add(inner);
			app.AsnObjects.Add(seq);
			app.AsnObjects.Add(new AsnSet());
			app.AsnObjects.Add(new AsnInteger(5));
			// The SEQUENCE length 0x19 is 25, the sum of its children: 4 for 300 (01 2C), 4 for
			// "hi", 2 for NULL, 8 for the OID, 2 for the empty SEQUENCE and 5 for the SET holding
			// -1. The application adds no header of its own; its three objects simply follow one
			// another.
			string expected = "30 19 02 02 01 2C 04 02 68 69 05 00 06 06 2A 86 48 86 F7 0D 30 00 31 03 02 01 FF 31 00 02 01 05";
			Assert.Equal(expected, Hex(app.Encode()));

			AsnApplication back = Decode(expected);
			Assert.Equal(3, back.AsnObjects.Count);
			AsnSequence s = (AsnSequence)back.AsnObjects[0];
			Assert.Equal(6, s.AsnObjects.Count);
			Assert.Equal(300, ((AsnInteger)s.AsnObjects[0]).Value);
			Assert.Equal("hi", ((AsnOctetString)s.AsnObjects[1]).Value);
			Assert.IsType<AsnNull>(s.AsnObjects[2]);
			Assert.Equal("1.2.840.113549", ((AsnObjectIdentifier)s.AsnObjects[3]).Value);
			Assert.Equal(0, ((AsnSequence)s.AsnObjects[4]).AsnObjects.Count);
			Assert.Equal(-1, ((AsnInteger)((AsnSet)s.AsnObjects[5]).AsnObjects[0]).Value);
			// The empty SET (31 00) between the sequence and the last integer still decodes as its
			// own object.
			Assert.Equal(0, ((AsnSet)back.AsnObjects[1]).AsnObjects.Count);
			Assert.Equal(5, ((AsnInteger)back.AsnObjects[2]).Value);
		}

		// X.690 8.3: two's complement in the fewest octets.
		[Theory]
		[InlineData(0, "02 01 00")]
		[InlineData(127, "02 01 7F")]
		[InlineData(128, "02 02 00 80")]
		[InlineData(256, "02 02 01 00")]
		[InlineData(-128, "02 01 80")]
		[InlineData(-129, "02 02 FF 7F")]
		[InlineData(int.MaxValue, "02 04 7F FF FF FF")]
		[InlineData(int.MinValue, "02 04 80 00 00 00")]
		public void IntegersUseMinimalTwosComplement(int value, string hex)
		{
			// 128 needs a leading 00 because 80 alone reads back as -128, and -129 takes two
			// octets (FF 7F) for the same reason; each encoding is then decoded into a fresh
			// AsnInteger to get the value back.
			Assert.Equal(hex, Hex(new AsnInteger(value).Encode()));
			AsnInteger back = new AsnInteger();
			back.Decode(new ByteBuffer(Hex(hex), true));
			Assert.Equal(value, back.Value);
		}

		// X.690 8.1.3: short form up to 127, else 0x80 | count and the length big-endian.
		[Theory]
		[InlineData(0, "04 00")]
		[InlineData(127, "04 7F")]
		[InlineData(128, "04 81 80")]
		[InlineData(300, "04 82 01 2C")]
		[InlineData(65536, "04 83 01 00 00")]
		public void LengthsUseShortAndLongForm(int size, string header)
		{
			byte[] encoded = new AsnOctetString(new byte[size]).Encode();
			Assert.Equal(header, Hex(encoded).Substring(0, header.Length));
			// header.Length / 3 + 1 counts the header bytes from its hex text: "04 82 01 2C" has
			// 11 characters, giving 3 + 1 = 4 bytes, so 300 zero bytes encode to 304.
			Assert.Equal(size + header.Length / 3 + 1, encoded.Length);
			AsnOctetString back = (AsnOctetString)Decode(Hex(encoded)).AsnObjects[0];
			Assert.Equal(size, back.ValueByteArray.Length);
		}

		[Fact]
		public void IndefiniteLengthsEndAtEndOfContents()
		{
			// X.690 8.1.3.6: 0x80, then the contents, then 00 00; siblings follow.
			AsnApplication app = Decode("30 80 02 01 05 31 80 05 00 00 00 00 00 02 01 07");
			// 30 80 opens the sequence, 31 80 opens the set inside it, the first 00 00 closes the
			// set and the second closes the sequence, leaving 02 01 07 as a second top-level
			// object.
			Assert.Equal(2, app.AsnObjects.Count);
			AsnSequence seq = (AsnSequence)app.AsnObjects[0];
			Assert.Equal(2, seq.AsnObjects.Count);
			Assert.Equal(5, ((AsnInteger)seq.AsnObjects[0]).Value);
			Assert.IsType<AsnNull>(((AsnSet)seq.AsnObjects[1]).AsnObjects[0]);
			Assert.Equal(7, ((AsnInteger)app.AsnObjects[1]).Value);
		}

		[Theory]
		[InlineData("13 01 41")]			// PrintableString is not registered
		[InlineData("30 03 13 01 41")]		// nor inside a sequence
		[InlineData("04 05 61 62")]		// length beyond the buffer
		[InlineData("04 84 01 00")]		// long form cut short
		public void BadInputThrowsAsnException(string hex)
		{
			// Each case must surface as AsnException, including "04 84 01 00", where 84 promises
			// four length bytes but only two remain.
			Assert.Throws<AsnException>(() => Decode(hex));
		}

		[Fact]
		public void RegisterAsnTypeRules()
		{
			AsnApplication app = new AsnApplication();
			// A tag that is already registered, a type that is not an ASN object class, and the
			// base class itself are each refused.
			Assert.Throws<AsnException>(() => app.RegisterAsnType(AsnType.Integer, typeof(AsnInteger)));
			Assert.Throws<AsnException>(() => app.RegisterAsnType(0x13, typeof(string)));
			Assert.Throws<AsnException>(() => app.RegisterAsnType(0x13, typeof(AsnObjectBase)));
			// An unregistered tag no longer decodes; registered again, it does.
			app.UnregisterAsnType(AsnType.Integer);
			Assert.Throws<AsnException>(() => app.Decode(new ByteBuffer(Hex("02 01 05"), true)));
			app.RegisterAsnType(AsnType.Integer, typeof(AsnInteger));
			app.Decode(new ByteBuffer(Hex("02 01 05"), true));
			// Index 0 holds the value 5, so the failed decode before the type was registered again
			// left nothing in AsnObjects.
			Assert.Equal(5, ((AsnInteger)app.AsnObjects[0]).Value);
		}
	}
}
