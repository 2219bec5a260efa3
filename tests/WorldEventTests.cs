/*
 * Tests the world events. With the test keys on, each Insert press plays the event with the loop's
 * id, and a table of checks says what each must show or play within sixty frames of the press.
 * Each event gets twenty seconds to end, and a final minute shows the world restored: lamps on,
 * scrap visible, and the door wall and foreign light gone. The second test shows that an event
 * which finds nothing to work on still lets Play start the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParanoiaMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class WorldEventTests
{
    static Transform Find(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
    /// <summary>
    /// Counts powered light animators whose "on" flag is off; the blink should darken five and the
    /// lights chain three.
    /// </summary>
    static int LampsOff => RoundManager.Instance.allPoweredLightsAnimators.Count(a => !a.GetBool("on"));

    [Fact]
    public void InsertPlaysTheElevenWorldEventsInTurnAndEachPutsTheWorldBack()
    {
        TestHost.Start("[Director]\nUseGlobalTimer = false\n");
        KeyTests.TestKeysOn();
        Transform cam = ExampleHost.LocalPlayer.gameplayCamera.transform;
        Renderer scrap = Find("Scrap").GetComponent<Renderer>();
        // What each event shows or plays within two seconds of its key press.
        var effects = new Dictionary<int, Func<bool>>
        {
            [WorldEvents.Blink] = () => LampsOff == 5,
            [WorldEvents.Heartbeat] = () => TestHost.Sounding(TestSounds.Heartbeat),
            [WorldEvents.Knock] = () => TestHost.Sounding(TerminalAudio.Knock),
            [WorldEvents.FakeHud] = () => KeyTests.Tip == "WARNING: LOW OXYGEN" || HUDManager.Instance.clockNumber.text == "10:45\nAM",
            [WorldEvents.Breath] = () => TestHost.Sounding(PhantomSynth.Get("VentWhoosh")),
            [WorldEvents.Groan] = () => TestHost.Sounding(PhantomSynth.Get("LowMoan")),
            [WorldEvents.LightsChain] = () => LampsOff == 3,
            [WorldEvents.ForeignLight] = () => Find("ParanoiaForeignLight") != null,
            [WorldEvents.ItemMoved] = () => Find("ParanoiaMovedItem") != null && !scrap.enabled,
            [WorldEvents.Gulp] = () => Find("ParanoiaDoorWall") != null,
            [WorldEvents.FriendBody] = () => Find("ParanoiaBody") != null,
        };
        // Ids run from 1 to WorldEvents.Count, and the loop relies on each Insert press playing
        // the event whose id matches the loop's.
        for (int id = 1; id <= WorldEvents.Count; id++)
        {
            // The knock comes from a closed door ahead, so the player turns to the door behind for it.
            cam.rotation = Quaternion.Euler(0f, id == WorldEvents.Knock ? 180f : 0f, 0f);
            KeyTests.Press(Key.Insert);
            bool shown = false;
            // The check runs on every frame for two seconds at 30 fps and needs to pass only once,
            // so a brief effect still counts.
            for (int frame = 0; frame < 60; frame++) { Engine.Frame(1f / 30f); shown = shown || effects[id](); }
            Assert.Contains("World event: " + WorldEvents.Name(id), TestHost.Log);
            Assert.True(shown, WorldEvents.Name(id));
            // Twenty seconds between presses let each event finish before the next one is played.
            Engine.Run(20f);
        }

        // A further minute lets the longest effects end, and the friend's body is logged as gone
        // by then.
        Engine.Run(60f);
        Assert.Contains("Friend's body is gone", TestHost.Log);
        Assert.Equal(0, LampsOff);
        Assert.True(scrap.enabled);
        Assert.Null(Find("ParanoiaDoorWall"));
        Assert.Null(Find("ParanoiaForeignLight"));
    }

    [Fact]
    public void AnEventThatFindsNothingToDoLetsTheNextOnePlay()
    {
        TestHost.Start("[Director]\nUseGlobalTimer = false\n");
        // An empty clock text gives the fake HUD's clock change nothing to work on, so it logs
        // "clock not found".
        HUDManager.Instance.clockNumber.text = "";  // no clock for the fake HUD to shift
        var world = Object.FindObjectOfType<WorldEvents>();
        // FakeHud may show the low-oxygen tip instead of touching the clock, so it is played up to
        // ten times, five seconds apart, until the clock attempt is logged.
        for (int i = 0; i < 10 && !TestHost.Log.Contains("Fake HUD: clock not found."); i++)
        {
            Assert.True(world.Play(WorldEvents.FakeHud, false, ExampleHost.LocalPlayer));
            Engine.Run(5f);
        }
        Assert.Contains("Fake HUD: clock not found.", TestHost.Log);
        // Play still accepts the heartbeat right after the failed fake HUD, so the failure held
        // nothing up.
        Assert.True(world.Play(WorldEvents.Heartbeat, false, ExampleHost.LocalPlayer));
    }
}
