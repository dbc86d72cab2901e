/*
 * Keeps injury state for each NPC puppet, keyed by instance id. Hit checks an attack on one
 * muscle, records the actor and skips repeat contacts within a frame. It then resolves the organ
 * and exit point, sprays blood, registers a bleeding wound, adds piercing wounds or bruises, adds
 * limb damage toward a fracture and forwards the hit to the network. Update advances each actor
 * over time: it drips and smears active wounds, releases fractures when breaks no longer apply and
 * evicts gone or idle actors. BrokenMuscles exposes the native pointers of broken muscles and is
 * kept in step with every actor's Fractures.
 */
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppInterop.Runtime;
using UnityEngine;
using Crimson.Core;

namespace Crimson;

public sealed class NpcInjuries {
	/// <summary>
	/// One bleeding spot per anchor transform. Points are stored in the anchor's local space so
	/// they follow the moving limb. Previous and HasContact carry smear state from one Smear call
	/// to the next, and the Exit fields do the same for an exit hole.
	/// </summary>
	private sealed class Wound { internal Transform? Anchor; internal Vector3 LocalPoint; internal float Started, Expires, NextDrip, NextSmear; internal bool HasContact; internal RaycastHit Previous; internal BloodKind Kind; internal Organ Organ; internal Vector3 ExitPoint; internal bool HasExit, ExitContact; internal RaycastHit ExitPrevious; }
	private sealed class Fracture { internal Muscle Muscle = null!; }
	/// <summary>
	/// Touched is the time of the last hit; it picks the eviction victim and starts the 45 second
	/// idle timeout. Damage and Fractures are keyed by muscle index. Contacts holds this frame's
	/// hit points and is emptied whenever LastFrame differs from the current frame.
	/// </summary>
	private sealed class Actor {
		internal PuppetMaster? Puppet; internal float Touched; internal readonly List<Wound> Wounds = new(4);
		internal readonly Dictionary<int, float> Damage = new(); internal readonly Dictionary<int, Fracture> Fractures = new(); internal int LastFrame = -1; internal readonly Dictionary<int, Vector3> Contacts = new();
	}
	private readonly Dictionary<int, Actor> _actors = new();
	private readonly List<int> _remove = new();
	private readonly BloodSimulation _blood;
	private readonly SurfaceBlood _surface;
	private readonly AudioEffects _audio;
	internal int Count => _actors.Count;
	internal int HitCount { get; private set; }
	internal int FractureCount { get; private set; }
	internal int ExitHits { get; private set; }
	internal Organ LastOrgan { get; private set; }
	/// <summary>
	/// Every pointer added in Break is removed again by Remove, Update, RestoreFractures or Clear.
	/// </summary>
	internal readonly HashSet<nint> BrokenMuscles = new();
	internal string LastAttackType { get; private set; } = "none";
	internal NpcInjuries(BloodSimulation blood, SurfaceBlood surface, AudioEffects audio) { _blood = blood; _surface = surface; _audio = audio; }

