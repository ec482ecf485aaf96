using System;
using System.Xml;
using System.Security.Cryptography; 

namespace TorroVia.Licensing
{
	/// <summary>
	/// A container to hold information on a specific license.
	/// </summary>
	public class TorroViaLicense
	{
		private XmlNode _node = null;
		private TorroViaLicenseHeader _header = null;
		private TorroViaLicenseBody _body = null; 

		/// <summary>
		/// Creates a <see cref="TorroViaLicense"/> object.
		/// </summary>
		/// <param name="node">The XmlNode representing the component 
		/// that this license is valid for.</param>
		public TorroViaLicense(XmlNode node)
		{
			_node = node;
			_header = new TorroViaLicenseHeader(_node.SelectSingleNode("header"));
			_body = new TorroViaLicenseBody(_node.SelectSingleNode("body"));
		}

		/// <summary>
		/// Gets the header portion of a license.
		/// </summary>
		public TorroViaLicenseHeader Header
		{
			get { return _header; }
		}

		/// <summary>
		/// Gets the body portion of a license.
		/// </summary>
		public TorroViaLicenseBody Body
		{
			get { return _body; }
		}

		/// <summary>
		/// Determines whether or not a license supports a specified
		/// component.
		/// </summary>
		/// <param name="componentname">The full name of the 
		/// component to determine support for.</param>
		/// <returns>True if the license supports the component, false otherwise.</returns>
		public bool SupportsComponent(string componentname)
		{	
			if( Header.Components == null )
				return false;

			foreach(string comp in Header.Components)
			{
				if(comp.Equals(componentname))
					return true;
			}
			return false;
		}
	}
}
