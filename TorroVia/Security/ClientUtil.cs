using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using TorroVia.Security.Certificates;
using SSPI = TorroVia.Security.SspiProxy.SSPI;

namespace TorroVia.Security
{
	/// <summary>
	/// Utility class to manage SSL client operations
	/// </summary>
	internal class ClientUtil : ISSLUtil
	{
		internal ClientUtil(string hostname) : this(hostname, SecureProtocol.Auto)
		{
		}
		internal ClientUtil(string hostname, SecureProtocol protocol) : this(hostname, protocol, null)
		{
		}
		/// <summary>
		/// The credential is acquired here as outbound, so a failure to acquire it throws from the
		/// constructor.
		/// </summary>
		internal ClientUtil(string hostname, SecureProtocol protocol, Certificate certificate)
		{
			this._hostname = hostname;
			this._protocol = protocol;
			this._credential = new Credential(protocol, false, certificate);
		}
		/// <summary>
		/// This releases only the security context. The credential is freed by its own finalizer.
		/// </summary>
		~ClientUtil()
		{
			this.Cleanup();
		}

		/// <summary>
		/// Runs the whole client handshake over a connected socket. It returns any bytes received
		/// past the end of the handshake, or null. It throws if the handshake cannot start or fails,
		/// or the server is not accepted.
		/// </summary>
		public byte[] Negotiate(Socket socket)
		{
			byte[] extra = null;

			int attr = 0;
			SecBufferDesc i = null;
			SecBufferDesc o = null;
			int result = 0;

			// Any earlier context is released so that Process starts a new context instead of
			// continuing the old one.
			this.Cleanup();
			// With no input buffers, this first step only produces the opening token.
			result = this.Process(ref i, ref o, ref attr);
			if( result == SSPI.SEC_I_CONTINUE_NEEDED )
			{
				if( o != null && o.Count > 0 )
				{
					socket.Send(o[0].Data, 0, o[0].Data.Length, SocketFlags.None);

					extra = this.NegotiateLoop(socket, true);

					Certificate cert = this.GetRemoteCertificate();
					if( cert != null )
					{
						SSLPolicy policy = new SSLPolicy(cert, 2);
						bool verified = false;
						// Zero from Verify is taken as a passed check against the host name. A
						// CertificateVerify handler may still override the result in either
						// direction.
						if( policy.Verify(this._hostname, 0) == 0 )
						{
							verified = true;
						}
						if( this.CertificateVerify != null )
						{
							CertificateVerifyEventArgs cvea = new CertificateVerifyEventArgs(policy, verified);
							this.CertificateVerify(this, cvea);
							// The handler's final value of Verified decides.
							verified = cvea.Verified;
						}
						if( !verified )
						{
							throw new System.ApplicationException("The remote server could not be authenticated.");
						}
					}
					else
					{
						throw new System.ApplicationException("Server certificate was not found.");
					}
				}
			}
			else
			{
				throw new System.ApplicationException("Initiating the handshake failed(0x" + result.ToString("X2") + ")");
			}
			return extra;
		}
		/// <summary>
		/// Applies the shutdown token to the context, then runs one more step whose output token is
		/// sent to the server. The context is freed afterwards, so the object must negotiate again
		/// before further use.
		/// </summary>
		public void Shutdown(Socket socket)
		{
			int outflags = 0;
			SecBufferDesc outbuffers = new SecBufferDesc();
			SecBufferDesc inbuffers = null;

			outbuffers.Add(InputBuffer.SECBUFFER_TOKEN, BitConverter.GetBytes(SSPI.SCHANNEL_SHUTDOWN));

			IntPtr ptr = outbuffers.ToPtr();
			SSPI.ApplyControlToken(this._context, ptr);
			SecBufferDesc.Free(ptr);

			// outbuffers is reused as the output descriptor, with one empty token slot for the
			// provider to fill. inbuffers stays null, so no input is passed.
			outbuffers.Clear();
			outbuffers.Add(InputBuffer.SECBUFFER_TOKEN, null);
			inbuffers = null;

			this.Process(ref inbuffers, ref outbuffers, ref outflags);
			if( outbuffers[0].Data != null && outbuffers[0].Data.Length > 0 )
			{
				socket.Send(outbuffers[0].Data, 0, outbuffers[0].Data.Length, SocketFlags.None);
			}

			this.Cleanup();
		}
		/// <summary>
		/// Returns the plaintext, or null if there is none. status receives the SSPI result. extra
		/// receives bytes that belong to the next record. On an incomplete message, extra is the
		/// whole input, which must be passed again together with more received data. The peer's
		/// shutdown gives no plaintext. Other errors throw.
		/// </summary>
		public byte[] Decrypt(Socket socket, byte[] buffer, ref int status, ref byte[] extra)
		{
			byte[] decrypted = null;
			extra = null;

			SecBufferDesc message = new SecBufferDesc();
			message.Add(InputBuffer.SECBUFFER_DATA, buffer);
			// The three empty slots let the provider report the header, trailer and extra regions.
			message.Add(InputBuffer.SECBUFFER_EMPTY, null);
			message.Add(InputBuffer.SECBUFFER_EMPTY, null);
			message.Add(InputBuffer.SECBUFFER_EMPTY, null);
			IntPtr msgptr = message.ToPtr();

			status = SSPI.DecryptMessage(this._context, msgptr, 0, IntPtr.Zero);

			// On an incomplete message the buffers are not read back, so message keeps the
			// original descriptor.
			if( status != SSPI.SEC_E_INCOMPLETE_MESSAGE )
			{
				message = SecBufferDesc.FromIntPtr(msgptr);
			}
			SecBufferDesc.Free(msgptr);

			if( status == SSPI.SEC_E_OK || status == SSPI.SEC_I_RENEGOTIATE )
			{
				byte[] plain = null;
				byte[] extradata = null;

				for( int i = 1; i < message.Count; i++ )
				{
					if( message[i]._type == InputBuffer.SECBUFFER_DATA )
					{
						plain = message[i].Data;
					}
					if( message[i]._type == InputBuffer.SECBUFFER_EXTRA )
					{
						extradata = message[i].Data;
					}
				}
				if( plain != null && plain.Length > 0 )
				{
					decrypted = plain;
				}
				if( extradata != null && extradata.Length > 0 )
				{
					extra = extradata;
				}
				// The handshake resumes without reading first. Its leftover bytes replace any
				// extra found in this record.
				if( status == SSPI.SEC_I_RENEGOTIATE )
				{
					extra = NegotiateLoop(socket, false);
				}
			}
			else if( status == SSPI.SEC_E_INCOMPLETE_MESSAGE )
			{
				extra = buffer;
			}
			// The peer has shut the connection down: no plaintext, and no error.
			else if( status != SSPI.SEC_I_CONTEXT_EXPIRED )
			{
				throw new System.ApplicationException("Error decrypting message(0x" + status.ToString("X2") + ")");
			}
			return decrypted;
		}
		/// <summary>
		/// Builds one record as header, ciphertext and trailer in sequence. Returns null if
		/// EncryptMessage fails. For example, a 5-byte header, 100 data bytes and a 36-byte trailer
		/// give 141 bytes, with the data at offset 5 and the trailer at 105.
		/// </summary>
		public byte[] Encrypt(byte[] buffer)
		{
			byte[] encrypted = null;
			SecPkgContext_StreamSizes sizes = new SecPkgContext_StreamSizes();
			SSPI.QueryContextAttributesSize(_context, SecurityConstants.SECPKG_ATTR_STREAM_SIZES, ref sizes);

			SecBufferDesc message = new SecBufferDesc();
			message.Add(InputBuffer.SECBUFFER_STREAM_HEADER, new byte[sizes.cbHeader]);
			message.Add(InputBuffer.SECBUFFER_DATA, buffer);
			message.Add(InputBuffer.SECBUFFER_STREAM_TRAILER, new byte[sizes.cbTrailer]);
			message.Add(InputBuffer.SECBUFFER_EMPTY, null);

			IntPtr messagePtr = message.ToPtr();
			int status = SSPI.EncryptMessage(_context, 0, messagePtr, 0);

			message = SecBufferDesc.FromIntPtr(messagePtr);
			SecBufferDesc.Free(messagePtr);

			if( status == SSPI.SEC_E_OK )
			{
				// These lengths are read back after the call and can differ from the requested
				// sizes.
				encrypted = new byte[message[0].Data.Length + message[1].Data.Length + message[2].Data.Length];
				if( message[0].Data.Length > 0 )
				{
					Array.Copy(message[0].Data, 0, encrypted, 0, message[0].Data.Length);
				}
				if( message[1].Data.Length > 0 )
				{
					Array.Copy(message[1].Data, 0, encrypted, message[0].Data.Length, message[1].Data.Length);
				}
				if( message[2].Data.Length > 0 )
				{
					Array.Copy(message[2].Data, 0, encrypted, message[0].Data.Length + message[1].Data.Length, message[2].Data.Length);
				}
			}
			return encrypted;
		}

