using System;
using System.IO;

namespace GelCastle
{
    static class Program
    {
        static void Main()
        {
            // MonoGame reads the content paths against the executable's folder and SoundManager's
            // cue scan against the working directory: make them the same.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            using (Game1 game = new Game1())
            {
                game.Run();
            }
        }
    }
}
