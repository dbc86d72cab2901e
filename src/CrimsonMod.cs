/*
 * Mod entry point that owns the single shared instance and every subsystem, wiring the blood
 * simulation, NPC injuries and player bleeding to one SurfaceBlood and one AudioEffects. Each
 * frame it runs every subsystem inside its own try block, so one failing system does not stop the
 * others. Hits reported by the hooks are deduplicated per frame before they reach NPC injuries,
 * and blood-surface impacts fall through from an NPC, to a player, to a loose spray. A level load
 * turns readiness off and clears all state. A rendering failure turns off blood visuals until the
 * next level finishes loading.
 */
using BoneLib;
using Crimson.Core;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Random = System.Random;

[assembly: MelonInfo(typeof(Crimson.CrimsonMod), "Crimson", "1.1.8", "")]

namespace Crimson;

public sealed class CrimsonMod : MelonMod
{
    internal static CrimsonMod Instance;
    public BloodSimulation Blood;
    public NpcInjuries Npcs;
    internal PlayerBleeding Players;
    internal BulletWounds Wounds;
    public readonly SurfaceBlood Surfaces = new();
    public readonly AudioEffects Audio = new();
    /// <summary>
    /// _ready is false between level loading and loaded; _visualFault is set when blood rendering
    /// throws.
    /// </summary>
    private bool _ready, _visualFault;
    internal int HealthEvents, ContactEvents, BloodSurfaceEvents;
    /// <summary>
    /// Context strings already logged; nothing empties this set, so each context is logged at most
    /// once for the mod's lifetime.
    /// </summary>
    private readonly HashSet<string> _errors = [];
    /// <summary>
    /// Keys are (health or impact pointer, attack pointer, muscle index), and they are valid only
    /// for the frame stored in _hitFrame.
    /// </summary>
    private readonly HashSet<(nint, nint, int)> _seenHits = [];
    private int _hitFrame = -1;
    internal bool Ready => _ready && !_visualFault;

    public override void OnInitializeMelon()
    {
        Instance = this;
        Blood = new(Surfaces, Audio);
        Npcs = new(Blood, Surfaces, Audio);
        Players = new(Blood);
        Wounds = new();
        Settings.Initialize();
        Hooking.OnLevelLoaded += LevelLoaded;
        Hooking.OnLevelLoading += LevelLoading;
        _ready = true;
        LoggerInstance.Msg("Crimson 1.1.8 initialized. NPC and player blood; stock Marrow blood suppression enabled by default.");
        // Matches other loaded mods whose names contain any of these substrings, ignoring case,
        // and only warns about them.
        var overlap = RegisteredMelons.Where(m => m != this && new[] { "Blood", "Injur", "Ragdoll", "NPCPhysics" }.Any(s => m.Info.Name.Contains(s, StringComparison.OrdinalIgnoreCase))).Select(m => m.Info.Name).ToArray();
        if (overlap.Length > 0) LoggerInstance.Warning("Overlapping effects/physics mods found: " + string.Join(", ", overlap) + ". Use Crimson feature toggles if effects conflict.");
    }
    /// <summary>
    /// Readiness drops before clearing, so updates and hooks stop touching state while the level
    /// loads.
    /// </summary>
    private void LevelLoading(LevelInfo info) { _ready = false; Clear(); }
    private void LevelLoaded(LevelInfo info) { _ready = true; _visualFault = false; }

    public override void OnUpdate()
    {
        if (!_ready) return;
        // Audio updates even when Crimson is disabled; a failure resets hearing so the effect
        // cannot stay stuck.
        try { Audio.Update(); }
        catch (Exception error) { Report("audio update", error); Audio.ResetHearing(); }
        if (!Settings.Enabled.Value) return;
        try { Npcs.Update(); }
        catch (Exception error) { Report("NPC injury update", error); }
        try { Players.Update(); }
        catch (Exception error) { Report("player blood update", error); }
        try { VanillaBlood.Update(); }
        catch (Exception error) { Report("stock blood removal", error); }
        // All three visual systems share one try block. A throw from any of them sets
        // _visualFault, which keeps blood off in both update loops and makes Ready false until
        // LevelLoaded or TestBlood clears it.
        if (!Settings.Blood.Value || _visualFault) return;
        try { Blood.Update(); Surfaces.Update(); Wounds.Update(); }
        catch (Exception error) { _visualFault = true; Report("blood rendering (disabled until next level)", error); ClearBlood(); }
    }
    public override void OnFixedUpdate()
    {
        if (!_ready || !Settings.Enabled.Value || !Settings.Blood.Value || _visualFault) return;
        try { Blood.FixedUpdate(); }
        catch (Exception error) { Report("droplet simulation", error); }
    }

