using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using ParanoiaMod;
using UnityEngine;

/// <summary>Starts the plug-in through the example host on a fresh engine, with the given lines already in its config file.</summary>
static class TestHost
{
    /// <summary>Every line the plug-in logged since the last Start.</summary>
    public static string Log = "";
    static TestHost() { ManualLogSource.Logged += (level, line) => Log += line + "\n"; }

    public static string Start(string cfg = null)
    {
        Engine.Reset();
        Random.InitState(12345); // the same rolls in each test, whatever order the tests run in
        Plugin.DevUnlocked = false;
        Log = "";
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        if (cfg != null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "local.paranoiamod.cfg"), cfg);
        }
        ExampleHost.Start(dir);
        return dir;
    }

    /// <summary>A crewmate's player in the round, standing at the given spot.</summary>
    public static PlayerControllerB Crewmate(Vector3 at)
    {
        var mate = new GameObject("Crewmate").AddComponent<PlayerControllerB>();
        mate.transform.position = at;
        StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(mate).ToArray();
        return mate;
    }

    public static float Meter => ParanoiaDirector.Instance.Meter;

    /// <summary>Whether a source plays the clip and the clip holds a real sound.</summary>
    public static bool Sounding(AudioClip clip)
    {
        AudioSource source = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.clip == clip && s.isPlaying);
        if (source == null) return false;
        var data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        return data.Max() > 0.05f;
    }
}
