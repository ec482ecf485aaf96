using System.IO;
using TorroVia.Encoding;
using Xunit;

namespace TorroVia.Tests
{
	public class EncoderTests
	{
		private static byte[] Run(IEncoder encoder, byte[] data)
		{
			MemoryStream encoded = new MemoryStream();
			encoder.Encode(new MemoryStream(data), encoded);
			return encoded.ToArray();
		}

		private static byte[] Run(IDecoder decoder, byte[] data)
		{
			MemoryStream decoded = new MemoryStream();
			decoder.Decode(new MemoryStream(data), decoded);
			return decoded.ToArray();
		}

		private static byte[] Ascii(string s)
		{
			return System.Text.Encoding.ASCII.GetBytes(s);
		}

		[Fact]
		public void Base64RoundTripThroughInterfaces()
		{
			byte[] data = new byte[300];
			for( int i = 0; i < data.Length; i++ )
			{
				data[i] = (byte)(i * 7);
			}
			IEncoder encoder = new Base64Encoder();
			IDecoder decoder = new Base64Decoder();
			MemoryStream encoded = new MemoryStream();
			encoder.Encode(new MemoryStream(data), encoded);
			MemoryStream decoded = new MemoryStream();
			decoder.Decode(new MemoryStream(encoded.ToArray()), decoded);
			Assert.Equal(data, decoded.ToArray());
		}

		// RFC 4648 section 10 vectors; RFC 2045 lines of at most 76 characters, ended by CR LF.
		[Theory]
		[InlineData("", "")]
		[InlineData("f", "Zg==\r\n")]
		[InlineData("fo", "Zm8=\r\n")]
		[InlineData("foobar", "Zm9vYmFy\r\n")]
		public void Base64StringsFollowRfc4648(string text, string expected)
		{
			Assert.Equal(expected, new Base64Encoder().Encode(Ascii(text)));
			Assert.Equal(Ascii(text), new Base64Decoder().Decode(expected));
		}

		[Fact]
		public void Base64BreaksLinesAt76Characters()
		{
			// 57 bytes fill one 76-character line; 58 bytes spill one padded group onto a second.
			byte[] data = new byte[58];
			string encoded = new Base64Encoder().Encode(data);
			string[] lines = encoded.Split(new string[] { "\r\n" }, System.StringSplitOptions.None);
			Assert.Equal(new string('A', 76), lines[0]);
			Assert.Equal("AA==", lines[1]);
			Assert.Equal("", lines[2]);
			Assert.Equal(3, lines.Length);
			Assert.Equal(data, Run(new Base64Decoder(), Ascii(encoded)));
		}

		[Fact]
		public void QuotedPrintableEscapesWhatRfc2045Requires()
		{
			// "=" and control bytes are escaped; space and tab only at the end of a line.
			string encoded = System.Text.Encoding.ASCII.GetString(Run(new QuotedPrintableEncoder(), Ascii("a=b c\x01\r\nend \r\ntab\t")));
			Assert.Equal("a=3Db c=01\r\nend=20\r\ntab=09\r\n", encoded);
		}

		[Fact]
		public void QuotedPrintableDecodesSoftBreaksAndEscapes()
		{
			// A trailing "=" joins the lines; =XX stands for the octet XX.
			byte[] decoded = Run(new QuotedPrintableDecoder(), Ascii("caf=E9 a=3Db=\r\n=20c\r\n\r\nend"));
			Assert.Equal(new byte[] { 0x63, 0x61, 0x66, 0xE9, 0x20, 0x61, 0x3D, 0x62, 0x20, 0x63, 0x0D, 0x0A, 0x0D, 0x0A, 0x65, 0x6E, 0x64, 0x0D, 0x0A }, decoded);
		}

		[Fact]
		public void QuotedPrintableEscapesEachUtf8ByteAndDecodesThemBack()
		{
			byte[] text = System.Text.Encoding.UTF8.GetBytes("caf\u00e9 \u20ac\r\n");
			byte[] encoded = Run(new QuotedPrintableEncoder(), text);
			Assert.Equal("caf=C3=A9 =E2=82=AC\r\n", System.Text.Encoding.ASCII.GetString(encoded));
			Assert.Equal(text, Run(new QuotedPrintableDecoder(), encoded));
		}

		[Fact]
		public void UUEncodesLinesWithTheirLengthCharacter()
		{
			// "Cat" is the classic uuencode example; each line starts with chr(32 + count).
			Assert.Equal(Ascii("#0V%T\r\n"), Run(new UUEncoder(), Ascii("Cat")));
		}