    internal bool Hit(SubBehaviourHealth health, int index, Attack attack, bool hasBloodSurface = false, BloodKind? bloodKind = null)
    {
        if (!_ready || health == null || attack == null) return false;
        // The first call in a new frame empties the duplicate set.
        if (_hitFrame != Time.frameCount) { _seenHits.Clear(); _hitFrame = Time.frameCount; }
        var key = (health.Pointer, attack.Pointer, index);
        // A repeat of an accepted hit reports true, so callers treat it as handled; for example,
        // BloodImpact then returns without spraying a second time.
        if (_seenHits.Contains(key)) return true;
        // The key is stored only when Npcs.Hit accepts the hit, so a rejected hit can be tried
        // again in the same frame.
        try { if (!Npcs.Hit(health, index, attack, hasBloodSurface, bloodKind: bloodKind)) return false; _seenHits.Add(key); return true; }
        catch (Exception error) { Report("damage hook", error); }
        return false;
    }
    internal bool Contact(MuscleCollisionBroadcaster broadcaster, Attack attack, bool hasBloodSurface = false, BloodKind? bloodKind = null)
    {
        // Counted before any check, so Diagnostics shows every contact call.
        ContactEvents++;
        if (!_ready || !broadcaster || attack == null) return false;
        try
        {
            var puppet = broadcaster.puppetMaster;
            if (!puppet || puppet.behaviours == null) return false;
            // The first behaviour that casts to BehaviourBaseNav and has health decides the hit;
            // any later behaviours are ignored.
            foreach (var behaviour in puppet.behaviours)
            {
                var nav = behaviour?.TryCast<BehaviourBaseNav>();
                if (nav?.health != null) return Hit(nav.health, broadcaster.muscleIndex, attack, hasBloodSurface, bloodKind);
            }
        }
        catch (Exception error) { Report("NPC contact hook", error); }
        return false;
    }
    internal void BloodImpact(ImpactProperties impact, Attack attack)
    {
        if (!_ready || !Settings.Enabled.Value || !Settings.Blood.Value || attack == null || !VanillaBlood.IsBlood(impact)) return;
        BloodSurfaceEvents++;
        try
        {
            var broadcaster = impact.GetComponentInParent<MuscleCollisionBroadcaster>();
            // The blood kind found here is passed on to both the NPC path and the fallback spray.
            NpcBlood.TryImpact(impact, out var kind);
            // NPC handling is tried first, then player handling; only when both decline does a
            // loose spray follow.
            if (broadcaster && Contact(broadcaster, attack, true, kind)) return;

            var player = impact.GetComponentInParent<PlayerDamageReceiver>();
            if (!player && attack.collider) player = attack.collider.GetComponentInParent<PlayerDamageReceiver>();
            if (player && Players.Hit(player, attack)) return;

            if (_hitFrame != Time.frameCount) { _seenHits.Clear(); _hitFrame = Time.frameCount; }
            // HashSet.Add returns false for a key that is already present. Using the impact
            // pointer with index -1 makes each impact and attack pair spray at most once per
            // frame.
            if (!_seenHits.Add((impact.Pointer, attack.Pointer, -1))) return;
            var source = attack.origin;
            // An origin more than 1 m from the impact, for example a muzzle 20 m away, is replaced
            // by the impact position so the spray starts at the surface.
            if (!Finite(source) || Vector3.Distance(source, impact.transform.position) > 1f) source = impact.transform.position;
            // A direction with sqrMagnitude of 0.001 or less (length below about 0.032) falls back
            // to the impact transform's backward axis.
            var forward = Finite(attack.direction) && attack.direction.sqrMagnitude > 0.001f ? attack.direction.normalized : -impact.transform.forward;
            var normal = Finite(attack.normal) && attack.normal.sqrMagnitude > 0.001f ? attack.normal.normalized : -forward;
            var seed = Random.Shared.Next();
            // Damage below 1 or NaN becomes 1, so 0.4 gives 1 while 25 stays 25.
            var severity = float.IsFinite(attack.damage) ? Mathf.Max(1f, attack.damage) : 1f;
            // The same seed is passed to the local spray and to the network splash.
            Blood.Spray(source, forward, normal, severity, impact.GetInstanceID(), seed, kind, amountScale: 1f);
            NetworkEffects.Splash(source, forward, normal, severity, seed, kind);
        }
        catch (Exception error) { Report("blood surface hook", error); }
    }
    private static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

