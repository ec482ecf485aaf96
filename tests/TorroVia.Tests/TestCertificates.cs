using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace TorroVia.Tests
{
	/// <summary>
	/// Makes certificates with the openssl command in a temporary folder, each as name.pem,
	/// name.cer (DER) and its key name.key: the CA "TorroVia Test CA" (made first), certificates
	/// that it signs and self-signed ones. With UseHome, HOME is a folder inside it, where
	/// AddToStore puts certificates into stores through certmgr; Dispose restores HOME.
	/// </summary>
	public class TestCertificates : IDisposable
	{
		public const string Valid = "20200101000000Z";
		public const string ValidUntil = "20491231235959Z";

		string _folder = Path.Combine(Path.GetTempPath(), "torrovia-certs-" + Guid.NewGuid().ToString("N"));
		string _home = null;
		int _serial = 0x100;

		public TestCertificates()
		{
			Directory.CreateDirectory(_folder);
			File.WriteAllText(Path.Combine(_folder, "index.txt"), "");
			File.WriteAllText(Path.Combine(_folder, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nnew_certs_dir=.\n" +
				"serial=serial\ndefault_md=sha256\npolicy=p\nunique_subject=no\n[p]\ncommonName=supplied\nemailAddress=optional\n");
			Make("ca", "/CN=TorroVia Test CA", null, "basicConstraints=critical,CA:true\nkeyUsage=critical,keyCertSign,cRLSign");
		}

		public string Folder
		{
			get{return _folder;}
		}

		/// <summary>
		/// Makes name.pem, name.cer and name.key for the subject ("/CN=.../emailAddress=..."),
		/// signed by the certificate named issuer (null: self-signed), with the extension lines
		/// (null: none, a version 1 certificate), the serial (hex; 0: the next free one) and the
		/// dates (YYYYMMDDHHMMSSZ). Returns the path of name.cer.
		/// </summary>
		public string Make(string name, string subject, string issuer, string extensions, int serial = 0, string start = Valid, string end = ValidUntil)
		{
			Run("openssl", "req -new -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout " + name + ".key -out " + name + ".csr -subj \"" + subject + "\"");
			File.WriteAllText(Path.Combine(_folder, "serial"), (serial != 0 ? serial : ++_serial).ToString("X6") + "\n");
			string args = "ca -batch -config ca.cnf -notext -in " + name + ".csr -out " + name + ".pem -startdate " + start + " -enddate " + end;
			args += issuer == null ? " -selfsign -keyfile " + name + ".key" : " -cert " + issuer + ".pem -keyfile " + issuer + ".key";
			if( extensions != null )
			{
				File.WriteAllText(Path.Combine(_folder, name + ".ext"), extensions + "\n");
				args += " -extfile " + name + ".ext";
			}
			Run("openssl", args);
			string pem = File.ReadAllText(Path.Combine(_folder, name + ".pem"));
			string cer = Path.Combine(_folder, name + ".cer");
			File.WriteAllBytes(cer, Convert.FromBase64String(Regex.Match(pem, "-----BEGIN CERTIFICATE-----(.*)-----END CERTIFICATE-----", RegexOptions.Singleline).Groups[1].Value));
			return cer;
		}

		/// <summary>
		/// The server certificate for "localhost" (e-mail server@example.org, DNS name localhost)
		/// signed by the CA.
		/// </summary>
		public string MakeServer(string name, int serial = 0)
		{
			return Make(name, "/CN=localhost/emailAddress=server@example.org", "ca",
				"subjectAltName=DNS:localhost\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth", serial);
		}

		/// <summary>
		/// A client certificate "TorroVia Client" (e-mail client@example.org) signed by the CA.
		/// </summary>
		public string MakeClient(string name, int serial = 0)
		{
			return Make(name, "/CN=TorroVia Client", "ca",
				"subjectAltName=email:client@example.org\nkeyUsage=digitalSignature\nextendedKeyUsage=clientAuth", serial);
		}

		/// <summary>
		/// The DER bytes of a certificate made here, as base64 (what Certificate.FromString takes).
		/// </summary>
		public string Base64(string name)
		{
			return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_folder, name + ".cer")));
		}

		/// <summary>
		/// Sets HOME to a new folder inside this one, so the current user's stores start empty.
		/// </summary>
		public void UseHome()
		{
			if( _home == null )
			{
				_home = Environment.GetEnvironmentVariable("HOME") ?? "";
			}
			string home = Path.Combine(_folder, "home");
			Directory.CreateDirectory(home);
			Environment.SetEnvironmentVariable("HOME", home);
		}

		/// <summary>
		/// Adds a certificate made here to the current user's store ("My", "Root", "CA") with certmgr.
		/// </summary>
		public void AddToStore(string store, string name)
		{
			Run("certmgr", "-add -c " + store + " " + name + ".cer");
		}

		void Run(string program, string args)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, args);
			start.WorkingDirectory = _folder;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using( Process p = Process.Start(start) )
			{
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				if( p.ExitCode != 0 )
				{
					throw new InvalidOperationException(program + " " + args + ": " + output);
				}
			}
		}

		public void Dispose()
		{
			if( _home != null )
			{
				Environment.SetEnvironmentVariable("HOME", _home);
			}
			Directory.Delete(_folder, true);
		}
	}
}
