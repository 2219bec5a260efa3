/*
 * Tests the plug-in's keys. F8 turns all effects off and on and reports it in the HUD tip. The
 * other test keys do nothing until the left Ctrl+Shift+Alt+F10 combo turns them on, and the
 * right-hand combo turns them off again. Press, TestKeysOn and Tip are shared with the other test
 * classes, which reach the test keys the same way.
 */
using System.IO;
using System.Linq;
using ParanoiaMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class KeyTests
{
    /// <summary>
    /// Each press is followed by a tenth of a second of engine time, so the plug-in's update has
    /// seen the keys before the caller checks the result.
    /// </summary>
    internal static void Press(params Key[] keys) { Keyboard.current.Press(keys); Engine.Run(0.1f); }
    /// <summary>The dev combo, which turns the test keys on.</summary>
    internal static void TestKeysOn() => Press(Key.LeftCtrl, Key.LeftShift, Key.LeftAlt, Key.F10);
    internal static string Tip => HUDManager.Instance.shownTip;
    /// <summary>
    /// True only while some source is playing the test beep clip, which is how the test sees
    /// whether F7 did anything.
    /// </summary>
    static bool BeepPlaying => Object.FindObjectsOfType<AudioSource>().Any(s => s.clip == TestSounds.Beep && s.isPlaying);

    [Fact]
    public void KillSwitchMutesAndTheDevComboOpensTheTestKeys()
    {
        string dir = TestHost.Start();
        Engine.Run(5f);

        Press(Key.F8);
        Assert.Equal("Paranoia: Effects OFF", Tip);
        Engine.Run(1f);
        // One muted second is enough to empty what five seconds alone built up.
        Assert.Equal(0f, TestHost.Meter);          // falls at three times the rate while muted
        Press(Key.F8);
        Assert.Equal("Paranoia: Effects ON", Tip);

        Press(Key.F7);
        Assert.False(BeepPlaying);                 // test keys are off by default

        TestKeysOn();
        Assert.Equal("Paranoia: Test keys ON", Tip);
        // With the test keys on, F10 alone shows the meter in the tip.
        Press(Key.F10);
        Assert.StartsWith("Paranoia: Meter ", Tip);
        Press(Key.F7);
        Assert.True(BeepPlaying);
        Press(Key.Insert);
        Assert.Contains("World event: blink", TestHost.Log);
        Press(Key.F6);
        Assert.Contains("Phantom sound: FootstepsBehind (manual test)", TestHost.Log);
        Press(Key.F4);
        Assert.Contains("Audition 1/2 [step] Crawler/CrawlerStep", TestHost.Log);
        Press(Key.F3);
        // F4 auditions the first of two clips and F3 bans it, which shows up as a BannedClips line
        // in the config file in the host's directory.
        Assert.Contains("BannedClips = Crawler/CrawlerStep", File.ReadAllText(Path.Combine(dir, "local.paranoiamod.cfg")));

        Press(Key.RightCtrl, Key.RightShift, Key.RightAlt, Key.F10);
        Assert.Equal("Paranoia: Test keys OFF", Tip);
        Press(Key.F10);
        // F10 now leaves the tip as it was, so the meter key stopped answering along with the
        // other test keys.
        Assert.Equal("Paranoia: Test keys OFF", Tip);
    }
}
