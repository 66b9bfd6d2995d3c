/*
 * Contract for an id-tagged player that plays, stops, pauses and queries named sounds.
 */
using Microsoft.Xna.Framework.Audio;

namespace GelCastle.Sound
{
    interface ISoundInstance
    {
        int Uuid { get; }

        bool Play(string name);
        bool Stop(string name);
        bool Pause(string name);
        bool IsPlaying(string name);
    }
}
