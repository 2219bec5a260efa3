using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>A crewmate's game with the plug-in, as the host sees it: the crewmate's player in the
/// round, far from the local player, and its client in the lobby, sending and keeping the
/// plug-in's messages by hand.</summary>
sealed class Peer
{
    public const int Protocol = 3;
    public readonly NetworkManager Net;
    public readonly PlayerControllerB Player;
    /// <summary>Each message received, by name, with its bytes after the protocol number.</summary>
    public readonly List<(string Name, FastBufferReader Body)> Received = new List<(string, FastBufferReader)>();

    public Peer(ulong clientId)
    {
        Net = new NetworkManager(clientId);
        Player = TestHost.Crewmate(new Vector3(0f, 0f, 200f));
        Player.playerUsername = "Crewmate";
        Player.actualClientId = clientId;
        foreach (string name in new[] { "HelloAck", "Request", "World", "Red" })
            Net.CustomMessagingManager.RegisterNamedMessageHandler("ParanoiaMod." + name, (sender, r) =>
            {
                r.ReadValueSafe(out int protocol);
                if (protocol == Protocol) Received.Add((name, r));
            });
    }

    /// <summary>The last message of that name received, read on from its protocol number.</summary>
    public FastBufferReader Last(string name) => Received.Last(m => m.Name == name).Body;
    public int Count(string name) => Received.Count(m => m.Name == name);

    public void Send(string name, params object[] values)
    {
        var w = new FastBufferWriter(64, Allocator.Temp);
        w.WriteValueSafe(Protocol);
        foreach (object v in values)
        {
            switch (v)
            {
                case int i: w.WriteValueSafe(i); break;
                case ulong u: w.WriteValueSafe(u); break;
                case byte b: w.WriteValueSafe(b); break;
                case float f: w.WriteValueSafe(f); break;
                case bool x: w.WriteValueSafe(x); break;
            }
        }
        Net.CustomMessagingManager.SendNamedMessage("ParanoiaMod." + name, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
    }
}
