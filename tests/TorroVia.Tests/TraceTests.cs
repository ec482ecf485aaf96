/*
 * Checks that a trace consumer attached to a SOCKSv4-proxied connection records the proxy
 * handshake and echoed traffic, and stops recording once stopped.
 */
using System.IO;
using TorroVia.Debug;
using TorroVia.Net;
using Xunit;

namespace TorroVia.Tests
{
	[Collection("socks")]
	public class TraceTests
	{
		private readonly SocksServers _servers;

		public TraceTests(SocksServers servers)
		{
			_servers = servers;
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ConsumerWritesEachDirectionsPromptBeforeEachBlockUntilStopped(bool file)
		{
			int port = Peer.Serve(Peer.Echo);
			string path = Path.GetTempFileName();
			MemoryStream stream = new MemoryStream();
			Tcp tcp = new Tcp(new Socks4Proxy("127.0.0.1", _servers.DantePort, ""));
			// Both consumer kinds must produce the same text.
			TraceConsumerBase consumer = file ? (TraceConsumerBase)new FileTraceConsumer(path, tcp) : new StreamTraceConsumer(stream, tcp);
			consumer.SendPrompt = "> ";
			consumer.ReceivePrompt = "< ";
			consumer.NeutralPrompt = "# ";
			using (tcp)
			{
				tcp.Connect("127.0.0.1", port);
				tcp.Write(Peer.Bytes("ping"));
				// Reading the echo before stopping ensures the received block is traced.
				Peer.ReadText(tcp, 4);
				// After this, the pong exchange still works but must not reach the trace.
				consumer.Stop();
				tcp.Write(Peer.Bytes("pong"));
				Assert.Equal("pong", Peer.ReadText(tcp, 4));
			}
			string text = file ? File.ReadAllText(path) : System.Text.Encoding.ASCII.GetString(stream.ToArray());
			File.Delete(path);
			// Handshake lines carry the neutral prompt and end in CRLF; each data block gets only
			// its direction's prompt, with no line ending.
			Assert.Equal("# SOCKSv4:Attempting to connect to proxy 127.0.0.1(127.0.0.1) on port " + _servers.DantePort + "...\r\n"
				+ "# SOCKSv4:Connected to proxy.\r\n"
				+ "# SOCKSv4:Requesting connection for 127.0.0.1 on port " + port + "...\r\n"
				+ "# SOCKSv4:127.0.0.1 resolves to 127.0.0.1\r\n"
				+ "# SOCKSv4:Connection request granted.\r\n"
				+ "> ping< ping", text);
		}
	}
}
