/*
 * Tests the ship terminal haunt. The config enables it with no alert share and makes its sounds
 * roll every second from zero tension with no cooldown. With the player in the ship, the test
 * waits for ghost typing and lets it finish. F11 then raises the alert, which shows WARNING and
 * closes the ship doors. Once the player is in the terminal, the ship lights go dark and an
 * emergency transmission shows, and all of it is undone thirty seconds after the player leaves.
 */
using System.Linq;
using ParanoiaMod;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class TerminalTests
{
    const string Cfg = "[Meta]\nConfigRevision = 16\n[Director]\nUseGlobalTimer = false\n[Terminal]\nEnabled = true\n" +
                       "AlertShare = 0\nSoundsMinTension = 0\nSoundsCooldownSeconds = 0\nSoundsChancePerSecond = 1\n";

    /// <summary>
    /// A text counts as shown only if some element holds exactly that text with alpha above zero,
    /// so a faded-out element doesn't pass.
    /// </summary>
    static bool OnScreen(string text) => Object.FindObjectsOfType<TextMeshProUGUI>().Any(t => t.text == text && t.color.a > 0f);

    [Fact]
    public void AboardTheTerminalTypesByItselfAndItsAlertLocksTheDoorsAndCutsTheLights()
    {
        TestHost.Start(Cfg);
        var player = ExampleHost.LocalPlayer;
        StartOfRound round = StartOfRound.Instance;
        player.isInsideFactory = false;
        player.isInHangarShipRoom = true;
        player.transform.position = new Vector3(0f, 0f, -96f);

        // Runs up to 120 seconds in 2-second steps and stops once ghost typing is logged; the
        // extra tenth of a second lets the typing sound start.
        for (int i = 0; i < 60 && !TestHost.Log.Contains("ghost typing"); i++) Engine.Run(2f);
        Engine.Run(0.1f);
        Assert.True(TestHost.Sounding(TerminalAudio.Typing));
        Engine.Run(10f);
        Assert.Contains("Terminal haunt (sounds) finished.", TestHost.Log);

        KeyTests.TestKeysOn();
        KeyTests.Press(Key.F11);
        Engine.Run(1f);
        Assert.True(OnScreen("WARNING"));
        Assert.True(TestHost.Sounding(TerminalAudio.Alert));
        // The ship doors animator's "Closed" flag shows the alert's lockdown.
        Assert.True(round.shipDoorsAnimator.GetBool("Closed"));

        player.inTerminalMenu = true;
        Engine.Run(2f);
        Light[] shipLights = round.elevatorTransform.GetComponentsInChildren<Light>().Where(l => l.gameObject.name == "ShipLight").ToArray();
        // Every light named ShipLight under the elevator sits at intensity 0 while the player is
        // in the terminal, and is back at 1 at the end.
        Assert.All(shipLights, l => Assert.Equal(0f, l.intensity));
        Assert.True(OnScreen("EMERGENCY TRANSMISSION"));

        player.inTerminalMenu = false;
        Engine.Run(30f);
        Assert.All(shipLights, l => Assert.Equal(1f, l.intensity));
        Assert.False(round.shipDoorsAnimator.GetBool("Closed"));
    }
}
