using System;
using System.Xml;
using System.ComponentModel;
using System.Security.Cryptography;

namespace TorroVia.Licensing
{
	/// <summary>
	/// Container class holding the body parameters of a license.
	/// </summary>
	public class TorroViaLicenseBody
	{
		private XmlNode _node = null;

		/// <summary>
		/// Creates a new <see cref="TorroViaLicenseBody"/> object.
		/// </summary>
		/// <param name="node">The XmlNode containing body parameters
		/// for a license.</param>
		public TorroViaLicenseBody(XmlNode node)
		{
			_node = node;
		}

		/// <summary>
		/// Gets the serial number of a license.
		/// </summary>
		/// <value>The serial number of a license.</value>
		public string SerialNumber
		{
			get
			{
				return _node.SelectSingleNode("serialnumber").InnerText;
			}
		}

		/// <summary>
		/// Gets the customer name attatched to a license.
		/// </summary>
		/// <value>The customer name attached to a license.</value>
		public string CustomerName
		{
			get
			{
				return _node.SelectSingleNode("customername").InnerText;
			}
		}

		/// <summary>
		/// Gets the company name attached to a license.
		/// </summary>
		/// <value>The company name attached to a license.</value>
		public string Company
		{
			get
			{
				return _node.SelectSingleNode("company").InnerText;
			}
		}

		/// <summary>
		/// Gets the "time to live" for the license.
		/// </summary>
		public int TimeToLive
		{
			get
			{
				return int.Parse(_node.SelectSingleNode("timetolive").InnerText);
			}
		}

		/// <summary>
		/// Gets the expriation date for the license.
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				DateTime dt = DateTime.Parse(_node.SelectSingleNode("expirationdate").InnerText);
				dt = dt.ToUniversalTime();
				return dt.Date;
			}
		}
	}
}
