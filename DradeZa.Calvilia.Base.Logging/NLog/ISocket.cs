/*
 * Declares the socket operations used here: asynchronous connect and send calls that take
 * SocketAsyncEventArgs, plus close.
 */
using System.Net.Sockets;
using NLog;
using NLog.Common;

namespace DradeZa.Calvilia.Base.Logging.NLog
{
    internal interface ISocket
    {
        bool ConnectAsync(SocketAsyncEventArgs args);

        void Close();

        bool SendAsync(SocketAsyncEventArgs args);

        bool SendToAsync(SocketAsyncEventArgs args);
    }
}
