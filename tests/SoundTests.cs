/*
 * Exercises the sound layer against real content banks: each test builds managers on an engine,
 * registers wave and sound banks, then drives instances through play, stop, pause and resume and
 * checks the boolean results and exceptions. FXManager hands out a distinct instance per request,
 * while MusicManager keeps one shared instance until it is removed. Banks must be registered
 * before cue names or playback are used.
 */
using System;
using System.Threading;
using GelCastle.Sound;
using Microsoft.Xna.Framework.Audio;
using Xunit;

// One thread for all tests: a game window and its GL context belong to the thread that made them.
[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace GelCastle.Tests
{
    public class SoundTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with its own
        /// engine and no registered banks.
        /// </summary>
        AudioEngine engine = new AudioEngine("Content/GelCastle.xgs");

        /// <summary>
        /// Registers both sfx banks so callers only need instances; the returned manager knows just
        /// the laugh cue.
        /// </summary>
        FXManager effects()
        {
            FXManager fx = new FXManager(engine);
            fx.RegisterWaveBank("Content/sfx.xwb", false);
            fx.RegisterSoundBank("Content/sfx.xsb");
            return fx;
        }

        [Fact]
        public void BanksRegisterOnceAndCueNamesComeFromTheSoundBanks()
        {
            FXManager fx = new FXManager(engine);
            Assert.True(fx.RegisterWaveBank("Content/sfx.xwb", false));
            // A second registration of the same path returns false rather than throwing.
            Assert.False(fx.RegisterWaveBank("Content/sfx.xwb", false));
            Assert.True(fx.RegisterSoundBank("Content/sfx.xsb"));
            Assert.False(fx.RegisterSoundBank("Content/sfx.xsb"));
            MusicManager music = new MusicManager(engine);
            Assert.True(music.RegisterWaveBank("Content/music.xwb", true));
            Assert.False(music.RegisterWaveBank("Content/music.xwb", true));
            Assert.True(music.RegisterSoundBank("Content/music.xsb"));
            Assert.Equal(new[] { "laugh" }, fx.AllCueNames);
            Assert.Equal(new[] { "music" }, music.AllCueNames);
        }

        [Fact]
        public void EachFxInstanceHasItsOwnIdAndIsRemovedById()
        {
            FXManager fx = effects();
            FXInstance a = fx.MakeNewInstance(), b = fx.MakeNewInstance();
            Assert.NotEqual(a.Uuid, b.Uuid);
            Assert.True(b.Play("laugh"));
            // The bank holds no cheer cue, so playing it throws instead of returning false.
            Assert.Throws<InvalidOperationException>(() => a.Play("cheer"));
            Assert.True(fx.RemoveSoundInstance(a.Uuid));
            // Removing an id that is already gone throws, unlike the false returned for repeated
            // bank registration.
            Assert.Throws<InvalidOperationException>(() => fx.RemoveSoundInstance(a.Uuid));
        }

        [Fact]
        public void ACuePlaysOnceAtATimeAndAgainAfterStoppingOrEnding()
        {
            FXInstance laugh = effects().MakeNewInstance();
            Assert.False(laugh.Stop("laugh"));
            Assert.True(laugh.Play("laugh"));
            // A cue already playing on this instance is not started again, so Play reports false.
            Assert.False(laugh.Play("laugh"));
            Assert.True(laugh.Stop("laugh"));
            Assert.False(laugh.IsPlaying("laugh"));
            Assert.True(laugh.Play("laugh"));
            // The wait relies on the laugh cue ending within 600 ms; Update lets the engine see
            // that it finished, so Stop then finds nothing playing.
            Thread.Sleep(600);
            engine.Update();
            Assert.False(laugh.Stop("laugh"));
            Assert.True(laugh.Play("laugh"));
        }

        [Fact]
        public void MusicIsOneInstanceThatPausesAndResumes()
        {
            MusicManager music = new MusicManager(engine);
            music.RegisterWaveBank("Content/music.xwb", false);
            music.RegisterSoundBank("Content/music.xsb");
            MusicInstance m = music.MakeNewInstance();
            Assert.Same(m, music.MakeNewInstance());
            Assert.False(m.Resume("music"));
            Assert.True(m.Play("music"));
            // Resume succeeds only on a paused cue, not on one that is playing or stopped.
            Assert.False(m.Resume("music"));
            Assert.True(m.Pause("music"));
            Assert.False(m.IsPlaying("music"));
            Assert.True(m.Resume("music"));
            Assert.True(m.IsPlaying("music"));
            Assert.True(m.Stop("music"));
            Assert.False(m.Resume("music"));
            Assert.True(music.RemoveSoundInstance(m.Uuid));
            Assert.Throws<InvalidOperationException>(() => music.RemoveSoundInstance(m.Uuid));
            // Once the shared instance is removed, the next MakeNewInstance creates a fresh one.
            Assert.True(music.StopAll());
            Assert.NotSame(m, music.MakeNewInstance());
        }
    }
}
