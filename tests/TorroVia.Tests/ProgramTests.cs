/*
 * Runs two built programs under mono with a chosen working folder and checks their exit code and
 * standard output. Run gives back the output and exit code. NewFolder supplies empty temporary
 * folders, and each test deletes them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// Runs the built programs as the README starts them: mono, the program, a working folder.
	/// </summary>
	public class ProgramTests
	{
		/// <summary>
		/// The test output folder, which holds the built programs; the first uninstall run also
		/// uses it as its working folder.
		/// </summary>
		static readonly string _bin = AppDomain.CurrentDomain.BaseDirectory;

		static string Run(string program, string workingfolder, out int exitcode)
		{
			// The path is quoted so that a folder name with spaces reaches mono as one argument.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(_bin, program) + "\"");
			info.WorkingDirectory = workingfolder;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using( Process process = Process.Start(info) )
			{
				// Read to the end: a child the program starts holds the same output until it ends.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitcode = process.ExitCode;
				return output;
			}
		}

		static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		[Fact]
		public void FmaViewerUninstallStartsMsiexecFromTheWorkingFolder()
		{
			int exitcode;
			string output = Run("FmaViewerUninstall.exe", _bin, out exitcode);
			Assert.Equal(0, exitcode);
			Assert.Contains("uninstalling product {EC840427-B35E-4F6D-9099-C34F254EFD44}", output);

			string empty = NewFolder();
			try
			{
				// From an empty working folder the program prints nothing and still exits with 0.
				Assert.Equal("", Run("FmaViewerUninstall.exe", empty, out exitcode));
				Assert.Equal(0, exitcode);
			}
			finally
			{
				Directory.Delete(empty, true);
			}
		}

		[Fact]
		public void PortSetupRunsTheScriptBesideTheProgram()
		{
			string other = NewFolder();
			try
			{
				// A decoy script in the working folder; if the program ran this one, the output
				// would say "wrong folder" and the check below would fail.
				File.WriteAllText(Path.Combine(other, "portsetup.bat"), "#!/bin/sh\necho wrong folder\n");
				int exitcode;
				string output = Run("PortSetup.exe", other, out exitcode);
				Assert.Equal(0, exitcode);
				// BaseDirectory ends with a separator, so it is trimmed to match the folder as the
				// program prints it.
				Assert.Contains("portsetup.bat ran from " + _bin.TrimEnd('/'), output);
			}
			finally
			{
				Directory.Delete(other, true);
			}
		}
	}
}
