using UnityEngine;

namespace Start
{
    // The program: plays the engine's part and runs the game's frame loop until `quit`.
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneBuilder.Configure();
            SceneBuilder.RegisterScenes();
            return EngineLoop.Run(System.Console.In);
        }
    }
}
