/*
 * Peer serves one loopback connection on a background thread and returns its port. The TcpTests
 * connect a TorroVia Tcp to it to check echoing, binding to a local port, Search across reads, end
 * of stream and the read timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TorroVia.Net;
using Xunit;

namespace TorroVia.Tests
{
	/// <summary>
	/// The far end of a test: one connection on 127.0.0.1, accepted within 5 s and wrapped in a Tcp.
	/// </summary>
	internal static class Peer
	{
		public static int Serve(Action<Tcp> serve)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			// The listener is listening before the port is returned, so the test's Connect cannot
			// come too early.
			listener.Start();
			Thread thread = new Thread(() =>
			{
				try
				{
					// 5,000,000 µs is 5 s; if no client comes in that time, the thread stops the
					// listener without accepting.
					if (listener.Server.Poll(5000000, SelectMode.SelectRead))
					{
						using (Tcp peer = new Tcp(listener.AcceptSocket()))
						{
							peer.Timeout = 5000;
							serve(peer);
						}
					}
				}
				catch (Exception)
				{
					// The test's own asserts tell; an exception left on this thread ends the host.
				}
				finally
				{
					listener.Stop();
				}
			});
			thread.IsBackground = true;
			thread.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		public static void Echo(Tcp peer)
		{
			byte[] b = new byte[256];
			int n;
			// Echoes until the client closes and Read gives 0.
			while ((n = peer.Read(b, 0, b.Length)) > 0)
			{
				peer.Write(b, 0, n);
			}
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port; the listener is stopped so the caller can
			// use that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static byte[] Bytes(string s)
		{
			return System.Text.Encoding.ASCII.GetBytes(s);
		}

		/// <summary>Reads until count bytes came, or the peer closed.</summary>
		public static string ReadText(Tcp tcp, int count)
		{
			byte[] b = new byte[count];
			// n starts at 1 so that the loop runs the first time.
			int got = 0, n = 1;
			while (got < count && n > 0)
			{
				n = tcp.Read(b, got, count - got);
				// Max keeps a negative Read result from lowering got.
				got += Math.Max(n, 0);
			}
			return System.Text.Encoding.ASCII.GetString(b, 0, got);
		}
	}

	public class TcpTests
	{
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ConnectWriteAndReadBackThroughEcho(bool bind)
		{
			int port = Peer.Serve(Peer.Echo);
			int local = Peer.FreePort();
			using (Tcp tcp = bind ? new Tcp(new IPEndPoint(IPAddress.Loopback, local)) : new Tcp())
			{
				tcp.Connect("127.0.0.1", port);
				tcp.Write(Peer.Bytes("ping"));
				Assert.Equal("ping", Peer.ReadText(tcp, 4));
				// The local port equals the chosen one only when the Tcp was bound to it.
				Assert.Equal(bind, ((IPEndPoint)tcp.Socket.LocalEndPoint).Port == local);
			}
		}

		[Fact]
		public void SearchReturnsUpToTheTokenAndLeavesTheRestForRead()
		{
			int port = Peer.Serve(p =>
			{
				p.Write(Peer.Bytes("HELLO\r"));
				// The pause makes "\r" and "\n" arrive apart, so Search must join the token across
				// reads.
				Thread.Sleep(200);
				p.Write(Peer.Bytes("\nrest"));
			});
			using (Tcp tcp = new Tcp())
			{
				tcp.Connect("127.0.0.1", port);
				Assert.Equal("HELLO\r\n", System.Text.Encoding.ASCII.GetString(tcp.Search(Peer.Bytes("\r\n"))));
				Assert.Equal("rest", Peer.ReadText(tcp, 4));
			}
		}

		[Fact]
		public void ReadGivesZeroAndSearchThrowsOnceThePeerClosed()
		{
			int port = Peer.Serve(p => p.Write(Peer.Bytes("abc")));
			using (Tcp tcp = new Tcp())
			{
				tcp.Connect("127.0.0.1", port);
				Assert.Equal("abc", Peer.ReadText(tcp, 3));
				// The peer wrote three bytes and closed, so the next Read returns 0.
				Assert.Equal(0, tcp.Read(new byte[8], 0, 8));
				// With the stream ended, Search finds no token and throws exactly Exception.
				Assert.Throws<Exception>(() => tcp.Search(Peer.Bytes("\n")));
			}
		}

		[Fact]
		public void TimeoutSetBeforeConnectEndsAReadOnASilentPeer()
		{
			int port = Peer.Serve(p => p.Read(new byte[1], 0, 1));
			using (Tcp tcp = new Tcp())
			{
				// The peer reads and never writes, so the 300 ms timeout makes the Read below
				// throw.
				tcp.Timeout = 300;
				tcp.Connect("127.0.0.1", port);
				// Without the timeout this Read would give 0 once the peer gives up after 5 s.
				Assert.Throws<SocketException>(() => tcp.Read(new byte[1], 0, 1));
			}
		}
	}
}
