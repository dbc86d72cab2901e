/*
 * Creates the saved preferences in one MelonLoader category, pulls stored numbers back into range,
 * then builds BoneMenu pages whose controls write each change into its entry and save the category
 * at once. Some controls also call the running mod so a change takes effect immediately, such as
 * clearing blood or restoring fractures. Initialize must run before any entry is read, since the
 * fields stay null until then. A Harmony prefix passes each player hit, with its body part and
 * attack, to the mod's player blood tracking.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;

namespace Crimson
{
    internal static class Settings
    {
        private static MelonPreferences_Category _category;
        /// <summary>
        /// Several stored keys differ from the field names (Pools is saved as Pooling, Fusion as
        /// FusionSync, Breaks as BoneBreaks), so renaming a field keeps saved files working, but
        /// changing a key string leaves the old saved value behind.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled, Blood, Pools, Smears, Breaks, Tinnitus, Sounds;
        internal static MelonPreferences_Entry<bool> SuppressVanillaBlood, Fusion, PlayerBlood, BulletHoles, Bruises;
        /// <summary>
        /// BleedSeconds gets no menu control below; it can only be changed in the saved file, and
        /// Clamp keeps it within 5 to 90 seconds.
        /// </summary>
        internal static MelonPreferences_Entry<float> Amount, DrySeconds, Lifetime, BreakThreshold, SoundVolume, RingVolume, BleedSeconds;
        internal static MelonPreferences_Entry<int> MaxTiles, MaxDrops, MaxNpcs;

        internal static void Initialize()
        {
            _category = MelonPreferences.CreateCategory("Crimson");
            Enabled = _category.CreateEntry("Enabled", true);
            Blood = _category.CreateEntry("Blood", true);
            SuppressVanillaBlood = _category.CreateEntry("SuppressVanillaBlood", true);
            Fusion = _category.CreateEntry("FusionSync", true);
            PlayerBlood = _category.CreateEntry("PlayerBlood", true);
            Pools = _category.CreateEntry("Pooling", true);
            Smears = _category.CreateEntry("Smearing", true);
            Breaks = _category.CreateEntry("BoneBreaks", true);
            Tinnitus = _category.CreateEntry("Tinnitus", true);
            Sounds = _category.CreateEntry("BloodSounds", true);
            BulletHoles = _category.CreateEntry("BulletHoles", true);
            Bruises = _category.CreateEntry("Bruises", true);
            Amount = _category.CreateEntry("BloodAmount", 1.4f);
            DrySeconds = _category.CreateEntry("DrySeconds", 40f);
            Lifetime = _category.CreateEntry("StainLifetimeSeconds", 240f);
            BleedSeconds = _category.CreateEntry("BleedSeconds", 35f);
            BreakThreshold = _category.CreateEntry("BreakDamageThreshold", 45f);
            SoundVolume = _category.CreateEntry("BloodSoundVolume", 0.42f);
            RingVolume = _category.CreateEntry("RingingVolume", 0.08f);
            MaxTiles = _category.CreateEntry("MaxSurfaceTiles", 72);
            MaxDrops = _category.CreateEntry("MaxAirborneDrops", 180);
            MaxNpcs = _category.CreateEntry("MaxTrackedNPCs", 40);
            // Clamping has to come before the menu is built, because each control starts from the
            // entry's current value, which an edited file may leave out of range or non-finite.
            Clamp();
            var root = Page.Root.CreatePage("CRIMSON", new Color(.8f, .08f, .1f));
            // The null-conditional call does nothing when no mod instance exists yet, but the new
            // value is still stored and saved.
            Add(root, "Enabled", Enabled, () => CrimsonMod.Instance?.Clear());
            var blood = root.CreatePage("Blood & surfaces", Color.red);
            Add(blood, "Remove BONELAB blood", SuppressVanillaBlood);
            Add(blood, "Player avatar blood", PlayerBlood, () => CrimsonMod.Instance?.Players.Clear());
            Add(blood, "Fusion sharing", Fusion);
            Add(blood, "Blood spray", Blood, () => CrimsonMod.Instance?.ClearBlood());
            Add(blood, "Expanding pools", Pools);
            Add(blood, "Drag smears", Smears);
            // The numbers are step, minimum and maximum, matching the ranges in Clamp: here 0.2 to
            // 3 in steps of 0.2.
            Float(blood, "Blood amount", Amount, .2f, .2f, 3f);
            Float(blood, "Dry time", DrySeconds, 5, 5, 120);
            Float(blood, "Stain lifetime", Lifetime, 30, 30, 600);
            var injury = root.CreatePage("Injuries & audio", Color.white);
            Add(injury, "Bone breaks", Breaks, () => CrimsonMod.Instance?.Npcs.RestoreFractures());
            Float(injury, "Break threshold", BreakThreshold, 5, 5, 200);
            Add(injury, "Tinnitus", Tinnitus, () => CrimsonMod.Instance?.Audio.ResetHearing());
            Add(injury, "Blood sounds", Sounds);
            Float(injury, "Blood sound volume", SoundVolume, .05f, 0, 1);
            Float(injury, "Ringing volume", RingVolume, .01f, 0, .3f);
            var perf = root.CreatePage("Performance", Color.white);
            Int(perf, "Surface tiles", MaxTiles, 12, 12, 144);
            Int(perf, "Airborne drops", MaxDrops, 30, 30, 360);
            Int(perf, "Tracked NPCs", MaxNpcs, 8, 8, 64);
            root.CreateFunction("Clear blood / reset injuries", Color.white, () => CrimsonMod.Instance?.Clear());
            root.CreateFunction("Print diagnostics", Color.white, () => CrimsonMod.Instance?.Diagnostics());
            root.CreateFunction("Test blood in front of me", Color.red, () => CrimsonMod.Instance?.TestBlood());
            // Writes the clamped values back without a log message, so corrected values replace
            // bad ones in the file.
            _category.SaveToFile(false);
        }

        private static void Add(Page p, string label, MelonPreferences_Entry<bool> entry, System.Action changed = null)
        {
            // The entry is updated before the side effect runs, so the callback already sees the
            // new value; the save comes last.
            p.CreateBool(label, Color.white, entry.Value, v => { entry.Value = v; changed?.Invoke(); _category.SaveToFile(false); });
        }

        private static void Float(Page p, string label, MelonPreferences_Entry<float> entry, float step, float min, float max)
        {
            // No Limit is applied here, so the stored value is whatever the menu passes in.
            p.CreateFloat(label, Color.white, entry.Value, step, min, max, v => { entry.Value = v; _category.SaveToFile(false); });
        }

        private static void Int(Page p, string label, MelonPreferences_Entry<int> entry, int step, int min, int max)
        {
            p.CreateInt(label, Color.white, entry.Value, step, min, max, v => { entry.Value = v; _category.SaveToFile(false); });
        }

        private static void Limit(MelonPreferences_Entry<float> e, float min, float max, float fallback)
        {
            // Finite values are clamped and NaN or infinity takes the fallback, which matches the
            // entry's default: a DrySeconds of 500 becomes 120, and NaN becomes 40.
            e.Value = float.IsFinite(e.Value) ? System.Math.Clamp(e.Value, min, max) : fallback;
        }

        internal static void Clamp()
        {
            Limit(Amount, .2f, 3, 1.4f);
            Limit(DrySeconds, 5, 120, 40);
            Limit(Lifetime, 30, 600, 240);
            Limit(BleedSeconds, 5, 90, 35);
            Limit(BreakThreshold, 5, 200, 45);
            Limit(SoundVolume, 0, 1, .42f);
            Limit(RingVolume, 0, .3f, .08f);
            MaxTiles.Value = System.Math.Clamp(MaxTiles.Value, 12, 144);
            MaxDrops.Value = System.Math.Clamp(MaxDrops.Value, 30, 360);
            MaxNpcs.Value = System.Math.Clamp(MaxNpcs.Value, 8, 64);
        }
    }

    [HarmonyPatch(typeof(Player_Health), nameof(Player_Health.OnReceivedDamage))]
    internal static class PlayerHealthBloodPatch
    {
        /// <summary>
        /// Very high priority places this prefix ahead of lower-priority prefixes on the same
        /// method, and as a prefix it runs before the game applies the damage.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Player_Health __instance, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            // Any exception is reported and swallowed, so a failure in the blood code does not
            // escape into the game's damage call.
            try
            {
                // The rig is searched from the health component upward; Unity's object truth test
                // skips the hit when none is found or it has been destroyed.
                var rig = __instance.GetComponentInParent<RigManager>();
                if (rig) CrimsonMod.Instance?.Players.Hit(rig, part, attack);
            }
            catch (System.Exception ex) { CrimsonMod.Report("player health blood", ex); }
        }
    }
}
