using System.Net.Sockets;
using NLog;

namespace DradeZa.Calvilia.Base.Logging.NLog
{
	/// <summary>
	///     Proxy for System.Net.Socket class. Used to provide an abstraction of the TCP socket to NLog.
	/// </summary>
	internal sealed class SocketProxy : ISocket
	{
		/// <summary>
		///     Initializes a new instance of the <see cref="SocketProxy" /> class.
		/// </summary>
		/// <param name="addressFamily">One of the System.Net.Sockets.AddressFamily values that specifies the addressing scheme that an instance of the System.Net.Sockets.Socket class uses.</param>
		/// <param name="socketType">One of the <see cref="SocketType" /> values.</param>
		/// <param name="protocolType">One of the ProtocolType values.</param>
		internal SocketProxy(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			// The socket is created here, so a SocketException surfaces from the constructor.
			_socket = new Socket(addressFamily, socketType, protocolType);
		}

		/// <inheritdoc />
		public Socket UnderlyingSocket => _socket;

		/// <inheritdoc />
		public void Close()
		{
			_socket.Close();
		}

		/// <inheritdoc />
		public bool ConnectAsync(SocketAsyncEventArgs args)
		{
			// True means the operation is pending and args.Completed will fire. False means it
			// finished synchronously and Completed is not raised; the same holds for SendAsync and
			// SendToAsync.
			return _socket.ConnectAsync(args);
		}

		/// <inheritdoc />
		public bool SendAsync(SocketAsyncEventArgs args)
		{
			return _socket.SendAsync(args);
		}

		/// <inheritdoc />
		public bool SendToAsync(SocketAsyncEventArgs args)
		{
			return _socket.SendToAsync(args);
		}

		/// <inheritdoc />
		public void Dispose()
		{
			_socket.Dispose();
		}

		private readonly Socket _socket;
	}
}
