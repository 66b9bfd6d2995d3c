/*
 * Creates sound instances, each holding its own ReusableCue for every known cue name. They are
 * kept under a random integer id, so StopAll can stop every live instance and RemoveSoundInstance
 * can drop one.
 */
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;

namespace GelCastle.Sound
{
    class FXManager : SoundManager, ISoundInstanceFactory<FXInstance>
    {
        public FXManager(AudioEngine engine) : base(engine)
        {
            rand = new Random();
            instances = new Dictionary<int, FXInstance>();
        }

        public FXInstance MakeNewInstance()
        {
            var cues = new Dictionary<string, ReusableCue>();

            foreach (string s in AllCueNames)
            {
                string delName = s;
                // Each lambda captures its own cue name and looks up the bank through cueMap only
                // when a cue is made.
                cues.Add(s, new ReusableCue(() => soundBankList[cueMap[delName]].GetCue(delName)));
            }

            // A repeated random id makes the following Add throw.
            int uuid = rand.Next();
            var result = new FXInstance(cues, uuid);
            instances.Add(uuid, result);
            return result;
        }

        public bool RemoveSoundInstance(int uuid)
        {
            // An unknown id throws instead of returning false.
            if (!instances.ContainsKey(uuid))
            {
                throw new InvalidOperationException("No instance with given uuid");
            }
            return instances.Remove(uuid);
        }

        public override bool StopAll()
        {
            foreach (var instance in instances.Values)
            {
                instance.StopAll();
            }
            return true;
        }

        Random rand;
        Dictionary<int, FXInstance> instances;
    }
}
