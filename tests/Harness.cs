using System;
using System.IO;
using System.Linq;
using GarleZa.Play;
using StandIn;
using UnityEngine;

// Loads play's scenes on a fresh engine and drives them the way play's commands do.
static class Harness
{
    public static string PrefsPath;

    // The scene's objects are awake when `beforeFirstFrame` runs; nothing has started yet.
    public static void Boot(string scene = "SampleScene", bool keepPrefs = false, Action beforeFirstFrame = null)
    {
        string prefs = keepPrefs ? PrefsPath : Path.Combine(Path.GetTempPath(), "garleza-" + Guid.NewGuid().ToString("N") + ".json");
        Host.Reset();
        Host.PlayerPrefsPath = PrefsPath = prefs;
        Game.Boot(scene);
        beforeFirstFrame?.Invoke();
        Host.Step();
    }

    public static void Do(params string[] commands)
    {
        foreach (string command in commands)
            Commands.Run(command);
    }

    // Clicks Start and runs until the flag has released the race.
    public static void StartRace()
    {
        Do("click Start Button");
        Host.Step(140);
    }

    // Through the flag and the countdown, with the player car free to drive.
    public static void Green()
    {
        Boot();
        StartRace();
        Host.Run(4.1f);
    }

    public static PrometeoCarController_Realistic_final_v2 Player => Get<PrometeoCarController_Realistic_final_v2>("Player Car");

    public static GameObject Object(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).First(g => g.name == name);

    public static T Get<T>(string name) where T : Component => Object(name).GetComponent<T>();

    public static bool Logged(string line) => Host.Log.Contains(line);
}
