/*
 * Controls named music cues with the same contract as the effects instance: a missing name throws,
 * and the return value reports whether anything changed. It adds Resume. MusicManager builds a
 * single shared instance with one ReusableCue per registered cue name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    class MusicInstance : ISoundInstance
    {
	private int uuid;
	private Dictionary<string, ReusableCue> cueList;

	public MusicInstance (Dictionary<string, ReusableCue> cueList, int uuid)
	{
	    this.cueList = cueList;
	    this.uuid = uuid;
	}

	public int Uuid { get { return uuid; } }

	public bool Play (string name)
	{
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        // A cue that is already playing is left alone and reports false.
        if (cueList[name].IsPlaying)
        {
            return false;
        }

	    cueList[name].Play();
	    return true;
	}

	public bool Stop (string name)
	{
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        if (cueList[name].IsStopped)
        {
            return false;
        }

        // Stopping is immediate, not a fade-out.
        cueList[name].Stop(AudioStopOptions.Immediate);
	    return true;
	}

	public bool Pause (string name)
	{
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        if (cueList[name].IsPaused)
        {
            return false;
        }

        cueList[name].Pause();
	    return true;
	}

	public bool Resume (string name)
	{
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        // Resume acts only on a paused cue. A playing or stopped cue reports false, so starting a
        // stopped cue is left to Play.
        if (cueList[name].IsPlaying || cueList[name].IsStopped)
        {
            return false;
        }

        cueList[name].Resume();
	    return true;
	}

	public bool IsPlaying (string name) {
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        return cueList[name].IsPlaying;
	}

	/// <summary>
	/// Stops all cues immediately regardless of state; it always returns true.
	/// </summary>
	public bool StopAll()
	{
	    foreach (ReusableCue cue in cueList.Values)
	    {
		cue.Stop(AudioStopOptions.Immediate);
	    }
	    return true;
	}

    }
}
