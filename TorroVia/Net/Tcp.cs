using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

using TorroVia.Debug;
using TorroVia.Security;
using TorroVia.Security.Certificates;

/// <summary>
/// Provides access to a TCP communications channel
/// </summary>
namespace TorroVia.Net
{
	/// <summary>
	/// Summary description for Tcp.
	/// </summary>
	public class Tcp : Stream, ITraceSupplier
	{
		/// <summary>
		/// Null until Connect, the socket constructor or the Socket setter supplies one; every I/O
		/// member does nothing or returns a default while it stays null.
		/// </summary>
		private Socket _client = null;
		private IProxy _proxy = null;
		private IPEndPoint _localbind = null;
		/// <summary>
		/// Holds plaintext that is decrypted but not yet handed out; Read and Search serve from
		/// here before touching the socket.
		/// </summary>
		private ByteBuffer _buffer = new ByteBuffer();
		/// <summary>
		/// Holds ciphertext received but not yet decrypted, including partial records carried over
		/// between reads.
		/// </summary>
		private ByteBuffer _cryptobuffer = new ByteBuffer();
		private int _timeout = 0;
		private SecureProtocol _secureprot = SecureProtocol.None;
		private ISSLUtil _sslutil = null;
		private Certificate _certificate = null;
		private bool _clientauth = false;

		/// Constructors
		public Tcp()
			: base()
		{

		}

		/// <summary>
		/// Uses the optional Proxy for subsequent connections
		/// </summary>
		/// <param name="proxy"></param>
		public Tcp(IProxy proxy)
		{
			// A null proxy is allowed and means Connect goes direct.
			_proxy = proxy;

			if(_proxy!=null)
				_proxy.Trace+=new TraceEventHandler(ProxyTrace);
		}

		/// <summary>
		/// Connects directly to the host/port
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		public Tcp(string host, int port)
			: base()
		{
			// Connect resolves the host and negotiates at once, so SecureProtocol cannot be set
			// before this handshake and the connection stays plain.
			Connect(host, port);
		}

		/// <summary>
		/// Binds to a local address/port on connect
		/// </summary>
		/// <param name="localbind"></param>
		public Tcp(IPEndPoint localbind)
			: base()
		{
			_localbind = localbind;
		}

		/// <summary>
		/// Wraps an existing socket
		/// </summary>
		/// <param name="socket"></param>
		public Tcp(Socket socket)
			: base()
		{
			_client = socket;
		}

		/// <summary>
		/// Given a host or host name returns the IP address
		/// </summary>
		/// <param name="host"></param>
		/// <returns></returns>
		private IPAddress GetIPAddress(string host)
		{
			IPAddress address = null;

			IPHostEntry hostentry = Dns.Resolve(host);
			
			// Only the first resolved address is used; when nothing resolves the result is null.
			if(hostentry!=null && hostentry.AddressList.Length>0)
				address = new IPAddress(hostentry.AddressList[0].Address);

			return address;
		}

		/// <summary>
		/// Given a host/IP and port returns the end point
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		private IPEndPoint GetEndPoint(string host, int port)
		{
			IPEndPoint ipe = null;

			IPAddress address = GetIPAddress(host);

			// Null is returned when the host does not resolve, and Connect then passes null to
			// Socket.Connect.
			if(address!=null)
				ipe = new IPEndPoint(address, port);

			return ipe;
		}

		/// <summary>
		/// Accesses the local certificate of the connection
		/// </summary>
		public Certificate Certificate
		{
			get{return _certificate;}
			set{_certificate = value;}
		}
	
		/// <summary>
		/// Determines whether to do client authentication in a server SSL connection
		/// </summary>
		public bool ClientAuthentication
		{
			get{return _clientauth;}
			set{_clientauth = value;}
		}

		/// <summary>
		/// Accesses the underlying socket directly.
		/// </summary>
		public Socket Socket
		{
			get{return _client;}
			set
			{
				// Both buffers and the SSL state belong to the previous socket and would corrupt
				// the new stream if kept.
				_buffer.Clear();

				_cryptobuffer.Clear();

				_sslutil = null;

				_client = value;

				// Reapplies a stored timeout to the new socket, because socket options do not
				// carry over.
				if(_timeout>0) Timeout = _timeout;

				// A socket assigned here is treated as accepted by a server, so negotiation runs
				// server side with an empty host name.
				Negotiate("", true);
			}
		}

		/// <summary>
		/// Determines whether the current instance is connected.
		/// </summary>
		public bool Connected
		{
			get
			{
				bool rc = false;

				if(_client!=null)
					rc = _client.Connected;

				return rc;
			}
		}

