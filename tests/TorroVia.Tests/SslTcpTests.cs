/*
 * Drives TorroVia's Tcp as both SSL client and SSL server over loopback. The Certificates fixture
 * makes the CA and leaf certificates once for the class. Client and Server build configured Tcp
 * objects and record them in _open so Dispose can close their sockets. Open runs the server's
 * handshake on its own thread while the client connects through a Relay, which forwards both ways,
 * records every byte and can split chunks. The tests then check data flow, closing, certificate
 * checks and client authentication. The collection keeps these tests from running alongside others
 * that use the process-wide HOME.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorroVia.Net;
using TorroVia.Security;
using TorroVia.Security.Certificates;
using Xunit;

namespace TorroVia.Tests
{
	using Encoding = System.Text.Encoding;

	/// <summary>
	/// SSL client and server: two Tcp peers on 127.0.0.1 over the Schannel stand-in,
	/// with the CA in the Root store of a temporary HOME.
	/// </summary>
	[Collection("CertificateStores")]
	public class SslTcpTests : IClassFixture<SslTcpTests.Certificates>, IDisposable
	{
		/// <summary>
		/// The CA in Root; "ip" for 127.0.0.1 and "localhost" signed by it, a client certificate,
		/// and "stray" for 127.0.0.1 that no known CA signed.
		/// </summary>
		public class Certificates : TestCertificates
		{
			public Certificates()
			{
				// HOME is switched before AddToStore so that certmgr puts the CA into the
				// temporary user's Root store.
				UseHome();
				AddToStore("Root", "ca");
				Make("ip", "/CN=127.0.0.1", "ca", "extendedKeyUsage=serverAuth");
				MakeServer("localhost");
				MakeClient("client");
				// A null issuer makes it self-signed, so no CA in Root vouches for it.
				Make("stray", "/CN=127.0.0.1", null, "extendedKeyUsage=serverAuth,clientAuth");
			}
		}

		Certificates _certs;
		/// <summary>
		/// Every Tcp that Client makes, including servers, goes here so Dispose can close whatever
		/// a test left open.
		/// </summary>
		ArrayList _open = new ArrayList();
		/// <summary>
		/// Open replaces this each time; tests read the last relay's Wire.
		/// </summary>
		Relay _relay;

		public SslTcpTests(Certificates certs)
		{
			_certs = certs;
		}

		public void Dispose()
		{
			foreach( Tcp tcp in _open )
			{
				if( tcp.Socket != null )
				{
					tcp.Socket.Close();
				}
			}
		}

		[Fact]
		public void ClientAndServerExchangeEncryptedRecordsAndClose()
		{
			Tcp server = Server("ip", false), client = Client();
			// Null means the server's handshake threw nothing.
			Assert.Null(Open(client, server, false));
			server.Write(Ascii("first "));
			server.Write(Ascii("line\r\nrest"));
			// The line spans two writes; Search joins them through the token and leaves "rest"
			// buffered for Read.
			Assert.Equal("first line\r\n", Encoding.ASCII.GetString(client.Search(Ascii("\r\n"))));
			Assert.Equal("rest", Read(client));
			client.Write(Ascii("answer"));
			Assert.Equal("answer", Read(server));
			client.Close();
			// Once the client has closed, the server's Read returns 0 bytes, giving "".
			Assert.Equal("", Read(server));
			string wire;
			// The relay threads may still be appending to Wire.
			lock( _relay.Wire )
			{
				// ISO-8859-1 maps each byte to one char, so any raw bytes decode and can be
				// searched as text.
				wire = Encoding.GetEncoding("iso-8859-1").GetString(_relay.Wire.ToArray());
			}
			// The certificate's subject is expected in the recorded bytes, while the application
			// text must not appear there.
			Assert.Contains("127.0.0.1", wire);
			Assert.DoesNotContain("first", wire);
			Assert.DoesNotContain("answer", wire);
		}

		[Fact]
		public void PeersShutdownEndsTheStreamAfterWhatCameBeforeIt()
		{
			Tcp server = Server("ip", false), client = Client();
			Assert.Null(Open(client, server, false));
			server.Write(Ascii("BYE\r\n"));
			server.Close();
			Assert.Equal("BYE\r\n", Encoding.ASCII.GetString(client.Search(Ascii("\r\n"))));
			// The data written before Close arrives first; only then does Read return 0.
			Assert.Equal("", Read(client));
		}

		[Fact]
		public void WriteLargerThanOneRecordArrivesWhole()
		{
			Tcp server = Server("ip", false), client = Client();
			Assert.Null(Open(client, server, false));
			// This is larger than TLS's 16384-byte record limit, so the write spans several
			// records.
			byte[] data = new byte[100000];
			new Random(1).NextBytes(data);
			Exception error = null;
			// Writing on another thread lets this thread read at the same time; otherwise a large
			// write could block once the socket buffers fill.
			Thread writer = new Thread(() =>
			{
				try
				{
					client.Write(data);
				}
				catch( Exception e )
				{
					error = e;
				}
			});
			writer.Start();
			MemoryStream got = new MemoryStream();
			byte[] buffer = new byte[8192];
			int n;
			while( got.Length < data.Length && (n = server.Read(buffer, 0, buffer.Length)) > 0 )
			{
				got.Write(buffer, 0, n);
			}
			// The 10 s bound turns a stuck writer into a failure instead of a hang.
			Assert.True(writer.Join(10000));
			Assert.Null(error);
			Assert.Equal(data, got.ToArray());
		}

		[Fact]
		public void RecordsSplitAcrossReadsOrArrivingWithTheHandshakeArePutTogether()
		{
			Tcp server = Server("ip", false), client = Client();
			// With split, the relay delivers each chunk in two halves 200 ms apart, and the server
			// writes two records straight after its handshake.
			Assert.Null(Open(client, server, true));
			Assert.Equal("early records", Read(client));
			client.Write(Ascii("one record in two halves"));
			Assert.Equal("one record in two halves", Read(server));
		}

		[Theory]
		[InlineData("localhost")]
		[InlineData("stray")]
		public void ServerCertificateFailingItsCheckStopsConnectUnlessVerifySetsVerified(string certificate)
		{
			// Without a handler the check fails and Connect throws; Open closes the client and
			// rethrows.
			Assert.Throws<ApplicationException>(() => Open(Client(), Server(certificate, false), false));
			Tcp client = Client();
			bool seen = true;
			// The handler keeps the Verified value it received and then overrides it to true.
			client.CertificateVerify += (sender, e) => { seen = e.Verified; e.Verified = true; };
			Assert.Null(Open(client, Server(certificate, false), false));
			Assert.False(seen);
		}

		[Fact]
		public void ServerWithClientAuthenticationAsksForAndChecksTheClientCertificate()
		{
			Tcp server = Server("ip", true), client = Client();
			int asked = 0;
			// It counts the requests and answers with the CA-signed client certificate as base64
			// DER.
			client.CertificateRequest += (sender, e) => { asked++; e.Certificate = Certificate.FromString(_certs.Base64("client")); };
			Assert.Null(Open(client, server, false));
			Assert.Equal(1, asked);
			client.Write(Ascii("signed in"));
			Assert.Equal("signed in", Read(server));

			// With no handler the client sends no certificate, so the client's own Connect throws.
			Assert.Throws<ApplicationException>(() => Open(Client(), Server("ip", true), false));

			client = Client();
			client.CertificateRequest += (sender, e) => { e.Certificate = Certificate.FromString(_certs.Base64("stray")); };
			// Here the client connects, but the server rejects the unsigned certificate and Open
			// returns its exception.
			Assert.IsType<ApplicationException>(Open(client, Server("ip", true), false));
		}

		[Fact]
		public void PeerThatClosesDuringTheHandshakeFailsItInsteadOfHanging()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new TcpClient("127.0.0.1", port).Close();
			Tcp server = Server("ip", false);
			// The first client closed at once, so the server's handshake on that socket must fail
			// within 10 s.
			Assert.True(ThrowsWithin(() => server.Socket = listener.AcceptSocket()));
			// This peer takes the client's opening token, then closes.
			Thread peer = new Thread(() => { using( Socket s = listener.AcceptSocket() ) { s.Receive(new byte[256]); } });
			peer.Start();
			Assert.True(ThrowsWithin(() => Client().Connect("127.0.0.1", port)));
			listener.Stop();
		}

		static bool ThrowsWithin(ThreadStart start)
		{
			bool threw = false;
			Thread thread = new Thread(() =>
			{
				try
				{
					start();
				}
				catch( Exception )
				{
					threw = true;
				}
			});
			// A background thread left running after the Join times out does not keep the test
			// process alive.
			thread.IsBackground = true;
			thread.Start();
			// Returns false if the call did not finish within 10 s or finished without throwing.
			return thread.Join(10000) && threw;
		}

		Tcp Server(string certificate, bool clientauthentication)
		{
			// A server is a Client with a certificate, so it shares the protocol, timeout and
			// tracking.
			Tcp tcp = Client();
			tcp.Certificate = Certificate.FromString(_certs.Base64(certificate));
			tcp.ClientAuthentication = clientauthentication;
			return tcp;
		}

		Tcp Client()
		{
			Tcp tcp = new Tcp();
			tcp.SecureProtocol = SecureProtocol.Auto;
			tcp.Timeout = 10000;
			_open.Add(tcp);
			return tcp;
		}

		/// <summary>
		/// The server takes an accepted socket while the client connects to 127.0.0.1 through a
		/// relay; returns what the server's handshake threw. A client that fails closes, so that
		/// the waiting server ends. With split, the server writes two records at once after its
		/// handshake.
		/// </summary>
		Exception Open(Tcp client, Tcp server, bool split)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			_relay = new Relay(((IPEndPoint)listener.LocalEndpoint).Port, split);
			Exception error = null;
			Thread thread = new Thread(() =>
			{
				try
				{
					// Assigning Socket runs the server's handshake, so it needs its own thread
					// while the client handshakes on the calling thread.
					server.Socket = listener.AcceptSocket();
					if( split )
					{
						server.Write(Ascii("early "));
						server.Write(Ascii("records"));
					}
				}
				catch( Exception e )
				{
					error = e;
				}
			});
			thread.Start();
			try
			{
				client.Connect("127.0.0.1", _relay.Port);
			}
			catch
			{
				// Closing the client ends the server's pending handshake read, so the Join below
				// returns.
				client.Close();
				throw;
			}
			finally
			{
				// The server thread is waited for even when Connect threw, so it cannot outlive
				// this test.
				Assert.True(thread.Join(20000));
				listener.Stop();
			}
			return error;
		}

		static byte[] Ascii(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		static string Read(Tcp tcp)
		{
			byte[] buffer = new byte[256];
			return Encoding.ASCII.GetString(buffer, 0, tcp.Read(buffer, 0, buffer.Length));
		}

		/// <summary>
		/// Forwards one connection both ways and records what crosses; with split, every chunk is
		/// sent in two halves a moment apart, the second with what arrived meanwhile. It ends when
		/// either side closes or stays idle.
		/// </summary>
		class Relay
		{
			internal MemoryStream Wire = new MemoryStream();
			internal int Port;

			internal Relay(int target, bool split)
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				Port = ((IPEndPoint)listener.LocalEndpoint).Port;
				Thread thread = new Thread(() =>
				{
					// The listener stops once the first connection arrives, so each relay carries
					// only one connection.
					using( Socket a = listener.AcceptSocket() )
					using( Socket b = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) )
					{
						listener.Stop();
						b.Connect(IPAddress.Loopback, target);
						// A side that stays idle for 20 s makes Receive throw, and the catch ends
						// that pump quietly.
						a.ReceiveTimeout = b.ReceiveTimeout = 20000;
						Thread back = new Thread(() => Pump(b, a, split));
						back.Start();
						Pump(a, b, split);
						back.Join();
					}
				});
				thread.IsBackground = true;
				thread.Start();
			}

			void Pump(Socket from, Socket to, bool split)
			{
				byte[] buffer = new byte[65536];
				int n;
				try
				{
					// At most 8192 bytes arrive at a time into a 65536-byte buffer, which leaves
					// room for what is appended later.
					while( (n = from.Receive(buffer, 0, 8192, SocketFlags.None)) > 0 )
					{
						// For example, n = 1000 sends 500 bytes; if 300 more arrive during the
						// pause, n becomes 1300 and the remaining 800 follow.
						int half = split ? n / 2 : n;
						to.Send(buffer, 0, half, SocketFlags.None);
						if( split )
						{
							Thread.Sleep(200);
						}
						if( from.Available > 0 )
						{
							// Min caps the append at the free space, buffer.Length - n.
							n += from.Receive(buffer, n, Math.Min(from.Available, buffer.Length - n), SocketFlags.None);
						}
						to.Send(buffer, half, n - half, SocketFlags.None);
						lock( Wire )
						{
							Wire.Write(buffer, 0, n);
						}
					}
					// Passes end-of-stream on, so the far side reads 0 while the other direction
					// keeps running.
					to.Shutdown(SocketShutdown.Send);
				}
				catch( Exception )
				{
				}
			}
		}
	}
}
