// Stand-in for the engine: the frame loop that the program runs.
using System.IO;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Runs frames and reads console commands until `quit` or the end of input.
        public static int Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
            }
            return 0;
        }
    }
}