		/// <summary>
		/// Feeds server tokens into the context while the result is continue, incomplete message or
		/// incomplete credentials. When firstread is false, the first pass skips the socket read.
		/// On success it returns the bytes the provider left unconsumed. It throws if the provider
		/// fails the handshake or the server closes the connection during it.
		/// </summary>
		private byte[] NegotiateLoop(Socket socket, bool firstread)
		{
			byte[] extra = null;

			int attr = 0;
			SecBufferDesc i = null;
			SecBufferDesc o = null;

			ByteBuffer input = new ByteBuffer();
			byte[] buffer = new byte[8192];

			i = new SecBufferDesc();

			int result = 0;
			int received = 0;

			result = SSPI.SEC_I_CONTINUE_NEEDED;

			while( (result == SSPI.SEC_I_CONTINUE_NEEDED) || (result == SSPI.SEC_E_INCOMPLETE_MESSAGE) || (result == SSPI.SEC_I_INCOMPLETE_CREDENTIALS) )
			{
				// Reads only when nothing is buffered or the provider needs more bytes. Received
				// data is appended, so a split record is reassembled.
				if( input.Length == 0 || result == SSPI.SEC_E_INCOMPLETE_MESSAGE )
				{
					if( firstread )
					{
						received = socket.Receive(buffer, 0, 8192, SocketFlags.None);
						if( received == 0 )
						{
							throw new System.ApplicationException("The server closed the connection during the handshake.");
						}
						input.Write(buffer, 0, received);
					}
					else
					{
						firstread = true;
					}
				}
				i.Clear();
				i.Add(InputBuffer.SECBUFFER_TOKEN, input.Copy(0, input.Length));
				i.Add(InputBuffer.SECBUFFER_EMPTY, null);

				o = null;
				result = Process(ref i, ref o, ref attr);

				if
				(
					result == SSPI.SEC_E_OK ||
					result == SSPI.SEC_I_CONTINUE_NEEDED ||
					(result < 0 && ((attr & SSPI.ISC_RET_EXTENDED_ERROR) > 0))
				)
				{
					if( o != null && o.Count > 0 && o[0].Data != null && o[0].Data.Length > 0 )
					{
						socket.Send(o[0].Data, 0, o[0].Data.Length, SocketFlags.None);
					}
				}
				if( result != SSPI.SEC_E_INCOMPLETE_MESSAGE )
				{
					if( result == SSPI.SEC_E_OK )
					{
						if( i[1]._type == InputBuffer.SECBUFFER_EXTRA )
						{
							// The trailing bytes past the handshake are already application data.
							extra = input.Copy(input.Length - i[1].Data.Length, i[1].Data.Length);
						}
					}
					else if( result == SSPI.SEC_I_INCOMPLETE_CREDENTIALS )
					{
						// Server asked for a client cert
						CertificateRequestEventArgs crea = new CertificateRequestEventArgs();
						// With no handler, no certificate is set and the exception below is
						// thrown.
						if( this.CertificateRequest != null )
						{
							this.CertificateRequest(this, crea);
						}
						// If we picked one up
						if( crea.Certificate != null )
						{
							// clean
							this._credential.Cleanup();
							// reaquire
							this._credential = new Credential(this._protocol, false, crea.Certificate);
							// redo it
						}
						else
						{
							// can't redo it
							throw new System.ApplicationException("Unable to aquire client credentials to send to the server.");
						}
					}
					else if( result < 0 )
					{
						// The provider failed the handshake; an alert it made was sent above.
						throw new System.ApplicationException("The handshake failed(0x" + result.ToString("X2") + ")");
					}
					else if( i[1]._type == InputBuffer.SECBUFFER_EXTRA )
					{
						// The provider left i[1].Data.Length trailing bytes unused, and the next
						// pass must begin with them.
						input.Cut(0, input.Length - i[1].Data.Length);
						input.Position = input.Length;
					}
					else
					{
						// All buffered input was consumed.
						input.Clear();
					}
				}
			}
			return extra;
		}
		/// <summary>
		/// Runs one InitializeSecurityContext step. On the first call it allocates a two-pointer
		/// handle and passes it as the new-context output. Later calls pass it as the existing
		/// context. Both descriptors are replaced by managed copies before their native memory is
		/// freed. A null output defaults to one empty token slot.
		/// </summary>
		private int Process(ref SecBufferDesc inputbuffers, ref SecBufferDesc outputbuffers, ref int dwSSPIOutFlags)
		{
			IntPtr inptr = IntPtr.Zero;
			IntPtr outptr = IntPtr.Zero;
			IntPtr ctx = IntPtr.Zero;
			IntPtr newctx = IntPtr.Zero;
			int contextreq = SSPI.ISC_REQ_SEQUENCE_DETECT | SSPI.ISC_REQ_REPLAY_DETECT | SSPI.ISC_REQ_CONFIDENTIALITY  |  SSPI.ISC_RET_EXTENDED_ERROR  | SSPI.ISC_REQ_ALLOCATE_MEMORY  |  SSPI.ISC_REQ_STREAM;
			int result = 0;

			if( this._context != IntPtr.Zero )
			{
				ctx = this._context;
			}
			else
			{
				this._context = Marshal.AllocHGlobal(IntPtr.Size * 2);
				newctx = this._context;
			}
			if( inputbuffers != null )
			{
				inptr = inputbuffers.ToPtr();
			}
			if( outputbuffers == null )
			{
				outputbuffers = new SecBufferDesc();
				outputbuffers.Add(InputBuffer.SECBUFFER_TOKEN, null);
			}
			outptr = outputbuffers.ToPtr();

			result = SSPI.InitializeSecurityContext
			(
				this._credential.Handle,
				ctx,
				null,
				contextreq,
				0,
				SSPI.SECURITY_NATIVE_DREP,
				inptr,
				0,
				newctx,
				outptr,
				ref dwSSPIOutFlags,
				IntPtr.Zero
			);

			// The copies must be made before Free, because the native block holds the buffer data.
			inputbuffers = SecBufferDesc.FromIntPtr(inptr);
			outputbuffers = SecBufferDesc.FromIntPtr(outptr);
			if( outptr != IntPtr.Zero )
			{
				SecBufferDesc.Free(outptr);
			}
			if( inptr != IntPtr.Zero )
			{
				SecBufferDesc.Free(inptr);
			}
			return result;
		}
		private Certificate GetRemoteCertificate()
		{
			Certificate cert = null;
			IntPtr pointer = IntPtr.Zero;
			// A zero result means a certificate context was returned.
			if( SSPI.QueryContextAttributesCertificate(this._context, SecurityConstants.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ref pointer) == SSPI.SEC_E_OK )
			{
				cert = new Certificate(pointer);
			}
			return cert;
		}
		private void Cleanup()
		{
			// This guard lets Negotiate, Shutdown and the finalizer all call Cleanup.
			if( this._context != IntPtr.Zero )
			{
				SSPI.DeleteSecurityContext(this._context);
				Marshal.FreeHGlobal(this._context);
				this._context = IntPtr.Zero;
			}
		}
		public event CertificateRequestEventHandler CertificateRequest;
		public event CertificateVerifyEventHandler CertificateVerify;

		private Credential _credential = null;
		private IntPtr _context = IntPtr.Zero;
		private SecureProtocol _protocol = SecureProtocol.Auto;
		private string _hostname = "";
	}
}
