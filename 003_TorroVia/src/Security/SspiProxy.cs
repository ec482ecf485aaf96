using System;

namespace TorroVia.Security
{
	internal class SspiProxy
	{
		private static ISspi _sspi;

		internal SspiProxy()
		{
		}

		/// <summary>
		/// Picked once per process: security.dll on NT 4, secur32.dll on every other platform and
		/// version.
		/// </summary>
		static SspiProxy()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				if (Environment.OSVersion.Version.Major == 4)
				{
					_sspi = new SspiNT4();
				}
				else
				{
					_sspi = new Sspi();
				}
			}
			else
			{
				_sspi = new Sspi();
			}
		}

		internal static ISspi SSPI
		{
			get
			{
				return _sspi;
			}
		}
	}
}