		/// <summary>
		/// Gets and sets the SecureProtocol on the connection.
		/// </summary>
		/// <remarks>
		/// Setting the SecureProtocol after the communications
		/// chanenl has been established does not effect the communications.
		/// This must be set at construction time.
		/// </remarks>
		public SecureProtocol SecureProtocol
		{
			get{return _secureprot;}
			set{_secureprot = value;}
		}

		/// <summary>
		/// Negotiates a SSL connection
		/// </summary>
		/// <param name="hostname"></param>
		/// <param name="serverside"></param>
		public void Negotiate(string hostname, bool serverside)
		{
			// With SecureProtocol.None no handshake happens and the stream stays plain.
			if(_secureprot!=SecureProtocol.None)
			{
				// performat SSL handshake
				_cryptobuffer.Clear();

				if(serverside)
				{
					// ClientAuthentication only affects server-side negotiation; the client side
					// ignores it.
					_sslutil = new ServerUtil(hostname, _secureprot, _certificate);
					((ServerUtil)_sslutil).ClientAuthentication = _clientauth;
				}
				else
					_sslutil = new ClientUtil(hostname, _secureprot, _certificate);

				// Handlers are attached before Negotiate so that certificate requests and
				// verification during the handshake reach this instance's subscribers.
				_sslutil.CertificateRequest+=new CertificateRequestEventHandler(FireCertificateRequest);

				_sslutil.CertificateVerify+=new CertificateVerifyEventHandler(FireCertificateVerify);

				// Bytes returned here arrived with the end of the handshake but belong to the
				// application stream.
				byte [] extra = _sslutil.Negotiate(_client);

				while(extra!=null && extra.Length>0)
				{
					_cryptobuffer.Write(extra);

					extra = null;

					int err = 0;

					// Application data that came in with the handshake is decrypted now, so the
					// first Read returns it from _buffer.
					byte [] b = _sslutil.Decrypt(_client, _cryptobuffer.Cut(0, _cryptobuffer.Length), ref err, ref extra);

					if(b!=null && b.Length>0)
						_buffer.Write(b);

					// Leftover bytes of an incomplete record are kept for the next Read; whole
					// records left over are decrypted by the next pass.
					if(err!=SspiProxy.SSPI.SEC_E_OK)
					{
						_cryptobuffer.Write(extra);

						extra = null;
					}
				}
			}

		}

		/// <summary>
		/// Closes the instance
		/// </summary>
		public override void Close()
		{
			if(_client!=null) 
			{
				if(_sslutil!=null)
				{
					// The SSL shutdown must go out before the socket closes, since it writes on
					// that socket.
					_sslutil.Shutdown(_client);
					_sslutil = null;
				}

				_client.Close();
			}
		}

		/// <summary>
		/// Accessor for sets the Tcp Timeout.
		/// </summary>
		public int Timeout
		{
			get
			{
				int rc = _timeout;

				// Once a socket exists, the receive timeout is read from the socket rather than
				// the stored value.
				if(_client!=null)
					rc = (int)_client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);

				return rc;
			}
			set 
			{
				if(_client!=null)
				{
					// The same value applies to both directions; zero means no timeout.
					_client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, value);
					_client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, value);
				}
				
