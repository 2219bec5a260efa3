using System.IO;
using ParanoiaMod;
using UnityEngine;
using Xunit;

// The engine stand-in is one game loop per process, so tests that start the plug-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void StartBindsTheConfigFileAndCreatesTheDirector()
    {
        Engine.Reset();
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        ExampleHost.Start(dir);

        string cfg = File.ReadAllText(Path.Combine(dir, "local.paranoiamod.cfg"));
        Assert.Contains("AloneDistance = 35", cfg);
        Assert.Contains("ConfigRevision = 16", cfg);
        Assert.True(ParanoiaDirector.Instance);
        Assert.Equal("ParanoiaDirector", ParanoiaDirector.Instance.gameObject.name);
    }
}
