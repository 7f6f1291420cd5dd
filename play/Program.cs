// The start: what the Unity player does. It starts the engine stand-in for the game's scripts,
// loads the first scene (SampleScene unless one is named), runs its first frame and reads commands
// from standard input until `quit`, the end of input or the game quits.
using System;
using StandIn;

namespace GarleZa.Play
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Echo = true;
            Game.Boot(args.Length > 0 ? args[0] : "SampleScene");
            // The first frame is on screen before any input can come.
            Host.Step();
            string line;
            while (!Host.QuitRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
                Commands.Run(line);
        }
    }
}
