/*
 * Checks the plug-in's sound lists: the example, run as a separate dotnet process with a temporary
 * folder as its argument, must write the bank and pool lists there, and F9 under the test host
 * must write a clip list, log how many lines it wrote and show a tip.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine.InputSystem;
using Xunit;

public class ClipDumpTests
{
    [Fact]
    public void TheExampleWritesTheBankAndPoolLists()
    {
        // The sound bank is built once a process, so the example runs in its own.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Process.Start("dotnet", new[] { typeof(ExampleHost).Assembly.Location, dir }).WaitForExit();
        Assert.Contains("step | Crawler | AudioSource | CrawlerStep | 1.0s", File.ReadAllText(Path.Combine(dir, "ParanoiaMod_SoundBank.txt")));
        Assert.Contains("facility_monsters | game | Crawler/CrawlerGrowl | 1.0s", File.ReadAllText(Path.Combine(dir, "ParanoiaMod_SoundPools.txt")));
    }

    [Fact]
    public void F9ListsEveryLoadedClip()
    {
        string dir = TestHost.Start();
        KeyTests.TestKeysOn();
        KeyTests.Press(Key.F9);
        string[] lines = File.ReadAllLines(Path.Combine(dir, "ParanoiaMod_AudioClips.txt"));
        Assert.Contains("CrawlerStep\t1.00s\t1ch", lines);
        // Comparing the file with its distinct, case-insensitively ordered copy proves that it has
        // no duplicate lines and is already in that order.
        Assert.Equal(lines.Distinct().OrderBy(l => l, StringComparer.OrdinalIgnoreCase), lines);
        Assert.Contains($"Dumped {lines.Length} audio clips", TestHost.Log);
        Assert.Equal("Paranoia: Audio clip list saved to BepInEx/config", KeyTests.Tip);
    }
}
