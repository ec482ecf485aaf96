/*
 * Opens a TCP connection to a target through a SOCKS version 5 proxy. Connect first offers two
 * authentication methods, and sends the user name and password if the proxy chooses that method.
 * It then sends the CONNECT request and checks the reply code before returning the socket. The
 * three exchanges run in order on one socket, and the shared buffer is cleared before each reply
 * is read. BeginConnect and EndConnect run the same Connect through a delegate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TorroVia.Debug;

namespace TorroVia.Net
{
	public class Socks5Proxy : IProxy, TorroVia.Debug.ITraceSupplier
	{
		private string _proxyusername = "";
		private string _proxypassword = "";
		private string _proxyserver = "";
		private int _proxyport = 1080;
		private IPEndPoint _localbind = null;
        private ProxyConnectCallback _asyncconnect = null;


		public Socks5Proxy(string proxyserver, int proxyport, string proxyusername, string proxypassword) : this(proxyserver, proxyport, proxyusername, proxypassword, null)
		{
		}

		public Socks5Proxy(string proxyserver, int proxyport, string proxyusername, string proxypassword, IPEndPoint localbind)
		{
			this._proxyserver = proxyserver;
			this._proxyport = proxyport;
			this._proxyusername = proxyusername;
			this._proxypassword = proxypassword;
			this._localbind = localbind;

            this._asyncconnect = new ProxyConnectCallback(this.Connect);
        }
        
		private IPAddress GetIPAddress(string host)
		{
			IPAddress ip = null;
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
            
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:" + host + " resolves to " + ip.ToString() + "\r\n" ) );

			if (ip != null)
			{
				endpoint = new IPEndPoint(ip, port);
			}

			return endpoint;
		}

		private byte[] GetAuthMethodsPacket()
		{
			ByteBuffer buffer = new ByteBuffer();
			buffer.Write((byte)0x05); // VER, SOCKS v5
			buffer.Write((byte)0x02); // NMETHODS, Number of METHODS
			// Method 0x02 is username/password and 0x00 is no authentication; the proxy picks one
			// of them or answers 0xFF.
			buffer.Write((byte)0x02); // METHODS, Available Authentication Methods
			buffer.Write((byte)0x00); // METHODS, Available Authentication Methods
			return buffer.Cut(0, buffer.Length);
		}

		private byte[] GetUserPassPacket()
		{
			ByteBuffer buffer = new ByteBuffer();
			ByteBuffer user = new ByteBuffer(System.Text.Encoding.Default.GetBytes(_proxyusername), true);
			ByteBuffer pass = new ByteBuffer(System.Text.Encoding.Default.GetBytes(_proxypassword), true);
			
			buffer.Write((byte)0x01); // VER Username and Password Subnegotiation Version
			
			int l = user.Length;
			
			// ULEN and PLEN are single bytes, so longer values are cut to their first 255 bytes; a
			// 300-byte password sends bytes 0 to 254.
			if (l > 255)
			{
				l = 255;
			}
			
			buffer.Write((byte)l); // ULEN Username Length
			buffer.Write(user.Cut(0, l)); // USER Username
			
			l = pass.Length;
			
			if (l > 255)
			{
				l = 255;
			}
			
			buffer.Write((byte)l); // PLEN Password Length
			buffer.Write(pass.Cut(0, l)); // PASS Password

			return buffer.Cut(0, buffer.Length);
		}
        
		private byte[] GetConnectPacket(string host, int port)
		{
			ByteBuffer buffer = new ByteBuffer();

			// VN Field
			buffer.Write((byte)0x05);
			// CMD Field
			buffer.Write((byte)0x01);
			// RSV Field
			buffer.Write((byte)0x00);
			IPAddress ip = null;

			// An IPv4 literal is sent as four address bytes with ATYP 1; any other host, IPv6 text
			// included, goes as a length-prefixed ASCII name for the proxy to resolve.
			if (IPAddress.TryParse(host, out ip) && ip.AddressFamily == AddressFamily.InterNetwork)
			{
				// ATYP Field, an IPv4 address
				buffer.Write((byte)0x01);
				foreach (string p in ip.ToString().Split('.'))
				{
					buffer.Write(Convert.ToByte(p));
				}
			}
			else
			{
				// ATYP Field, a domain name, which the proxy resolves
				byte[] name = System.Text.Encoding.ASCII.GetBytes(host);
				buffer.Write((byte)0x03);
				buffer.Write((byte)name.Length);
				buffer.Write(name);
			}

			// The port is big-endian, so 443 (0x01BB) becomes 0x01, 0xBB.
			buffer.Write((byte)((port & 0xFF00) >> 8)); // Port, high part
			buffer.Write((byte)(port & 0x00FF)); // Port, low part
			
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
			
			int size = 0;
			bool done = false;

			IPEndPoint endpoint = GetEndPoint(_proxyserver, _proxyport);

			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Attempting to connect to proxy " + this._proxyserver + "(" + endpoint.Address.ToString() + ") on port " + this._proxyport.ToString() + "...\r\n") );
			s.Connect(endpoint);
            
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Connected to proxy.\r\n") );
			if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Requesting connection for " + host + " on port " + port.ToString() + "...\r\n") );
			s.Send(GetAuthMethodsPacket());

			ByteBuffer val = new ByteBuffer();

			while (!done)
			{
				// The method reply is two bytes: the version, then the chosen method in val[1].
				size = s.Receive(response);

				if (size == 0)
				{
					done = true;
				}
				else
				{
					val.Write(response, 0, size);

					if (val.Length >= 2)
					{
						done = true;
					}
				}
			}

			if (size == 0)
			{
				if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Connection to proxy server was unexpectedly dropped.\r\n") );
				throw new ProxyException(0, "Connection to proxy server was unexpectedly dropped.\r\n");
			}

			// 0xFF means the proxy accepted none of the offered methods; a 0 choice needs no login
			// and falls through to the CONNECT request.
			if (val[1] == 255)
			{
				if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:The proxy server did not find any acceptable authentication methods.\r\n") );
				throw new ProxyException(0, "The proxy server did not find any acceptable authentication methods.");
			}
			else if (val[1] == 2)
			{
				// The buffer is cleared so that val[1] below reads the status byte of the
				// authentication reply.
				val.Clear();
				s.Send(GetUserPassPacket());
				done = false;

				while (!done)
				{
					size = s.Receive(response);

					if (size == 0)
					{
						done = true;
					}
					else
					{
						val.Write(response, 0, size);

						if (val.Length >= 2)
						{
							done = true;
						}
					}
				}
				
				if (size == 0)
				{
					if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Connection to proxy server was unexpectedly dropped.\r\n") );
					throw new ProxyException(0, "Connection to proxy server was unexpectedly dropped.");
				}

				// The authentication reply's second byte is 0 on success; other values become the
				// exception's ErrorNumber.
				if (val[1] != 0)
				{
                    if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Proxy username/password authentication failed.\r\n") );
					throw new ProxyException(val[1], "Proxy username/password authentication failed.");
				}
			}

			s.Send(GetConnectPacket(host, port));
			// The clear must come before the reply loop so that the 10-byte count and val[1] refer
			// to the CONNECT reply alone.
			val.Clear();
			done = false;

			while (!done)
			{
				// Ten bytes is the size of a reply whose bound address is IPv4: 4 header bytes, 4
				// address bytes and 2 port bytes. Asking only for what is missing leaves the
				// tunneled data unread.
				size = s.Receive(response, 10 - val.Length, SocketFlags.None);

				if (size == 0)
				{
					done = true;
				}
				else
				{
					val.Write(response, 0, size);

					if (val.Length >= 10)
					{
						done = true;
					}
				}
			}

			if (size == 0)
			{
				if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Connection to proxy server was unexpectedly dropped.\r\n") );
				throw new ProxyException(0, "Connection to proxy server was unexpectedly dropped.");
			}

			// REP is 0 when the connection succeeded; any other code is passed on as the
			// ErrorNumber.
			if (val[1] != 0)
			{
				if (this.Trace != null) this.Trace( this, new TraceEventArgs( TraceDirection.Neutral, "SOCKSv5:Connection request rejected. Code(" + val[1].ToString() + ")\r\n") );
				throw new ProxyException(val[1]);
			}

			return s;
		}

        public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
        {
            // Connect runs asynchronously on the thread pool through the delegate, and EndConnect
            // returns its socket or rethrows what it threw.
            return this._asyncconnect.BeginInvoke(host, port, callback, state);
        }

        public Socket EndConnect(IAsyncResult result)
        {
            return this._asyncconnect.EndInvoke(result);
        }

        public event TraceEventHandler Trace;
    }
}
