/*
 * Tests the effect packet's wire format and the per-peer admission window. Packet builds a packet
 * that passes every check, and each ValidRejects case breaks one rule of it. Each case expects
 * both Valid and TryDecode of its encoding to fail, so decoding applies the same rules.
 * PeerWindow.Accept takes a packet and a time, and is checked for epoch switching, sequence order
 * and rate limiting.
 */
using System.Numerics;
using Crimson.Core;
using Xunit;

namespace Crimson.Tests;

public class EffectPacketTests
{
    static EffectPacket Packet(EffectKind kind = EffectKind.Hit, ulong epoch = 5, uint sequence = 1)
    {
        var p = new EffectPacket
        {
            Kind = kind, Epoch = epoch, Level = 9, Sequence = sequence, Entity = 3, Muscle = 4, Seed = 42, AttackType = 2,
            Point = new(1, 2, 3), Direction = Vector3.UnitZ, Normal = Vector3.UnitY, Amount = 20
        };
        // Only the hit kinds carry an organ, a blood kind and an exit point, which here lies .3
        // along Direction from Point. The rejection cases show that a crack with an exit or a
        // blast with an organ is refused.
        if (kind is EffectKind.Hit or EffectKind.PlayerHit) { p.Organ = Organ.Heart; p.Blood = BloodKind.Green; p.HasExit = true; p.ExitPoint = new(1, 2, 3.3f); }
        return p;
    }

    [Fact]
    public void EncodeDecodeRoundTripsAndFramingIsChecked()
    {
        foreach (var kind in Enum.GetValues<EffectKind>())
        {
            var p = Packet(kind);
            // Every kind round-trips to a packet equal to the one encoded.
            Assert.True(EffectPacket.TryDecode(p.Encode(), out var decoded));
            Assert.Equal(p, decoded);
        }
        // Begin skips the range checks.
        var begin = Packet(EffectKind.Begin); begin.Point = new(500000, 0, 0); begin.Amount = 9000;
        Assert.True(begin.Valid());
        var bytes = Packet().Encode();
        // Cutting the encoding to 91 bytes fails, so an encoding is at least 92 bytes long. A
        // failed decode leaves the out value at its default.
        Assert.False(EffectPacket.TryDecode(bytes.AsSpan(0, 91), out var shortPacket));
        Assert.Equal(default, shortPacket);
        // One flipped bit in byte 0 or byte 4 is enough for decoding to refuse the packet.
        foreach (var offset in new[] { 0, 4 })
        {
            var broken = (byte[])bytes.Clone(); broken[offset] ^= 1;
            Assert.False(EffectPacket.TryDecode(broken, out var framed));
            Assert.Equal(default, framed);
        }
    }

