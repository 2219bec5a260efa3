/*
 * Tests how the director's meter moves. It climbs while the local player is alone in the facility
 * and drops quickly with a crewmate close by. Outdoors it stays at zero by day and climbs at
 * night, and it jumps when a monster chases the player or a crewmate's body is first seen. Each
 * test starts a fresh host, adds crewmates, monsters or bodies to the round's lists, and runs
 * engine time before reading TestHost.Meter.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class MeterTests
{
    /// <summary>
    /// Claims revision 16, so migration keeps the file as written, and turns on the Fear section
    /// for the monster and body test.
    /// </summary>
    const string FearOn = "[Meta]\nConfigRevision = 16\n[Fear]\nEnabled = true\n";

    [Fact]
    public void MeterGrowsAloneInTheFacilityAndFallsNearACrewmate()
    {
        TestHost.Start();
        Engine.Run(10f);
        float alone = TestHost.Meter;
        // 0.56 a second over 10 s gives 5.6; the range leaves room for frame steps.
        Assert.InRange(alone, 5.0f, 6.2f);          // 0.35 x 1.6 a second

        TestHost.Crewmate(new Vector3(0f, 0f, 40f));         // beyond AloneDistance 35: still alone
        Engine.Run(1f);
        Assert.True(TestHost.Meter > alone);

        // At 10 units the crewmate is within AloneDistance. One second at 4 a second takes about
        // 3.44 off a value that grew about 0.56 in the previous second, leaving it at least 3
        // below alone.
        TestHost.Crewmate(new Vector3(0f, 0f, 10f));
        Engine.Run(1f);
        Assert.InRange(TestHost.Meter, 0f, alone - 3f);   // falls 4 a second
    }

    [Fact]
    public void OutdoorsTheMeterStaysDownByDayAndRisesAtNight()
    {
        TestHost.Start();
        // Outdoors the meter follows the time of day instead of the indoor alone rule.
        ExampleHost.LocalPlayer.isInsideFactory = false;
        Engine.Run(10f);                                  // the example's 11:45 AM, before OutdoorSafeUntil
        float day = TestHost.Meter;
        TimeOfDay.Instance.normalizedTimeOfDay = 0.9f;    // past OutdoorFullAt
        Engine.Run(10f);
        Assert.Equal(0f, day);
        // Ten seconds at 0.35 a second gives 3.5; the indoor 1.6 factor doesn't apply out here.
        Assert.InRange(TestHost.Meter, 3f, 4f);           // 0.35 a second
    }

    [Fact]
    public void AChasingMonsterAndAFirstSeenBodyRaiseTheMeter()
    {
        TestHost.Start(FearOn);

        var monster = new GameObject("Monster").AddComponent<EnemyAI>();
        monster.enemyType = new EnemyType { enemyName = "Crawler" };
        monster.transform.position = new Vector3(0f, 0f, 5f);
        monster.targetPlayer = ExampleHost.LocalPlayer;
        // A living monster 5 units away, in behaviour state 1 with the local player as its target,
        // is what the plug-in logs as a chase.
        monster.currentBehaviourStateIndex = 1;
        RoundManager.Instance.SpawnedEnemies.Add(monster);
        Engine.Run(2f);
        Assert.True(TestHost.Meter > 10f);          // rises near 8 a second, not 0.56
        Assert.Contains("Crawler is chasing you", TestHost.Log);

        // Killing the monster ends the chase. The crewmate stands 40 units away, so only its body,
        // 6 units from the player, matters.
        monster.isEnemyDead = true;
        PlayerControllerB mate = TestHost.Crewmate(new Vector3(0f, 0f, 40f));
        mate.isPlayerDead = true;
        mate.deadBody = new GameObject("Body").AddComponent<DeadBodyInfo>();
        mate.deadBody.transform.position = new Vector3(0f, 0f, 6f);
        float before = TestHost.Meter;
        Engine.Run(0.5f);
        Assert.True(TestHost.Meter - before > 12f); // the one-time jump
        Assert.Contains("the chase is over", TestHost.Log);
        before = TestHost.Meter;
        Engine.Run(0.5f);
        // A second half second adds less than 2, so the jump of over 12 is paid once for that body
        // while ordinary growth goes on.
        Assert.True(TestHost.Meter - before < 2f);  // once per body
    }
}
