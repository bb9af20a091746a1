/*
 * Declares a controller that replays logged messages through a callback. It supports play, pause,
 * stepping, jumping and looping, reports property changes and is disposable.
 */
using System;
using System.ComponentModel;
using DradeZa.Calvilia.Base.Logging.Model;

namespace DradeZa.Calvilia.Base.Logging.Manager
{
    public interface ILogPlayerManager : INotifyPropertyChanged, IDisposable
    {
        int AbsoluteSpeed { get; set; }
        /// <summary>
        /// Receives each replayed log message.
        /// </summary>
        Action<LoggingMessage> LogReplayCallback { get; set; }
        int RemainingLoops { get; set; }
        int ReplaySpeedMinDelay { get; set; }
        int ReplaySpeedMaxDelay { get; set; }
        /// <summary>
        /// Read-only, unlike the other counters; it reports the steps left.
        /// </summary>
        int RemainingStepsToPlay { get; }
        LogPlayerReplayMode ReplayMode { get; set; }
        double ReplaySpeedFactor { get; set; }
        LogPlayerState State { get; }
        
        void Pause();
        void Play();
        void Play(int steps);

        void JumpToLine(int lineNumber);

        void JumpToTimestamp(DateTime timeStamp);

        void Stop();
    }
}
