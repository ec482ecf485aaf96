/*
 * Tests licence packets and the licence provider. LicensePacketTests builds base64 XML packets
 * with Packet and parses them directly with TorroViaLicensePacket. The provider tests create
 * LicensedComponent or ProductComponent, whose constructors ask LicenseManager for a licence,
 * inside a separate AppDomain. A LicenseDomain creates a LicenseRun there, which prepares the
 * registry licence key, sets a SavedKeyContext handing out a chosen saved key, and returns the
 * outcome together with the registry value left for the product. Open must run before Run and
 * Close after, as LicenseDomain arranges.
 */
using System;
using System.ComponentModel;
using System.Security;
using Microsoft.Win32;
using TorroVia.Licensing;
using Xunit;

namespace TorroVia.Tests
{
	public class LicensePacketTests
	{
		/// <summary>
		/// A component name used wherever a licence should name some other component than the one
		/// under test.
		/// </summary>
		internal const string Tcp = "TorroVia.Net.Tcp";

		/// <summary>A base64 packet of one licence; components is a comma list, extra goes after the licence.</summary>
		internal static string Packet(string version, TorroViaLicenseType type, string product, string components, DateTime expiry, string extra)
		{
			// The commas in components become element boundaries, so "A,B" gives two component
			// elements; extra lands after </license> inside the packet, where the <x> and <y>
			// elements go. Only the date part of expiry is written, with a fixed time of 12:00
			// UTC.
			string xml = "<licensepacket><license><header><version>" + version + "</version><type>" + (int)type
				+ "</type><productname>" + product + "</productname><dateissued>2020-05-01T00:00:00Z</dateissued><components><component>"
				+ components.Replace(",", "</component><component>") + "</component></components></header><body><serialnumber>SN-7</serialnumber>"
				+ "<customername>Ann</customername><company>Acme</company><timetolive>30</timetolive><expirationdate>"
				+ expiry.ToString("yyyy-MM-dd") + "T12:00:00Z</expirationdate></body></license>" + extra + "</licensepacket>";
			// ASCII bytes, so text passed in must stay within ASCII to survive the round trip.
			return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(xml));
		}

		[Fact]
		public void PacketBetweenSeparatorsGivesHeaderBodyAndComponents()
		{
			string b64 = Packet("2.0", TorroViaLicenseType.Beta, "Net 2", Tcp + ",TorroVia.Net.Udp", new DateTime(2031, 3, 4), "");
			// The base64 is split over two lines between the separator lines, so the parser must
			// join the lines before decoding.
			string text = "--------------------Begin License--------------------\r\n" + b64.Substring(0, 40) + "\r\n" + b64.Substring(40)
				+ "\r\n---------------------End License---------------------\r\n";
			// With no key and false, the unsigned packet is accepted and Valid is true.
			TorroViaLicensePacket packet = new TorroViaLicensePacket(text, null, false);

			Assert.True(packet.Valid);
			Assert.Equal(1, packet.Licenses.Count);
			TorroViaLicense license = packet.Licenses[0];
			Assert.Equal("2.0", license.Header.Version);
			Assert.Equal(TorroViaLicenseType.Beta, license.Header.Type);
			Assert.Equal("Net 2", license.Header.ProductName);
			Assert.Equal(new DateTime(2020, 5, 1), license.Header.DateIssued);
			Assert.Equal(new string[] { Tcp, "TorroVia.Net.Udp" }, license.Header.Components);
			Assert.True(license.SupportsComponent(Tcp));
			// Only the full component name matches; the short name "Tcp" does not.
			Assert.False(license.SupportsComponent("Tcp"));
			Assert.Equal("SN-7", license.Body.SerialNumber);
			Assert.Equal("Ann", license.Body.CustomerName);
			Assert.Equal("Acme", license.Body.Company);
			Assert.Equal(30, license.Body.TimeToLive);
			// The 12:00 time written by Packet does not show up in ExpirationDate.
			Assert.Equal(new DateTime(2031, 3, 4), license.Body.ExpirationDate);
		}

