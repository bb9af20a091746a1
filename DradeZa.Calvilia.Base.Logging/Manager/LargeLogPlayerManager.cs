/*
 * Replays messages from queryable log storages to a callback, either paced by the gaps between
 * their timestamps or at a fixed delay. LogReaderManager.ReadSynchronizedLogStorages merges the
 * storages into a buffer, which is polled for the next message. _nextMessage is the message about
 * to be delivered, and _previousMessage is the one delivered before it. A background worker
 * started in the constructor does all delivery: it parks on _threadReleasedEvent while State is
 * Paused, Play releases it, and Pause waits on _threadPausedEvent until it has parked again.
 * Sources and jumps may change only while paused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using DradeZa.Calvilia.Base.Logging.Handler;
using DradeZa.Calvilia.Base.Logging.Interface;
using DradeZa.Calvilia.Base.Logging.Model;
using DradeZa.Calvilia.Base.Utility;
using DradeZa.Calvilia.Base.Utility.Handler;

namespace DradeZa.Calvilia.Base.Logging.Manager
{
    public class LargeLogPlayerManager : ILogPlayerManager, INotifyPropertyChanged, IDisposable
    {
        private static readonly string _logMessagePrefix = FormattableString.Invariant($"{typeof(LargeLogPlayerManager).Namespace}: {nameof(LargeLogPlayerManager)}");

        private readonly ILoggingManager            _loggingManager;
        private readonly SleepHandler               _sleepHandler;
        private readonly AutoResetEvent             _threadReleasedEvent;
        private readonly AutoResetEvent             _threadPausedEvent;
        private readonly Thread                     _worker;

        private Action<LoggingMessage> _logReplayCallback;
        private LogPlayerReplayMode _replayMode = LogPlayerReplayMode.RelativeSpeed;
        private int _absoluteSpeed = 500;
        /// <summary>
        /// -1 means no limit; otherwise the count drops by one per delivered message, and the
        /// worker pauses itself at 0.
        /// </summary>
        private int _remainingStepsToPlay;
        private double _replaySpeedFactor = 1.0;
        private int _replaySpeedMinDelay;
        /// <summary>
        /// 0 leaves the relative delay without an upper bound.
        /// </summary>
        private int _replaySpeedMaxDelay;
        private IList<IQueryableLogStorage> _logSources;
        /// <summary>
        /// -1 repeats forever, n above 0 plays the sources n times, and 0 makes Play return without
        /// starting.
        /// </summary>
        private int _remainingLoops = 1;
        private LogPlayerState _state = LogPlayerState.Paused;
        private AutonomousBufferHandler<LoggingMessage> _messageBuffer;
        private bool _isDisposed;
        /// <summary>
        /// Null when the current pass has no message left, or before any source has been set.
        /// </summary>
        private LoggingMessage _nextMessage;
        /// <summary>
        /// Null at the start of each pass, because InitializeMessageBuffer clears it.
        /// </summary>
        private LoggingMessage _previousMessage;
        /// <summary>
        /// Set only by Dispose; the worker checks it on every iteration, right after a possible
        /// park.
        /// </summary>
        private bool _threadMustExit;

        public LargeLogPlayerManager(Action<LoggingMessage> logReplayCallback)
        {
            Guard.ArgumentNotNull(logReplayCallback, nameof(logReplayCallback));

            _logReplayCallback = logReplayCallback;
            _sleepHandler = new SleepHandler();
            _threadReleasedEvent = new AutoResetEvent(false);
            _threadPausedEvent = new AutoResetEvent(false);

            // State starts as Paused, so the worker parks on its first iteration until Play or
            // Dispose releases it.
            _worker = new Thread(DoPlay) {IsBackground = true};
            _worker.Start();
        }

        public LargeLogPlayerManager(ILoggingManager loggingManager, Action<LoggingMessage> logReplayCallback)
            : this(logReplayCallback)
        {
            _loggingManager = loggingManager;
            _loggingManager?.DefaultLoggingTraceHandler.Message(
                "{0}.{1}", _logMessagePrefix, nameof(LargeLogPlayerManager));
        }

        public int AbsoluteSpeed
        {
            get => _absoluteSpeed;
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                _absoluteSpeed = value;
                RaisePropertyChanged();
            }
        }

        public Action<LoggingMessage> LogReplayCallback
        {
            get => _logReplayCallback;
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));
                _logReplayCallback = value;
                RaisePropertyChanged();
            }
        }

        public int RemainingLoops
        {
            get => _remainingLoops;
            set
            {
                Guard.ArgumentNotLowerThan(value, -1, nameof(value));
                _remainingLoops = value;
                RaisePropertyChanged();
            }
        }

        public int ReplaySpeedMinDelay
        {
            get => _replaySpeedMinDelay;
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                _replaySpeedMinDelay = value;
                RaisePropertyChanged();
            }
        }

        public int ReplaySpeedMaxDelay
        {
            get => _replaySpeedMaxDelay;
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                _replaySpeedMaxDelay = value;
                RaisePropertyChanged();
            }
        }

        public int RemainingStepsToPlay
        {
            get => _remainingStepsToPlay;
            private set
            {
                _remainingStepsToPlay = value;
                RaisePropertyChanged();
            }
        }

        public LogPlayerReplayMode ReplayMode
        {
            get => _replayMode;
            set
            {
                Guard.ArgumentNotEqualTo(value, LogPlayerReplayMode.Undefined, nameof(value));
                _replayMode = value;
                RaisePropertyChanged();
            }
        }

        public double ReplaySpeedFactor
        {
            get => _replaySpeedFactor;
            set
            {
                Guard.ArgumentNotZeroOrNegativeValue(value, nameof(value));
                _replaySpeedFactor = value;
                RaisePropertyChanged();
            }
        }

        public LogPlayerState State
        {
            get => _state;
            private set
            {
                _state = value;
                RaisePropertyChanged();
            }
        }

        public void SetLogSources(IEnumerable<IQueryableLogStorage> logStorages)
        {
            Guard.ArgumentNotNull(logStorages, nameof(logStorages));

            if (State != LogPlayerState.Paused)
                throw new InvalidOperationException($"{nameof(SetLogSources)} may only be executed when paused.");

            _loggingManager?.DefaultLoggingTraceHandler.Message(                
                "{0}.{1}", _logMessagePrefix, nameof(SetLogSources));


            // Copied with ToList, so later changes to the caller's sequence do not reach the
            // replay; the new buffer starts a pass with the first message already read.
            _logSources = logStorages.ToList();
            InitializeMessageBuffer();
        }

        public void Pause()
        {
            _loggingManager?.DefaultLoggingTraceHandler.Message(                
                "{0}.{1}", _logMessagePrefix, nameof(Pause));
            DoPause();
        }

        /// <summary>
        /// A step count of -1 means no limit: the player runs until it is paused, stopped or out of
        /// loops.
        /// </summary>
        public void Play() => Play(-1);

        public void Play(int steps)
        {
            Guard.ArgumentNotLowerThan(steps, -1, nameof(steps));

            _loggingManager?.DefaultLoggingTraceHandler.Message(                
                "{0}.{1}", _logMessagePrefix, nameof(Play));

            if (State == LogPlayerState.Playing)
                throw new InvalidOperationException("Log player already playing.");

            // With no loops left, Play does nothing and State stays Paused.
            if (RemainingLoops == 0)
                return;

            // For example, Play(3) delivers three messages, after which the worker sets Paused and
            // parks.
            RemainingStepsToPlay = steps;
            State = LogPlayerState.Playing;
            // Drops the signal of the worker's last park, so DoPause waits for the next one, then
            // releases the worker blocked in DoPlay.
            _threadPausedEvent.Reset();
            _threadReleasedEvent.Set();
        }

        public void JumpToLine(int lineNumber)
        {
            Guard.ArgumentNotOutOfRange(lineNumber, 0, _messageBuffer.Count + 1, nameof(lineNumber));

            if (State != LogPlayerState.Paused)
                throw new InvalidOperationException($"{nameof(JumpToLine)} may only be executed when paused.");

            if (lineNumber == 1)
                return;

            for (var i = 1; i < lineNumber - 1; ++i)
                _messageBuffer.TryPop(out _);

            var exhausted = false;
            var result = false;
            LoggingMessage nextMessage = null;

            // Polls like ReadNextMessage until a message is popped or the source is exhausted.
            while (!result && !exhausted)
            {
                exhausted = _messageBuffer.IsSourceExhausted;
                result = _messageBuffer.TryPop(out nextMessage);

                if (!result)
                    Thread.Sleep(20);
            }

            _previousMessage = _nextMessage;
            _nextMessage = nextMessage;
        }

        public void JumpToTimestamp(DateTime timeStamp)
        {
            Guard.ArgumentNotNull(timeStamp, nameof(timeStamp));

            if (State != LogPlayerState.Paused)
                throw new InvalidOperationException($"{nameof(JumpToTimestamp)} may only be executed when paused.");

            var previousMessage = _nextMessage;
            // Discards messages older than timeStamp, waiting for the buffer to refill; the first
            // one at or after it becomes next, or null once the sources are exhausted. The current
            // _nextMessage itself is not compared.
            do { ReadNextMessage(); } while (_nextMessage != null && _nextMessage.OriginTimeStamp < timeStamp);

            // The message that was next before the jump becomes previous, not the last one
            // discarded.
            _previousMessage = previousMessage;
        }

        public void Stop()
        {
            _loggingManager?.DefaultLoggingTraceHandler.Message(                
                "{0}.{1}", _logMessagePrefix, nameof(Stop));
            // Pausing first keeps the worker parked while the buffer is rebuilt from the start;
            // steps and loops then return to their initial values, 0 and 1.
            DoPause();
            InitializeMessageBuffer();
            RemainingStepsToPlay = 0;
            RemainingLoops = 1;
        }

        private void DoPause()
        {
            // A player that is not Playing, including one the worker has already paused, returns
            // at once.
            if (State == LogPlayerState.Playing)
            {
                State = LogPlayerState.Paused;
                _sleepHandler.Cancel();
                _sleepHandler.Reset();
                // Returns once the worker reaches its park point, after any callback in progress
                // has returned.
                _threadPausedEvent.WaitOne();
            }
        }

        /// <summary>
        /// Advances one message: the current next becomes previous, and next becomes null only when
        /// a pop fails after the source was reported exhausted.
        /// </summary>
        private void ReadNextMessage()
        {
            var exhausted = false;
            var result = false;
            LoggingMessage nextMessage = null;

            // Exhaustion is read before the pop, so a message that arrives as the source finishes
            // is still taken; an empty but unfinished buffer is polled every 20 ms.
            while (!result && !exhausted)
            {
                exhausted = _messageBuffer.IsSourceExhausted;
                result = _messageBuffer.TryPop(out nextMessage);

                if (!result)
                    Thread.Sleep(20);
            }

            _previousMessage = _nextMessage;
            _nextMessage = nextMessage;
        }

        /// <summary>
        /// Each call starts a new pass from the beginning of _logSources and disposes the previous
        /// buffer. Afterwards _previousMessage is null, and _nextMessage holds the first message,
        /// or null for sources without any.
        /// </summary>
        private void InitializeMessageBuffer()
        {
            _messageBuffer?.Dispose();
            _messageBuffer = new AutonomousBufferHandler<LoggingMessage>(
                LogReaderManager.ReadSynchronizedLogStorages(_logSources),
                100,
                500);

            _nextMessage = null;
            _previousMessage = null;
            ReadNextMessage();
        }

        /// <summary>
        /// Worker loop: each iteration delivers at most one message and then waits the delay before
        /// the next one; it ends only through _threadMustExit.
        /// </summary>
        private void DoPlay()
        {
            while (true)
            {
                // Park point: signals DoPause, then blocks until Play or Dispose releases it.
                if (State == LogPlayerState.Paused)
                {
                    _threadPausedEvent.Set();
                    _threadReleasedEvent.WaitOne();
                }

                // Checked right after the release, so Dispose ends the loop before another
                // delivery.
                if (_threadMustExit)
                    break;

                // The step budget is used up; the next iteration parks.
                if (RemainingStepsToPlay == 0)
                {
                    State = LogPlayerState.Paused;
                    continue;
                }

                // End-of-pass handling before delivery. With RemainingLoops = 3, the sources are
                // played three times, and -1 restarts forever. Sources without any message pause
                // even so.
                if (_nextMessage == null)
                {
                    if (RemainingLoops > 1)
                    {
                        InitializeMessageBuffer();
                        RemainingLoops--;
                    }
                    else if (RemainingLoops == -1)
                    {
                        InitializeMessageBuffer();
                    }

                    if (_nextMessage == null)
                    {
                        State = LogPlayerState.Paused;
                        continue;
                    }
                }

                // Pause may have run on another thread since the checks above; in that case
                // nothing is delivered.
                if (State == LogPlayerState.Playing)
                {
                    LogReplayCallback(_nextMessage);
                    ReadNextMessage();

                    if (RemainingStepsToPlay != -1)
                        RemainingStepsToPlay--;
                }

                if (RemainingStepsToPlay == 0)
                {
                    State = LogPlayerState.Paused;
                }

                // The same end-of-pass handling runs after delivery, so a restart happens before
                // the delay. _previousMessage is then null, and RelativeSpeed delivers the first
                // message of the new pass without waiting.
                if (_nextMessage == null)
                {
                    if (RemainingLoops > 1)
                    {
                        InitializeMessageBuffer();
                        RemainingLoops--;
                    }
                    else if (RemainingLoops == -1)
                    {
                        InitializeMessageBuffer();
                    }
                    else
                    {
                        State = LogPlayerState.Paused;
                    }
                }

                // No longer playing, so the next iteration parks.
                if (State != LogPlayerState.Playing)
                    continue;

                if (_nextMessage == null)
                    continue;

                switch (ReplayMode)
                {
                    case LogPlayerReplayMode.Undefined:
                        throw new InvalidOperationException("Replay mode may not be Undefined.");
                    case LogPlayerReplayMode.RelativeSpeed:
                        if (_previousMessage == null)
                            continue;

                        // Messages 2000 ms apart with ReplaySpeedFactor 4 give 500 ms;
                        // ReplaySpeedMinDelay 100 leaves that at 500, and ReplaySpeedMaxDelay 300
                        // cuts it to 300. Equal or reversed timestamps, or an infinite factor,
                        // give 0 before the clamps, so only ReplaySpeedMinDelay can then add a
                        // wait.
                        var timeDiff = _nextMessage.TimeStamp - _previousMessage.TimeStamp;
                        var sleepMilliseconds = (int) (timeDiff > TimeSpan.Zero && !double.IsPositiveInfinity(ReplaySpeedFactor) ? timeDiff.TotalMilliseconds / ReplaySpeedFactor : 0);
                        sleepMilliseconds = Math.Max(sleepMilliseconds, ReplaySpeedMinDelay);

                        if (ReplaySpeedMaxDelay > 0)
                            sleepMilliseconds = Math.Min(sleepMilliseconds, ReplaySpeedMaxDelay);

                        if (sleepMilliseconds <= 0)
                            continue;

                        _sleepHandler.Sleep(sleepMilliseconds, true);
                        continue;
                    case LogPlayerReplayMode.AbsoluteSpeed:
                        // Waits AbsoluteSpeed before every next message regardless of timestamps;
                        // 0 plays the messages back to back.
                        if (AbsoluteSpeed != 0)
                            _sleepHandler.Sleep(AbsoluteSpeed, true);

                        break;
                    default:
                        throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture,
                            "Player replay mode {0} is not supported", ReplayMode));
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the calling thread. State, RemainingStepsToPlay and RemainingLoops also change
        /// inside DoPlay, so their notifications can arrive on the worker thread.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only the first call does any work; with disposing false, it only marks the object as
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            if (disposing)
            {
                // Sets the exit flag, cancels a pending sleep and releases the worker, then waits
                // for it to leave its loop before disposing the handles it uses.
                _threadMustExit = true;
                _sleepHandler.Cancel();
                _threadReleasedEvent.Set();
                _worker.Join();
                _threadReleasedEvent.Dispose();
                _threadPausedEvent.Dispose();
                _sleepHandler.Dispose();
                _messageBuffer?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
