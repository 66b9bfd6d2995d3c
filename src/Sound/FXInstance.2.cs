using Microsoft.Xna.Framework.Audio;
using System.Collections.Generic;

namespace GelCastle.Sound
{
    partial class FXInstance : ISoundInstance
    {
        /// <summary>
        /// Each instance owns its own cue table, so stopping or replaying a cue here leaves other
        /// instances alone.
        /// </summary>
        public FXInstance(Dictionary<string, ReusableCue> cues, int uuid)
        {
            Uuid = uuid;
            this.cues = cues;
        }
    }
}
