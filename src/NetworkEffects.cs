/*
 * Carries blood, wound, bone-crack and explosion effects between the local game and an
 * ICrimsonNetwork transport, and replays received ones. Senders build an EffectPacket, clamp its
 * amount and hand it to the transport only while both the Fusion setting and the transport are
 * active. Transport exceptions are reported, not thrown. Apply is the receiving side: it turns a
 * packet back into an NPC hit, a blood spray or a sound. The RecentWorld queue is shared by
 * outgoing and incoming splashes and blasts, so an effect already played here suppresses a
 * matching one that arrives shortly after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crimson.Core;
using UnityEngine;

namespace Crimson
{
    internal static class NetworkEffects
    {
        internal static ICrimsonNetwork Transport;
        /// <summary>
        /// Recent world effects in the order they were recorded, each with its unscaled time. Only
        /// FirstWorld reads or trims this queue.
        /// </summary>
        private static readonly Queue<(EffectKind Kind, Vector3 Point, float Time)> RecentWorld = new();

        private static bool FirstWorld(EffectKind kind, Vector3 point)
        {
            while (RecentWorld.Count > 0 && Time.unscaledTime - RecentWorld.Peek().Time > 0.6f) RecentWorld.Dequeue();
            // A repeat is the same kind within 0.02 units, compared as squared distance (0.0004).
            // Example: a splash recorded at the origin at t=10 rejects one at (0.01,0,0) at
            // t=10.3, since 0.0001 < 0.0004. At t=10.7 the old entry has been trimmed, so the same
            // splash is accepted.
            if (RecentWorld.Any(e => e.Kind == kind && (e.Point - point).sqrMagnitude < 0.02f * 0.02f)) return false;
            // Caps the queue at 128 entries by dropping the oldest before adding.
            if (RecentWorld.Count >= 128) RecentWorld.Dequeue();
            RecentWorld.Enqueue((kind, point, Time.unscaledTime));
            return true;
        }

        internal static void Clear() => RecentWorld.Clear();
        internal static bool Active => Settings.Fusion?.Value == true && Transport?.Active == true;

        internal static bool CanControl(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet)
        {
            // With no transport, every puppet counts as locally controlled. A failing transport
            // denies control instead.
            if (Transport == null) return true;
            try { return Transport.CanControl(puppet); }
            catch (Exception err) { CrimsonMod.Report("Fusion authority", err); return false; }
        }

        internal static void Send(EffectPacket packet, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet = null)
        {
            if (!Active) return;
            try { Transport.Send(packet, puppet); }
            catch (Exception err) { CrimsonMod.Report("Fusion send", err); }
        }

        /// <summary>
        /// Precondition: muscle must index puppet.muscles. Point, exit, direction and normal are
        /// stored relative to that muscle's transform, so Apply can rebuild them against the
        /// receiver's own transform of the same muscle. Damage is clamped to 0–500.
        /// </summary>
        internal static void Hit(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet, int muscle, Vector3 point, Vector3 direction, Vector3 normal, float damage, int attackType, int seed, BloodKind kind, Organ organ, Vector3? exit)
        {
            var local = puppet.muscles[muscle].transform;
            Send(new EffectPacket
            {
                Kind = EffectKind.Hit,
                Muscle = (ushort)muscle,
                Flags = 1,
                Blood = kind,
                Organ = organ,
                HasExit = exit.HasValue,
                ExitPoint = exit.HasValue ? ToNumerics(local.InverseTransformPoint(exit.Value)) : System.Numerics.Vector3.Zero,
                Point = ToNumerics(local.InverseTransformPoint(point)),
                Direction = ToNumerics(local.InverseTransformDirection(direction)),
                Normal = ToNumerics(local.InverseTransformDirection(normal)),
                Amount = Mathf.Clamp(damage, 0, 500),
                AttackType = attackType,
                Seed = seed
            }, puppet);
        }

        internal static void Splash(Vector3 point, Vector3 direction, Vector3 normal, float damage, int seed, BloodKind kind)
        {
            // The result is ignored. The call only records the point, so Apply skips an incoming
            // Splash within 0.02 units for the next 0.6 s.
            FirstWorld(EffectKind.Splash, point);
            Send(new EffectPacket { Kind = EffectKind.Splash, Blood = kind, Point = ToNumerics(point), Direction = ToNumerics(direction), Normal = ToNumerics(normal), Amount = Mathf.Clamp(damage, 0, 500), Seed = seed }, null);
        }

        internal static void Crack(Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet, Vector3 point) => Send(new EffectPacket { Kind = EffectKind.Crack, Point = ToNumerics(point) }, puppet);
        /// <summary>
        /// The radius travels in Amount, clamped to 0.1–100. The point stays in world space.
        /// </summary>
        internal static void Blast(Vector3 point, float radius) => Send(new EffectPacket { Kind = EffectKind.Blast, Point = ToNumerics(point), Amount = Mathf.Clamp(radius, 0.1f, 100) }, null);
        /// <summary>
        /// Plays and forwards the explosion only once per 0.6 s at a given spot. The recorded entry
        /// also makes Apply skip a matching incoming Blast.
        /// </summary>
        internal static void LocalBlast(Vector3 point, float radius) { if (FirstWorld(EffectKind.Blast, point)) { CrimsonMod.Instance?.Audio.Explosion(point, radius); Blast(point, radius); } }

        /// <summary>
        /// Unlike Hit, coordinates stay in world space and the bone id rides in the Muscle field.
        /// The packet goes through SendPlayer with the rig, and no de-duplication is applied.
        /// </summary>
        internal static void PlayerHit(Il2CppSLZ.Marrow.RigManager rig, HumanBodyBones bone, Vector3 point, Vector3 direction, Vector3 normal, float damage, int seed, int attackType, Organ organ, Vector3? exit)
        {
            if (!Active) return;
            try
            {
                Transport.SendPlayer(new EffectPacket
                {
                    Kind = EffectKind.PlayerHit,
                    Muscle = (ushort)bone,
                    Point = ToNumerics(point),
                    AttackType = attackType,
                    Organ = organ,
                    HasExit = exit.HasValue,
                    ExitPoint = exit.HasValue ? ToNumerics(exit.Value) : System.Numerics.Vector3.Zero,
                    Direction = ToNumerics(direction),
                    Normal = ToNumerics(normal),
                    Amount = Mathf.Clamp(damage, 0, 500),
                    Seed = seed
                }, rig);
            }
            catch (Exception err) { CrimsonMod.Report("Fusion player blood", err); }
        }

        internal static void Apply(EffectPacket packet, Il2CppSLZ.Marrow.PuppetMasta.PuppetMaster puppet)
        {
            var mod = CrimsonMod.Instance;
            // Nothing is replayed until the mod reports Ready and the Enabled setting is on. Each
            // kind below checks its own inputs and returns quietly when they are missing.
            if (mod?.Ready != true || !Settings.Enabled.Value) return;
            switch (packet.Kind)
            {
                case EffectKind.Hit:
                    // A muscle index beyond the receiver's muscle array drops the packet.
                    if (!puppet || puppet.muscles == null || packet.Muscle >= puppet.muscles.Length) return;
                    var muscle = puppet.muscles[packet.Muscle];
                    if (muscle == null || !muscle.transform || puppet.behaviours == null) return;
                    // Only the first behaviour that casts to BehaviourBaseNav and has a health
                    // component receives the hit. The inner break ends the search.
                    foreach (var behaviour in puppet.behaviours)
                    {
                        var navigation = behaviour?.TryCast<Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav>();
                        if (navigation?.health != null)
                        {
                            // Converts the muscle-local values sent by Hit back into world space,
                            // using this side's muscle transform.
                            var attack = new Il2CppSLZ.Marrow.Combat.Attack
                            {
                                origin = muscle.transform.TransformPoint(ToUnity(packet.Point)),
                                direction = muscle.transform.TransformDirection(ToUnity(packet.Direction)),
                                normal = muscle.transform.TransformDirection(ToUnity(packet.Normal)),
                                damage = packet.Amount,
                                attackType = (Il2CppSLZ.Marrow.Data.AttackType)packet.AttackType
                            };
                            mod.Npcs.Hit(navigation.health, packet.Muscle, attack, true, true, packet.Seed, packet.Blood, packet.Organ, packet.HasExit ? muscle.transform.TransformPoint(ToUnity(packet.ExitPoint)) : null);
                            break;
                        }
                    }
                    break;
                case EffectKind.Splash:
                    // Checks against both local splashes and earlier received ones.
                    if (!FirstWorld(EffectKind.Splash, ToUnity(packet.Point))) break;
                    // An organ or an exit point selects the wound spray. Otherwise a plain spray
                    // is used with a factor of 1.
                    if (packet.Organ != 0 || packet.HasExit) mod.Blood.WoundSpray(ToUnity(packet.Point), packet.HasExit ? ToUnity(packet.ExitPoint) : null, ToUnity(packet.Direction), ToUnity(packet.Normal), packet.Amount, 0, packet.Seed, packet.Blood, packet.Organ);
                    else mod.Blood.Spray(ToUnity(packet.Point), ToUnity(packet.Direction), ToUnity(packet.Normal), packet.Amount, 0, packet.Seed, packet.Blood, 1f);
                    break;
                case EffectKind.Crack:
                    if (Settings.Breaks.Value) mod.Audio.Crack(ToUnity(packet.Point));
                    break;
                case EffectKind.Blast:
                    // Amount carries the radius that Blast clamped.
                    if (FirstWorld(EffectKind.Blast, ToUnity(packet.Point))) mod.Audio.Explosion(ToUnity(packet.Point), packet.Amount);
                    break;
            }
        }

        internal static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.x, v.y, v.z);
        internal static Vector3 ToUnity(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    }
}
