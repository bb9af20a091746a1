using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NLog;
using NLog.Common;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using DradeZa.Calvilia.Base.Logging.NLog;

namespace DradeZa.Calvilia.Base.Logging.Model
{
    /// <summary>
    /// NLog target registered under the name "CalviliaNetwork". Each rendered event goes out over
    /// UDP, split into chunks whose header carries source id, message number, chunk count and chunk
    /// number, so a receiver can put one message back together.
    /// </summary>
    [Target("CalviliaNetwork")]
    internal class CalviliaNetworkTarget : TargetWithLayout
    {
        #region Private fields

        /// <summary>
        /// Increased once per message through Interlocked, so concurrent writes get distinct
        /// numbers.
        /// </summary>
        private long _messageCounter;
        /// <summary>
        /// New for each target instance, so message numbers from different targets don't collide in
        /// the chunk header.
        /// </summary>
        private readonly string _targetIdentifier = Guid.NewGuid().ToString();
        /// <summary>
        /// Maps a rendered address to its node in _openNetworkSenders, so releasing a cached sender
        /// can unlink it directly. Locked before _openNetworkSenders whenever both are held.
        /// </summary>
        private readonly Dictionary<string, LinkedListNode<NetworkSender>> _currentSenderCache = new Dictionary<string, LinkedListNode<NetworkSender>>();
        /// <summary>
        /// Every sender not yet closed, cached or one-shot; flush and close walk this list. Also
        /// the monitor that blocked writers wait on.
        /// </summary>
        private readonly LinkedList<NetworkSender> _openNetworkSenders = new LinkedList<NetworkSender>();

        #endregion Private fields

        #region Public constructors

        public CalviliaNetworkTarget()
        {
            // Set the system defaults
            Encoding = Encoding.UTF8;
            OnOverflow = NetworkTargetOverflowAction.Split;
            KeepConnection = true;
            // Bytes per datagram including the chunk header, which keeps each datagram under the
            // 65,507-byte IPv4 UDP payload limit.
            MaxMessageSize = 65000;
            ConnectionCacheSize = 5;
            LineEnding = LineEndingMode.CRLF;
        }

