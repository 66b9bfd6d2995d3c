/*
 * Plays, stops and pauses named sound effects from the cue table it is given, returning whether
 * each call changed anything. Every per-name method throws InvalidOperationException for a name
 * that is missing from the table, so Box's "laugh" cue must be registered before it is used.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    class FXInstance : ISoundInstance
    {
	/// <summary>
	/// Set by the factory that creates the instance and exposed read-only through Uuid.
	/// </summary>
	private int uuid;
	private Dictionary<string, ReusableCue> cueList;

	public FXInstance (Dictionary<string, ReusableCue> cueList, int uuid)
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

        // Returns false instead of restarting a cue that is already playing, so repeated Play
        // calls never overlap the same cue.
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

        // Stopping an already stopped cue reports false, and stopping a playing one returns true.
        if (cueList[name].IsStopped)
        {
            return false;
        }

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

	public bool IsPlaying (string name)
	{
        if (!cueList.ContainsKey(name))
        {
            throw new InvalidOperationException("Instance does not contain cue: " + name);
        }

        return cueList[name].IsPlaying;
	}


	/// <summary>
	/// Stops every cue in the table immediately, whatever its state, and always returns true.
	/// </summary>
	public bool StopAll ()
	{
	    foreach (ReusableCue cue in cueList.Values)
	    {
		cue.Stop(AudioStopOptions.Immediate);
	    }
	    return true;
	}

    }
}
