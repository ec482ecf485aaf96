// Stand-in for Windows Installer (msiexec.exe), which this machine lacks. It uninstalls nothing:
// it prints the action and the product code it was given, and exits 0.
using System;

namespace Stubs.Msiexec
{
	class Program
	{
		static int Main(string[] args)
		{
			if( args.Length >= 2 && args[0].ToLower() == "/uninstall" )
			{
				Console.WriteLine("msiexec stand-in: uninstalling product " + args[1]);
			}
			else
			{
				Console.WriteLine("msiexec stand-in: " + String.Join(" ", args));
			}
			return 0;
		}
	}
}
