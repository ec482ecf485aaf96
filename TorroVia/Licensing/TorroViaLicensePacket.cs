using System;
using System.Xml; 
using System.Text;
using System.ComponentModel;
using System.Security.Cryptography; 

namespace TorroVia.Licensing
{
	/// <summary>
	/// TorroViaLicensePacket is a container class for the various license elements.
	/// </summary>
	public class TorroViaLicensePacket : License
	{

		/// <summary>
		/// Creates a <see cref="TorroViaLicensePacket"/> object and validates the 
		/// content.
		/// </summary>
		/// <param name="license">The Base64 encoded license to parse.</param>
		/// <param name="publickey">The publickey used for verifying the signature of the license.</param>
		public TorroViaLicensePacket(string license, string publickey) : this(license,publickey,true)
		{}

		private TorroViaLicenseCollection _licenses = new TorroViaLicenseCollection();
		private XmlDocument _doc = new XmlDocument();		
		private bool _valid = false;
		protected string _publickey = System.Text.Encoding.Default.GetString(Convert.FromBase64String(Key.PublicKey));

		/// <summary>
		/// Creates a <see cref="TorroViaLicensePacket"/> object and parse the license. Optionally it will
		/// validate the content.
		/// </summary>
		/// <param name="license">The Base64 encoded license to parse.</param>
		/// <param name="publickey">The publickey used for verifying the signature of the license.</param>
		/// <param name="validate">Whether or not the license will be validated.</param>
		public TorroViaLicensePacket(string license, string publickey, bool validate)
		{
			string temp = System.Text.Encoding.Default.GetString(Convert.FromBase64String(StripSeparators(license)));
			_doc.XmlResolver = null;
			_doc.LoadXml(temp);

			XmlNodeList licensenodes = _doc.SelectNodes("licensepacket/license");
			string licensedata = "";
			
			foreach(XmlNode node in licensenodes)
			{
				licensedata += node.OuterXml;

				_licenses.Add(new TorroViaLicense(node));
			}

			if( validate )
			{
				XmlNode signature = _doc.SelectSingleNode("licensepacket/x");
				if( signature != null )
				{
					DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
					dsa.FromXmlString(publickey);
					_valid = dsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(licensedata),Convert.FromBase64String(signature.InnerText));
				}
			}
			else
				_valid = true;
		}

		/// <summary>
		/// Gets the collection of licenses.
		/// </summary>
		public TorroViaLicenseCollection Licenses
		{
			get { return _licenses; }
		}

		/// <summary>
		/// Gets a value indicating whether or not the license is valid.
		/// </summary>
		public bool Valid
		{
			get { return _valid; }
		}

		/// <summary>
		/// Gets the full license key of the license.
		/// </summary>
		public override string LicenseKey
		{
			get { return Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(_doc.OuterXml)); }
		}

		/// <summary>
		/// Gets or sets the "Y" parameter used to validate licenses.
		/// </summary>
		public string Y
		{
			get 
			{ 
				string y = "";
				XmlNode node = _doc.SelectSingleNode("licensepacket/y");
				if( node != null )
					y = node.InnerText;
				return y; 
			}
			set 
			{ 
				XmlNode node = _doc.SelectSingleNode("licensepacket/y");
				if( node == null )
					node = _doc.DocumentElement.AppendChild(_doc.CreateElement("y"));
				node.InnerText = value;
			}
		}

		/// <summary>
		/// Disposes resources used by the instance of the class.
		/// </summary>
		public override void Dispose() {}

		private string StripSeparators(string license)
		{
			string temp = license;
			const string BEGIN = "--------------------Begin License--------------------";
			const string END = "---------------------End License---------------------";

			int index = temp.IndexOf(BEGIN);
			if( index > -1 )
				temp = temp.Remove(index,BEGIN.Length); 

			index = temp.IndexOf(END);
			if( index > -1 )
				temp = temp.Remove(index,END.Length); 


			temp = temp.Replace("\r\n","");
			return temp; 
		}
	}
}
