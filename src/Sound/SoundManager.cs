/*
 * Base for sound managers: it loads XACT wave and sound banks through the AudioEngine and records
 * in cueMap which sound bank path owns each cue name. Registering a sound bank also scans its file
 * for cue names, which subclasses turn into playable instances. Subclasses must implement StopAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    public abstract class SoundManager
    {
	protected AudioEngine engine;
	protected Dictionary<string, WaveBank> waveBankList;
	protected Dictionary<string, SoundBank> soundBankList;
	protected Dictionary<string, string> cueMap;

	public SoundManager (AudioEngine engine)
	{
	    this.engine = engine;
	    waveBankList = new Dictionary<string, WaveBank>();
	    soundBankList = new Dictionary<string, SoundBank>();
	    cueMap = new Dictionary<string, string>();
	}

	public bool RegisterWaveBank (string path, bool streaming)
	{
	    // A path that is already registered returns false without loading it again.
	    if (waveBankList.ContainsKey(path))
	    {
		return false;
	    }
	    if (!streaming)
	    {
		waveBankList.Add(path, new WaveBank(engine, path));
	    }
	    else
	    {
		// The four-argument WaveBank constructor creates a streaming wave bank, here with offset 0
		// and packet size 4.
		waveBankList.Add(path, new WaveBank(engine, path, 0, 4));
	    }
	    engine.Update();
	    return true;
	}

	public bool RegisterSoundBank (string path)
	{
	    if (soundBankList.ContainsKey(path))
	    {
		return false;
	    }

	    // The sound bank is added before its cue names are scanned, so a failure while scanning
	    // leaves the bank registered.
	    soundBankList.Add(path, new SoundBank(engine, path));
	    List<string> soundBankCues = BuildCueList(path);
	    foreach (string cue in soundBankCues)
	    {
		// Dictionary.Add throws if a cue name already came from another bank, so cue names must be
		// unique across all sound banks.
		cueMap.Add(cue, path);
	    }

	    return true;
	}

	public List<string> AllCueNames
	{
	    get { return cueMap.Keys.ToList<string>(); }
	}

	/// <summary>
	/// Scans the file backwards from its end. Each zero byte hands off to ReadWord for the name
	/// just before it, and two consecutive 255 bytes stop the scan, so names are collected last to
	/// first.
	/// </summary>
	private List<string> BuildCueList (string path)
	{
	    List<string> output = new List<string>();
	    byte[] bytes = File.ReadAllBytes(path);

	    int tmpIndex = bytes.Length;
	    while (tmpIndex >= 0)
	    {
		tmpIndex--;
		// found end of cue payload, done!
		if ((bytes[tmpIndex] == 255) && (bytes[tmpIndex - 1] == 255))
		{
		    break;
		}
		else if (bytes[tmpIndex] == 0)
		{
		    tmpIndex = ReadWord(bytes, output, tmpIndex - 1);
		}
	    }

	    return output;
	}

	// read a string backwards
	private int ReadWord (byte[] input, List<string> list, int index)
	{
	    // Collects bytes backwards until a 0 or 255, then reverses them into a string. It returns
	    // the position of the name's first byte, so the caller's next decrement lands on the
	    // delimiter. For example, with 0 'a' 'b' 0 and reading started at 'b', it adds "ab" and
	    // returns the index of 'a'.
	    List<char> reverse = new List<char>();
	    while (input[index] != 255 && input[index] != 0)
	    {
		reverse.Add((char)input[index--]);
	    }
	    char[] word = reverse.ToArray<char>();
	    Array.Reverse(word);
	    list.Add(new string(word));
	    return index + 1;
	}

	public abstract bool StopAll ();
    }
}
