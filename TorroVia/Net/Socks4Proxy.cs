/*
 * Opens a TCP connection to a target through a SOCKS version 4 proxy. Connect resolves the proxy
 * and the target locally, sends a CONNECT request with the target's IPv4 address and the user
 * name, and reads the 8-byte reply. It then returns the socket, which carries the tunneled stream.
 * BeginConnect and EndConnect run the same Connect through a delegate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TorroVia.Net;
using TorroVia.Debug;

namespace TorroVia.Net
{
	public class Socks4Proxy : IProxy, TorroVia.Debug.ITraceSupplier
	{
		private string _proxyusername = "";
		private string _proxyserver = "";
		private int _proxyport = 1080;
		private IPEndPoint _localbind = null;
        private ProxyConnectCallback _asyncconnect = null;


		public Socks4Proxy(string proxyserver, int proxyport, string proxyusername) : this(proxyserver, proxyport, proxyusername, null)
		{
		}

		public Socks4Proxy(string proxyserver, int proxyport, string proxyusername, IPEndPoint localbind)
 		{
			this._proxyserver = proxyserver;
			this._proxyport = proxyport;
			this._proxyusername = proxyusername;
			this._localbind = localbind;

			this._asyncconnect = new ProxyConnectCallback(this.Connect);
		}
        
		private IPAddress GetIPAddress(string host)
		{
			IPAddress ip = null;
			// Only the first resolved address is used, copied through its numeric Address value,
			// which holds an IPv4 address.
			IPHostEntry iphostentry = Dns.Resolve(host);
			
			if (iphostentry != null && iphostentry.AddressList.Length > 0)
			{
				ip = new IPAddress(iphostentry.AddressList[0].Address);
			}

			return ip;
		}

		private IPEndPoint GetEndPoint(string host, int port)
		{
			IPEndPoint endpoint = null;
			IPAddress ip = GetIPAddress(host);

			if (ip != null)
			{
				endpoint = new IPEndPoint(ip, port);
			}

			return endpoint;
		}
        
		private byte[] GetConnectPacket(string host, int port)
		{
			ByteBuffer buffer = new ByteBuffer();

			// VN Field
			buffer.Write((byte)0x04);
			
			// CD Field
			buffer.Write((byte)0x01);

			// PORT
			buffer.Write((byte)((port & 0xFF00) >> 8)); // Port, high part
			// The port is sent big-endian, so 8080 (0x1F90) goes out as 0x1F then 0x90.
			buffer.Write((byte)(port & 0x00FF));       // Port, low part
			
			// ADDR
			IPAddress ip = this.GetIPAddress(host);
            
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:" + host + " resolves to " + ip.ToString() + "\r\n") );

			if (ip != null)
			{
				// SOCKS4 carries the target as four raw address bytes, taken here from the
				// dotted-decimal text of the locally resolved address.
				foreach (string p in ip.ToString().Split('.'))
				{
					buffer.Write(Convert.ToByte(p));
				}
			}

			// USERNAME
			foreach (char c in _proxyusername)
			{
				// Each character is cut to its low 8 bits.
				buffer.Write((byte)c);
			}
			
			// The NUL byte ends the variable-length user ID field.
			buffer.Write((byte)0x00);
			return buffer.Cut(0, buffer.Length);
		}

		public Socket Connect(string host, int port) 
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			
			if (this._localbind != null)
			{
				s.Bind(this._localbind);
			}

			byte[] response = new byte[1024];
			IPEndPoint endpoint = GetEndPoint(_proxyserver, _proxyport);

			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Attempting to connect to proxy " + this._proxyserver + "(" + endpoint.Address.ToString() + ") on port " + this._proxyport.ToString() + "...\r\n") );
			s.Connect(endpoint);
			
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Connected to proxy.\r\n") );
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Requesting connection for " + host + " on port " + port.ToString() + "...\r\n") );
			s.Send(GetConnectPacket(host, port));

			ByteBuffer val = new ByteBuffer();
			int size = 0;
			bool done = false;

			while (!done)
			{
				// It asks only for the bytes still missing from the 8-byte reply, so any tunneled
				// data after the reply stays in the socket for the caller.
				size = s.Receive(response, 8 - val.Length, SocketFlags.None);

				if (size == 0)
				{
					done = true;
				}
				else
				{
					val.Write(response, 0, size);

					if (val.Length >= 8)
					{
						done = true;
					}
				}
			}
			
			if (size == 0)
			{
				if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Connection to proxy server was unexpectedly dropped.\r\n") );
				throw new ProxyException(0, "Connection to proxy server was unexpectedly dropped.");
			}

			// In SOCKS4 the second reply byte is 0x5A when the request is granted; any other value
			// is passed on as the ErrorNumber.
			if (val[1] != 0x5A)
			{
                if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Connection request rejected. Code(" + val[1].ToString() + ")\r\n") );
				throw new ProxyException(val[1]);
			}

			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv4:Connection request granted.\r\n") );
			return s;
		}

        public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
        {
            // Connect runs asynchronously on the thread pool through the delegate, and EndConnect
            // returns its socket or rethrows its exception.
            return this._asyncconnect.BeginInvoke(host, port, callback, state);
        }

        public Socket EndConnect(IAsyncResult result)
        {
            return this._asyncconnect.EndInvoke(result);
        }

        public event TraceEventHandler Trace;
    }
}
