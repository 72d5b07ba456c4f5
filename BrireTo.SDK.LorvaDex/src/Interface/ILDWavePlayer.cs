/*
 * Declares a disposable player that is initialized from a Stream with a dynamic-gain flag and then
 * driven by Play, Pause and Stop, exposing volume, current and total time, state and a stopped
 * event.
 */
using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDWavePlayer : IDisposable
    {
        float Volume { get; set; }
        LDPlaybackState PlaybackState { get; }
        TimeSpan CurrentTime { get; set; }
        TimeSpan TotalTime { get; }
        event EventHandler<EventArgs> PlaybackStopped;
        void Init(Stream source, bool dynamicGain);
        void Pause();
        void Play();
        void Stop();
    }
}
