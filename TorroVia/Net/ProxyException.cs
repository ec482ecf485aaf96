/*
 * An exception that carries a numeric proxy error code: the proxy's reply code, or 0 for failures
 * such as a dropped connection.
 */
using System;

namespace TorroVia.Net
{
	public class ProxyException: ApplicationException
	{
		private int _errornumber;
		
		/// <summary>
		/// The message gets the code as a prefix, for example "91:The proxy requested...".
		/// </summary>
		public ProxyException(int errornumber) : this(errornumber, errornumber.ToString() + ":The proxy requested was rejected or failed.")
		{
		}

		public ProxyException(int errornumber, string errormessage) : base(errormessage)
		{
			this._errornumber = errornumber;
		}
		
		public int ErrorNumber
		{
			get
			{
				return this._errornumber;
			}
		}
	}
}