    [Theory]
    [InlineData("kind")] [InlineData("epoch")] [InlineData("level")] [InlineData("sequence")] [InlineData("flags")]
    [InlineData("organ")] [InlineData("nan")] [InlineData("infinite amount")] [InlineData("exit without flag")]
    [InlineData("exit on crack")] [InlineData("organ on blast")] [InlineData("range")] [InlineData("amount")]
    [InlineData("attack type")] [InlineData("hit entity")] [InlineData("hit muscle")] [InlineData("hit distance")]
    [InlineData("player entity")] [InlineData("player muscle")] [InlineData("exit distance")] [InlineData("short direction")]
    [InlineData("normal")] [InlineData("blast zero")] [InlineData("blast large")]
    public void ValidRejects(string rule)
    {
        var p = Packet();
        // Values just past a limit show where it lies: an amount of 501 fails where 20 passes, as
        // do attack type 65536, muscle 513 on a hit, muscle 55 or entity 255 on a player hit, and
        // a blast amount of 0 or 101.
        switch (rule)
        {
            case "kind": p.Kind = (EffectKind)6; break;
            case "epoch": p.Epoch = 0; break;
            case "level": p.Level = 0; break;
            case "sequence": p.Sequence = 0; break;
            case "flags": p.Flags |= 256; break;
            case "organ": p.Organ = (Organ)10; break;
            case "nan": p.Direction = new(float.NaN, 0, 1); break;
            case "infinite amount": p = Packet(EffectKind.Begin); p.Amount = float.PositiveInfinity; break;
            case "exit without flag": p.HasExit = false; break;
            case "exit on crack": p = Packet(EffectKind.Crack); p.HasExit = true; p.ExitPoint = Vector3.One; break;
            case "organ on blast": p = Packet(EffectKind.Blast); p.Organ = Organ.Lung; break;
            // A coordinate of -100001 fails the range check that Begin packets skip.
            case "range": p = Packet(EffectKind.Crack); p.Point = new(0, -100001, 0); break;
            case "amount": p.Amount = 501; break;
            case "attack type": p.AttackType = 65536; break;
            case "hit entity": p.Entity = EffectPacket.NoEntity; break;
            case "hit muscle": p.Muscle = 513; break;
            // Moving Point or ExitPoint about 1270 away from the rest of the hit breaks its
            // distance rule.
            case "hit distance": p.Point = new(900, 900, 0); break;
            case "player entity": p.Kind = EffectKind.PlayerHit; p.Entity = 255; break;
            case "player muscle": p.Kind = EffectKind.PlayerHit; p.Muscle = 55; break;
            case "exit distance": p.ExitPoint = new(900, 900, 0); break;
            // Direction and, in the Splash case, the normal must be close to unit length, so .5
            // and .4 are refused.
            case "short direction": p.Direction = new(0, 0, .5f); break;
            case "normal": p = Packet(EffectKind.Splash); p.Normal = new(0, .4f, 0); break;
            case "blast zero": p = Packet(EffectKind.Blast); p.Amount = 0; break;
            case "blast large": p = Packet(EffectKind.Blast); p.Amount = 101; break;
        }
        Assert.False(p.Valid());
        Assert.False(EffectPacket.TryDecode(p.Encode(), out _));
    }

    [Fact]
    public void PeerWindowSwitchesEpochOnlyOnBeginAndKeepsOrder()
    {
        var window = new PeerWindow();
        // Before any Begin the window has no epoch, so it refuses a Hit.
        Assert.False(window.Accept(Packet(), 0));
        Assert.True(window.Accept(Packet(EffectKind.Begin, 5, 1), 0));
        // Sequence numbers may skip ahead, as from 1 to 3, but a repeat or an older number is
        // refused.
        Assert.True(window.Accept(Packet(EffectKind.Hit, 5, 3), 0));
        Assert.False(window.Accept(Packet(EffectKind.Hit, 5, 3), 0));
        Assert.False(window.Accept(Packet(EffectKind.Hit, 5, 2), 0));
        // A Hit from a new epoch is refused, because only a Begin switches epochs. After the
        // switch to 6, even a Begin of the old epoch 5 is refused.
        Assert.False(window.Accept(Packet(EffectKind.Hit, 6, 4), 0));
        Assert.True(window.Accept(Packet(EffectKind.Begin, 6, 1), 0));
        Assert.True(window.Accept(Packet(EffectKind.Hit, 6, 2), 0));
        Assert.False(window.Accept(Packet(EffectKind.Begin, 5, 9), 0));
        Assert.False(window.Accept(Packet(EffectKind.Hit, 5, 9), 0));

        var many = new PeerWindow();
        // 65 Begins, each with a new epoch at a later time, are all accepted. A 66th switch at
        // time 70 is refused.
        for (ulong epoch = 1; epoch <= 65; epoch++) Assert.True(many.Accept(Packet(EffectKind.Begin, epoch), epoch));
        Assert.False(many.Accept(Packet(EffectKind.Begin, 66), 70));
    }

    [Fact]
    public void PeerWindowLimitsRate()
    {
        var window = new PeerWindow();
        uint sequence = 0;
        // Begins of the same epoch with rising sequence numbers count towards the rate: 120 pass
        // at time 0 and the 121st packet is refused.
        for (var i = 0; i < 120; i++) Assert.True(window.Accept(Packet(EffectKind.Begin, 5, ++sequence), 0));
        Assert.False(window.Accept(Packet(EffectKind.Hit, 5, ++sequence), 0));
        // Half a second later exactly 30 more pass before the next refusal.
        for (var i = 0; i < 30; i++) Assert.True(window.Accept(Packet(EffectKind.Hit, 5, ++sequence), .5));
        Assert.False(window.Accept(Packet(EffectKind.Hit, 5, ++sequence), .5));
    }
}
