using System;
using ParanoiaMod;
using UnityEngine;
using Xunit;

public class DirectorTests
{
    // The mark fills in 10 s: light at 3.5 s, medium at 6.5 s, heavy at 10 s of growth.
    const string Cfg = "[Meta]\nConfigRevision = 16\n[Director]\nFillSeconds = 10\nGlobalChance = 0\n";

    /// <summary>Runs second by second, each peer reporting its meter, until the condition holds or the time is up.</summary>
    static void Until(Func<bool> done, float seconds, params (Peer Peer, float Meter)[] peers)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f)
        {
            foreach (var (peer, meter) in peers) peer.Send("Report", meter, 1f, true, false, false, true);
            Engine.Run(1f);
        }
    }

    [Fact]
    public void TheHostsDirectorHandsEachTierToTheMostAfraidAndBroadcastsGlobalEvents()
    {
        TestHost.Start(Cfg);
        Until(() => TestHost.Log.Contains("event started on the host"), 10f);
        Assert.Contains("light event queued", TestHost.Log);   // alone in the lobby, the host takes its own tier

        var peer = new Peer(1);
        peer.Send("Hello");
        Until(() => peer.Count("Request") > 0, 15f, (peer, 90f));
        var r = peer.Last("Request");
        r.ReadValueSafe(out int id);
        r.ReadValueSafe(out int tier);
        r.ReadValueSafe(out int plan);
        r.ReadValueSafe(out bool team);
        Assert.Equal((EventDirector.Heavy, false), (tier, team));
        Assert.True(plan > 0);                                  // the host's red light plan for the day
        peer.Send("Reply", id, true);
        Engine.Run(0.5f);
        Assert.Contains("heavy event started on a client", TestHost.Log);

        Plugin.DirectorGlobalChance.Value = 1f;
        Until(() => peer.Count("World") > 0, 10f, (peer, 90f));
        var w = peer.Last("World");
        w.ReadValueSafe(out int world);
        w.ReadValueSafe(out ulong victim);
        Assert.Equal(1ul, victim);
        Assert.Contains($"global event {WorldEvents.Name(world)} sent to 1 other players, victim 1.", TestHost.Log);
    }

    [Fact]
    public void APeerThatGoesQuietOrRefusesLosesTheEventToTheNextMostAfraid()
    {
        TestHost.Start(Cfg);
        var (brave, scared) = (new Peer(1), new Peer(2));
        brave.Send("Hello");
        scared.Send("Hello");
        Until(() => scared.Count("Request") > 0, 15f, (scared, 90f), (brave, 50f));
        Assert.Equal(0, brave.Count("Request"));

        // No reply in 4 s: the next most afraid is asked.
        Until(() => brave.Count("Request") > 0, 6f, (scared, 90f), (brave, 50f));
        Assert.Equal(1, scared.Count("Request"));
        brave.Last("Request").ReadValueSafe(out int id);
        brave.Send("Reply", id, false);
        Until(() => false, 3f, (scared, 90f), (brave, 50f));
        Assert.Equal((1, 1), (scared.Count("Request"), brave.Count("Request")));

        // Six seconds after the first failure both may be asked again, the most afraid first.
        Until(() => scared.Count("Request") > 1, 5f, (scared, 90f), (brave, 50f));
        Assert.Equal((2, 1), (scared.Count("Request"), brave.Count("Request")));
    }

    [Fact]
    public void WithTheNetworkOffTheDirectorStartsItsTierOnTheLocalPlayer()
    {
        TestHost.Start("[Meta]\nConfigRevision = 16\n[Director]\nFillSeconds = 10\nNetwork = false\n");
        Engine.Run(10f);
        Assert.Matches(@"Director: (light|medium|heavy) alone event started \(victim meter \d+\)", TestHost.Log);
        Assert.DoesNotContain("Director net:", TestHost.Log.Replace("Director net: message handlers registered.", ""));
    }

    [Fact]
    public void TheMarkQueuesEachTierOnceNeverDowngradesAndDropsAnEventNobodyTakes()
    {
        TestHost.Start("[Meta]\nConfigRevision = 16\n[Director]\nUseGlobalTimer = false\nFillSeconds = 10\nMarkWaitSeconds = 1\n");
        var director = new EventDirector();
        director.Tick(4f, 1f);
        Assert.Equal((EventDirector.Light, 1), (director.Pending, director.Serial));
        director.Tick(3f, 1f);
        director.Tick(0.1f, 1f);
        Assert.Equal((EventDirector.Medium, 2), (director.Pending, director.Serial));
        director.Tick(3f, 1f);                                  // full: heavy, and the mark starts over
        Assert.Equal((EventDirector.Heavy, 3, 0f), (director.Pending, director.Serial, director.Global));
        director.Tick(4f, 1f);                                  // the light mark again cannot replace heavy
        Assert.Equal((EventDirector.Heavy, 3), (director.Pending, director.Serial));

        Engine.Run(1.5f);
        director.Tick(0f, 0f);                                  // stale: dropped even with no growth
        Assert.Equal(EventDirector.None, director.Pending);
    }
}