    internal void TestBlood()
    {
        var head = Player.Head;
        if (!_ready || !head || !Settings.Enabled.Value || !Settings.Blood.Value) { LoggerInstance.Msg("Test blood: enter a level and enable Crimson and Blood spray first."); return; }
        // Clearing the fault lets a test spray resume rendering without waiting for a level load.
        _visualFault = false;
        // Spawns 0.7 m ahead of the head and 0.15 m below it, falling straight down at severity
        // 18.
        Blood.Spray(head.position + head.forward * .7f - head.up * .15f, Vector3.down, head.forward, 18f, 0, null, BloodKind.Red);
        LoggerInstance.Msg("Test blood spawned in front of the headset. Use Print diagnostics after it lands.");
    }
    public void ClearBlood() { Blood.Clear(); Surfaces.Clear(); Wounds.Clear(); }
    /// <summary>
    /// Resets every subsystem plus the duplicate set; the logged-error set is left unchanged.
    /// </summary>
    public void Clear() { Npcs.Clear(); Players.Clear(); ClearBlood(); Audio.Clear(); VanillaBlood.Clear(); NetworkEffects.Clear(); _seenHits.Clear(); }
    internal void Diagnostics()
    {
        LoggerInstance.Msg($"ready={_ready}, enabled={Settings.Enabled.Value}, blood={Settings.Blood.Value}, playerBlood={Settings.PlayerBlood.Value}; healthEvents={HealthEvents}, contactEvents={ContactEvents}, bloodSurfaceEvents={BloodSurfaceEvents}, npcHits={Npcs.HitCount}, playerHits={Players.Hits}, fractures={Npcs.FractureCount}, blasts={Audio.BlastCount}; stockImpactsBlocked={VanillaBlood.ImpactsSuppressed}, stockWoundsBlocked={VanillaBlood.WoundsSuppressed}, stockDecalsBlocked={VanillaBlood.DecalsSuppressed}, stockPoolsBlocked={VanillaBlood.PooledEffectsSuppressed}; NPCs={Npcs.Count}, drops={Blood.DropCount}, pools={Blood.PoolCount}, tiles={Surfaces.Count}, queued={Surfaces.Queued}; shader={BloodMaterial.ShaderName}; visualFault={_visualFault}");
        LoggerInstance.Msg("Fusion sharing=" + Settings.Fusion.Value + "; " + (NetworkEffects.Transport?.Status ?? "CrimsonFusion.dll not loaded"));
        LoggerInstance.Msg($"Wound zones: lastNpcOrgan={Npcs.LastOrgan}, lastPlayerOrgan={Players.LastOrgan}; npcExitHits={Npcs.ExitHits}, playerExitHits={Players.ExitHits}. Organ zones and exits are cosmetic approximations.");
    }
    internal static void Report(string context, Exception error)
    {
        // Does nothing once the instance is gone, and skips any context that was already logged.
        if (Instance == null || !Instance._errors.Add(context)) return;
        Instance.LoggerInstance.Error(context + ": " + error);
    }
    public override void OnDeinitializeMelon()
    {
        // Readiness drops before the handlers are removed and state is cleared, so hooks that fire
        // during shutdown return early.
        _ready = false;
        Hooking.OnLevelLoaded -= LevelLoaded;
        Hooking.OnLevelLoading -= LevelLoading;
        Clear();
        Audio.Dispose();
        Instance = null;
    }
}
