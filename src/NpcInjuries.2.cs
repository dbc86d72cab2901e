using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

namespace Crimson;

public sealed class NpcInjuries
{
    private readonly BloodSimulation _blood;
    private readonly SurfaceBlood _surface;
    private readonly AudioEffects _audio;
    private readonly Dictionary<int, Actor> _actors = [];
    internal int Count => _actors.Count;
    internal int HitCount { get; private set; }
    internal int FractureCount { get; private set; }
    internal int ExitHits { get; private set; }
    internal Core.Organ LastOrgan { get; private set; }
    private readonly List<int> _remove = [];
    private sealed class Wound
    {
        internal Transform Anchor;
        internal Vector3 LocalPoint;
        internal float Started, Expires, NextDrip, NextSmear;
        internal bool HasContact;
        internal RaycastHit Previous;
        internal Core.BloodKind Kind;
        internal Core.Organ Organ;
        internal Vector3 ExitPoint;
        internal bool HasExit, ExitContact;
        internal RaycastHit ExitPrevious;
    }
    private sealed class Fracture { internal Muscle Muscle; }
    private sealed class Actor
    {
        internal PuppetMaster Puppet;
        internal float Touched;
        internal readonly List<Wound> Wounds = new(4);
        internal readonly Dictionary<int, float> Damage = [];
        internal readonly Dictionary<int, Fracture> Fractures = [];
        internal int LastFrame = -1;
        internal readonly Dictionary<int, Vector3> Contacts = [];
    }

    internal readonly HashSet<IntPtr> BrokenMuscles = [];

    internal NpcInjuries(BloodSimulation blood, SurfaceBlood surface, AudioEffects audio)
    {
        _blood = blood;
        _surface = surface;
        _audio = audio;
    }

    internal bool Hit(SubBehaviourHealth health, int index, Il2CppSLZ.Marrow.Combat.Attack attack, bool hasBloodSurface = false, bool remote = false, int? seed = null, Core.BloodKind? bloodKind = null, Core.Organ? organ = null, Vector3? exitPoint = null)
    {
        if (!Settings.Enabled.Value || attack == null || !float.IsFinite(attack.damage) || attack.damage <= .1f) return false;
        var behaviour = health.behaviour;
        if (!behaviour || !behaviour.puppetMaster) return false;
        var puppet = behaviour.puppetMaster;
        if (!remote && NetworkEffects.Active && !NetworkEffects.CanControl(puppet)) return true;
        if (!puppet.gameObject.activeInHierarchy || !puppet.initiated || puppet.muscles == null || index < 0 || index >= puppet.muscles.Length) return false;
        var muscle = puppet.muscles[index];
        if (muscle == null || !muscle.transform || muscle.props == null) return false;
        bool hasBlood = NpcBlood.Resolve(puppet, muscle, attack.collider, out var resolvedKind);
        var kind = bloodKind ?? resolvedKind;
        if (!health.isOrganic && !hasBloodSurface && !hasBlood) return false;
        int instance = puppet.GetInstanceID();
        if (!_actors.TryGetValue(instance, out var actor))
        {
            if (_actors.Count >= Settings.MaxNpcs.Value)
                Remove(_actors.MinBy(pair => pair.Value.Touched).Key);
            actor = new Actor { Puppet = puppet };
            _actors.Add(instance, actor);
        }
        actor.Touched = Time.time;
        Vector3 point = attack.origin;
        if (!Finite(point) || Vector3.Distance(point, muscle.transform.position) > 1f)
            point = muscle.transform.position;
        if (attack.collider && attack.collider.transform.IsChildOf(puppet.transform))
            point = attack.collider.ClosestPoint(point);
        if (!remote)
        {
            if (actor.LastFrame != Time.frameCount) { actor.Contacts.Clear(); actor.LastFrame = Time.frameCount; }
            if (actor.Contacts.TryGetValue(index, out var lastHit) && (point - lastHit).sqrMagnitude < .000004f) return true;
            actor.Contacts[index] = point;
        }
        HitCount++;
        int identity = seed ?? System.Random.Shared.Next();
        Vector3 incoming = Finite(attack.direction) && attack.direction.sqrMagnitude > .001f ? attack.direction.normalized : -muscle.transform.forward;
        Vector3 normal = Finite(attack.normal) && attack.normal.sqrMagnitude > .001f ? attack.normal.normalized : -incoming;
        bool bladed = attack.attackType is not (Il2CppSLZ.Marrow.Data.AttackType.Burning or Il2CppSLZ.Marrow.Data.AttackType.Freezing);
        Vector3? exit = remote ? exitPoint : attack.attackType == Il2CppSLZ.Marrow.Data.AttackType.Piercing
            ? HitAnatomy.NpcExit(muscle, point, incoming) : null;
        var resolved = organ ?? HitAnatomy.Npc(puppet, muscle, point, exit ?? point);
        LastOrgan = resolved;
        if (exit.HasValue && bladed)
            ExitHits++;
        if (bladed && Settings.Blood.Value)
        {
            _blood.WoundSpray(point, exit, incoming, normal, attack.damage, instance, identity, kind, resolved);
            AddWound(actor, muscle.transform, point, kind, resolved, exit);
        }
        if (!remote && NetworkEffects.CanControl(puppet) && Settings.Breaks.Value &&
            (muscle.props.group == Muscle.Group.Arm || muscle.props.group == Muscle.Group.Leg ||
             muscle.props.group == Muscle.Group.Hand || muscle.props.group == Muscle.Group.Foot))
        {
            var impact = attack.attackType switch
            {
                Il2CppSLZ.Marrow.Data.AttackType.Blunt => Core.FractureImpact.Blunt,
                Il2CppSLZ.Marrow.Data.AttackType.Piercing => Core.FractureImpact.Piercing,
                Il2CppSLZ.Marrow.Data.AttackType.Slashing => Core.FractureImpact.Slicing,
                Il2CppSLZ.Marrow.Data.AttackType.Stabbing => Core.FractureImpact.Stabbing,
                _ => Core.FractureImpact.Other,
            };
            actor.Damage.TryGetValue(index, out var total);
            total = Core.FractureRules.Accumulate(total, attack.damage, impact);
            actor.Damage[index] = total;
            if (total >= Settings.BreakThreshold.Value && !actor.Fractures.ContainsKey(index))
                Break(actor, muscle, index, point);
        }
        if (!remote && bladed)
            NetworkEffects.Hit(puppet, index, point, incoming, normal, attack.damage, (int)attack.attackType, identity, kind, resolved, exit);
        return true;
    }

