/*
 * Links the tension director across a Netcode lobby with named custom messages, each starting with
 * a protocol number that receivers must match. Poll, called regularly, attaches the handlers
 * whenever the messaging manager changes and resets session state; a client then sends hello up to
 * four times and counts as Client only once the host acknowledges. Clients push reports through
 * ClientUpdate, which the host stores per peer. In HostUpdate the host ticks the director and
 * either broadcasts a global event or asks one client to start an event, with one request in
 * flight until a reply or timeout. Red-light messages go from a client to the host, which relays
 * them to the others.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ParanoiaMod;

/// <summary>
/// One player's state as the scheduler sees it: built by ParanoiaDirector, sent by ClientUpdate
/// and stored per peer on the host.
/// </summary>
internal struct DirectorReport
{
    public float Meter;
    public float Growth;
    public bool Alone;
    public bool Busy;
    public bool Running;
    public bool Isolated;
}

/// <summary>
/// Cross-client side of the tension director (only used while Director Network is on).
/// Each client reports how much it is experiencing; the host's director decides when an event is
/// due and asks the most-experienced client to start one, so the experience is guaranteed somewhere.
/// </summary>
internal sealed class DirectorNet
{
    /// <summary>
    /// Written first in every message; a receiver drops any message whose number differs, so both
    /// sides must change it together.
    /// </summary>
    private const int Protocol = 3;
    private const string MsgHello = "ParanoiaMod.Hello";
    private const string MsgHelloAck = "ParanoiaMod.HelloAck";
    private const string MsgReport = "ParanoiaMod.Report";
    private const string MsgRequest = "ParanoiaMod.Request";
    private const string MsgReply = "ParanoiaMod.Reply";
    private const string MsgWorld = "ParanoiaMod.World";
    private const string MsgRed = "ParanoiaMod.Red";
    private const float ReportInterval = 1f;
    /// <summary>
    /// A peer whose last report is older than this many seconds is ignored when the host computes
    /// growth and picks a victim.
    /// </summary>
    private const float ReportStale = 4f;
    /// <summary>
    /// A request with no reply after this many seconds marks that client as failed.
    /// </summary>
    private const float ReplyTimeout = 4f;
    /// <summary>
    /// The failed set is cleared once this many seconds have passed since its first entry.
    /// </summary>
    private const float FailedResetSeconds = 6f;

    public enum NetMode
    {
        Offline,
        Host,
        Client,
    }
    /// <summary>
    /// Host-side record for one client; Seen starts at -999 so a peer known only from its hello
    /// counts as stale until it reports.
    /// </summary>
    private sealed class Peer
    {
        public ulong ClientId;
        public DirectorReport Report;
        public float Seen = -999f;
    }

    /// <summary>
    /// Filled on the host by hellos, reports and the host's own entry in HostUpdate; keyed by
    /// client id and cleared on every session reset.
    /// </summary>
    private readonly Dictionary<ulong, Peer> _peers = new();
    /// <summary>
    /// Clients that refused or timed out; they are skipped as victims until the set is cleared.
    /// </summary>
    private readonly HashSet<ulong> _failed = new();
    private CustomMessagingManager? _cmm;

    // Client side: is the host running the same protocol version? Until then events stay local.
    private bool _hostHasMod;
    /// <summary>
    /// Counts hellos sent; after four the client stops asking and stays Offline.
    /// </summary>
    private int _helloTries;
    private float _nextHello;
    private float _nextReport;

    // Host side state machine for the in-flight request (one at a time).
    private float _failedSince;
    /// <summary>
    /// Earliest time the host may try another victim pick, set one second ahead on each attempt.
    /// </summary>
    private float _nextPick;
    private int _requestId;
    /// <summary>
    /// -1 means no request is in flight; otherwise the id the host waits to see in a reply.
    /// </summary>
    private int _awaitId = -1;
    private ulong _awaitClient;
    private int _awaitTier;
    private int _awaitPlan;
    private float _awaitSince;
    /// <summary>
    /// Id of a remote request that succeeded, with its tier and plan, left for the next HostUpdate
    /// call to finish; -1 means none.
    /// </summary>
    private int _remoteDone = -1;
    private int _remoteDoneTier;
    private int _remoteDonePlan;
    /// <summary>
    /// Director serial the cached global roll in _globalRoll belongs to.
    /// </summary>
    private int _rolledFor = -1;
    private bool _globalRoll;

    /// <summary>
    /// Called on a client when the host asks for an event, with tier, plan and team; its return
    /// value is sent back as success.
    /// </summary>
    public Func<int, int, bool, bool>? StartRequested;

    /// <summary>
    /// Receives the global event id and whether the local player is its victim.
    /// </summary>
    public Action<int, bool>? WorldRequested;
    public Action<ulong, byte, float, float, bool>? RedReceived;

    public NetMode Mode { get; private set; }
    public int PeerCount => _peers.Count;

    public void Poll()
    {
        // The messaging manager only exists while connected; reattach on (re)connect, reset on leave.
        var nm = NetworkManager.Singleton;
        // A manager that stops listening reads as null, which counts as a change and triggers the
        // reset below.
        var cmm = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
        if (!ReferenceEquals(cmm, _cmm))
        {
            // Handlers are removed from the old manager before switching, and the session is reset
            // so no peer or request carries over between connections.
            Unregister();
            ResetSession();
            _cmm = cmm;
            if (_cmm != null)
            {
                Register();
            }
        }

        // With the setting off the mode reads Offline, though the handlers stay registered.
        if (_cmm == null || !Plugin.DirectorNetwork.Value)
        {
            Mode = NetMode.Offline;
            return;
        }

        // The host needs no handshake; it learns about clients from their hellos and reports.
        if (nm!.IsServer)
        {
            Mode = NetMode.Host;
            return;
        }

        // Client: announce Paranoia a few times until the host answers.
        if (!_hostHasMod && _helloTries < 4 && Time.unscaledTime >= _nextHello)
        {
            // Hellos go out five seconds apart, the first two seconds after a reset: roughly at 2,
            // 7, 12 and 17 seconds.
            _helloTries++;
            _nextHello = Time.unscaledTime + 5f;
            Send(
                MsgHello,
                NetworkManager.ServerClientId,
                w =>
                {
                    w.WriteValueSafe(Protocol);
                }
            );
            if (_helloTries == 4)
            {
                Plugin.Log.LogInfo(
                    "Director net: the host did not answer (no Paranoia or another version). Events stay local."
                );
            }
        }

        // Only a matching HelloAck sets _hostHasMod, so until then the client reports Offline.
        Mode = _hostHasMod ? NetMode.Client : NetMode.Offline;
    }

    private void ResetSession()
    {
        _hostHasMod = false;
        _helloTries = 0;
        // Delays the first hello by two seconds after each (re)connect.
        _nextHello = Time.unscaledTime + 2f;
        _peers.Clear();
        _failed.Clear();
        _awaitId = -1;
        _remoteDone = -1;
    }

    private void Register()
    {
        // If one registration throws, the ones after it are skipped and only a warning is logged.
        try
        {
            _cmm!.RegisterNamedMessageHandler(MsgHello, OnHello);
            _cmm.RegisterNamedMessageHandler(MsgHelloAck, OnHelloAck);
            _cmm.RegisterNamedMessageHandler(MsgReport, OnReport);
            _cmm.RegisterNamedMessageHandler(MsgRequest, OnRequest);
            _cmm.RegisterNamedMessageHandler(MsgReply, OnReply);
            _cmm.RegisterNamedMessageHandler(MsgWorld, OnWorld);
            _cmm.RegisterNamedMessageHandler(MsgRed, OnRed);
            Plugin.Log.LogInfo("Director net: message handlers registered.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Director net: could not register messages: " + e.Message);
        }
    }

    private void Unregister()
    {
        if (_cmm == null)
        {
            return;
        }

        // Errors while unregistering are swallowed; _cmm is cleared either way.
        try
        {
            _cmm.UnregisterNamedMessageHandler(MsgHello);
            _cmm.UnregisterNamedMessageHandler(MsgHelloAck);
            _cmm.UnregisterNamedMessageHandler(MsgReport);
            _cmm.UnregisterNamedMessageHandler(MsgRequest);
            _cmm.UnregisterNamedMessageHandler(MsgReply);
            _cmm.UnregisterNamedMessageHandler(MsgWorld);
            _cmm.UnregisterNamedMessageHandler(MsgRed);
        }
        catch (Exception) { }

        _cmm = null;
    }

    // ---------------- sending ----------------

    private void Send(string name, ulong target, Action<FastBufferWriter> write)
    {
        // Sending before a manager is attached does nothing.
        if (_cmm == null)
        {
            return;
        }

        try
        {
            // Each payload here fits the 64-byte buffer; the largest, a red message, takes 22
            // bytes. A write or send error is logged as a warning, not thrown.
            using var w = new FastBufferWriter(64, Allocator.Temp);
            write(w);
            _cmm.SendNamedMessage(name, target, w, NetworkDelivery.Reliable);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Director net: send " + name + " failed: " + e.Message);
        }
    }

    private static bool ReadProtocol(FastBufferReader r)
    {
        // Callers read the rest of a message only when this first int matches.
        r.ReadValueSafe(out int p);
        return p == Protocol;
    }

    // ---------------- receiving ----------------

    private void OnHello(ulong sender, FastBufferReader r)
    {
        // Hellos are handled only on the server.
        if (!IsServer())
        {
            return;
        }

        if (!ReadProtocol(r))
        {
            Plugin.Log.LogInfo("Director net: client " + sender + " has another Paranoia version, ignored.");
            return;
        }

        // Registers the sender as a peer right away, so it gets global and red messages before its
        // first report, though it stays stale for victim choice.
        _ = GetPeer(sender);
        Plugin.Log.LogInfo($"Director net: client {sender} has Paranoia.");
        Send(
            MsgHelloAck,
            sender,
            w =>
            {
                w.WriteValueSafe(Protocol);
            }
        );
    }

    private void OnHelloAck(ulong sender, FastBufferReader r)
    {
        if (!ReadProtocol(r))
        {
            return;
        }

        // Logs only on the first acknowledgement; later ones just keep the flag set.
        if (!_hostHasMod)
        {
            Plugin.Log.LogInfo(
                "Director net: the host has Paranoia, the host's director decides when events happen."
            );
        }

        _hostHasMod = true;
    }

    private void OnReport(ulong sender, FastBufferReader r)
    {
        if (!IsServer() || !ReadProtocol(r))
        {
            return;
        }

        // Fields are read in the order ClientUpdate writes them: meter, growth, then alone, busy,
        // running, isolated.
        DirectorReport rep = default;
        r.ReadValueSafe(out rep.Meter);
        r.ReadValueSafe(out rep.Growth);
        r.ReadValueSafe(out rep.Alone);
        r.ReadValueSafe(out rep.Busy);
        r.ReadValueSafe(out rep.Running);
        r.ReadValueSafe(out rep.Isolated);
        var p = GetPeer(sender);
        p.Report = rep;
        p.Seen = Time.unscaledTime;
    }

    private void OnRequest(ulong sender, FastBufferReader r)
    {
        // Only requests from the server are honoured.
        if (sender != NetworkManager.ServerClientId || !ReadProtocol(r))
        {
            return;
        }

        r.ReadValueSafe(out int id);
        r.ReadValueSafe(out int tier);
        r.ReadValueSafe(out int plan);
        r.ReadValueSafe(out bool team);
        bool ok = false;
        try
        {
            // A missing or throwing handler counts as a refusal, and the reply below is still
            // sent, so the host can mark this client failed without waiting for the timeout.
            ok = StartRequested != null && StartRequested(tier, plan, team);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Director net: event start failed: " + e);
        }

        Plugin.Log.LogInfo(
            "Director net: host asked for a " + EventDirector.TierName(tier) + (team ? " team" : " alone") +
            " event -> " + (ok ? "started" : "not possible now")
        );
        // The reply echoes the request id so the host can match it to the request it is waiting
        // on.
        Send(
            MsgReply,
            NetworkManager.ServerClientId,
            w =>
            {
                w.WriteValueSafe(Protocol);
                w.WriteValueSafe(in id);
                w.WriteValueSafe(in ok);
            }
        );
    }

    private void OnWorld(ulong sender, FastBufferReader r)
    {
        if (sender != NetworkManager.ServerClientId || !ReadProtocol(r))
        {
            return;
        }

        r.ReadValueSafe(out int id);
        r.ReadValueSafe(out ulong victim);
        // True only when the host named this client as the victim.
        bool self = NetworkManager.Singleton != null && victim == NetworkManager.Singleton.LocalClientId;
        Plugin.Log.LogInfo("Director net: host sent a global event " + WorldEvents.Name(id) + (self ? " (you are the victim)." : "."));
        try
        {
            WorldRequested?.Invoke(id, self);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Director net: global event failed: " + e);
        }
    }

    /// <summary>Host: start a global event now, here and on every other client.</summary>
    public void BroadcastWorld(int id, ulong victim)
    {
        // The host skips its own id in the loop because it runs the event itself at the end.
        ulong self = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0ul;
        foreach (var kv in _peers)
        {
            if (kv.Key != self)
            {
                Send(
                    MsgWorld,
                    kv.Key,
                    w =>
                    {
                        w.WriteValueSafe(Protocol);
                        w.WriteValueSafe(in id);
                        w.WriteValueSafe(in victim);
                    }
                );
            }
        }

        // The count subtracts the host's own peer entry; Max keeps an empty table from showing -1.
        // ulong.MaxValue means no victim and matches no client.
        Plugin.Log.LogInfo(
            $"Director net: global event {WorldEvents.Name(id)} sent to {Mathf.Max(0, _peers.Count - 1)} other players, " +
            $"victim {(victim == ulong.MaxValue ? "none" : victim.ToString())}."
        );
        WorldRequested?.Invoke(id, victim == self);
    }

    // ---------------- red light lessons, for the whole lobby ----------------

    private static void WriteRed(FastBufferWriter w, ulong victim, byte kind, float presence, float flicker, bool dark)
    {
        // Layout read back by OnRed: protocol, victim, kind, presence, flicker, dark.
        w.WriteValueSafe(Protocol);
        w.WriteValueSafe(in victim);
        w.WriteValueSafe(in kind);
        w.WriteValueSafe(in presence);
        w.WriteValueSafe(in flicker);
        w.WriteValueSafe(in dark);
    }

    /// <summary>Host: show the lesson to the whole lobby; a client's own lesson goes to the host first,
    /// which relays it to everyone else.</summary>
    public void SendRed(byte kind, float presence, float flicker, bool dark)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || _cmm == null)
        {
            return;
        }

        // The victim written is always the local player.
        ulong self = nm.LocalClientId;
        // The host sends straight to every other peer; a client sends only to the host, which
        // relays it in OnRed. In Offline mode nothing is sent.
        if (Mode == NetMode.Host)
        {
            foreach (var kv in _peers)
            {
                if (kv.Key != self)
                {
                    Send(MsgRed, kv.Key, w => WriteRed(w, self, kind, presence, flicker, dark));
                }
            }
        }
        else if (Mode == NetMode.Client)
        {
            Send(MsgRed, NetworkManager.ServerClientId, w => WriteRed(w, self, kind, presence, flicker, dark));
        }
    }

    private void OnRed(ulong sender, FastBufferReader r)
    {
        if (!ReadProtocol(r))
        {
            return;
        }

        // A client accepts red messages only from the server; the server takes them from anyone.
        bool isServer = IsServer();
        // Only the host accepts client messages, and only about the sender themselves.
        if (!isServer && sender != NetworkManager.ServerClientId)
        {
            return;
        }

        r.ReadValueSafe(out ulong victim);
        r.ReadValueSafe(out byte kind);
        r.ReadValueSafe(out float presence);
        r.ReadValueSafe(out float flicker);
        r.ReadValueSafe(out bool dark);
        if (isServer)
        {
            if (victim != sender)
            {
                return;
            }

            // The relay skips the host, which plays it below, and the original sender.
            ulong self = NetworkManager.Singleton!.LocalClientId;
            foreach (var kv in _peers)
            {
                if (kv.Key != self && kv.Key != sender)
                {
                    Send(MsgRed, kv.Key, w => WriteRed(w, victim, kind, presence, flicker, dark));
                }
            }
        }

        // Everyone but the victim sees the lesson played out; the victim's own copy showed it already.
        if (NetworkManager.Singleton != null && victim == NetworkManager.Singleton.LocalClientId)
        {
            return;
        }

        // A handler exception is logged so one failed red message does not break message handling.
        try
        {
            RedReceived?.Invoke(victim, kind, presence, flicker, dark);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Director net: red light message failed: " + e);
        }
    }

    private void OnReply(ulong sender, FastBufferReader r)
    {
        if (!IsServer() || !ReadProtocol(r))
        {
            return;
        }

        r.ReadValueSafe(out int id);
        r.ReadValueSafe(out bool ok);
        // Replies for an older id, such as one arriving after its timeout when a newer request is
        // awaited, or from another client, are ignored.
        if (id != _awaitId || sender != _awaitClient)
        {
            return;
        }

        // Clearing the wait lets HostUpdate pick again; a success is stored for HostUpdate to
        // finish, a refusal keeps this client out of the next picks.
        _awaitId = -1;
        if (ok)
        {
            _remoteDone = id;
            _remoteDoneTier = _awaitTier;
            _remoteDonePlan = _awaitPlan;
        }
        else
        {
            MarkFailed(sender);
        }
    }

    // ---------------- host side ----------------

    private static bool IsServer()
    {
        var nm = NetworkManager.Singleton;
        return nm != null && nm.IsServer;
    }

    private Peer GetPeer(ulong id)
    {
        if (!_peers.TryGetValue(id, out var p))
        {
            p = new Peer { ClientId = id };
            _peers[id] = p;
        }

        return p;
    }

    private void MarkFailed(ulong id)
    {
        // The window starts only at the first failure: failures at t=10 and t=14 are cleared at
        // the first pick after t=16.
        if (_failed.Count == 0)
        {
            _failedSince = Time.unscaledTime;
        }

        _failed.Add(id);
    }

    /// <summary>Client: report this player's experience to the host about once a second.</summary>
    public void ClientUpdate(DirectorReport self)
    {
        // At most one report per ReportInterval; the first call sends at once because _nextReport
        // starts at zero.
        if (Time.unscaledTime < _nextReport)
        {
            return;
        }

        _nextReport = Time.unscaledTime + ReportInterval;
        Send(
            MsgReport,
            NetworkManager.ServerClientId,
            w =>
            {
                // Order must match what OnReport reads.
                w.WriteValueSafe(Protocol);
                w.WriteValueSafe(in self.Meter);
                w.WriteValueSafe(in self.Growth);
                w.WriteValueSafe(in self.Alone);
                w.WriteValueSafe(in self.Busy);
                w.WriteValueSafe(in self.Running);
                w.WriteValueSafe(in self.Isolated);
            }
        );
    }

    /// <summary>
    /// Host: runs the director for the whole lobby: tick the (shared) meter, then start a due event
    /// on the most-experienced non-busy client (or locally if that is the host). Called only while
    /// Mode == Host, once per frame.
    /// </summary>
    public void HostUpdate(
        float dt,
        DirectorReport self,
        EventDirector director,
        int redPlan,
        Func<int, int, bool, bool> startLocal,
        Action<int, int> onRemoteStarted,
        out string victimText
    )
    {
        float now = Time.unscaledTime;
        ulong myId = NetworkManager.Singleton!.LocalClientId;
        // The host refreshes its own entry every call, so it is never stale and competes as a
        // victim like any client.
        var me = GetPeer(myId);
        me.Report = self;
        me.Seen = now;

        // A remote start the host asked for has finished successfully: mark it done.
        if (_remoteDone >= 0)
        {
            int id = _remoteDoneTier;
            int donePlan = _remoteDonePlan;
            _remoteDone = -1;
            // Consumed only if an event is still pending when the success arrives; onRemoteStarted
            // gets the tier and plan of that request.
            if (director.Pending != 0)
            {
                director.Consume();
            }

            onRemoteStarted(id, donePlan);
        }

        // Ship-wide tempo: climb when anyone is ready, hold (rather than climb) while anyone is mid-event.
        float maxGrowth = 0f;
        bool anyRunning = false;
        foreach (var peer in _peers.Values)
        {
            // Stale peers are left out; with fresh growths 0.2 and 0.5 and nobody running, the
            // director ticks with 0.5, with anyone running it ticks with 0.
            if (now - peer.Seen > ReportStale)
            {
                continue;
            }

            if (peer.Report.Running)
            {
                anyRunning = true;
            }

            maxGrowth = Mathf.Max(maxGrowth, peer.Report.Growth);
        }

        director.Tick(dt, anyRunning ? 0f : maxGrowth);

        int playerCount = _peers.Count;
        // Default text counts every known peer, stale ones and the host included.
        victimText = playerCount + " players";
        // With nothing due, failures are forgiven so every peer is eligible for the next event.
        if (director.Pending == 0)
        {
            _failed.Clear();
            return;
        }

        // While a request is in flight the host waits; on timeout the client is marked failed and
        // picking resumes, still subject to the one-second spacing.
        if (_awaitId >= 0)
        {
            if (now - _awaitSince >= ReplyTimeout)
            {
                MarkFailed(_awaitClient);
                _awaitId = -1;
            }
            else
            {
                return;
            }
        }

        if (now < _nextPick)
        {
            return;
        }
        _nextPick = now + 1f;
        // Failures older than FailedResetSeconds are dropped, so a refusing client becomes
        // eligible again.
        if (_failed.Count > 0 && now - _failedSince > FailedResetSeconds)
        {
            _failed.Clear();
        }

        // Best is the fresh, non-busy, non-failed peer with the highest meter; on equal meters the
        // first one met keeps it. Busy and failed peers still count in inTeam.
        Peer? best = null;
        int inTeam = 0;
        foreach (var peer in _peers.Values)
        {
            if (now - peer.Seen > ReportStale)
            {
                continue;
            }

            if (peer.Report.Growth > 0f || peer.Report.Running)
            {
                inTeam++;
            }

            if (!peer.Report.Busy && !_failed.Contains(peer.ClientId) &&
                (best == null || peer.Report.Meter > best.Report.Meter))
            {
                best = peer;
            }
        }

        // Global events are rolled once per due event (and re-rolled only if that event could not start).
        if (_rolledFor != director.Serial)
        {
            _rolledFor = director.Serial;
            _globalRoll = director.Pending != EventDirector.Heavy && inTeam >= 2 &&
                UnityEngine.Random.value < Mathf.Clamp01(Plugin.DirectorGlobalChance.Value);
        }

        if (_globalRoll)
        {
            // A global event needs no eligible victim: with none the victim is ulong.MaxValue. It
            // is consumed at once, without any reply.
            int id = WorldEvents.PickGlobal();
            ulong victim = best != null ? best.ClientId : ulong.MaxValue;
            victimText = "global " + WorldEvents.Name(id);
            director.Consume();
            BroadcastWorld(id, victim);
            return;
        }

        // No eligible peer: try again at the next pick, one second later.
        if (best == null)
        {
            return;
        }

        int tier = director.Pending;
        // Team is simply the opposite of the chosen peer's Isolated flag.
        bool team = !best.Report.Isolated;
        // A plan is sent only with heavy events; every other tier sends 0.
        int plan = tier == EventDirector.Heavy ? redPlan : 0;
        if (tier == EventDirector.Heavy && plan == 0)
        {
            tier = EventDirector.Light; // no red light planned for the day: a light event instead
        }

        victimText = "victim " + best.ClientId + " (meter " + best.Report.Meter.ToString("F0") +
            (team ? ", in a team" : ", alone") + ")";
        if (best.ClientId == myId)
        {
            // The most experienced client is the host themselves: run it locally.
            if (startLocal(tier, -1, team))
            {
                Plugin.Log.LogInfo("Director net: " + EventDirector.TierName(tier) + " event started on the host (meter " +
                    self.Meter.ToString("F0") + ").");
                director.Consume();
            }
            else
            {
                MarkFailed(myId);
            }

            return;
        }

        // Ids rise with each request so late replies can be told apart; the write lambda reads
        // _awaitId during this same Send call, so it carries the new id.
        _awaitId = ++_requestId;
        _awaitClient = best.ClientId;
        _awaitTier = tier;
        _awaitPlan = plan;
        _awaitSince = now;
        Plugin.Log.LogInfo("Director net: asking client " + best.ClientId + " (meter " + best.Report.Meter.ToString("F0") + ") for a " + EventDirector.TierName(tier) + " event.");
        Send(
            MsgRequest,
            best.ClientId,
            w =>
            {
                w.WriteValueSafe(Protocol);
                w.WriteValueSafe(in _awaitId);
                w.WriteValueSafe(in tier);
                w.WriteValueSafe(in plan);
                w.WriteValueSafe(in team);
            }
        );
    }
}
