using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using TorroVia.Debug;
using TorroVia.Net;
using TorroVia.Security;
using TorroVia.Security.Certificates;

namespace Examples
{
	/// <summary>
	/// An SSL server and client over Tcp on 127.0.0.1: the client sends one line, the server sends
	/// it back, and a StreamTraceConsumer writes both directions of the client to the console. The
	/// server's certificate comes from the .cer file named on the command line, else from the
	/// current user's My store; the client checks it against the Root store.
	/// </summary>
	class SslEcho
	{
		static int Main(string[] args)
		{
			Certificate certificate = null;
			if( args.Length > 0 )
			{
				certificate = Certificate.FromString(Convert.ToBase64String(File.ReadAllBytes(args[0])));
			}
			else
			{
				foreach( Certificate c in new CertificateStore(CertificateStoreNames.My) )
				{
					certificate = c;
				}
			}
			if( certificate == null )
			{
				Console.Error.WriteLine("No certificate: name a .cer file or add one to the My store.");
				return 1;
			}

			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Thread server = new Thread(delegate()
			{
				Tcp tcp = new Tcp();
				tcp.SecureProtocol = SecureProtocol.Auto;
				tcp.Certificate = certificate;
				tcp.Socket = listener.AcceptSocket();
				tcp.Write(tcp.Search(Encoding.ASCII.GetBytes("\r\n")));
				tcp.Close();
			});
			server.IsBackground = true;
			server.Start();

			Tcp client = new Tcp();
			client.SecureProtocol = SecureProtocol.Auto;
			StreamTraceConsumer trace = new StreamTraceConsumer(Console.OpenStandardOutput(), client);
			trace.SendPrompt = "client sends: ";
			trace.ReceivePrompt = "client receives: ";
			trace.Start();
			client.Connect("localhost", ((IPEndPoint)listener.LocalEndpoint).Port);
			client.Write(Encoding.ASCII.GetBytes("Hello over SSL\r\n"));
			client.Search(Encoding.ASCII.GetBytes("\r\n"));
			client.Close();
			trace.Stop();

			server.Join();
			listener.Stop();
			return 0;
		}
	}
}