		[Theory]
		[InlineData("TorroVia.NET Mail 1.x", 2, "TorroVia.Mail.Pop.PopClient")]
		[InlineData("Ftp.NET v1.0", 1, "TorroVia.Ftp.FtpClient")]
		[InlineData("TorroVia.NET Snmp 1.x", 7, "TorroVia.Snmp.Manager.SnmpManager")]
		[InlineData("Secure Mail for .NET v1.x", 4, "TorroVia.Mail.SMime.MailEncryptor")]
		[InlineData("TorroVia.NET Enterprise Mail 1.x", 6, "TorroVia.Mail.Pop.PopClient")]
		[InlineData("Other 1.x", 0, Tcp)]
		public void Version10TakesComponentsFromProductNameOnly(string product, int count, string component)
		{
			// For version 1.0 the components follow from the product name alone; the Tcp listed in
			// the packet is ignored, and an unknown product may leave Components null, which is
			// mapped to an empty array.
			TorroViaLicense license = new TorroViaLicensePacket(Packet("1.0", TorroViaLicenseType.Full, product, Tcp, DateTime.Today, ""), null, false).Licenses[0];
			string[] components = license.Header.Components == null ? new string[0] : license.Header.Components;

			Assert.Equal(count, components.Length);
			Assert.DoesNotContain(null, components);
			Assert.Equal(count > 0, license.SupportsComponent(component));
			Assert.False(license.SupportsComponent(Tcp));
		}

