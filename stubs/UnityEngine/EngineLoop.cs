// Stand-in for the engine: the frame loop that the program runs.
using System.IO;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Boots the game (its [RuntimeInitializeOnLoadMethod] methods, the first scene), then runs frames
        // and hands each console line to the console device until it answers false (`quit`) or input ends.
        public static int Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!ConsoleDevice.Execute(line))
                    break;
            }
            return 0;
        }
    }
}
