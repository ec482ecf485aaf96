/*
 * Runs the server side of an SSPI secure-channel handshake over a connected Socket, then encrypts
 * and decrypts application data with the security context it builds. Negotiate calls
 * NegotiateLoop, which reads client bytes into a buffer, passes them to Process (one
 * AcceptSecurityContext step) and sends any output token back until the context is complete; if
 * client authentication is on, the client certificate is then checked. All methods share the
 * context handle in _context: the first Process call creates it, Encrypt, Decrypt,
 * GetRemoteCertificate and Shutdown use it, and Cleanup frees it. ClientAuthentication must be set
 * before Negotiate, and Encrypt and Decrypt rely on the context Negotiate has built. Bytes that
 * arrive after the last handshake message are handed back to the caller as extra data.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using TorroVia.Security.Certificates;

namespace TorroVia.Security
{
	/// <summary>
	/// One instance holds at most one security context at a time, kept in _context.
	/// </summary>
	internal class ServerUtil : ISSLUtil
	{
		/// <summary>
		/// Uses SecureProtocol.Auto as the protocol.
		/// </summary>
		internal ServerUtil(string hostname, Certificate certificate) : this (hostname, SecureProtocol.Auto, certificate)
		{
		}

		internal ServerUtil(string hostname, SecureProtocol protocol, Certificate certificate)
		{
			_hostname = hostname;
			_protocol = protocol;
			// The credential is built once here; every Process call passes its Handle to
			// AcceptSecurityContext.
			_credential = new TorroVia.Security.Credential(protocol, true, certificate);
		}

		/// <summary>
		/// Frees the context if Shutdown never ran; Cleanup zeroes _context, so running after
		/// Shutdown does nothing.
		/// </summary>
		~ServerUtil()
		{
			Cleanup();
		}

		/// <summary>
		/// Read by Process, which adds MUTUAL_AUTH to the request flags, and by Negotiate, which
		/// then checks the client certificate, so it has to be set before Negotiate.
		/// </summary>
		internal bool ClientAuthentication
		{
			get
			{
				return _clientauth;
			}
			set
			{
				_clientauth = value;
			}
		}

		public byte[] Negotiate(Socket socket)
		{
			// Runs the whole handshake, reading from the socket first; the result is any data the
			// client sent after its last handshake message, or null.
			byte[] extra = NegotiateLoop(socket, true);
			if (_clientauth)
			{
				// Null when the context query fails, which is treated the same as a missing
				// certificate.
				Certificate cert = GetRemoteCertificate();
				if (cert != null)
				{
					SSLPolicy policy = new SSLPolicy(cert, SSLCertificateType.ClientAuth);
					bool verified = false;
					// A zero result from Verify counts as a pass.
					if (policy.Verify(_hostname, 0) == 0)
					{
						verified = true;
					}
					// Handlers get the policy and the default outcome and may change it either
					// way; their final Verified value decides.
					if (this.CertificateVerify != null)
					{
						CertificateVerifyEventArgs args = new CertificateVerifyEventArgs(policy, verified);
						this.CertificateVerify(this, args);
						verified = args.Verified;
					}
					if (!verified)
					{
						throw new ApplicationException("The remote client could not be authenticated.");
					}
				}
				else
				{
					throw new ApplicationException("Client authentication is on and the clients certificate was not found.");
				}
			}
			return extra;
		}

		public void Shutdown(Socket socket)
		{
			int outflags = 0;
			SecBufferDesc outbuffers = new SecBufferDesc();
			SecBufferDesc inbuffers = null;
			// Applies a control token holding SCHANNEL_SHUTDOWN as four BitConverter bytes, then
			// runs one more AcceptSecurityContext step with no input to produce the close message.
			outbuffers.Add(InputBuffer.SECBUFFER_TOKEN, BitConverter.GetBytes(SspiProxy.SSPI.SCHANNEL_SHUTDOWN));
			IntPtr obptr = outbuffers.ToPtr();
			SspiProxy.SSPI.ApplyControlToken(this._context, obptr);
			// The unmanaged copy is freed right after the call; the managed descriptor is then
			// cleared and reused as the single output slot.
			SecBufferDesc.Free(obptr);
			outbuffers.Clear();
			outbuffers.Add(InputBuffer.SECBUFFER_TOKEN, null);
			inbuffers = null;
			// With null input, Process passes a zero input pointer; the token written into
			// outbuffers[0] is what goes to the client.
			Process(ref inbuffers, ref outbuffers, ref outflags);
			if (outbuffers[0].Data != null && outbuffers[0].Data.Length > 0)
			{
				socket.Send(outbuffers[0].Data, outbuffers[0].Data.Length, SocketFlags.None);
			}
			// Releases the context after the close message, so the finalizer has nothing left to
			// free.
			Cleanup();
		}

		/// <summary>
		/// Decrypts one buffer in place. status is set to the SSPI result; extra gets leftover
		/// bytes, or the whole input when the message is incomplete (0x80090318) so the caller can
		/// add more and retry. The peer's shutdown gives no plaintext. Any other failure throws.
		/// </summary>
		public byte[] Decrypt(Socket socket, byte[] buffer, ref int status, ref byte[] extra)
		{
			byte[] decrypted = null;
			extra = null;
			// The ciphertext goes in as DATA, plus three EMPTY slots that DecryptMessage can
			// retype, for example as DATA or EXTRA, which the loop below searches for.
			SecBufferDesc inbuffer = new SecBufferDesc();
			inbuffer.Add(InputBuffer.SECBUFFER_DATA, buffer);
			inbuffer.Add(InputBuffer.SECBUFFER_EMPTY, null);
			inbuffer.Add(InputBuffer.SECBUFFER_EMPTY, null);
			inbuffer.Add(InputBuffer.SECBUFFER_EMPTY, null);
			IntPtr inptr = inbuffer.ToPtr();
			status = SspiProxy.SSPI.DecryptMessage(_context, inptr, 0, IntPtr.Zero);
			// Read back before freeing so the types and data the call set become visible.
			inbuffer = SecBufferDesc.FromIntPtr(inptr);
			SecBufferDesc.Free(inptr);
			if (status == SspiProxy.SSPI.SEC_E_OK || status == SspiProxy.SSPI.SEC_I_RENEGOTIATE)
			{
				byte[] dat = null, ext = null;
				// Starts at 1 to skip the slot that held the ciphertext; if several slots match a
				// type, the last one wins.
				for (int i=1; i < inbuffer.Count; i++)
				{
					if (inbuffer[i]._type == InputBuffer.SECBUFFER_DATA)
					{
						dat = inbuffer[i].Data;
					}
					if (inbuffer[i]._type == InputBuffer.SECBUFFER_EXTRA)
					{
						ext = inbuffer[i].Data;
					}
				}
				// Empty plaintext is reported as null, the same as no plaintext.
				if (dat != null)
				{
					if (dat.Length > 0)
					{
						decrypted = dat;
					}
				}
				if (ext != null)
				{
					if (ext.Length > 0)
					{
						extra = ext;
					}
				}
				// The handshake loop runs again without reading first, and its leftover bytes
				// replace any EXTRA data found above.
				if (status == SspiProxy.SSPI.SEC_I_RENEGOTIATE)
				{
					extra = NegotiateLoop(socket, false);
				}
			}
			else
			{
				if (status == SspiProxy.SSPI.SEC_E_INCOMPLETE_MESSAGE)
				{
					extra = buffer;
				}
				// The peer has shut the connection down: no plaintext, and no error.
				else if (status != SspiProxy.SSPI.SEC_I_CONTEXT_EXPIRED)
				{
					throw new ApplicationException("Error decrypting message(0x" + status.ToString("X2") + ")");
				}
			}
			return decrypted;
		}

		public byte[] Encrypt(byte[] buffer)
		{
			byte[] encrypted = null;
			SecPkgContext_StreamSizes sizes;
			sizes = new SecPkgContext_StreamSizes();

			// The header and trailer sizes come from the established context.
			SspiProxy.SSPI.QueryContextAttributesSize(_context, SecurityConstants.SECPKG_ATTR_STREAM_SIZES, ref sizes);
			SecBufferDesc outbuffer = new SecBufferDesc();
			// Header, data, trailer and an empty slot; EncryptMessage writes the record into these
			// buffers in place.
			outbuffer.Add(InputBuffer.SECBUFFER_STREAM_HEADER, new byte[sizes.cbHeader]);
			outbuffer.Add(InputBuffer.SECBUFFER_DATA, buffer);
			outbuffer.Add(InputBuffer.SECBUFFER_STREAM_TRAILER, new byte[sizes.cbTrailer]);
			outbuffer.Add(InputBuffer.SECBUFFER_EMPTY, null);
			IntPtr outptr = outbuffer.ToPtr();
			int result = SspiProxy.SSPI.EncryptMessage(_context, 0, outptr, 0);
			outbuffer = SecBufferDesc.FromIntPtr(outptr);
			SecBufferDesc.Free(outptr);
			if (result == SspiProxy.SSPI.SEC_E_OK)
			{
				// The record is header, body and trailer back to back: sizes 5, 100 and 36 give a
				// 141-byte array with the body at offset 5 and the trailer at 105.
				encrypted = new byte[outbuffer[0].Data.Length + outbuffer[1].Data.Length + outbuffer[2].Data.Length];
				if (outbuffer[0].Data.Length > 0)
				{
					Array.Copy(outbuffer[0].Data, 0, encrypted, 0, outbuffer[0].Data.Length);
				}
				if (outbuffer[1].Data.Length > 0)
				{
					Array.Copy(outbuffer[1].Data, 0, encrypted, outbuffer[0].Data.Length, outbuffer[1].Data.Length);
				}
				if (outbuffer[2].Data.Length > 0)
				{
					Array.Copy(outbuffer[2].Data, 0, encrypted, outbuffer[0].Data.Length + outbuffer[1].Data.Length, outbuffer[2].Data.Length);
				}
			}
			// Null when EncryptMessage does not return OK.
			return encrypted;
		}

		/// <summary>
		/// Steps AcceptSecurityContext until the context completes or fails, keeping client bytes
		/// in fromclient across partial reads. When firstread is false, the first pass reads
		/// nothing and calls Process with an empty token; Decrypt does this on renegotiation.
		/// Returns the bytes past the final handshake message, or null.
		/// </summary>
		byte[] NegotiateLoop(Socket socket, bool firstread)
		{
			byte[] extra = null;
			int outflags = 0;
			SecBufferDesc inbuffers = null;
			SecBufferDesc outbuffers = null;
			ByteBuffer fromclient = new ByteBuffer();
			// Each receive takes at most 8192 bytes; a longer handshake message builds up in
			// fromclient over several passes.
			byte[] buffer = new byte[8192];
			inbuffers = new SecBufferDesc();
			int status = 0;
			int br = 0;
			status = SspiProxy.SSPI.SEC_I_CONTINUE_NEEDED;
			// Starts with the continue-needed status so the loop body runs at least once; the loop
			// keeps going while the status is continue-needed, incomplete-message or
			// incomplete-credentials.
			while (status == SspiProxy.SSPI.SEC_I_CONTINUE_NEEDED || status == SspiProxy.SSPI.SEC_E_INCOMPLETE_MESSAGE || status == SspiProxy.SSPI.SEC_I_INCOMPLETE_CREDENTIALS)
			{
				if (fromclient.Length == 0 || status == SspiProxy.SSPI.SEC_E_INCOMPLETE_MESSAGE)
				{	// need more data or we need to read and have more data waiting
					if (firstread)
					{
						br = socket.Receive(buffer, 0, 8192, SocketFlags.None);
						// Zero bytes means the peer closed; without this check an incomplete
						// message would loop forever with no new data.
						if (br == 0)
						{
							throw new Exception("The client closed the connection during the handshake.");
						}
						fromclient.Write(buffer, 0, br);
					}
					else
					{
						// Only the first read is skipped; later passes read as usual.
						firstread = true;
					}
				}
				inbuffers.Clear();
				// The token is a copy of everything buffered so far; the EMPTY second buffer is
				// where AcceptSecurityContext can report unread bytes as EXTRA.
				inbuffers.Add(InputBuffer.SECBUFFER_TOKEN, fromclient.Copy(0, fromclient.Length));
				inbuffers.Add(InputBuffer.SECBUFFER_EMPTY, null);
				outbuffers = null;
				status = Process(ref inbuffers, ref outbuffers, ref outflags);
				bool send = true;
				switch(status)
				{
					case SspiProxy.SSPI.SEC_E_OK:
					case SspiProxy.SSPI.SEC_I_CONTINUE_NEEDED:
						break;
					default:
						// A failure still sends its output token when the returned flags have bit
						// 0x4000, the value of ISC_RET_EXTENDED_ERROR, so the client receives the
						// error message; positive statuses such as incomplete credentials send
						// nothing.
						if (status >= 0 || (outflags & 0x4000) == 0)
						{
							send = false;
						}
						break;
				}
				if (send && outbuffers != null)
				{
					if (outbuffers.Count > 0)
					{
						if (outbuffers[0].Data != null)
						{
							if (outbuffers[0].Data.Length > 0)
							{
								socket.Send(outbuffers[0].Data, 0, outbuffers[0].Data.Length, SocketFlags.None);
							}
						}
					}
				}
				if (status == SspiProxy.SSPI.SEC_E_OK)
				{
					if (inbuffers[1]._type == InputBuffer.SECBUFFER_EXTRA)
					{
						// For example, with 300 bytes buffered and a 40-byte EXTRA buffer, the
						// last 40 bytes, from offset 260, are returned.
						extra = fromclient.Copy(fromclient.Length - inbuffers[1].Data.Length, inbuffers[1].Data.Length);
					}
					fromclient.Clear();
					// Leaves the loop at once, skipping the buffer trimming below.
					break;
				}
				if (status < 0 && status != SspiProxy.SSPI.SEC_E_INCOMPLETE_MESSAGE)
				{
					// Any other negative status ends the handshake, with the hex code as the
					// message.
					throw new Exception("0x" + status.ToString("X"));
				}
				// After a consumed token the buffer keeps only the unread tail (the EXTRA bytes)
				// or is emptied; on incomplete message or credentials it is kept whole so more data
				// can be added to it.
				if (status != SspiProxy.SSPI.SEC_E_INCOMPLETE_MESSAGE && status != SspiProxy.SSPI.SEC_I_INCOMPLETE_CREDENTIALS)
				{
					if (inbuffers[1]._type == InputBuffer.SECBUFFER_EXTRA)
					{
						fromclient.Cut(0, fromclient.Length - inbuffers[1].Data.Length);
						fromclient.Position = fromclient.Length;
					}
					else
					{
						fromclient.Clear();
					}
				}
			}
			return extra;
		}

		/// <summary>
		/// Runs one AcceptSecurityContext step. On the first call it allocates the context handle,
		/// two pointer-sized values, and passes it as the new context; later calls pass the
		/// existing handle.
		/// outputbuffers gets a single empty token buffer when null.
		/// </summary>
		int Process(ref SecBufferDesc inputbuffers, ref SecBufferDesc outputbuffers, ref int dwSSPIOutFlags)
		{
			IntPtr ctx = IntPtr.Zero;
			IntPtr newctx = IntPtr.Zero;
			IntPtr inptr = IntPtr.Zero;
			IntPtr outptr = IntPtr.Zero;
			// The base request flags are used as they stand; mutual authentication is added only
			// when client authentication is on.
			int dwSSPIFlags = 0xC11C;
			int result = 0;
			if (_clientauth == true)
			{
				dwSSPIFlags |= ASC_REQ.MUTUAL_AUTH;
			}
			if (this._context != IntPtr.Zero)
			{
				// Later steps pass the existing handle as the current context and leave the
				// new-context pointer zero.
				ctx = _context;
			}
			else
			{
				_context = Marshal.AllocHGlobal(IntPtr.Size * 2);
				newctx = _context;
			}
			if (inputbuffers != null)
			{
				inptr = inputbuffers.ToPtr();
			}
			if (outputbuffers == null)
			{
				outputbuffers = new SecBufferDesc();
				outputbuffers.Add(InputBuffer.SECBUFFER_TOKEN, null);
			}
			IntPtr outbuffptr = outputbuffers.ToPtr();
			// The call writes dwSSPIOutFlags back; NegotiateLoop tests it for the extended-error
			// bit.
			result = SspiProxy.SSPI.AcceptSecurityContext(this._credential.Handle, ctx, inptr, dwSSPIFlags, SspiProxy.SSPI.SECURITY_NATIVE_DREP, newctx, outbuffptr, ref dwSSPIOutFlags, IntPtr.Zero);
			// Both descriptors are rebuilt from unmanaged memory after the call, so callers see
			// the output token and any EXTRA input buffer, and only then are the unmanaged copies
			// freed.
			inputbuffers = SecBufferDesc.FromIntPtr(inptr);
			outputbuffers = SecBufferDesc.FromIntPtr(outbuffptr);
			if (outbuffptr != IntPtr.Zero)
			{
				SecBufferDesc.Free(outbuffptr);
			}
			if (inptr != IntPtr.Zero)
			{
				SecBufferDesc.Free(inptr);
			}
			return result;
		}

		void Cleanup()
		{
			// Zeroing _context after freeing it makes repeat calls, from Shutdown and then the
			// finalizer, do nothing.
			if (_context != IntPtr.Zero)
			{
				SspiProxy.SSPI.DeleteSecurityContext(_context);
				Marshal.FreeHGlobal(_context);
				_context = IntPtr.Zero;
			}
		}

		Certificate GetRemoteCertificate()
		{
			Certificate cert = null;
			IntPtr certptr = IntPtr.Zero;
			int status = 0;
			// Asks the context for the client's certificate pointer; any status other than OK
			// yields null.
			status = SspiProxy.SSPI.QueryContextAttributesCertificate(_context, SecurityConstants.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ref certptr);
			if (status == SspiProxy.SSPI.SEC_E_OK)
			{
				cert = new Certificate(certptr);
			}
			return cert;
		}

		public event CertificateRequestEventHandler CertificateRequest;

		public event CertificateVerifyEventHandler CertificateVerify;


		Credential _credential = null;
		/// <summary>
		/// Zero until the first Process call, then a block holding the context handle, and zero
		/// again after Cleanup.
		/// </summary>
		IntPtr _context = IntPtr.Zero;
		SecureProtocol _protocol = SecureProtocol.Auto;
		bool _clientauth = false;
		/// <summary>
		/// Passed to the certificate policy check when client authentication is on.
		/// </summary>
		string _hostname = "";
	}
}