		[Fact]
		public void ValidatedPacketNeedsASignatureThatThePlaceholderKeyNeverVerifies()
		{
			// The key is made from the same text as Key.PublicKey, read as base64 and turned into
			// a string with the default encoding.
			string key = System.Text.Encoding.Default.GetString(Convert.FromBase64String("PublicKeyPlaceholder"));
			// Forty zero bytes as a signature inside an <x> element.
			string signature = "<x>" + Convert.ToBase64String(new byte[40]) + "</x>";

			// Without an <x> element the checked constructor reports the packet invalid; with one
			// it throws XmlSyntaxException instead of returning.
			Assert.False(new TorroViaLicensePacket(Packet("2.0", TorroViaLicenseType.Full, "P", Tcp, DateTime.Today, ""), key).Valid);
			Assert.Throws<XmlSyntaxException>(() => new TorroViaLicensePacket(Packet("2.0", TorroViaLicenseType.Full, "P", Tcp, DateTime.Today, signature), key));
		}
	}

	/// <summary>A component that asks for its licence the way components do, in its constructor.</summary>
	[LicenseProvider(typeof(TorroViaLicenseProvider))]
	public class LicensedComponent
	{
		public License License;

		public LicensedComponent()
		{
			// LicenseManager.Validate asks the provider named by the class's LicenseProvider
			// attribute and throws LicenseException when it refuses.
			License = LicenseManager.Validate(GetType(), this);
		}
	}

	/// <summary>A provider for one product, the way a product's provider names what it reads from the registry.</summary>
	public class ProductLicenseProvider : TorroViaLicenseProvider
	{
		public ProductLicenseProvider()
		{
			// Adds the product name this provider looks for in the registry; LicenseDomain.Run
			// stores values under the same name.
			_productnames.Add("Product 2");
		}
	}

	/// <summary>
	/// The inherited constructor calls GetType(), which gives ProductComponent here, so this
	/// class's attribute picks ProductLicenseProvider.
	/// </summary>
	[LicenseProvider(typeof(ProductLicenseProvider))]
	public class ProductComponent : LicensedComponent
	{
	}

	/// <summary>A run-time licence context that hands out one saved key.</summary>
	public class SavedKeyContext : LicenseContext
	{
		private string _key;

		public SavedKeyContext(string key)
		{
			_key = key;
		}

		public override string GetSavedLicenseKey(Type type, System.Reflection.Assembly resourceAssembly)
		{
			// The same key is given whatever type or assembly asks.
			return _key;
		}
	}

	/// <summary>
	/// Runs LicenseManager in a fresh AppDomain: there is no entry assembly and no Visual Studio
	/// assembly, so the provider shows no message box. The licence key is opened by the provider's
	/// own path and closed after each use (Mono caches keys per path and drops the cache when one
	/// closes); what was created is removed on Close.
	/// </summary>
	public class LicenseRun : MarshalByRefObject
	{
		private const string Licenses = "Software\\TorroVia\\Licenses\\";
		private string _created = null;

		/// <summary>
		/// Walks from the parent key to the child and remembers the first one missing, so Close
		/// deletes only what this run created; the break is there because anything below a missing
		/// key is missing too.
		/// </summary>
		public void Open()
		{
			foreach( string name in new string[] { "Software\\TorroVia", Licenses } )
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(name);
				if( key == null )
				{
					_created = name;
					break;
				}
				key.Close();
			}
			// Creates the whole path at once and closes it straight away.
			Registry.LocalMachine.CreateSubKey(Licenses).Close();
		}

		/// <summary>Stores stored (unless null) under product, creates the component; gives the outcome
		/// and the value under product afterwards, which it then deletes.</summary>
		public string[] Run(string component, string saved, string product, string stored)
		{
			// Opened writable so the value can be set; with stored null nothing is written and the
			// provider finds no value.
			RegistryKey reg = Registry.LocalMachine.OpenSubKey(Licenses, true);
			if( stored != null )
			{
				reg.SetValue(product, stored);
			}
			reg.Close();
			string[] result = new string[2];
			try
			{
				// The context is set in this AppDomain, the one whose LicenseManager the component
				// will ask.
				LicenseManager.CurrentContext = new SavedKeyContext(saved);
				// A non-null License counts as granted; the name is assembly-qualified so
				// Type.GetType finds the test type from this domain.
				result[0] = ((LicensedComponent)Activator.CreateInstance(Type.GetType(component))).License != null ? "granted" : "null";
			}
			catch( System.Reflection.TargetInvocationException e )
			{
				// Activator wraps constructor exceptions in TargetInvocationException; a
				// LicenseException means refused, and anything else is reported by its type name,
				// such as XmlSyntaxException.
				result[0] = e.InnerException is LicenseException ? "refused" : e.InnerException.GetType().Name;
			}
			finally
			{
				reg = Registry.LocalMachine.OpenSubKey(Licenses, true);
				// Read after the component ran, so it shows anything the provider wrote, or null
				// when no value exists; DeleteValue with false does not throw when there is none.
				result[1] = (string)reg.GetValue(product);
				reg.DeleteValue(product, false);
				reg.Close();
			}
			return result;
		}

		public void Close()
		{
			if( _created != null )
			{
				Registry.LocalMachine.DeleteSubKeyTree(_created);
			}
		}
	}

	/// <summary>One fresh AppDomain for the provider tests, unloaded after them.</summary>
	public class LicenseDomain : IDisposable
	{
		/// <summary>
		/// Passing the current setup information lets the new domain find the test assembly.
		/// </summary>
		private AppDomain _domain = AppDomain.CreateDomain("licensing", null, AppDomain.CurrentDomain.SetupInformation);
		private LicenseRun _run;

		public LicenseDomain()
		{
			// LicenseRun derives from MarshalByRefObject, so this gives a proxy and every call
			// runs in the other domain.
			_run = (LicenseRun)_domain.CreateInstanceAndUnwrap(typeof(LicenseRun).Assembly.FullName, typeof(LicenseRun).FullName);
			_run.Open();
		}

		public string[] Run(Type component, string saved, string stored)
		{
			return _run.Run(component.AssemblyQualifiedName, saved, "Product 2", stored);
		}

		public void Dispose()
		{
			// Close has to come before Unload, since the proxy stops working once its domain is
			// gone.
			_run.Close();
			AppDomain.Unload(_domain);
		}
	}

	/// <summary>
	/// Tests in the "Registry" collection run one at a time, so they do not change the same licence
	/// key at once.
	/// </summary>
	[Collection("Registry")]
	public class LicenseProviderTests : IClassFixture<LicenseDomain>
	{
		private LicenseDomain _domain;

		public LicenseProviderTests(LicenseDomain domain)
		{
			_domain = domain;
		}

		private string[] Run(Type component, string saved, string stored)
		{
			return _domain.Run(component, saved, stored);
		}

		[Theory]
		[InlineData(TorroViaLicenseType.Full, 0, true, "granted")]
		[InlineData(TorroViaLicenseType.Full, 0, false, "refused")]
		[InlineData(TorroViaLicenseType.Trial, 1, true, "granted")]
		[InlineData(TorroViaLicenseType.Trial, 40, true, "refused")]
		[InlineData(TorroViaLicenseType.Beta, -10, true, "granted")]
		[InlineData(TorroViaLicenseType.Beta, 1, true, "refused")]
		public void SavedKeyAtRunTimeFollowsTheTypeRules(TorroViaLicenseType type, int daysAgo, bool forThisComponent, string outcome)
		{
			DateTime date = DateTime.UtcNow.Date.AddDays(-daysAgo);
			// A trial carries its start in <y> as an RFC 1123 date; with the packet's timetolive
			// of 30, a start 1 day back is granted and 40 days back refused. A beta is granted
			// while the date lies ahead (10 days) and refused once it has passed.
			string y = type == TorroViaLicenseType.Trial ? "<y>" + date.ToString("R") + "</y>" : "";
			// When the licence is not meant for this component it names only the Tcp component,
			// which makes even a full licence fail.
			string component = forThisComponent ? typeof(LicensedComponent).FullName : LicensePacketTests.Tcp;
			string saved = LicensePacketTests.Packet("2.0", type, "Product 2", component, date, y);

			Assert.Equal(outcome, Run(typeof(LicensedComponent), saved, null)[0]);
		}

		[Fact]
		public void RegistryLicencesAreReadByProductNameAndTheUnsignedRefused()
		{
			string component = typeof(ProductComponent).FullName;
			string unsigned = LicensePacketTests.Packet("2.0", TorroViaLicenseType.Full, "Product 2", component, DateTime.Today, "");
			string signed = LicensePacketTests.Packet("2.0", TorroViaLicenseType.Full, "Product 2", component, DateTime.Today, "<x>AAAA</x>");

			// With no saved key the product provider falls back to the registry value for "Product
			// 2"; a missing value and an unsigned one are both refused.
			Assert.Equal("refused", Run(typeof(ProductComponent), null, null)[0]);
			Assert.Equal("refused", Run(typeof(ProductComponent), null, unsigned)[0]);
			// A signed value makes the XmlSyntaxException escape the component's constructor,
			// which Run reports by type name.
			Assert.Equal("XmlSyntaxException", Run(typeof(ProductComponent), null, signed)[0]);
		}

		[Fact]
		public void TrialWithoutStartIsGrantedAndStoredWithTodayUnderItsProductName()
		{
			string saved = LicensePacketTests.Packet("2.0", TorroViaLicenseType.Trial, "Product 2", typeof(LicensedComponent).FullName, DateTime.Today, "");

			string[] result = Run(typeof(LicensedComponent), saved, null);
			Assert.Equal("granted", result[0]);
			// With no <y> the trial is granted, and the value the provider left under the product
			// name carries today's UTC date in "R" form as Y.
			Assert.Equal(DateTime.UtcNow.Date.ToString("R"), new TorroViaLicensePacket(result[1], null, false).Y);
		}
	}
}