		[Fact]
		public void UURoundTripPastOneReadChunk()
		{
			// The encoder reads 3072 bytes at a time; 4000 bytes need a second read.
			byte[] data = new byte[4000];
			for( int i = 0; i < data.Length; i++ )
			{
				data[i] = (byte)(i * 13 + i / 256);
			}
			byte[] encoded = Run(new UUEncoder(), data);
			string first = System.Text.Encoding.ASCII.GetString(encoded, 0, 63);
			Assert.Equal('M', first[0]);
			Assert.Equal("\r\n", first.Substring(61));
			Assert.Equal(data, Run(new UUDecoder(), encoded));
		}

		[Fact]
		public void UUDecodesLinesWithTrailingSpacesTrimmedAndStopsAtTheClosingLines()
		{
			// "Cat" and two zero bytes end in four spaces, trimmed off here; "`" and "end" close.
			Assert.Equal(new byte[] { 0x43, 0x61, 0x74, 0, 0 }, Run(new UUDecoder(), Ascii("%0V%T\r\n`\r\nend\r\n")));
		}

		// Text encoders read UTF-8 and write the target encoding; decoders write UTF-8 back.
		// Expected bytes: RFC 2152 (UTF-7), RFC 2781 (UTF-16LE and BE), RFC 3629 (UTF-8).
		[Theory]
		[InlineData("utf-7", "63 61 66 2B 41 4F 6B 2D")]
		[InlineData("utf-16", "63 00 61 00 66 00 E9 00 AC 20")]
		[InlineData("utf-16BE", "00 63 00 61 00 66 00 E9 20 AC")]
		[InlineData("utf-8", "63 61 66 C3 A9 E2 82 AC")]
		public void TextEncodersConvertFromAndToUtf8(string name, string expectedHex)
		{
			IEncoder encoder = null;
			IDecoder decoder = null;
			string text = "caf\u00e9\u20ac";
			switch( name )
			{
				case "utf-7": encoder = new Utf7Encoder(); decoder = new Utf7Decoder(); text = "caf\u00e9"; break;
				case "utf-16": encoder = new UnicodeEncoder(); decoder = new UnicodeDecoder(); break;
				case "utf-16BE": encoder = new BigEndianUnicodeEncoder(); decoder = new BigEndianUnicodeDecoder(); break;
				default: encoder = new Utf8Encoder(); decoder = new Utf8Decoder(); break;
			}
			byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
			byte[] encoded = Run(encoder, utf8);
			Assert.Equal(expectedHex, System.BitConverter.ToString(encoded).Replace("-", " "));
			Assert.Equal(utf8, Run(decoder, encoded));
		}

		// A character whose bytes straddle the decoders' 4,096-byte reads comes out whole.
		[Fact]
		public void TextDecodersKeepACharacterSplitAcrossReads()
		{
			string eight = new string('a', 4095) + "\u00e9", sixteen = new string('a', 2047) + "\U0001F389";
			Assert.Equal(eight, Decode(new Utf8Decoder(), System.Text.Encoding.UTF8, eight));
			Assert.Equal(eight, Decode(new Utf7Decoder(), System.Text.Encoding.UTF7, eight));
			Assert.Equal(sixteen, Decode(new UnicodeDecoder(), System.Text.Encoding.Unicode, sixteen));
			Assert.Equal(sixteen, Decode(new BigEndianUnicodeDecoder(), System.Text.Encoding.BigEndianUnicode, sixteen));
		}

		// A surrogate pair that straddles the encoders' 4,096-character reads comes out whole.
		[Fact]
		public void TextEncodersKeepASurrogatePairSplitAcrossReads()
		{
			string text = new string('a', 4095) + "\U0001F389";
			byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
			Assert.Equal(utf8, Run(new Utf8Encoder(), utf8));
			Assert.Equal(text, System.Text.Encoding.UTF7.GetString(Run(new Utf7Encoder(), utf8)));
			Assert.Equal(System.Text.Encoding.Unicode.GetBytes(text), Run(new UnicodeEncoder(), utf8));
			Assert.Equal(System.Text.Encoding.BigEndianUnicode.GetBytes(text), Run(new BigEndianUnicodeEncoder(), utf8));
		}

		private static string Decode(IDecoder decoder, System.Text.Encoding encoding, string text)
		{
			return System.Text.Encoding.UTF8.GetString(Run(decoder, encoding.GetBytes(text)));
		}
	}
}
