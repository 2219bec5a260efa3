using System.IO;
using BepInEx.Logging;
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

    public static float Meter => ParanoiaDirector.Instance.Meter;
}
