/*
 * Checks the growable ByteBuffer and CharBuffer, the static search and compare helpers of Memory,
 * and the hex dump of MemoryFormat. The buffer tests follow the way a reader collects incoming
 * blocks, searches for a terminator and cuts the finished message off the front. The bounds tests
 * pin down when Search gives -1 and when Copy and Cut give null instead of a partial result.
 */
using System.Text;
using TorroVia.Debug;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// ByteBuffer, CharBuffer, Memory and MemoryFormat.
	/// </summary>
	public class BufferTests
	{
		private static byte[] Ascii(string s)
		{
			return System.Text.Encoding.ASCII.GetBytes(s);
		}

		[Fact]
		public void ByteBufferCollectsBlocksAndCutsOutAMessage()
		{
			ByteBuffer b = new ByteBuffer();
			b.Write(Ascii("HTTP/1.0 200 OK\r\nX: "));
			Assert.Equal(-1, b.Search(Ascii("\r\n\r\n"), 0));
			b.Write(Ascii("y\r\n\r\nbody"));
			int end = b.Search(Ascii("\r\n\r\n"), 0);
			// "HTTP/1.0 200 OK\r\n" is 17 bytes and "X: y" 4 more, so the blank-line terminator
			// starts at 21; before the second write it was incomplete and Search gave -1.
			Assert.Equal(21, end);
			// Cutting end + 4 = 25 bytes takes the terminator along and leaves only the 4 body
			// bytes.
			Assert.Equal(Ascii("HTTP/1.0 200 OK\r\nX: y\r\n\r\n"), b.Cut(0, end + 4));
			Assert.Equal(4, b.Length);
			Assert.Equal(Ascii("body"), b.Copy(0, b.Length));
		}

		[Fact]
		public void ByteBufferGrowsInBlocksAndKeepsItsData()
		{
			ByteBuffer b = new ByteBuffer();
			b.AllocationBlockSize = 16;
			for( int i = 0; i < 10; i++ )
			{
				b.Write(new byte[] { (byte)i, (byte)i, (byte)i, (byte)i, (byte)i, (byte)i, (byte)i });
			}
			Assert.Equal(70, b.Length);
			// Ten writes of 7 bytes give 70, and storage grows in whole 16-byte blocks, so
			// Allocated is a multiple of 16 of at least 70.
			Assert.Equal(0, b.Allocated % 16);
			Assert.True(b.Allocated >= 70);
			// Reset keeps the data and moves the read position back to the start, so Read returns
			// all 70 bytes and then 0 at the end.
			b.Reset();
			byte[] all = new byte[100];
			Assert.Equal(70, b.Read(all));
			Assert.Equal(0, b.Read(all));
			for( int i = 0; i < 70; i++ )
			{
				Assert.Equal((byte)(i / 7), all[i]);
			}
		}

		[Fact]
		public void ByteBufferSearchCopyAndCutBounds()
		{
			ByteBuffer b = new ByteBuffer(Ascii("abcabc"), true);
			Assert.Equal(3, b.Search(Ascii("abc"), 1));
			// From offset 4 only two bytes remain, too few for the three-byte token; the same
			// shortage makes Copy(4, 3) and Cut(6, 1) return null.
			Assert.Equal(-1, b.Search(Ascii("abc"), 4));
			Assert.Equal(-1, b.Search(Ascii("abc"), 6));
			Assert.Null(b.Copy(4, 3));
			Assert.Null(b.Cut(6, 1));
			b.Position = 6;
			// Cutting from the middle closes the gap and pulls Position back to the new end.
			Assert.Equal(Ascii("ca"), b.Cut(2, 2));
			Assert.Equal(Ascii("abbc"), b.Copy(0, 4));
			Assert.Equal(4, b.Position);
		}

		[Fact]
		public void CharBufferSearchAndCut()
		{
			CharBuffer c = new CharBuffer();
			c.Write("abc\r\ndef".ToCharArray());
			Assert.Equal(3, c.Search("\r\n".ToCharArray(), 0));
			Assert.Equal("abc\r\n".ToCharArray(), c.Cut(0, 5));
			Assert.Equal("def".ToCharArray(), c.Copy(0, c.Length));
		}

		[Fact]
		public void MemorySearchAndCompareRules()
		{
			byte[] data = Ascii("xxxxab");
			Assert.Equal(4, Memory.Search(data, Ascii("ab")));
			// size bounds the search, and an empty token never matches.
			Assert.Equal(-1, Memory.Search(data, 5, Ascii("ab")));
			Assert.Equal(-1, Memory.Search(data, new byte[0]));
			// The pattern runs from its offset to its end; data after the match is ignored.
			Assert.True(Memory.Compare(data, 3, Ascii("-xa"), 1));
			Assert.False(Memory.Compare(data, 5, Ascii("ab"), 0));
			Assert.Equal(1, Memory.Search("a-b".ToCharArray(), "-".ToCharArray()));
		}

		[Fact]
		public void MemoryFormatWritesSixteenBytesALine()
		{
			string expected =
				"00000000h:  48 65 6C 6C 6F 2C 20 77 6F 72 6C 64 21 20 30 31  Hello,.world!.01\r\n" +
				"00000010h:  32 33 34 35 36 37 38 39                          23456789\r\n" +
				"\r\n";
			// Each line is an eight-digit hex offset with "h:", the bytes, then the text with the
			// space shown as "."; the short last line is padded so its text lines up, and a blank
			// line ends the dump.
			Assert.Equal(expected, MemoryFormat.Format(Ascii("Hello, world! 0123456789")));
		}
	}
}
