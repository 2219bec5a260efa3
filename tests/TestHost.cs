using System.IO;
using ParanoiaMod;
using UnityEngine;

/// <summary>Starts the plug-in through the example host on a fresh engine, with the given lines already in its config file.</summary>
static class TestHost
{
    public static string Start(string cfg = null)
    {
        Engine.Reset();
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
