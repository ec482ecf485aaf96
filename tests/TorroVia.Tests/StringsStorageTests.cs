/*
 * Checks the Strings list (splitting on a delimiter, trimming, joining and searching),
 * FileSystem's temporary file names, and storage units from memory and file providers. Every test
 * that touches the disk makes its own uniquely named temporary folder and deletes it in finally.
 */
using System;
using System.IO;
using TorroVia.Storage;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// Strings and temporary file names, scratch storage. The library joins folders and
	/// names with a backslash, so these run with MONO_IOMAP=all as the README does.
	/// </summary>
	public class StringsStorageTests
	{
		private static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "torrovia-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		[Fact]
		public void StringsSplitsTrimsJoinsAndFinds()
		{
			Strings s = new Strings();
			s.Delimeter = ",";
			// The spaces after the commas are trimmed from the elements.
			s.All = "one, two, three";
			Assert.Equal(new string[] { "one", "two", "three" }, ToArray(s));
			// Find ignores case by default and returns the index, here 2.
			Assert.Equal(2, s.Find("THREE"));
			// Reading All joins the elements with the delimiter, without the trimmed spaces.
			Assert.Equal("one,two,three", s.All);
		}

		[Theory]
		[InlineData("::", "a::b::", "a|b")]		// a trailing delimiter adds nothing
		[InlineData(",", "a,,b", "a||b")]		// adjacent delimiters keep the empty element
		[InlineData("", "a,b", "a,b")]			// no delimiter: one element
		public void StringsSplitRules(string delimiter, string all, string expected)
		{
			Strings s = new Strings();
			s.Delimeter = delimiter;
			s.All = all;
			// The elements are joined with "|" so that empty ones stay visible, as in "a||b".
			Assert.Equal(expected, string.Join("|", ToArray(s)));
		}

		[Fact]
		public void StringsFindCaseSensitive()
		{
			Strings s = new Strings();
			s.Delimeter = ",";
			s.All = "Alpha,beta";
			// A true second argument makes the search case-sensitive.
			Assert.Equal(-1, s.Find("alpha", true));
			Assert.Equal(0, s.Find("Alpha", true));
			Assert.Equal(-1, s.Find("gamma"));
		}

		private static string[] ToArray(Strings s)
		{
			string[] a = new string[s.Count];
			s.CopyTo(a, 0);
			return a;
		}

		[Fact]
		public void TemporaryFileNameSkipsNamesThatExist()
		{
			string dir = NewFolder();
			try
			{
				// The result is the bare name, prefix plus a counter from 0 plus ".tmp", without
				// the folder.
				Assert.Equal("root0.tmp", FileSystem.GetTemporaryFileName(dir, "root"));
				File.WriteAllText(Path.Combine(dir, "root0.tmp"), "");
				File.WriteAllText(Path.Combine(dir, "root1.tmp"), "");
				// Existing names 0 and 1 are skipped, so the counter lands on 2.
				Assert.Equal("root2.tmp", FileSystem.GetTemporaryFileName(dir, "root"));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void StorageUnitKeepsWhatIsWritten(bool onDisk)
		{
			string dir = NewFolder();
			try
			{
				IStorageProvider provider = onDisk ? (IStorageProvider)new FileStorageProvider(dir) : new MemoryStorageProvider();
				StorageUnit unit = provider.GetStorageUnit(null);
				unit.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
				unit.Seek(1, SeekOrigin.Begin);
				byte[] back = new byte[8];
				// Reading from position 1 stops at the end: 3 bytes, even though 8 were asked for.
				Assert.Equal(3, unit.Read(back, 0, 8));
				Assert.Equal(new byte[] { 2, 3, 4 }, new byte[] { back[0], back[1], back[2] });
				unit.Dispose();
				Assert.ThrowsAny<Exception>(() => unit.Read(back, 0, 1));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void FileUnitsAreDeletedOnDisposeUnlessPersist()
		{
			string dir = NewFolder();
			try
			{
				FileStorageProvider provider = new FileStorageProvider(dir);
				StorageUnit first = provider.GetStorageUnit(null);
				StorageUnit second = provider.GetStorageUnit(null);
				// File units are named NTWTMP plus a counter that counts up from 0 in the
				// provider's folder.
				Assert.True(File.Exists(Path.Combine(dir, "NTWTMP0.tmp")));
				Assert.True(File.Exists(Path.Combine(dir, "NTWTMP1.tmp")));
				first.Dispose();
				Assert.False(File.Exists(Path.Combine(dir, "NTWTMP0.tmp")));
				// Persist only covers units made afterwards: kept reuses the freed name NTWTMP0
				// and stays, while second is still deleted.
				provider.Persist = true;
				StorageUnit kept = provider.GetStorageUnit(null);
				kept.Dispose();
				second.Dispose();
				Assert.Equal(new string[] { Path.Combine(dir, "NTWTMP0.tmp") }, Directory.GetFiles(dir));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void FileUnitClosedByAReaderAroundItIsDeleted()
		{
			string dir = NewFolder();
			try
			{
				StorageUnit unit = new FileStorageProvider(dir).GetStorageUnit(null);
				unit.Write(new byte[] { 0x41 }, 0, 1);
				unit.Position = 0;
				using (StreamReader reader = new StreamReader(unit))
				{
					Assert.Equal("A", reader.ReadToEnd());
				}
				// Disposing the reader closes the unit, and that deletes its file.
				Assert.Empty(Directory.GetFiles(dir));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}
	}
}
