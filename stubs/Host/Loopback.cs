// Stand-in for the multiplayer transport that a separate plug-in hands to NetworkEffects.Transport:
// a loopback peer. Every packet is stamped (epoch, sequence, level hash, entity), encoded, decoded,
// admitted through a PeerWindow and replayed here as another peer's packet is.
using Crimson;
using Crimson.Core;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Host;

internal sealed class Loopback : ICrimsonNetwork
{
    const int Sender = 1;
    readonly PeerWindow _window = new();
    readonly List<PuppetMaster> _puppets = new();
    readonly ulong _epoch = (ulong)System.Random.Shared.NextInt64(1, long.MaxValue);
    readonly ulong _level;
    uint _sequence;
    RigManager? _rig;
    public int Sent, Replayed, Rejected;

    public Loopback(string level)
    {
        _level = EffectPacket.LevelHash(level);
        Deliver(new EffectPacket { Kind = EffectKind.Begin, Entity = EffectPacket.NoEntity });
    }

    public bool Active => true;
    public string Status => $"loopback peer: sent {Sent}, replayed {Replayed}, rejected {Rejected}";
    public bool CanControl(PuppetMaster puppet) => true;

    public void Send(EffectPacket packet, PuppetMaster puppet)
    {
        packet.Entity = EffectPacket.NoEntity;
        if (puppet)
        {
            if (!_puppets.Contains(puppet)) _puppets.Add(puppet);
            packet.Entity = (ushort)_puppets.IndexOf(puppet);
        }
        Deliver(packet);
    }

    public void SendPlayer(EffectPacket packet, RigManager rig)
    {
        _rig = rig;
        packet.Entity = 0;
        Deliver(packet);
    }

    void Deliver(EffectPacket packet)
    {
        packet.Epoch = _epoch;
        packet.Sequence = ++_sequence;
        packet.Level = _level;
        Sent++;
        if (!EffectPacket.TryDecode(packet.Encode(), out var received) || !_window.Accept(received, Time.unscaledTime)) { Rejected++; return; }
        Replayed++;
        if (received.Kind == EffectKind.PlayerHit)
            CrimsonMod.Instance?.Players.Apply(_rig, (HumanBodyBones)received.Muscle, NetworkEffects.ToUnity(received.Point), NetworkEffects.ToUnity(received.Direction), NetworkEffects.ToUnity(received.Normal),
                received.Amount, true, received.Seed, Sender, (AttackType)received.AttackType, received.Organ, received.HasExit ? NetworkEffects.ToUnity(received.ExitPoint) : null);
        else if (received.Kind != EffectKind.Begin)
            NetworkEffects.Apply(received, received.Entity < _puppets.Count ? _puppets[received.Entity] : null);
    }
}
