/*
 * Exception thrown by the ASN.1 classes for unknown or duplicate tags, unregistered types and bad
 * lengths.
 */
using System;

namespace TorroVia.Encoding.Asn
{
	public class AsnException : ApplicationException
	{
		public AsnException(string message) : base(message)
		{
		}
	}
}