    static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    static void AddWound(Actor actor, Transform anchor, Vector3 point, Core.BloodKind kind, Core.Organ organ, Vector3? exit)
    {
        var wound = actor.Wounds.Find(w => w.Anchor == anchor);
        if (wound == null)
        {
            if (actor.Wounds.Count >= 4) actor.Wounds.RemoveAt(0);
            wound = new Wound { Anchor = anchor };
            actor.Wounds.Add(wound);
        }
        var current = Time.time < wound.Expires ? Core.HitBleeding.Profile(wound.Organ).Flow : 0;
        if (current > Core.HitBleeding.Profile(organ).Flow) return;
        wound.Organ = organ;
        wound.LocalPoint = anchor.InverseTransformPoint(point);
        wound.Started = Time.time;
        wound.Kind = kind;
        wound.Expires = Time.time + Core.HitBleeding.Duration(wound.Organ, Settings.BleedSeconds.Value);
        wound.NextDrip = Time.time + Core.HitBleeding.Interval(wound.Organ, UnityEngine.Random.Range(.05f, .2f), 1f);
        wound.HasExit = exit.HasValue;
        if (exit.HasValue) wound.ExitPoint = anchor.InverseTransformPoint(exit.Value);
        wound.HasContact = wound.ExitContact = false;
    }

    private void Break(Actor actor, Muscle muscle, int index, Vector3 point)
    {
        actor.Fractures.Add(index, new Fracture { Muscle = muscle });
        BrokenMuscles.Add(muscle.Pointer);
        FractureCount++;
        _audio.Crack(point);
        NetworkEffects.Crack(actor.Puppet, point);
    }

    internal void Update()
    {
        _remove.Clear();
        foreach (var pair in _actors)
        {
            var actor = pair.Value;
            if (!actor.Puppet || !actor.Puppet.gameObject.activeInHierarchy || actor.Puppet.hasBeenDespawned)
            {
                _remove.Add(pair.Key);
                continue;
            }
            if (!Settings.Breaks.Value || !NetworkEffects.CanControl(actor.Puppet))
            {
                foreach (var fracture in actor.Fractures.Values) BrokenMuscles.Remove(fracture.Muscle.Pointer);
                actor.Fractures.Clear();
                actor.Damage.Clear();
            }
            for (int i = actor.Wounds.Count - 1; i >= 0; i--)
            {
                var wound = actor.Wounds[i];
                if (!wound.Anchor || Time.time >= wound.Expires || !Settings.Blood.Value)
                {
                    actor.Wounds.RemoveAt(i);
                    continue;
                }
                var point = wound.Anchor.TransformPoint(wound.LocalPoint);
                float remaining = Mathf.Clamp01((wound.Expires - Time.time) / (wound.Expires - wound.Started));
                if (Time.time >= wound.NextDrip)
                {
                    _blood.Drip(point, pair.Key, wound.Organ == Core.Organ.Extremity, wound.Kind);
                    if (wound.HasExit) _blood.Drip(wound.Anchor.TransformPoint(wound.ExitPoint), pair.Key, wound.Organ == Core.Organ.Extremity, wound.Kind);
                    wound.NextDrip = Time.time + Core.HitBleeding.Interval(wound.Organ, UnityEngine.Random.Range(.2f, .65f), remaining);
                }
                if (Settings.Smears.Value && Time.time >= wound.NextSmear)
                {
                    wound.NextSmear = Time.time + .065f;
                    _blood.Smear(point, pair.Key, remaining, ref wound.Previous, ref wound.HasContact, wound.Kind);
                    if (wound.HasExit) _blood.Smear(wound.Anchor.TransformPoint(wound.ExitPoint), pair.Key, remaining, ref wound.ExitPrevious, ref wound.ExitContact, wound.Kind);
                }
                else if (!Settings.Smears.Value) wound.HasContact = wound.ExitContact = false;
            }
            if (actor.Wounds.Count == 0 && actor.Fractures.Count == 0 && Time.time - actor.Touched > 45f)
                _remove.Add(pair.Key);
        }
        foreach (int key in _remove) Remove(key);
    }

    internal void Reset(PuppetMaster puppet)
    {
        NpcBlood.Reset(puppet);
        if (puppet) Remove(puppet.GetInstanceID());
    }

    internal void RestoreFractures()
    {
        foreach (var actor in _actors.Values)
        {
            actor.Fractures.Clear();
            actor.Damage.Clear();
        }
        BrokenMuscles.Clear();
    }

    void Remove(int id, bool restore = true)
    {
        if (!_actors.Remove(id, out var actor))
            return;
        foreach (var fracture in actor.Fractures.Values) BrokenMuscles.Remove(fracture.Muscle.Pointer);
    }

    internal void Clear()
    {
        foreach (int id in _actors.Keys.ToArray()) Remove(id);
        BrokenMuscles.Clear();
        NpcBlood.Clear();
    }
}
