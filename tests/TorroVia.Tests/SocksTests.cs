using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorroVia.Net;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// Real SOCKS servers from Debian's packages on 127.0.0.1, on free ports: danted (SOCKS4 and
	/// SOCKS5 without authentication, socks/danted.conf) and microsocks (SOCKS5 with user name and
	/// password). Started once for the collection and stopped at its end.
	/// </summary>
	public class SocksServers : IDisposable
	{
		public readonly int DantePort = Peer.FreePort();
		public readonly int MicroPort = Peer.FreePort();
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "socks-" + Guid.NewGuid().ToString("N"));
		private Process _dante;
		private Process _micro;

		public SocksServers()
		{
			Directory.CreateDirectory(_dir);
			string conf = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "socks", "danted.conf"));
			File.WriteAllText(Path.Combine(_dir, "danted.conf"), conf.Replace("port = 1080", "port = " + DantePort));
			try
			{
				_dante = Start("danted", "-f danted.conf -N 1", DantePort);
				_micro = Start("microsocks", "-i 127.0.0.1 -p " + MicroPort + " -u tester -P secret", MicroPort);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public Socks5Proxy Micro(string password)
		{
			return new Socks5Proxy("127.0.0.1", MicroPort, "tester", password);
		}

		private Process Start(string file, string args, int port)
		{
			ProcessStartInfo info = new ProcessStartInfo(file, args);
			info.UseShellExecute = false;
			info.WorkingDirectory = _dir;
			Process p = Process.Start(info);
			for (int i = 0; i < 100 && !p.HasExited; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", port).Close();
					return p;
				}
				catch (SocketException)
				{
					Thread.Sleep(50);
				}
			}
			Stop(p);
			string log = Path.Combine(_dir, "danted.log");
			throw new Exception(file + " does not listen on " + port + (File.Exists(log) ? ": " + File.ReadAllText(log) : ""));
		}

		private static void Stop(Process p)
		{
			if (p != null && !p.HasExited)
			{
				p.Kill();
				p.WaitForExit(5000);
			}
		}

		public void Dispose()
		{
			Stop(_dante);
			Stop(_micro);
			Directory.Delete(_dir, true);
		}
	}

	[CollectionDefinition("socks")]
	public class SocksCollection : ICollectionFixture<SocksServers>
	{
	}

	[Collection("socks")]
	public class SocksTests
	{
		private readonly SocksServers _servers;

		public SocksTests(SocksServers servers)
		{
			_servers = servers;
		}

		[Theory]
		[InlineData("socks4")]
		[InlineData("socks5")]
		[InlineData("socks5 user")]
		public void TcpThroughProxyReachesTheEcho(string kind)
		{
			IProxy proxy = kind == "socks4" ? new Socks4Proxy("127.0.0.1", _servers.DantePort, "")
				: kind == "socks5" ? new Socks5Proxy("127.0.0.1", _servers.DantePort, "", "")
				: (IProxy)_servers.Micro("secret");
			int port = Peer.Serve(Peer.Echo);
			using (Tcp tcp = new Tcp(proxy))
			{
				tcp.Connect("127.0.0.1", port);
				Assert.Equal(kind == "socks5 user" ? _servers.MicroPort : _servers.DantePort, ((IPEndPoint)tcp.Socket.RemoteEndPoint).Port);
				tcp.Write(Peer.Bytes("ping"));
				Assert.Equal("ping", Peer.ReadText(tcp, 4));
			}
		}

		/// <summary>
		/// A destination that speaks first: a one-connection SOCKS server sends its reply and the
		/// destination's first line in one send, and that line stays for the Tcp. A host name that
		/// only the proxy knows goes to a SOCKS5 proxy to resolve.
		/// </summary>
		[Theory]
		[InlineData(4, "127.0.0.1")]
		[InlineData(5, "127.0.0.1")]
		[InlineData(5, "proxy-only.invalid")]
		public void LineThatCameWithTheProxysReplyIsKept(int version, string host)
		{
			int port = Peer.Serve(peer =>
			{
				byte[] b = new byte[256];
				peer.Read(b, 0, b.Length);
				if (version == 5)
				{
					peer.Write(new byte[] { 5, 0 });
					peer.Read(b, 0, b.Length);
				}
				byte[] line = Peer.Bytes("220 ready\r\n");
				byte[] reply = new byte[(version == 4 ? 8 : 10) + line.Length];
				reply[0] = (byte)(version == 4 ? 0 : 5);
				reply[1] = (byte)(version == 4 ? 90 : 0);
				reply[3] = 1; // SOCKS5's address type, IPv4
				line.CopyTo(reply, reply.Length - line.Length);
				peer.Write(reply);
				peer.Read(b, 0, b.Length);
			});
			IProxy proxy = version == 4 ? (IProxy)new Socks4Proxy("127.0.0.1", port, "") : new Socks5Proxy("127.0.0.1", port, "", "");
			using (Tcp tcp = new Tcp(proxy))
			{
				tcp.Timeout = 5000;
				tcp.Connect(host, 25);
				Assert.Equal("220 ready\r\n", System.Text.Encoding.ASCII.GetString(tcp.Search(Peer.Bytes("\r\n"))));
			}
		}

		[Fact]
		public void RefusalsRaiseProxyExceptionWithTheServersCode()
		{
			int closed = Peer.FreePort();
			ProxyException e = Assert.Throws<ProxyException>(() => new Tcp(new Socks4Proxy("127.0.0.1", _servers.DantePort, "")).Connect("127.0.0.1", closed));
			Assert.Equal(0x5B, e.ErrorNumber);
			e = Assert.Throws<ProxyException>(() => new Tcp(_servers.Micro("wrong")).Connect("127.0.0.1", closed));
			Assert.Equal(2, e.ErrorNumber); // microsocks' status for a failed user name and password
		}
	}
}
