using System;
using System.Net.Sockets;
using TorroVia.Debug;

namespace TorroVia.Net
{
	/// <summary>
	/// Supports transparent connect use through an interface.
	/// This proxy interface provides for either Socks version 5
	/// or HTTP 1.1 proxies to connect to remote hosts.
	/// Both proxies support generic connections.
	/// </summary>
	public interface IProxy : ITraceSupplier
	{
		/// <summary>
		/// Uses the proxy protocol to transparently connect to a host.
		/// </summary>
		Socket Connect(string host, int port);

		/// <summary>
		/// Starts an asynchronous connect to a remote host.
		/// </summary>
		IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state);

		/// <summary>
		/// Ends a pending asynchronous connect attempt.
		/// </summary>
		Socket EndConnect(IAsyncResult result);
	}

	/// <summary>
	/// Has the same signature as IProxy.Connect, so a synchronous connect can be wrapped for the
	/// Begin and End pattern.
	/// </summary>
	internal delegate Socket ProxyConnectCallback(string host, int port);
}
