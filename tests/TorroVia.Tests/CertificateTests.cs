/*
 * Checks certificate parsing, store lookup and SSL policy checks against certificates made for the
 * test. CertificateStoreFixture builds the certificates and files once, then places the CA in Root
 * and the server and client certificates in My under a temporary HOME. CertificateTests reads them
 * back as base64 through the fixture, parsing them with Certificate.FromString, listing and
 * finding them through CertificateStore, and judging them with SSLPolicy.
 */
using System;
using System.Collections;
using System.IO;
using TorroVia.Security.Certificates;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// Under a temporary HOME: the test CA in Root, a server and a client certificate it signed in
	/// My; besides them a self-signed, an expired and a damaged certificate.
	/// </summary>
	public class CertificateStoreFixture : TestCertificates
	{
		public CertificateStoreFixture()
		{
			MakeServer("server", 0x1A2B3C);
			MakeClient("client");
			Make("selfsigned", "/CN=TorroVia Self", null, null);
			Make("expired", "/CN=localhost", "ca", null, 0, "20000101000000Z", "20010101000000Z");
			byte[] der = File.ReadAllBytes(Path.Combine(Folder, "server.cer"));
			// Flipping the lowest bit of the last byte still leaves a certificate that FromString
			// parses, but every check in PolicyChecks then comes out false.
			der[der.Length - 1] ^= 1;
			File.WriteAllBytes(Path.Combine(Folder, "damaged.cer"), der);
			UseHome();
			AddToStore("Root", "ca");
			AddToStore("My", "server");
			AddToStore("My", "client");
		}
	}

	/// <summary>
	/// xUnit runs tests sharing this collection name one after another, so tests using the same
	/// stores do not run at the same time.
	/// </summary>
	[Collection("CertificateStores")]
	public class CertificateTests : IClassFixture<CertificateStoreFixture>
	{
		CertificateStoreFixture _certs;

		public CertificateTests(CertificateStoreFixture certs)
		{
			_certs = certs;
		}

		[Fact]
		public void FromStringGivesTheFieldsAndToStringTheSameBase64()
		{
			string data = _certs.Base64("server");
			Certificate cert = Certificate.FromString(data);
			Assert.Equal("localhost", cert.Subject);
			Assert.Equal("TorroVia Test CA", cert.Issuer);
			Assert.Equal("server@example.org", cert.SubjectEmail);
			// The serial number comes back as uppercase hex, and the dates are compared in UTC so
			// the local time zone does not matter.
			Assert.Equal("1A2B3C", cert.SerialNumber);
			Assert.Equal(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), cert.IssuedDate.ToUniversalTime());
			Assert.Equal(new DateTime(2049, 12, 31, 23, 59, 59, DateTimeKind.Utc), cert.ExpirationDate.ToUniversalTime());
			Assert.Equal(3u, cert.Version);
			Assert.Equal(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment, cert.KeyUsage);
			// ToString gives back exactly the base64 that was parsed, and so does a clone.
			Assert.Equal(data, cert.ToString());
			Assert.Equal(data, cert.Clone().ToString());
		}

		[Fact]
		public void VersionOneCertificateWithoutExtensionsAndBytesThatAreNoCertificate()
		{
			Certificate cert = Certificate.FromString(_certs.Base64("selfsigned"));
			Assert.Equal("TorroVia Self", cert.Issuer);
			Assert.Equal("", cert.SubjectEmail);
			Assert.Equal(1u, cert.Version);
			Assert.Equal(KeyUsage.None, cert.KeyUsage);
			// 30 03 02 01 01 is a well-formed SEQUENCE holding one INTEGER but no certificate;
			// FromString gives null instead of throwing.
			Assert.Null(Certificate.FromString(Convert.ToBase64String(new byte[] { 0x30, 3, 2, 1, 1 })));
		}

		[Fact]
		public void StoreListsAndFindsItsCertificates()
		{
			CertificateStore store = new CertificateStore(CertificateStoreLocation.CurrentUser, CertificateStoreNames.My);
			ArrayList subjects = new ArrayList();
			foreach( Certificate cert in store )
			{
				subjects.Add(cert.Subject);
			}
			// ArrayList.Sort uses the culture-aware default comparer, which puts "localhost"
			// before "TorroVia Client"; an ordinal sort would put the capital T first.
			subjects.Sort();
			Assert.Equal(new object[] { "localhost", "TorroVia Client" }, subjects.ToArray());
			// The email lookup ignores case, and an address with no certificate gives null.
			Assert.Equal("TorroVia Client", store.FindEmailCertificate("Client@Example.org").Subject);
			Assert.Null(store.FindEmailCertificate("stranger@example.org"));
			// Issuer and serial also match regardless of case; a serial one higher or a different
			// issuer finds nothing.
			Assert.Equal(_certs.Base64("server"), store.FindCertificate("torrovia test ca", "1a2b3c").ToString());
			Assert.Null(store.FindCertificate("TorroVia Test CA", "1A2B3D"));
			Assert.Null(store.FindCertificate("Stranger CA", "1A2B3C"));
			Assert.Empty(new CertificateStore(CertificateStoreNames.AddressBook));
		}

		[Theory]
		[InlineData("server", 2u, "localhost", true, true, true, true)]
		[InlineData("server", 2u, "otherhost", true, true, true, false)]
		[InlineData("client", 1u, "otherhost", true, true, true, true)]
		[InlineData("selfsigned", 2u, "TorroVia Self", true, false, true, true)]
		[InlineData("expired", 2u, "localhost", true, true, false, true)]
		[InlineData("damaged", 2u, "localhost", false, false, false, false)]
		public void PolicyChecks(string name, uint authtype, string host, bool signature, bool root, bool time, bool match)
		{
			// authtype 1 is the value SSLCertificateType.ClientAuth names; with it the client row
			// matches any host, while with 2 the server certificate matches only "localhost".
			SSLPolicy policy = new SSLPolicy(Certificate.FromString(_certs.Base64(name)), authtype);
			Assert.Equal(signature, policy.IsSignatureValid);
			Assert.Equal(root, policy.IsRootCertificateAuthorityKnown);
			Assert.Equal(time, policy.IsTimeValid);
			Assert.Equal(match, policy.MatchCommonName(host));
		}
	}
}
