/*
 * Tests start-up. The plug-in writes its config file with defaults and revision 16 and creates the
 * ParanoiaDirector object. Migrating an older stored revision resets only the settings that
 * revision predates. The theory runs revisions 8, 10 and 15 against TestKeysEnabled and BeamBoost
 * while FillSeconds is reset each time, and a second start on the same directory shows the
 * migration doesn't repeat.
 */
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
        string dir = TestHost.Start();

        string cfg = File.ReadAllText(Path.Combine(dir, "local.paranoiamod.cfg"));
        Assert.Contains("AloneDistance = 35", cfg);
        Assert.Contains("ConfigRevision = 16", cfg);
        Assert.True(ParanoiaDirector.Instance);
        Assert.Equal("ParanoiaDirector", ParanoiaDirector.Instance.gameObject.name);
    }

    [Theory]
    [InlineData(8, false, false)]
    [InlineData(10, true, false)]
    [InlineData(15, true, true)]
    public void MigrationResetsWhatTheStoredRevisionPredatesAndRunsOnce(int revision, bool testKeysKept, bool beamBoostKept)
    {
        string dir = TestHost.Start("[Meta]\nConfigRevision = " + revision + "\n[Tools]\nTestKeysEnabled = true\n" +
                                    "[RedLight]\nBeamBoost = 5\n[Director]\nFillSeconds = 100\n");

        Assert.Equal(testKeysKept, Plugin.TestKeysEnabled.Value);
        Assert.Equal(beamBoostKept ? 5f : 2f, Plugin.RedLightBeamBoost.Value);
        // FillSeconds falls back to 450 from each of revisions 8, 10 and 15, although the file
        // asked for 100.
        Assert.Equal(450f, Plugin.DirectorFillSeconds.Value);
        Assert.Contains("ConfigRevision = 16", File.ReadAllText(Path.Combine(dir, "local.paranoiamod.cfg")));

        // The next launch finds revision 16 and keeps the user's edit.
        Plugin.DirectorFillSeconds.Value = 100f;
        // Reset and a direct ExampleHost.Start reuse the same directory, so the file rewritten by
        // the first start is read without TestHost.Start making a fresh one.
        Engine.Reset();
        ExampleHost.Start(dir);
        Assert.Equal(100f, Plugin.DirectorFillSeconds.Value);
    }
}
