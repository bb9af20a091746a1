/*
 * Sends are split across shared socket state: CheckSocket or DoInitialize creates the socket when
 * there is none, with _endpoint parsed from Address first. DoSend takes a copy of the current
 * socket under the lock and starts one SendToAsync per buffer. SocketOperationCompleted then
 * reports the result to that send's continuation. DoClose closes and clears the socket, so later
 * sends get ObjectDisposedException until CheckSocket builds a new socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NLog.Common;

namespace DradeZa.Calvilia.Base.Logging.NLog
{
    /// <summary>
    /// Sends each buffer as one UDP datagram to the address "udp://host:port".
    /// </summary>
    internal class UdpNetworkSender : NetworkSender
    {
        /// <summary>
        /// Guards the creation and clearing of _socket and the setting of _endpoint. The lock is
        /// re-entrant, so CheckSocket can call DoInitialize while holding it.
        /// </summary>
        private readonly object _socketLock = new object();
        private ISocket _socket;
        private EndPoint _endpoint;

        public UdpNetworkSender(string url, AddressFamily addressFamily)
            : base(url)
        {
            AddressFamily = addressFamily;
        }

        internal AddressFamily AddressFamily { get; set; }

        public override void CheckSocket()
        {
            lock (_socketLock)
            {
                // A socket cleared by DoClose is rebuilt here on the next check, with the address
                // parsed again.
                if (_socket == null)
                {
                    DoInitialize();
                }
            }
        }

        protected internal virtual ISocket CreateSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            var proxy = new SocketProxy(addressFamily, socketType, protocolType);
            if (_endpoint is IPEndPoint ipEndPoint && ipEndPoint.Address.Equals(IPAddress.Broadcast))
            {
                proxy.UnderlyingSocket.EnableBroadcast = true;
            }

            return proxy;
        }

        protected override void DoInitialize()
        {
            lock (_socketLock)
            {
                _endpoint = ParseEndpointAddress(new Uri(Address), AddressFamily);
                // The socket family is taken from the parsed endpoint, so this step must follow
                // the line above, which also supplies the endpoint for the broadcast check in
                // CreateSocket.
                _socket = CreateSocket(_endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            }
        }

        protected override void DoClose(AsyncContinuation continuation)
        {
            lock (_socketLock)
            {
                try
                {
                    // A SocketException from Close is swallowed, and the socket is cleared below
                    // in every case.
                    _socket?.Close();
                }
                catch (SocketException)
                {
                    // the socket is gone either way
                }

                _socket = null;
            }

            base.DoClose(continuation);
        }

        protected override void DoSend(byte[] bytes, int offset, int length, AsyncContinuation asyncContinuation)
        {
            ISocket socket;
            lock (_socketLock)
            {
                // The reference is copied under the lock, so the null check and the send use the
                // same socket even if DoClose runs meanwhile. A socket closed after the copy makes
                // SendToAsync throw ObjectDisposedException, which is caught below.
                socket = _socket;
            }

            if (socket == null)
            {
                asyncContinuation(new ObjectDisposedException(nameof(UdpNetworkSender), "The sender is closed."));
                return;
            }

            // Each send gets its own args. UserToken carries the continuation to the static
            // handler, which disposes the args.
            var args = new SocketAsyncEventArgs { RemoteEndPoint = _endpoint, UserToken = asyncContinuation };
            args.SetBuffer(bytes, offset, length);
            args.Completed += SocketOperationCompleted;

            bool pending;
            try
            {
                pending = socket.SendToAsync(args);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // When SendToAsync throws, no completion runs, so the args are disposed here and
                // the continuation is called once with the exception.
                args.Dispose();
                asyncContinuation(ex);
                return;
            }

            // A send that finished synchronously raises no Completed event.
            if (!pending)
            {
                SocketOperationCompleted(socket, args);
            }
        }

        private static void SocketOperationCompleted(object sender, SocketAsyncEventArgs args)
        {
            var continuation = (AsyncContinuation)args.UserToken;
            // A SocketError other than Success becomes a SocketException with that code; Success
            // passes null. The args are disposed before the continuation runs, so each send calls
            // its continuation once.
            var error = args.SocketError == SocketError.Success ? null : new SocketException((int)args.SocketError);
            args.Dispose();
            continuation(error);
        }
    }
}
