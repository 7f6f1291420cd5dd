// The start: what the Unity player does. It starts the engine stand-in for the game's scripts and
// loads the first scene.
using StandIn;

namespace GarleZa.Play
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Echo = true;
            Host.Start(typeof(GarleZaPreRaceMenu).Assembly, args.Length > 0 ? args[0] : "SampleScene");
        }
    }
}