				// Stored even without a socket so that Connect or the Socket setter can apply it
				// later.
				_timeout = value;
			}
		}

		/// <summary>
		/// Connects to the host and port provided.
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		/// <returns></returns>
		public bool Connect(string host, int port)
		{
			bool rc = false;

			// Clears everything from an earlier connection so that no stale bytes or SSL state
			// leak into the new one.
			_buffer.Clear();
			
			_cryptobuffer.Clear();
			
			_sslutil = null;
	
			if(_proxy!=null) 
			{
				// use the proxy layer
				_client = _proxy.Connect(host, port);
			}
			else
			{
				// direct connect
				_client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				
				// Binding must happen before Connect; binding a connected socket fails.
				if(_localbind!=null)
					_client.Bind(_localbind);
			
				IPEndPoint hostipe = null;

				// get host name
				hostipe = GetEndPoint(host, port);

				// connect to host
				_client.Connect(hostipe);
			}

			// Set before negotiating so the handshake itself is bounded by the timeout.
			if(_timeout>0) Timeout = _timeout;

			// The host name is passed so the client side can check the server certificate against
			// it.
			Negotiate(host, false);

			// Failures surface as exceptions, so this method only ever returns true.
			rc = true;

			return rc;
		}

		/// <summary>
		/// Writes the contents of the buffer to the network stream.
		/// </summary>
		/// <param name="buffer"></param>
		public void Write(byte [] buffer)
		{
			Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		public override void Write(byte[] buffer, int offset, int size)
		{
			Write(buffer, offset, size, SocketFlags.None);
		}

		/// <summary>
		/// Writes the contents of the buffer to the network stream.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="flags"></param>
		public void Write(byte [] buffer, int offset, int size, SocketFlags flags)
		{
			if(_client!=null)
			{
				if(_sslutil!=null)
				{
					// encrypt this!!!
					ByteBuffer bb = new ByteBuffer(buffer, offset, size);

					// The slice is encrypted and sent in records of at most 16,384 bytes, the
					// largest that SSL and TLS carry.
					while(bb.Length>0)
					{
						byte [] encrypted = _sslutil.Encrypt(bb.Cut(0, Math.Min(bb.Length, 16384)));

						// replace the buffer!!!
						_client.Send(encrypted, 0, encrypted.Length, flags);
					}
				}
				else
					_client.Send(buffer, offset, size, flags);

				// Trace reports the plaintext, not the bytes that went over the wire.
				if(Trace!=null)
					Trace(this, new TraceEventArgs(TraceDirection.Sending, buffer, offset, size));
			}
		}

		/// <summary>
		/// Reads one block of data from the channel into the buffer
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <returns></returns>
		public override int Read(byte[] buffer, int offset, int size)
		{
			return Read(buffer, offset, size, SocketFlags.None);
		}

		/// <summary>
		/// Reads one block of data from the channel into the buffer
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="size"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		public int Read(byte[] buffer, int offset, int size, SocketFlags flags)
		{
			// A null socket or buffer returns -1, unlike the Stream convention of 0.
			int rc = -1;

			if(_client!=null && buffer!=null)
			{
				// come from the buffer???
				if(_buffer.Length>0)
				{
					// Buffered plaintext is served first and never mixed with a socket read in the
					// same call, so a call can return fewer than size bytes.
					if(_buffer.Length>=size)
						rc = size;
					else
						rc = _buffer.Length;

					byte [] b = _buffer.Cut(0, rc);

					Array.Copy(b, 0, buffer, offset, rc);
				}
				else
				{

					if(_sslutil!=null)
					{
						// make sure we use an optimal read and not the size required
						int optimalsize = ((size/8192)+1)*8192;

						byte[] encrypted = new byte[optimalsize];

						int rd = 0;

						byte [] extra = null;

						bool done = false;
						int err = 0;

						// Loops until at least one plaintext byte exists; reads that complete only
						// handshake or partial records keep receiving.
						while(!done)
						{
							rd = _client.Receive(encrypted, 0, optimalsize, flags);

							if(rd>0)
							{
								_cryptobuffer.Write(encrypted, 0, rd);
							
								bool neededmoredata = false;

								// Decrypts repeatedly until no leftover ciphertext remains or an
								// error occurs, because one receive may hold several records.
								while(!neededmoredata)
								{
									// process the reply cryptobuffer
									byte [] response = _sslutil.Decrypt(_client, _cryptobuffer.Cut(0, _cryptobuffer.Length), ref err, ref extra);

									if(err==SspiProxy.SSPI.SEC_E_OK)
									{
										// if we have a response then buffer it
										if(response!=null && response.Length>0)
										{
											// Appends to the end and rewinds, so earlier unread
											// plaintext keeps its place at the front.
											_buffer.Position = _buffer.Length;

											_buffer.Write(response, 0, response.Length);

											_buffer.Position = 0;
										}

										// is there leftover ciphertext to decrypt?
										if(extra!=null && extra.Length>0)
											_cryptobuffer.Write(extra);

										else
											neededmoredata =true;
									}
									else
									{
										// error correcting???
										if(extra!=null && extra.Length>0)
											_cryptobuffer.Write(extra);

										// On a decrypt error, leftover bytes are kept and
										// decryption waits for the next receive instead of
										// spinning.
										neededmoredata = true;
									}
								}

								// drain it
								if(_buffer.Length>0)
								{
									rc = _buffer.Length; 

									if(rc>size)
										rc = size;
		
									byte [] b = _buffer.Cut(0, rc);

									Array.Copy(b, 0, buffer, offset, rc);

									done = true;
								}
							}
							else
							{
								// we assume no data is available
								return 0;
							}
						}
					}
					else
					{
						// come from socket
						rc = _client.Receive(buffer, offset, size, flags);	
					}

					// Zero-length results are not traced; a -1 from the first branch is never
					// reached here.
					if(Trace!=null && rc!=0)
						Trace(this, new TraceEventArgs(TraceDirection.Receiving, buffer, offset, rc));
				}

			}
		
			return rc;
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override void Flush()
		{
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override long Position
		{
			get
			{
				// The stream cannot seek, so Position, Seek and Length all report -1 and the
				// setters do nothing.
				return -1;
			}
			set
			{
			}
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override void SetLength(long length)
		{
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			return -1;
		}

		/// <summary>
		/// Required by the abstract base class
		/// </summary>
		public override long Length
		{
			get{return -1;}
		}

		/// <summary>
		/// Searchs the incoming bytes for byte[]
		/// Returns bytes up to and including byte[]
		/// Subsequent calls to Search() will process bytes after byte[]
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		public byte [] Search(byte [] token)
		{
			// A null or empty token returns null without reading.
			byte[] rc = null;

			if(token!=null && token.Length>0)
			{
				byte[] buffer = new byte[4096];

				int found = -1;

				// read from the other side

				int bytesread = 0;

				// Reads until the token appears in _buffer; bytes past the token remain buffered
				// for the next Search or Read.
				while((found = _buffer.Search(token, 0))==-1)
				{
					// read fpr recv buffer size
					bytesread =  _client.Receive(buffer, 0, 4096, SocketFlags.None);
		
					if(bytesread>0)
					{
						// walk the incoming stream
						if(_sslutil!=null)
						{
							byte [] extra = null;

							int err = 0;

							_cryptobuffer.Write(buffer, 0, bytesread);

							bool neededmoredata = false;

							while(!neededmoredata)
							{
								// process the reply cryptobuffer
								byte [] response = _sslutil.Decrypt(_client, _cryptobuffer.Cut(0, _cryptobuffer.Length), ref err, ref extra);

								if(err==SspiProxy.SSPI.SEC_E_OK)
								{
									// if we have a response then buffer it
									if(response!=null && response.Length>0)
									{
										// Under SSL each decrypted chunk is traced, while Read
										// traces only what it hands out.
										if(Trace!=null)
											Trace(this, new TraceEventArgs(TraceDirection.Receiving, response, 0, response.Length));

										_buffer.Position = _buffer.Length;

										_buffer.Write(response, 0, response.Length);

										_buffer.Position = 0;
									}

									// is there leftover ciphertext to decrypt?
									if(extra!=null && extra.Length>0)
										_cryptobuffer.Write(extra);

									else
										neededmoredata =true;
								}
								else
								{
									// error correcting???
									if(extra!=null && extra.Length>0)
										_cryptobuffer.Write(extra);

									neededmoredata = true;
								}
							}
						}
						else
						{
							if(Trace!=null)
								Trace(this, new TraceEventArgs(TraceDirection.Receiving, buffer, 0, bytesread));

							_buffer.Position = _buffer.Length;

							_buffer.Write(buffer, 0, bytesread);

							_buffer.Position = 0;
						}
					}
					else
						throw new Exception("The remote host has terminated the connection unexpectedly.");
				}

				if(found > -1)
					rc = _buffer.Cut(0, found + token.Length);
			}

			return rc;
		}

		/// <summary>
		/// FIres the Trace event.
		/// </summary>
		/// <param name="e"></param>
		private void ProxyTrace(object sender, TraceEventArgs e)
		{
			// Re-raises proxy traces with this instance as the sender so subscribers see one
			// source.
			if(Trace!=null)
				Trace(this, e);
		}

		/// <summary>
		/// Fires the CertificateRequest event.
		/// </summary>
		/// <param name="e"></param>
		private void FireCertificateRequest(object sender, CertificateRequestEventArgs e)
		{
			if(CertificateRequest!=null)
				CertificateRequest(this, e);
		}

		/// <summary>
		/// Fires the CertificateVerify event.
		/// </summary>
		/// <param name="e"></param>
		private void FireCertificateVerify(object sender, CertificateVerifyEventArgs e)
		{
			if(CertificateVerify!=null)
				CertificateVerify(this, e);
		}
		
		/// <summary>
		/// Required inplementation of the Trace event
		/// </summary>
		public event TorroVia.Debug.TraceEventHandler Trace;

		/// <summary>
		/// Required per interface
		/// </summary>
		public event TorroVia.Security.CertificateRequestEventHandler CertificateRequest;
				
		/// <summary>
		/// Required per interface
		/// </summary>
		public event TorroVia.Security.CertificateVerifyEventHandler CertificateVerify;

	}
}