        public CalviliaNetworkTarget(string name) : this()
        {
            Name = name;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the layout with the event sink address.
        /// </summary>
        public Layout Address { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to keep the sender open across writes.
        /// </summary>
        [DefaultValue(true)]
        public bool KeepConnection { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to append <see cref="LineEndingMode.NewLineCharacters"/> to each written line.
        /// </summary>
        [DefaultValue(false)]
        public bool NewLine { get; set; }

        /// <summary>
        /// Gets or sets the end of line value if a newline is appended to the end of the log message i.e. <see cref="NewLine"/> is true.
        /// </summary>
        [DefaultValue("CRLF")]
        public LineEndingMode LineEnding { get; set; }

        /// <summary>
        /// Gets or sets the maximum message size
        /// </summary>
        [DefaultValue(65000)]
        public int MaxMessageSize { get; set; }

        /// <summary>
        /// Gets or sets the size of the connection cache (number of connections which are kept alive).
        /// </summary>
        [DefaultValue(5)]
        public int ConnectionCacheSize { get; set; }

        /// <summary>
        /// Gets or sets the maximum current connections. 0 = no maximum.
        /// </summary>
        public int MaxConnections { get; set; }

        /// <summary>
        /// Gets or sets the action that should be taken if the number of connections exceeds <see cref="MaxConnections"/>.
        /// </summary>
        public NetworkTargetConnectionsOverflowAction OnConnectionOverflow { get; set; }

        /// <summary>
        /// Gets or sets the maximum queue size.
        /// </summary>
        [DefaultValue(0)]
        public int MaxQueueSize { get; set; }

        /// <summary>
        /// Gets or sets the action that should be taken if the message is larger than <see cref="MaxMessageSize"/>.
        /// </summary>
        [DefaultValue(NetworkTargetOverflowAction.Split)]
        public NetworkTargetOverflowAction OnOverflow { get; set; }

        /// <summary>
        /// Gets or sets the encoding to be used.
        /// </summary>
        /// <docgen category='Layout Options' order='10' />
        [DefaultValue("utf-8")]
        public Encoding Encoding { get; set; }

        #endregion Public properties

        #region Overriden methods

        /// <summary>
        /// Blocks until all network targets are flushed
        /// </summary>
        /// <param name="asyncContinuation">The Action to continue with when flush is completed</param>
        protected override void FlushAsync(AsyncContinuation asyncContinuation)
        {
            int remainingCount;

            lock (_openNetworkSenders)
            {
                // Taken under the lock so it matches the senders flushed below; senders opened
                // later are not waited for.
                remainingCount = _openNetworkSenders.Count;
                if (remainingCount == 0)
                {
                    // nothing to flush
                    asyncContinuation(null);
                    return;
                }

                // Otherwise we need to flush all currently open senders - when all are
                // flushed we know that all messages written before the flush have been
                // written.
                AsyncContinuation continuation = ex =>
                {
                    // Shared by every sender's flush continuation, hence Interlocked; the last one
                    // to finish signals the caller. Errors from individual flushes are dropped and
                    // the caller always receives null.
                    if (Interlocked.Decrement(ref remainingCount) == 0)
                    {
                        asyncContinuation(null);
                    }
                };

                foreach (var openSender in _openNetworkSenders)
                {
                    openSender.FlushAsync(continuation);
                }
            }
        }

        // Override this method to add a clean up method. Called when the target is being closed.
        protected override void CloseTarget()
        {
            base.CloseTarget();

            lock (_openNetworkSenders)
            {
                // Close errors are ignored. Clear invalidates the nodes, so later TryRemove calls
                // from pending sends return false instead of throwing.
                foreach (var openSender in _openNetworkSenders)
                {
                    openSender.Close(ex =>
                    {
                    });
                }

                _openNetworkSenders.Clear();
            }
        }

        /// <summary>
        /// Performs sending of an event over the the network, asynchronously.
        /// </summary>
        /// <param name="logEvent">The event to send.</param>        
        protected override void Write(AsyncLogEventInfo logEvent)
        {
            // Rendered per event, so one target can send to several destinations, each with its
            // own cached sender.
            var address = Address.Render(logEvent.LogEvent);

            InternalLogger.Trace("Sending to address:  '{0}'", address);

            var bytes = GetBytesToWrite(logEvent.LogEvent);

            if (KeepConnection)
            {
                // On a send error the node is released, so the next write to this address opens a
                // new sender.
                var sender = GetCachedNetworkSender(address);
                ChunkedSend(
                    sender.Value,
                    bytes,
                    ex =>
                    {
                        if (ex != null)
                        {
                            InternalLogger.Error(ex, "Error when sending.");

                            ReleaseCachedConnection(sender);
                        }

                        logEvent.Continuation(ex);
                    });
            }
            else
            {
                // Create a new NetworkSender at ever write
                LinkedListNode<NetworkSender> node;
                NetworkSender sender;

                lock (_openNetworkSenders)
                {
                    // A MaxConnections of 0 or less means no limit. The count includes cached
                    // senders as well as one-shot ones.
                    if (_openNetworkSenders.Count >= MaxConnections && MaxConnections > 0)
                    {
                        switch (OnConnectionOverflow)
                        {
                            case NetworkTargetConnectionsOverflowAction.DiscardMessage:
                                InternalLogger.Warn("Discarding message otherwise to many connections.");
                                logEvent.Continuation(null);
                                // The continuation gets null, so the dropped event is not reported
                                // as a failure.
                                return;

                            case NetworkTargetConnectionsOverflowAction.Grow:
                                InternalLogger.Debug("Too may connections, but this is allowed");
                                break;

                            case NetworkTargetConnectionsOverflowAction.Block:
                                // Monitor.Wait releases the lock while waiting and is woken by
                                // PulseAll when another one-shot send finishes. The loop rechecks
                                // because several writers can wake for one free slot.
                                while (_openNetworkSenders.Count >= MaxConnections)
                                {
                                    InternalLogger.Debug("Blocking networktarget otherwhise too many connections.");
                                    Monitor.Wait(_openNetworkSenders);
                                    InternalLogger.Trace("Entered critical section.");
                                }

                                InternalLogger.Trace("Limit ok.");
                                break;
                        }
                    }

                    sender = new UdpNetworkSender(address, AddressFamily.Unspecified);
                    sender.Initialize();
                    // Registered before sending so flush and close can reach it while the send is
                    // in flight.
                    node = _openNetworkSenders.AddLast(sender);
                }

                ChunkedSend(
                    sender,
                    bytes,
                    ex =>
                    {
                        lock (_openNetworkSenders)
                        {
                            // The node may already be gone if CloseTarget cleared the list;
                            // TryRemove then does nothing.
                            TryRemove(_openNetworkSenders, node);

                            if (OnConnectionOverflow == NetworkTargetConnectionsOverflowAction.Block)
                            {
                                Monitor.PulseAll(_openNetworkSenders);
                            }
                        }

                        if (ex != null)
                        {
                            InternalLogger.Error(ex, "Error when sending.");
                        }

                        // A one-shot sender is closed after its single message, once its slot has
                        // been freed for blocked writers.
                        sender.Close(ex2 =>
                        {
                        });
                        logEvent.Continuation(ex);
                    });
            }
        }

        #endregion Overriden methods

        #region  Private methods

        /// <summary>
        /// LinkedList.Remove throws for a node that belongs to another list or was invalidated;
        /// this turns those cases into false, so a sender can be released more than once without
        /// error.
        /// </summary>
        private static bool TryRemove<T>(LinkedList<T> list, LinkedListNode<T> node)
        {
            if (node == null || !ReferenceEquals(list, node.List))
            {
                return false;
            }

            list.Remove(node);
            return true;
        }

        /// <summary>
        /// Gets the bytes to be written.
        /// </summary>
        /// <param name="logEvent">Event to be written out.</param>
        /// <returns>Byte array which represents the supplied event, according to the supplied encoding <see cref="Encoding"/></returns>
        protected virtual byte[] GetBytesToWrite(LogEventInfo logEvent)
        {
            var renderedText = Layout.Render(logEvent);

            InternalLogger.Trace("Sending: {0}", renderedText);

            string appendedText;

            // The line ending is added before encoding, so it counts toward MaxMessageSize and can
            // land in the last chunk.
            if (NewLine)
            {
                appendedText = renderedText + LineEnding.NewLineCharacters;
            }
            else
            {
                appendedText = renderedText;
            }

            return Encoding.GetBytes(appendedText);
        }

        private LinkedListNode<NetworkSender> GetCachedNetworkSender(string address)
        {
            lock (_currentSenderCache)
            {
                if (_currentSenderCache.TryGetValue(address, out LinkedListNode<NetworkSender> networkSender))
                {
                    networkSender.Value.CheckSocket();
                    return networkSender;
                }

                // Check if the senders-cache already exceeded the maximum allowed items
                if (_currentSenderCache.Count >= ConnectionCacheSize)
                {
                    // Find the sender with the oldest sent time
                    var oldestFoundTime = Int32.MaxValue;
                    LinkedListNode<NetworkSender> oldestFoundSenderNode = null;

                    // Evicts the entry with the smallest LastSendTime. Because eviction happens
                    // before adding, a ConnectionCacheSize of 0 or 1 leaves at most one sender
                    // cached.
                    foreach (var senderCacheEntry in _currentSenderCache)
                    {
                        var nextSender = senderCacheEntry.Value.Value;
                        if (nextSender.LastSendTime < oldestFoundTime)
                        {
                            oldestFoundTime = nextSender.LastSendTime;
                            oldestFoundSenderNode = senderCacheEntry.Value;
                        }
                    }

                    // Last chance check for null searchResult (should not be null actually ..)
                    if (oldestFoundSenderNode != null)
                    {
                        // Remove the oldest sender from cache to free up space for new entries.
                        ReleaseCachedConnection(oldestFoundSenderNode);
                    }
                }

                // The cache lock is held while the sender is created, so two writers missing on
                // the same address cannot both add it; Dictionary.Add would throw on a duplicate
                // key.
                var sender = new UdpNetworkSender(address, AddressFamily.Unspecified);
                sender.Initialize();
                // Lock order here, cache then open list, matches ReleaseCachedConnection; taking
                // them the other way round elsewhere could deadlock.
                lock (_openNetworkSenders)
                {
                    networkSender = _openNetworkSenders.AddLast(sender);
                }

                _currentSenderCache.Add(address, networkSender);
                return networkSender;
            }
        }

        private void ReleaseCachedConnection(LinkedListNode<NetworkSender> senderNode)
        {
            // Monitor locks are reentrant, so calling this from GetCachedNetworkSender, which
            // already holds the cache lock, does not block.
            lock (_currentSenderCache)
            {
                var sender = senderNode.Value;

                lock (_openNetworkSenders)
                {
                    // Closes only if this call actually unlinked the node, so a sender is closed
                    // at most once here even when a failed send and an eviction both release it.
                    if (TryRemove(_openNetworkSenders, senderNode))
                    {
                        sender.Close(ex =>
                                {
                                }
                            );
                    }
                }

                // Removes the cache entry only if it still points at this node; a newer sender
                // already cached for the same address is left in place.
                if (_currentSenderCache.TryGetValue(sender.Address, out LinkedListNode<NetworkSender> currentSender) && ReferenceEquals(senderNode, currentSender))
                {
                    //only remove it once
                    _currentSenderCache.Remove(sender.Address);
                }
            }
        }

        private void ChunkedSend(NetworkSender sender, byte[] buffer, AsyncContinuation continuation)
        {
            // The counter starts at 0 and is incremented before use, so the first message is
            // number 1; the ulong fits the 20-digit field of the header.
            var uMessageNumber = (ulong) Interlocked.Increment(ref _messageCounter);

            // Each message gets its own ChunkSender holding its send position, so messages sharing
            // one sender don't share state.
            var chunkSender = new ChunkSender(
                continuation,
                OnOverflow,
                MaxMessageSize,
                buffer,
                _targetIdentifier,
                uMessageNumber,
                Encoding,
                sender);
            chunkSender.Start();
        }

        #endregion  Private methods

        #region ChunkSender inner class

        /// <summary>
        /// Sends one message as a sequence of datagrams, each a header plus a slice of the buffer.
        /// The next chunk is sent only from the previous send's completion, so chunks leave in
        /// order and the first error ends the message.
        /// </summary>
        private sealed class ChunkSender
        {
            #region Private constants

            /// <summary>
            /// Source id; message number zero-padded to 20 digits, enough for any ulong, so that
            /// field never changes width; chunk count; chunk number.
            /// </summary>
            private const string HEADER_FORMAT = "{0};{1:00000000000000000000};{2};{3};";

            #endregion Private constants

            #region Private fields

            private readonly AsyncContinuation _continuation;
            private readonly int _chunkPayloadSize;
            private readonly NetworkTargetOverflowAction _onOverflowAction;
            private readonly int _maxMessageSize;
            private readonly byte[] _buffer;
            private readonly string _sourceIdentifier;
            private readonly ulong _messageNumber;
            private readonly Encoding _encoding;
            private readonly NetworkSender _sender;
            private readonly string _numberOfChunksHeaderFieldFormat; // dyn padding required for super small chunk boxes (small overhead)
            private readonly int _numberOfChunks;
            private int _position;
            private int _remainingToSend;
            private int _chunkNumber;

            #endregion Private fields

            #region Public methods

            public ChunkSender(
                AsyncContinuation continuation,
                NetworkTargetOverflowAction onOverflowAction,
                int maxMessageSize,
                byte[] buffer,
                string sourceIdentifier,
                ulong messageNumber,
                Encoding encoding,
                NetworkSender sender)
            {
                _continuation = continuation;
                _position = 0;
                _remainingToSend = buffer.Length;
                _onOverflowAction = onOverflowAction;
                _maxMessageSize = maxMessageSize;
                _buffer = buffer;
                _chunkNumber = 1;
                _sourceIdentifier = sourceIdentifier;
                _messageNumber = messageNumber;
                _encoding = encoding;
                _sender = sender;

                // we need to reserve some space for the header
                var sBaseheader = string.Format(
                    CultureInfo.InvariantCulture,
                    HEADER_FORMAT,
                    _sourceIdentifier,
                    _messageNumber,
                    1,
                    1);

                // Example with UTF-8 and a 36-character Guid: the base header is 36+1+20+1+1+1+1+1
                // = 62 bytes, leaving 65000 - 62 = 64938 payload bytes per chunk, so a 200000-byte
                // message needs 4 chunks.
                var headerLength = _encoding.GetByteCount(sBaseheader);
                var maxChunkLength = _maxMessageSize - headerLength;

                // calculate number of Chunks and Chunk size
                var dBufferlength = buffer.Length;

                // initial calculation without considering length of header variables (chunkno, count)
                _chunkPayloadSize = maxChunkLength;
                // An empty buffer gives 0 chunks; SendNextChunk then completes without sending
                // anything.
                _numberOfChunks = dBufferlength / _chunkPayloadSize;
                if (dBufferlength % _chunkPayloadSize != 0)
                {
                    _numberOfChunks++;
                }

                _numberOfChunksHeaderFieldFormat = "0";

                // Count and chunk number share one zero-padded width, so every header of a message
                // has the same length and the payload size computed here holds for every chunk.
                if (_numberOfChunks > 9)
                {
                    // do correction of header size, so the max 
                    var paddingLength = 1;
                    // Widens the field one digit at a time, recomputing payload size with the
                    // longer header, until the count fits: width 2 up to 99 chunks, width 3 up to
                    // 999. Each extra digit costs two header bytes.
                    do
                    {
                        paddingLength++;
                        var paddingString = new string('0', paddingLength);

                        // recalculate new headersize
                        var fullHeader = string.Format(
                            CultureInfo.InvariantCulture,
                            HEADER_FORMAT,
                            _sourceIdentifier,
                            _messageNumber,
                            paddingString,
                            paddingString);

                        var fullHeaderLength = _encoding.GetByteCount(fullHeader);
                        // Thrown from the constructor, so it leaves Write directly rather than
                        // through the event's continuation.
                        if (fullHeaderLength > _maxMessageSize)
                            throw new OverflowException(
                                "Attempted to send a message so large that header containing size of message was larger than max message size. Don't do that.");

                        // set new variables
                        _chunkPayloadSize = _maxMessageSize - fullHeaderLength;
                        _numberOfChunks = dBufferlength / _chunkPayloadSize;

                        if (dBufferlength % _chunkPayloadSize != 0)
                        {
                            _numberOfChunks++;
                        }
                    } while (_numberOfChunks > Math.Pow(10,paddingLength) - 1);

                    _numberOfChunksHeaderFieldFormat = new string('0', paddingLength);
                }
            }

            public void Start()
            {
                SendNextChunk(null);
            }

            #endregion Public methods

            #region Private methods

            private void SendNextChunk(Exception ex)
            {
                // A failed chunk ends the message; the remaining chunks are not sent.
                if (ex != null)
                {
                    _continuation(ex);
                    return;
                }

                InternalLogger.Trace("Sending chunk, position: {0}, length: {1}", _position, _remainingToSend);

                // end recursion; we have already send the entire buffer
                if (_remainingToSend <= 0)
                {
                    _continuation(null);
                    return;
                }

                // calc chunkpayloadsize to send
                var chunksize = _remainingToSend;

                // Error and Discard act on the first chunk of an oversized message, before
                // anything is sent; any other action, such as Split, falls through and sends
                // full-size chunks.
                if (chunksize > _chunkPayloadSize)
                {
                    switch (_onOverflowAction)
                    {
                        case NetworkTargetOverflowAction.Error:
                            _continuation(
                                new OverflowException(
                                    string.Format(
                                        CultureInfo.CurrentCulture,
                                        "Attempted to send a message larger than max message size ({0}). Actual size was: {1}. Adjust OnOverflow and MaxMessageSize parameters accordingly.",
                                        _maxMessageSize,
                                        _buffer.Length)));
                            return;

                        case NetworkTargetOverflowAction.Discard:
                            InternalLogger.Trace("discard because chunksize > this.MaxMessageSize");
                            _continuation(null);
                            return;
                    }

                    chunksize = _chunkPayloadSize;
                }

                // add chunk header
                var header = string.Format(
                    CultureInfo.InvariantCulture,
                    HEADER_FORMAT,
                    _sourceIdentifier,
                    _messageNumber,
                    _numberOfChunks.ToString(_numberOfChunksHeaderFieldFormat, CultureInfo.InvariantCulture),
                    _chunkNumber.ToString(_numberOfChunksHeaderFieldFormat, CultureInfo.InvariantCulture));

                _chunkNumber++;

                // Header and payload go into one new buffer so each chunk is a single datagram;
                // _position and _remainingToSend advance before Send, whose completion reads them
                // for the next chunk.
                var headerBytes = _encoding.GetBytes(header);

                // create new buffer to fit header and chunk
                var buffertosend = new byte[chunksize + headerBytes.Length];

                // copy header to new buffer
                headerBytes.CopyTo(buffertosend, 0);

                // copy chunk to new buffer
                Array.Copy(_buffer, _position, buffertosend, headerBytes.Length, chunksize);

                // decrease overall remaining length
                _remainingToSend -= chunksize;

                // shift buffersend to next chunk
                _position += chunksize;

                // do send and recurse
                _sender.Send(buffertosend, 0, buffertosend.Length, SendNextChunk);
            }

            #endregion Private methods
        }

        #endregion ChunkSender inner class
    }

    /// <summary>
    /// Thread local random number generator.
    /// </summary>
    internal static class ThreadSafeRandom
    {
        /// <summary>
        /// Random is not thread-safe, so each thread gets its own instance; the shared one is only
        /// read for seeds, under a lock.
        /// </summary>
        private static readonly Random _global = new Random();

        [ThreadStatic]
        private static Random _local;

        private static Random instance
        {
            get
            {
                if (_local == null)
                {
                    int seed;
                    lock (_global)
                    {
                        seed = _global.Next();
                    }

                    _local = new Random(seed);
                }

                return _local;
            }
        }

        public static int Next()
        {
            return instance.Next();
        }
    }
}
