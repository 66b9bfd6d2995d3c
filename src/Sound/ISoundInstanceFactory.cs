/*
 * Contract for creating sound instances and removing them by integer id.
 */
namespace GelCastle.Sound
{
    interface ISoundInstanceFactory<T> where T : ISoundInstance
    {
        T MakeNewInstance();
        bool RemoveSoundInstance(int uuid);
    }

}
