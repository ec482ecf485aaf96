using System;
using System.Xml;
using System.ComponentModel;
using System.Security.Cryptography; 

namespace TorroVia.Licensing
{
	/// <summary>
	/// Container class holding the header parameters of a license.
	/// </summary>
	public class TorroViaLicenseHeader
	{
		private XmlNode _node = null;
		private string[] _components = null;

		/// <summary>
		/// Creates a <see cref="TorroViaLicenseHeader" /> object.
		/// </summary>
		/// <param name="node">The XmlNode containing the header parameters
		/// of a license.</param>
		public TorroViaLicenseHeader(XmlNode node)
		{
			_node = node;
			if( Version.Equals("1.0") )
			{	
				string name = ProductName; 

				if( name.Equals("TorroVia.NET Mail 1.x") || name.Equals("Mail.NET v1.0") )
				{
					_components = new string[2];
					_components[0] = "TorroVia.Mail.Smtp.SmtpClient";
					_components[1] = "TorroVia.Mail.Pop.PopClient";
					return;
				}
				if( name.Equals("TorroVia.NET Ftp 1.x") || name.Equals("Ftp.NET v1.0") )
				{
					_components = new string[1];
					_components[0] = "TorroVia.Ftp.FtpClient";
					return;
				}
				if( name.Equals("TorroVia.NET Snmp 1.x") || name.Equals("Snmp.NET v1.0") )
				{
					_components = new string[7];
					_components[0] = "TorroVia.Snmp.SnmpProxy";
					_components[1] = "TorroVia.Snmp.SnmpQuery";
					_components[2] = "TorroVia.Snmp.SnmpVersion1";
					_components[3] = "TorroVia.Snmp.SnmpVersion2C";
					_components[4] = "TorroVia.Snmp.SnmpVersion3";
					_components[5] = "TorroVia.Snmp.SnmpVersion3Discovery";
					_components[6] = "TorroVia.Snmp.Manager.SnmpManager";
					return;
				}
				if( name.Equals("TorroVia.NET Secure Mail 1.x") || name.Equals("Secure Mail for .NET v1.x") )
				{
					_components = new string[4];
					_components[0] = "TorroVia.Mail.SMime.MailDecryptor";
					_components[1] = "TorroVia.Mail.SMime.MailSigner";
					_components[2] = "TorroVia.Mail.SMime.MailVerifier";
					_components[3] = "TorroVia.Mail.SMime.MailEncryptor";
					return;
				}
				if( name.Equals("TorroVia.NET Enterprise Mail 1.x") )
				{
					_components = new string[6];
					_components[0] = "TorroVia.Mail.SMime.MailDecryptor";
					_components[1] = "TorroVia.Mail.SMime.MailSigner";
					_components[2] = "TorroVia.Mail.SMime.MailVerifier";
					_components[3] = "TorroVia.Mail.SMime.MailEncryptor";
					_components[4] = "TorroVia.Mail.Smtp.SmtpClient";
					_components[5] = "TorroVia.Mail.Pop.PopClient";
					return;
				}
			}
			else
			{
				XmlNodeList nodes = node.SelectNodes("components/component");
				if( nodes.Count > 0 )
				{
					int x = 0;
					_components = new string[nodes.Count];
					foreach(XmlNode comp in nodes)
					{
						_components[x] = comp.InnerText;
						x++;
					}
				}
			}
		}

		/// <summary>
		/// Gets the version of the license.
		/// </summary>
		/// <value>The version that this license is valid for.</value>
		public string Version
		{
			get
			{
				return _node.SelectSingleNode("version").InnerText;
			}
		}

		/// <summary>
		/// Gets the <see cref="TorroViaLicenseType"/> of this license.
		/// </summary>
		/// <value>The license type.</value>
		public TorroViaLicenseType Type
		{
			get
			{
				return (TorroViaLicenseType)int.Parse(_node.SelectSingleNode("type").InnerText);
			}
		}

		/// <summary>
		/// Gets the product name attatched to a license.
		/// </summary>
		/// <value>The product name.</value>
		public string ProductName
		{
			get
			{
				return _node.SelectSingleNode("productname").InnerText; 
			}
		}

		/// <summary>
		/// Gets the date the license was issued.
		/// </summary>
		/// <value>The date the license was issued.</value>
		public DateTime DateIssued
		{
			get
			{
				return DateTime.Parse(_node.SelectSingleNode("dateissued").InnerText).ToUniversalTime();
			}
		}

		/// <summary>
		/// Gets the component names associated with 
		/// a license.
		/// </summary>
		/// <value>The components that are licensed.</value>
		public string[] Components
		{
			get
			{
				return _components;
			}
		}
	}
}
