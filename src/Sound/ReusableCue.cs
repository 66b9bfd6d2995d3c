using System;
using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    /// <summary>
    /// An XNA cue plays once: each Play takes a fresh cue from the delegate and holds it, so Stop,
    /// Pause, Resume and the states act on the cue played last.
    /// </summary>
    class ReusableCue
    {
        private Func<Cue> makeCue;
        private Cue cue;

        public ReusableCue(Func<Cue> makeCue)
        {
            this.makeCue = makeCue;
        }

        /// <summary>
        /// Playing, and not paused.
        /// </summary>
        public bool IsPlaying
        {
            get { return cue != null && cue.IsPlaying && !cue.IsPaused; }
        }

        public bool IsPaused
        {
            get { return cue != null && cue.IsPaused; }
        }

        /// <summary>
        /// Nothing played yet, or the cue played last has stopped or ended.
        /// </summary>
        public bool IsStopped
        {
            get { return cue == null || cue.IsStopped; }
        }

        public void Play()
        {
            cue = makeCue();
            cue.Play();
        }

        public void Stop(AudioStopOptions options)
        {
            cue?.Stop(options);
        }

        public void Pause()
        {
            cue?.Pause();
        }

        public void Resume()
        {
            cue?.Resume();
        }
    }
}
