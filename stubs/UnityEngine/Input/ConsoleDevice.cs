// Stand-in for the engine: the console device (screen, keyboard and mouse) read from standard input.
namespace UnityEngine
{
    public static class ConsoleDevice
    {
        // Runs one console command; false ends the program.
        public static bool Execute(string line)
        {
            return line.Trim() != "quit";
        }

        // Called by the frame loop at the start and the end of every frame.
        public static void BeginFrame() { }
        public static void EndFrame() { }
    }
}