	/// <summary>
	/// Returns false when the hit is ignored. Returns true when it is handled or deliberately
	/// skipped, as for another peer's puppet or a duplicate contact. Remote calls pass seed, kind,
	/// organ and exit so the same effects replay.
	/// </summary>
	internal bool Hit(SubBehaviourHealth health, int index, Attack attack, bool hasBloodSurface = false,
		bool remote = false, int? seed = null, BloodKind? bloodKind = null, Organ? organ = null, Vector3? exitPoint = null) {
		if (!Settings.Enabled.Value || attack == null || !float.IsFinite(attack.damage) || attack.damage <= 0.1f) return false;
		BehaviourBase behaviour = health.behaviour;
		if (!behaviour || !behaviour.puppetMaster) return false;
		PuppetMaster puppet = behaviour.puppetMaster;
		// A local hit on a puppet another peer controls produces no effects here; it still reports
		// true.
		if (!remote && NetworkEffects.Active && !NetworkEffects.CanControl(puppet)) return true;
		if (!puppet.gameObject.activeInHierarchy || !puppet.initiated || puppet.muscles == null || index < 0 || index >= puppet.muscles.Length) return false;
		Muscle muscle = puppet.muscles[index];
		if (muscle == null || !muscle.transform || muscle.props == null) return false;
		bool partBlood = NpcBlood.Resolve(puppet, muscle, attack.collider, out BloodKind resolvedKind);
		BloodKind kind = bloodKind ?? resolvedKind;
		bool bleeds = health.isOrganic || hasBloodSurface || partBlood;
		// Parts that don't bleed still pass for blunt and piercing hits, so bruises, exit holes
		// and fractures can happen without blood.
		if (!bleeds && attack.attackType != AttackType.Blunt && attack.attackType != AttackType.Piercing) return false;
		int id = puppet.GetInstanceID();
		if (!_actors.TryGetValue(id, out Actor? actor)) {
			// At the MaxNpcs limit, the least recently touched actor is dropped and its
			// broken-muscle pointers are released.
			if (_actors.Count >= Settings.MaxNpcs.Value) {
				var oldest = _actors.MinBy(pair => pair.Value.Touched);
				Remove(oldest.Key, true);
			}
			actor = new Actor { Puppet = puppet }; _actors.Add(id, actor);
		}
		actor.Touched = Time.time;
		Vector3 point = attack.origin;
		// An origin more than 1 m from the muscle is replaced by the muscle position. The point is
		// then snapped to the collider surface only if that collider belongs to this puppet.
		if (!Finite(point) || Vector3.Distance(point, muscle.transform.position) > 1f) point = muscle.transform.position;
		if (attack.collider && attack.collider.transform.IsChildOf(puppet.transform)) point = attack.collider.ClosestPoint(point);
		if (!remote) {
			if (actor.LastFrame != Time.frameCount) { actor.Contacts.Clear(); actor.LastFrame = Time.frameCount; }
			// Example: two contacts on muscle 3 in the same frame, 1 mm apart, give a squared
			// distance of 0.000001, below 0.000004 (2 mm squared), so the second is skipped.
			if (actor.Contacts.TryGetValue(index, out Vector3 prior) && (point - prior).sqrMagnitude < 0.000004f) return true;
			actor.Contacts[index] = point;
		}
		HitCount++;
		LastAttackType = attack.attackType.ToString();
		// The seed travels with the network hit so peers draw the same random spray and wound
		// shapes.
		int hitSeed = seed ?? System.Random.Shared.Next();
		Vector3 dir = Finite(attack.direction) && attack.direction.sqrMagnitude > 0.001f
			? attack.direction.normalized : -muscle.transform.forward;
		Vector3 normal = Finite(attack.normal) && attack.normal.sqrMagnitude > 0.001f
			? attack.normal.normalized : -dir;
		// Explosion and fire hits get no blood or wounds and are not sent over the network, but
		// they still add fracture damage.
		bool wounding = attack.attackType is not AttackType.Explosion and not AttackType.Fire;

		// Locally, an exit is computed only for piercing hits; remote hits reuse the sender's
		// exit.
		Vector3? exit = remote ? exitPoint
			: attack.attackType == AttackType.Piercing ? HitAnatomy.NpcExit(muscle, point, dir) : null;
		Organ resolvedOrgan = organ ?? HitAnatomy.Npc(puppet, muscle, point, exit ?? point);
		LastOrgan = resolvedOrgan;
		if (exit != null && wounding) ExitHits++;
		if (wounding && Settings.Blood.Value) {
			if (bleeds) {
				_blood.WoundSpray(point, exit, dir, normal, attack.damage, id, hitSeed, kind, resolvedOrgan);
				AddWound(actor, muscle.transform, point, kind, resolvedOrgan, exit);
			}
			if (attack.attackType is AttackType.Piercing or AttackType.Blunt) {
				// Wound decals go on the visual bone, muscle.target. A point is mapped to the same
				// local offset it has on the physics muscle transform.
				Transform visual = muscle.target ? muscle.target : muscle.transform;
				Vector3 ToVisualPoint(Vector3 p) => visual.TransformPoint(muscle.transform.InverseTransformPoint(p));
				Vector3 ToVisualDirection(Vector3 d) => visual.TransformDirection(muscle.transform.InverseTransformDirection(d));
				Transform targetRoot = puppet.targetRoot ? puppet.targetRoot : puppet.transform;
				if (attack.attackType == AttackType.Piercing) {
					CrimsonMod.Instance?.Wounds.Hit(puppet.gameObject, targetRoot, visual, null,
						ToVisualPoint(point), ToVisualDirection(normal), ToVisualDirection(dir),
						exit == null ? null : ToVisualPoint(exit.Value), hitSeed, kind);
				} else {
					CrimsonMod.Instance?.Wounds.BruiseHit(puppet.gameObject, targetRoot, visual, null,
						ToVisualPoint(point), ToVisualDirection(normal), hitSeed);
				}
			}
		}

		// Fracture damage is tracked only by the controlling peer and only for arm, leg, hand and
		// foot muscles.
		if (!remote && NetworkEffects.CanControl(puppet) && Settings.Breaks.Value && muscle.props.group is
			Muscle.Group.Arm or Muscle.Group.Leg or Muscle.Group.Hand or Muscle.Group.Foot) {
			FractureImpact impact = attack.attackType switch {
				AttackType.Blunt => FractureImpact.Blunt,
				AttackType.Piercing => FractureImpact.Piercing,
				AttackType.Slice => FractureImpact.Slicing,
				AttackType.Stab => FractureImpact.Stabbing,
				_ => FractureImpact.Other,
			};
			// A muscle with no entry yet starts from zero.
			actor.Damage.TryGetValue(index, out float acc);
			acc = FractureRules.Accumulate(acc, attack.damage, impact);
			actor.Damage[index] = acc;
			// Each index breaks at most once, so the crack plays a single time until the fracture
			// is cleared.
			if (acc >= Settings.BreakThreshold.Value && !actor.Fractures.ContainsKey(index)) Break(actor, muscle, index, point);
		}
		if (!remote && wounding)
			NetworkEffects.Hit(puppet, index, point, dir, normal, attack.damage, (int)attack.attackType, hitSeed, kind, resolvedOrgan, exit);
		return true;
	}

