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
    /// <summary>
    /// Log player implementation.
    /// </summary>
    public class LogPlayerManager : ILogPlayerManager, INotifyPropertyChanged, IDisposable
    {
        #region Constants and Fields

        /// <summary>
        /// The log message prefix.
        /// </summary>
        private static readonly string _logMessagePrefix = FormattableString.Invariant($"{typeof(LogPlayerManager).Namespace}: {nameof(LogPlayerManager)}");

        /// <summary>
        /// The logging manager.
        /// </summary>
        private readonly ILoggingManager _loggingManager;

        /// <summary>
        /// The sleep handler.
        /// </summary>
        private readonly SleepHandler _sleepHandler;

        /// <summary>
        /// The release event.
        /// </summary>
        private readonly AutoResetEvent _threadReleasedEvent;

        /// <summary>
        /// The paused event.
        /// </summary>
        private readonly AutoResetEvent _threadPausedEvent;

        /// <summary>
        /// The log messages.
        /// </summary>
        private readonly IList<LoggingMessage> _logMessages = new List<LoggingMessage>();

        /// <summary>
        /// The worker.
        /// </summary>
        private readonly Thread _worker;

        /// <summary>
        /// The replay mode.
        /// </summary>
        private LogPlayerReplayMode _replayMode = LogPlayerReplayMode.RelativeSpeed;

        /// <summary>
        /// The absolute speed in ms.
        /// </summary>
        private int _absoluteSpeed = 500;

        /// <summary>
        /// The log replay callback.
        /// </summary>
        private Action<LoggingMessage> _logReplayCallback;

        /// <summary>
        /// The replay speed factor (the higher the faster).
        /// </summary>
        private double _replaySpeedFactor = 1.0d;

        /// <summary>
        /// The current index.
        /// </summary>
        private int _currentIndex;

        /// <summary>
        /// The remaining loops.
        /// </summary>
        private int _remainingLoops = 1;

        /// <summary>
        /// The remaining steps count.
        /// </summary>
        private int _remainingStepsToPlay;

        /// <summary>
        /// The state.
        /// </summary>
        private LogPlayerState _state = LogPlayerState.Paused;

        /// <summary>
        /// The loaded log count.
        /// </summary>
        private int _loadedLogCount;

        /// <summary>
        /// Minimum amount of time that is waited between replaying two log messages with a relative speed.
        /// </summary>
        private int _replaySpeedMinDelay;

        /// <summary> 
        /// Maximum amount of time that is waited between replaying two log messages with a relative speed.
        /// </summary>
        private int _replaySpeedMaxDelay;

        /// <summary>
        /// Whether the player has been disposed.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Whether the worker must exit.
        /// </summary>
        private bool _threadMustExit;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the absolute speed in ms.
        /// </summary>
        public int AbsoluteSpeed
        {
            get
            {
                return this._absoluteSpeed;
            }

            // Negative values are rejected; 0 makes AbsoluteSpeed mode replay without pauses.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                this._absoluteSpeed = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the current index.
        /// </summary>
        public int CurrentIndex
        {
            get
            {
                return this._currentIndex;
            }

            private set
            {
                this._currentIndex = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the log replay callback.
        /// </summary>
        public Action<LoggingMessage> LogReplayCallback
        {
            get
            {
                return this._logReplayCallback;
            }

            // The worker reads this for every message, so a new callback takes effect from the
            // next replayed message.
            set
            {
                Guard.ArgumentNotNull(value, nameof(value));
                this._logReplayCallback = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// The remaining loops.
        /// </summary>
        public int RemainingLoops
        {
            get
            {
                return this._remainingLoops;
            }

            // -1 loops endlessly, 0 makes Play return without starting, and n plays n passes
            // counting the current one.
            set
            {
                Guard.ArgumentNotLowerThan(value, -1, nameof(value));
                this._remainingLoops = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the replay speed min delay.
        /// </summary>
        public int ReplaySpeedMinDelay
        {
            get
            {
                return this._replaySpeedMinDelay;
            }

            // Lower bound in ms, applied after the relative delay is scaled.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                this._replaySpeedMinDelay = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the replay speed the max delay.
        /// </summary>
        public int ReplaySpeedMaxDelay
        {
            get
            {
                return this._replaySpeedMaxDelay;
            }

            // Upper bound in ms on the scaled relative delay; 0 disables the cap.
            set
            {
                Guard.ArgumentNotNegativeValue(value, nameof(value));
                this._replaySpeedMaxDelay = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the remaining steps to play.
        /// </summary>
        public int RemainingStepsToPlay
        {
            get
            {
                return this._remainingStepsToPlay;
            }

            // -1 means unlimited. The worker counts other values down and pauses at 0.
            private set
            {
                this._remainingStepsToPlay = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the replay mode.
        /// </summary>
        public LogPlayerReplayMode ReplayMode
        {
            get
            {
                return this._replayMode;
            }

            set
            {
                // Undefined is rejected and the field starts as RelativeSpeed, so this class never
                // hands Undefined to the worker.
                Guard.ArgumentNotEqualTo(value, LogPlayerReplayMode.Undefined, nameof(value));
                this._replayMode = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the replay speed factor.
        /// </summary>
        public double ReplaySpeedFactor
        {
            get
            {
                return this._replaySpeedFactor;
            }

            set
            {
                // Must be above zero because each relative gap is divided by it; 2.0 halves every
                // gap.
                Guard.ArgumentNotZeroOrNegativeValue(value, nameof(value));
                this._replaySpeedFactor = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public LogPlayerState State
        {
            get
            {
                return this._state;
            }

            private set
            {
                this._state = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the loaded log count.
        /// </summary>
        public int LoadedLogCount
        {
            get
            {
                return this._loadedLogCount;
            }
            private set
            {
                this._loadedLogCount = value;
                this.RaisePropertyChanged();
            }
        }

        #endregion

        #region Public events

        /// <summary>
        /// The invoked when a property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Construction and finalization

        /// <summary>
        /// Initializes a new instance of the <see cref="LogPlayerManager"/> class.
        /// </summary>
        /// <param name="logReplayCallback">The log replay callback.</param>
        public LogPlayerManager(Action<LoggingMessage> logReplayCallback)
        {
            Guard.ArgumentNotNull(logReplayCallback, nameof(logReplayCallback));
            this._logReplayCallback = logReplayCallback;

            this._sleepHandler = new SleepHandler();
            this._threadReleasedEvent = new AutoResetEvent(false);
            this._threadPausedEvent = new AutoResetEvent(false);
            // Background thread, so it never keeps the process alive; it starts in the Paused
            // state and blocks until Play releases it.
            this._worker = new Thread(this.DoPlay) { IsBackground = true };
            this._worker.Start();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogPlayerManager"/> class.
        /// </summary>
        /// <param name="loggingManager">The logging manager.</param>
        /// <param name="logReplayCallback">The log replay callback.</param>
        public LogPlayerManager(ILoggingManager loggingManager, Action<LoggingMessage> logReplayCallback)
            : this(logReplayCallback)
        {
            // A null logging manager is allowed and only turns tracing off.
            this._loggingManager = loggingManager;
            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(LogPlayerManager));
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Imports the logs.
        /// </summary>
        /// <param name="logStorages">The log storages.</param>
        /// <returns>The log messages.</returns>
        public IEnumerable<LoggingMessage> LoadLogs(IEnumerable<IQueryableLogStorage> logStorages)
        {
            Guard.ArgumentNotNull(logStorages, nameof(logStorages));

            // The worker reads the list while playing, so the list may only be replaced while
            // paused.
            if (this.State != LogPlayerState.Paused)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "{0} may only be executed when paused.", nameof(this.LoadLogs)));
            }

            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.LoadLogs));

            this._logMessages.Clear();

            // Merged in timestamp order. ForEach reads every storage to the end, so all
            // enumerators are disposed before the method returns.
            LogReaderManager.ReadSynchronizedLogStorages(logStorages).ForEach(oneMessage =>
            {
                this._logMessages.Add(oneMessage);
            });

            this.LoadedLogCount = this._logMessages.Count;
            // Reset to the start, because the old index may lie past the end of the new list.
            this.CurrentIndex = 0;
            // This is the internal list itself, not a copy, so a later LoadLogs changes what
            // callers hold.
            return this._logMessages;
        }

        /// <summary>
        /// Pauses the log player.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the log player is paused or stopped already. 
        /// </exception>
        public void Pause()
        {
            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.Pause));

            // Blocks until the worker has parked. The replay callback runs on the worker, so
            // calling this from the callback would wait forever.
            this.DoPause();
        }

        /// <summary>
        /// Plays until the log player is paused manually.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the log player is already playing and must be paused manually.
        /// </exception>
        public void Play()
        {
            this.Play(-1);
        }

        /// <summary>
        /// Pauses after the specified amount of steps.
        /// </summary>
        /// <param name="steps">
        /// The steps.
        /// </param>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the log player is already playing.
        /// </exception>
        public void Play(int steps)
        {
            // -1 means play until paused. 0 releases the worker, which pauses again without
            // replaying.
            Guard.ArgumentNotLowerThan(steps, -1, nameof(steps));

            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.Play));

            if (this.State == LogPlayerState.Playing)
            {
                throw new InvalidOperationException("Log player already playing.");
            }

            // No loops left: return quietly instead of starting.
            if (this.RemainingLoops == 0)
            {
                return;
            }

            // Steps and state are set before the worker is released, so it sees them when it
            // wakes. The signal of the worker's last park is dropped, so DoPause waits for the
            // next one.
            this.RemainingStepsToPlay = steps;
            this.State = LogPlayerState.Playing;
            this._threadPausedEvent.Reset();
            this._threadReleasedEvent.Set();
        }

        /// <summary>
        /// Rewinds the log player.
        /// </summary>
        /// <param name="steps">The steps.</param>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the log player is currently playing.
        /// </exception>
        public void Rewind(int steps)
        {
            // Steps is limited to the current index, so the index never goes below 0.
            Guard.ArgumentNotOutOfRange(steps, 0, this.CurrentIndex, nameof(steps));
            if (this.State != LogPlayerState.Paused)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "{0} may only be executed when paused.", nameof(this.Rewind)));
            }

            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.Rewind));

            this.CurrentIndex = this.CurrentIndex - steps;
        }

        /// <summary>
        /// Sets the current index.
        /// </summary>
        /// <param name="newIndex">The new index.</param>
        /// <exception cref="System.InvalidOperationException">
        /// Thrown if the log player is playing.
        /// </exception>
        public void SetCurrentIndex(int newIndex)
        {
            Guard.ArgumentNotOutOfRange(newIndex, 0, this._logMessages.Count - 1, nameof(newIndex));
            if (this.State != LogPlayerState.Paused)
            {
                throw new InvalidOperationException("Current index may only be set when paused.");
            }

            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.SetCurrentIndex));

            this.CurrentIndex = newIndex;
        }

        /// <summary>
        /// Jumps to the specified line in the log.
        /// </summary>
        /// <param name="lineNumber"> The line number.</param>
        public void JumpToLine(int lineNumber)
        {
            Guard.ArgumentNotOutOfRange(lineNumber, 1, this._logMessages.Count, nameof(lineNumber));
            if (this.State != LogPlayerState.Paused)
            {
                throw new InvalidOperationException("Current index may only be set when paused.");
            }

            this.SetCurrentIndex(lineNumber - 1);
        }

        /// <summary>
        /// Jumps to the specified timestamp in the log.
        /// </summary>
        /// <param name="timeStamp"> The timestamp.</param>
        public void JumpToTimestamp(DateTime timeStamp)
        {
            Guard.ArgumentNotNull(timeStamp, nameof(timeStamp));
            if (this.State != LogPlayerState.Paused)
            {
                throw new InvalidOperationException("Current index may only be set when paused.");
            }

            // The cast holds because the field is always the List created at construction. This
            // finds the first message whose OriginTimeStamp is at or after the given time.
            var index = ((List<LoggingMessage>)this._logMessages).FindIndex(m => m.OriginTimeStamp >= timeStamp);
            // No such message: go to the first line.
            if (index == -1)
            {
                this.JumpToLine(1);
            }
            else
            {
                this.JumpToLine(index + 1);
            }
        }

        /// <summary>
        /// Stops the log player.
        /// </summary>
        public void Stop()
        {
            this._loggingManager?.DefaultLoggingTraceHandler.Message("{0}.{1}", _logMessagePrefix, nameof(this.Stop));

            // Pause first, so the worker is parked before the index and counters are reset.
            this.DoPause();
            this.CurrentIndex = 0;
            this.RemainingStepsToPlay = 0;
            // Back to a single pass, the same as a new player.
            this.RemainingLoops = 1;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The raise property changed.
        /// </summary>
        /// <param name="propertyName">
        /// The property name.
        /// </param>
        protected virtual void RaisePropertyChanged([CallerMemberName]string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Cleanup all locally used resources.
        /// </summary>
        /// <param name="disposing">If set to <code>true</code> <see cref="IDisposable"/> resources will be cleaned.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this._isDisposed)
            {
                return;
            }

            this._isDisposed = true;
            if (disposing)
            {
                // The flag is set before the worker is released, because the worker checks it
                // right after waking.
                this._threadMustExit = true;
                this._sleepHandler.Cancel();
                this._threadReleasedEvent.Set();
                // Waits for the worker to leave its loop, a pending sleep being cancelled above,
                // before the handles it uses are disposed.
                this._worker.Join();
                this._threadReleasedEvent.Dispose();
                this._threadPausedEvent.Dispose();
                this._sleepHandler.Dispose();
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Does the pause.
        /// </summary>
        private void DoPause()
        {
            // Only a playing player needs the handshake; pausing a paused or stopped one does
            // nothing.
            if (this.State == LogPlayerState.Playing)
            {
                this.State = LogPlayerState.Paused;
                // Cancelling the pending sleep lets the worker reach the top of its loop instead
                // of finishing a long delay.
                this._sleepHandler.Cancel();
                this._sleepHandler.Reset();

                // wait until log player is paused.
                this._threadPausedEvent.WaitOne();
            }
        }

        /// <summary>
        /// Does the play.
        /// </summary>
        private void DoPlay()
        {
            // Worker loop: each pass replays at most one message and then waits out the delay.
            // While Paused it signals the event that DoPause waits on, then blocks on the release
            // event.
            while (true)
            {
                // if the replay is paused, wait until the replay is resumed.
                if (this.State == LogPlayerState.Paused)
                {
                    this._threadPausedEvent.Set();
                    this._threadReleasedEvent.WaitOne();
                }

                // Checked right after the wait, so the release set by Dispose ends the loop before
                // anything is replayed.
                if (this._threadMustExit)
                {
                    break;
                }

                // Play(0) or a finished step count pauses again without replaying anything.
                if (this.RemainingStepsToPlay == 0)
                {
                    this.State = LogPlayerState.Paused;
                    continue;
                }

                // The index may already lie past the end, for example after a finished pass, so
                // wrap or stop before reading a message.
                if (this.CurrentIndex >= this._logMessages.Count)
                {
                    // More than one loop left: start the next pass and count this one off.
                    if (this.RemainingLoops > 1)
                    {
                        this.CurrentIndex = 0;
                        this.RemainingLoops--;
                    }
                    else if (this.RemainingLoops == -1)
                    {
                        this.CurrentIndex = 0;
                    }

                    if (this.CurrentIndex >= this._logMessages.Count)
                    {
                        // Last pass done, or no message loaded: the index stays past the end, so a
                        // later Play pauses again here until Stop, Rewind or SetCurrentIndex moves
                        // it back.
                        this.State = LogPlayerState.Paused;
                        continue;
                    }
                }

                // Re-checked because Pause may have set Paused from the caller's thread since the
                // top of the loop.
                if (this.State == LogPlayerState.Playing)
                {
                    // execute the log replay callback.
                    this.LogReplayCallback.Invoke(this._logMessages[this.CurrentIndex]);
                    this.CurrentIndex++;

                    if (this.RemainingStepsToPlay != -1)
                    {
                        this.RemainingStepsToPlay--;
                    }
                }

                // Pausing here makes the next pass signal the paused event and block.
                if (this.RemainingStepsToPlay == 0)
                {
                    this.State = LogPlayerState.Paused;
                }

                // Wrap right after the last message, so the delay below compares the right pair of
                // messages and a new pass starts without waiting.
                if (this.CurrentIndex >= this._logMessages.Count)
                {
                    if (this.RemainingLoops > 1)
                    {
                        this.CurrentIndex = 0;
                        this.RemainingLoops--;
                    }
                    else if (this.RemainingLoops == -1)
                    {
                        this.CurrentIndex = 0;
                    }
                    else
                    {
                        this.State = LogPlayerState.Paused;
                    }
                }

                // sleep until the timespan between this and the next one forward sample is passed.
                if (this.State == LogPlayerState.Playing)
                {
                    switch (this.ReplayMode)
                    {
                        case LogPlayerReplayMode.Undefined:
                            throw new InvalidOperationException("Replay mode may not be Undefined.");
                        case LogPlayerReplayMode.RelativeSpeed:

                            // Right after a wrap there is no previous message in this pass, so the
                            // first message plays without a delay.
                            if (this.CurrentIndex == 0)
                            {
                                continue;
                            }

                            // replay relative to the timestamps in the log
                            var nextTimeSpanToWait = this._logMessages[this.CurrentIndex].TimeStamp - this._logMessages[this.CurrentIndex - 1].TimeStamp;

                            // double.IsPositiveInfinity(this.ReplaySpeedFactor) (in case of Null - message otherwise double overflow: Number of milliseconds to wait is too high!) 
                            var delay = Math.Max((nextTimeSpanToWait > TimeSpan.Zero && !double.IsPositiveInfinity(this.ReplaySpeedFactor)) ? (int)(nextTimeSpanToWait.TotalMilliseconds / this.ReplaySpeedFactor) : 0, ReplaySpeedMinDelay);
                           
                            // Avoid huge delays when timestamps are bogus in the log files
                            if (this.ReplaySpeedMaxDelay > 0)
                            {
                                // Example: a 2000 ms gap at factor 4 gives 500 ms, which is raised
                                // to ReplaySpeedMinDelay if lower and capped here, so a cap of 300
                                // yields 300.
                                delay = Math.Min(delay, this.ReplaySpeedMaxDelay);
                            }

                            // consecutive log records may have the same timestamp, no wait needed then
                            if (delay <= 0)
                            {
                                continue;
                            }

                            this._sleepHandler.Sleep(delay, true);

                            break;

                        case LogPlayerReplayMode.AbsoluteSpeed:

                            // Zero means messages follow each other with no pause.
                            if (this.AbsoluteSpeed == 0)
                            {
                                break;
                            }
                            
                            this._sleepHandler.Sleep(this.AbsoluteSpeed, true);
                            break;

                        default:

                            throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, "Player replay mode {0} is not supported", this.ReplayMode));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
