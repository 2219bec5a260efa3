/*
 * Tests the red light event both as host and as receiver. StartRedLight brings up a Peer for
 * client 1, has it say Hello, turns on the test keys and fires the event with Shift+F5. The first
 * two tests check the effects here and the Red messages the peer gets, which end with kind 0 and
 * no darkness when the event finishes or F8 cuts it. The third test runs the other way: a Red
 * message from the peer darkens the facility until its messages stop.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class RedLightTests
{
    const string Cfg = "[Director]\nUseGlobalTimer = false\n";
    /// <summary>
    /// Power counts as on only when every powered light animator has its "on" flag set.
    /// </summary>
    static bool PowerOn => RoundManager.Instance.allPoweredLightsAnimators.All(a => a.GetBool("on"));
    static int MarksShown => Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.gameObject.name == "ParanoiaMark" && r.enabled);

    /// <summary>Victim, kind and darkness of the last red light message the peer got.</summary>
    static (ulong, byte, bool) LastRed(Peer peer)
    {
        // Fields are read in the order Peer.Send writes them after the protocol number. Presence
        // and flicker must be read to reach the darkness flag, even though they aren't returned.
        var r = peer.Last("Red");
        r.ReadValueSafe(out ulong victim);
        r.ReadValueSafe(out byte kind);
        r.ReadValueSafe(out float presence);
        r.ReadValueSafe(out float flicker);
        r.ReadValueSafe(out bool dark);
        return (victim, kind, dark);
    }

    /// <summary>Starts the red light here with a crewmate's peer in the lobby, and lets it run 5 s.</summary>
    static Peer StartRedLight()
    {
        TestHost.Start(Cfg);
        var peer = new Peer(1);
        // The Hello and a second of time let the host answer the peer before the event starts and
        // sends its Red messages.
        peer.Send("Hello");
        Engine.Run(1f);
        KeyTests.TestKeysOn();
        KeyTests.Press(Key.LeftShift, Key.F5);
        Engine.Run(5f);
        return peer;
    }

    [Fact]
    public void TheRedLightMarksTheWallsCutsThePowerAndTheAvengerStrikesWhileThePeerSeesIt()
    {
        var peer = StartRedLight();
        // The player turns round to the wall behind, where the marks are written.
        ExampleHost.LocalPlayer.gameplayCamera.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        // Half a second after the turn gives the marks on that wall time to show.
        Engine.Run(0.5f);

        Assert.Contains("Blood avenger spawned", TestHost.Log);
        Assert.False(PowerOn);
        Assert.True(MarksShown > 0);
        Assert.Contains(Object.FindObjectsOfType<Light>(), l => l.enabled && l.color.r > 0.9f && l.color.g < 0.1f);
        // The avenger breathes its hum, or the raspy voice's breath once the voice is built.
        AudioSource breath = Object.FindObjectsOfType<AudioSource>().Single(s => s.gameObject.name == "ParanoiaAvenger");
        Assert.True(TestHost.Sounding(breath.clip));
        // Victim 0 rather than the peer's 1, kind 1 while the event runs, and darkness on.
        Assert.Equal((0ul, (byte)1, true), LastRed(peer));

        // Seventy more seconds outlast the event. By then the avenger has taken the player below
        // 100 health, and the power and marks are back.
        Engine.Run(70f);
        Assert.Contains("Red light event finished.", TestHost.Log);
        Assert.True(ExampleHost.LocalPlayer.health < 100);
        Assert.True(PowerOn);
        Assert.Equal(0, MarksShown);
        Assert.Equal((0ul, (byte)0, false), LastRed(peer));
    }

    [Fact]
    public void TheKillSwitchEndsTheRedLightForThePeerToo()
    {
        var peer = StartRedLight();
        // Item2 is the kind byte, 1 while the event runs.
        Assert.Equal((byte)1, LastRed(peer).Item2);

        KeyTests.Press(Key.F8);
        Assert.True(PowerOn);
        Assert.Equal((0ul, (byte)0, false), LastRed(peer));
    }

    [Fact]
    public void APeersRedLightDarkensTheFacilityHereUntilItGoesSilent()
    {
        TestHost.Start(Cfg);
        var peer = new Peer(1);
        // Victim 1 is the peer's own client id, with kind 1, presence and flicker 1 and darkness
        // on, which the host logs as the crewmate holding the red flashlight.
        peer.Send("Red", 1ul, (byte)1, 1f, 1f, true);
        Engine.Run(1f);
        Assert.Contains("Crewmate has the red flashlight now", TestHost.Log);
        Assert.False(PowerOn);

        // Four more seconds with no further Red message make the host drop the peer's event and
        // restore the power.
        Engine.Run(4f);
        Assert.Contains("(no news from the victim)", TestHost.Log);
        Assert.True(PowerOn);
    }
}