	private static bool Finite(in Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
	private static void AddWound(Actor actor, Transform anchor, Vector3 point, BloodKind kind, Organ organ, Vector3? exit) {
		// Each anchor keeps one wound, with at most four per actor; past that, the earliest-added
		// wound is dropped.
		Wound? wound = actor.Wounds.Find(w => w.Anchor == anchor);
		if (wound == null) {
			if (actor.Wounds.Count >= 4) actor.Wounds.RemoveAt(0);
			wound = new Wound { Anchor = anchor }; actor.Wounds.Add(wound);
		}
		// A wound that is still bleeding keeps its organ and timing when the new hit's organ
		// bleeds less. A hit of equal or higher flow restarts it.
		if (wound.Expires > Time.time && HitBleeding.Profile(wound.Organ).Flow > HitBleeding.Profile(organ).Flow) return;
		wound.Organ = organ; wound.LocalPoint = anchor.InverseTransformPoint(point); wound.Started = Time.time;
		wound.Kind = kind;
		wound.Expires = Time.time + HitBleeding.Duration(wound.Organ, Settings.BleedSeconds.Value);
		wound.NextDrip = Time.time + HitBleeding.Interval(wound.Organ, UnityEngine.Random.Range(0.05f, 0.2f));
		wound.HasExit = exit != null;
		if (exit != null) wound.ExitPoint = anchor.InverseTransformPoint(exit.Value);
		// Clearing contact stops the smear from drawing a streak from the old position to the new
		// one.
		wound.HasContact = wound.ExitContact = false;
	}
	private void Break(Actor actor, Muscle muscle, int index, Vector3 point) {
		actor.Fractures.Add(index, new Fracture { Muscle = muscle });
		BrokenMuscles.Add(muscle.Pointer);
		FractureCount++;
		_audio.Crack(point);
		NetworkEffects.Crack(actor.Puppet!, point);
	}
	internal void Update() {
		_remove.Clear();
		foreach (KeyValuePair<int, Actor> pair in _actors) {
			Actor a = pair.Value;
			// Removals are gathered in _remove and applied after the loop, because the dictionary
			// can't change while it is being enumerated.
			if (!a.Puppet || !a.Puppet.gameObject.activeInHierarchy || a.Puppet.hasBeenDespawned) { _remove.Add(pair.Key); continue; }
			// If breaks are switched off or control passes elsewhere, fractures and damage are
			// dropped and the muscles are released.
			if (!Settings.Breaks.Value || !NetworkEffects.CanControl(a.Puppet)) {
				foreach (Fracture f in a.Fractures.Values) BrokenMuscles.Remove(f.Muscle.Pointer);
				a.Fractures.Clear(); a.Damage.Clear();
			}
			for (int i = a.Wounds.Count - 1; i >= 0; i--) {
				Wound w = a.Wounds[i];
				if (w.Anchor == null || Time.time >= w.Expires || !Settings.Blood.Value) { a.Wounds.RemoveAt(i); continue; }
				Vector3 p = w.Anchor.TransformPoint(w.LocalPoint);
				// Example: a wound started at 10 s and expiring at 30 s gives 0.25 at time 25 s;
				// the fraction slows drips and fades smears.
				float remaining = Mathf.Clamp01((w.Expires - Time.time) / (w.Expires - w.Started));
				if (Time.time >= w.NextDrip) {
					_blood.Drip(p, pair.Key, w.Organ == Organ.Extremity, w.Kind);
					if (w.HasExit) _blood.Drip(w.Anchor.TransformPoint(w.ExitPoint), pair.Key, w.Organ == Organ.Extremity, w.Kind);
					w.NextDrip = Time.time + HitBleeding.Interval(w.Organ, UnityEngine.Random.Range(0.2f, 0.65f), remaining);
				}
				if (Settings.Smears.Value && Time.time >= w.NextSmear) {
					// Smears are throttled to about 15 per second.
					w.NextSmear = Time.time + 0.065f;
					_blood.Smear(p, pair.Key, remaining, ref w.Previous, ref w.HasContact, w.Kind);
					if (w.HasExit) _blood.Smear(w.Anchor.TransformPoint(w.ExitPoint), pair.Key, remaining, ref w.ExitPrevious, ref w.ExitContact, w.Kind);
				} else if (!Settings.Smears.Value) {
					// Contact is reset while smears are off, so turning them back on starts a
					// fresh stroke.
					w.HasContact = w.ExitContact = false;
				}
			}
			// An actor with no wounds and no fractures is dropped 45 s after its last hit.
			if (a.Wounds.Count == 0 && a.Fractures.Count == 0 && Time.time - a.Touched > 45) _remove.Add(pair.Key);
		}
		foreach (int id in _remove) Remove(id, true);
	}
	internal void Reset(PuppetMaster? puppet) {
		// NpcBlood is reset even when the puppet is null; the actor and visual wounds are removed
		// only for a live puppet.
		NpcBlood.Reset(puppet);
		if (!puppet) return; Remove(puppet.GetInstanceID(), true); CrimsonMod.Instance?.Wounds.RemoveOwner(puppet.gameObject);
	}
	internal void RestoreFractures() {
		// Actors and their wounds stay; only fracture and damage state is cleared.
		foreach (Actor a in _actors.Values) { a.Fractures.Clear(); a.Damage.Clear(); }
		BrokenMuscles.Clear();
	}
	private void Remove(int id, bool restore) {
		// An unknown id does nothing.
		if (!_actors.Remove(id, out Actor? a)) return;
		foreach (Fracture f in a.Fractures.Values) BrokenMuscles.Remove(f.Muscle.Pointer);
	}
	/// <summary>
	/// The keys are copied to an array first because Remove changes the dictionary.
	/// </summary>
	internal void Clear() { foreach (int id in _actors.Keys.ToArray()) Remove(id, true); BrokenMuscles.Clear(); NpcBlood.Clear(); }
}
