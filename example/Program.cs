using System;

namespace Example
{
    public static class Program
    {
        /// <summary>Sets the game up, runs one command a line from standard input until end or quit, then quits.</summary>
        public static void Main()
        {
            Game.Setup();
            string line;
            while (!UnityEngine.EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                try
                {
                    string output = Game.Run(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
            }
            UnityEngine.EngineHost.Quit();
        }
    }
}
