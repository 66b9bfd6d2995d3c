/*
 * Hands out a single MusicInstance covering every cue registered so far. Repeat calls return the
 * same object until RemoveSoundInstance clears it, and StopAll acts on that instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    class MusicManager : SoundManager, ISoundInstanceFactory<MusicInstance>
    {
	private MusicInstance instance;

	public MusicManager (AudioEngine engine)
	    : base(engine)
	{
	    instance = null;
	}

	public MusicInstance MakeNewInstance ()
	{
	    if (instance != null)
	    {
		return instance;
	    }

	    Dictionary<string, ReusableCue> cueList = new Dictionary<string, ReusableCue>();

	    // The cue set is fixed when the instance is built; cues registered afterwards are missing
	    // from an instance that already exists.
	    foreach (string name in this.AllCueNames)
	    {
		// Copying the name into a fresh local gives each delegate its own captured value. The
		// delegate looks up the owning sound bank through cueMap when it runs.
		string delName = name;
		cueList.Add(name, new ReusableCue(delegate() { return soundBankList[cueMap[delName]].GetCue(delName); }));
	    }

	    // The single instance always gets uuid 1.
	    int uuid = 1;
	    instance = new MusicInstance(cueList, uuid);
	    return instance;
	}

	public bool RemoveSoundInstance(int uuid)
	{
	    if (instance == null)
	    {
        throw new InvalidOperationException("No instance created");
	    }

	    // The uuid argument is not checked, so any value clears the current instance.
	    instance = null;
	    return true;
	}

	// stop all music
	public override bool StopAll ()
	{
	    // Nothing to stop before MakeNewInstance or after removal.
	    if (instance != null)
	    {
		instance.StopAll();
	    }
	    return true;
	}
    }
}
