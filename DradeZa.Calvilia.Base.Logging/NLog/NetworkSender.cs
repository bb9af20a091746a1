using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog.Common;

namespace DradeZa.Calvilia.Base.Logging.NLog
{
    /// <summary>
    /// A network sender for one address: opened by Initialize, used by Send, ended by Close.
    /// LastSendTime orders the senders by their latest use, so a cache can evict the oldest.
    /// </summary>
    internal abstract class NetworkSender : IDisposable
    {
        private static int _currentSendTime;

        protected NetworkSender(string url)
        {
            Address = url;
            LastSendTime = Interlocked.Increment(ref _currentSendTime);
        }

        public string Address { get; }

        public int LastSendTime { get; private set; }

        public void Initialize()
        {
            DoInitialize();
        }

        public void Close(AsyncContinuation continuation)
        {
            DoClose(continuation);
        }

        public void FlushAsync(AsyncContinuation continuation)
        {
            DoFlush(continuation);
        }

        public void Send(byte[] bytes, int offset, int length, AsyncContinuation asyncContinuation)
        {
            LastSendTime = Interlocked.Increment(ref _currentSendTime);
            DoSend(bytes, offset, length, asyncContinuation);
        }

        /// <summary>
        /// Reopens the socket if it was closed.
        /// </summary>
        public virtual void CheckSocket()
        {
        }

        public void Dispose()
        {
            Close(ex => { });
        }

        protected virtual void DoInitialize()
        {
        }

        protected virtual void DoClose(AsyncContinuation continuation)
        {
            continuation(null);
        }

        protected virtual void DoFlush(AsyncContinuation continuation)
        {
            continuation(null);
        }

        protected abstract void DoSend(byte[] bytes, int offset, int length, AsyncContinuation asyncContinuation);

        /// <summary>
        /// An IP literal is used as it is; a host name is resolved, taking the first address of the
        /// wanted family (any family for Unspecified).
        /// </summary>
        protected virtual EndPoint ParseEndpointAddress(Uri uri, AddressFamily addressFamily)
        {
            if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address))
            {
                return new IPEndPoint(address, uri.Port);
            }

            foreach (var candidate in Dns.GetHostEntry(uri.Host).AddressList)
            {
                if (addressFamily == AddressFamily.Unspecified || candidate.AddressFamily == addressFamily)
                {
                    return new IPEndPoint(candidate, uri.Port);
                }
            }

            throw new System.IO.IOException($"Cannot resolve '{uri.Host}' to an address of family {addressFamily}.");
        }
    }
}
