/*
 * Starts portsetup.bat from the executable's folder and returns without waiting for it.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal sealed class PortSetup {
	static void Main() => Process.Start(Path.Combine(Application.StartupPath,"portsetup.bat"));
}
