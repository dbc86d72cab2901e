/*
 * Runs the whole mod inside the test host Session and drives it from outside: loading levels,
 * shooting named targets, stepping frames, and pressing menu entries given as a path ending in the
 * value to set. Results are read from the mod's counters, the Settings entries, the console log
 * captured by HostTest, and Show's lists of stains, marks, sounds, pools and ringing.
 * VanillaBlood's suppression counters are static members, so the tests compare them before and
 * after a shot. Tests do not run in parallel, as the assembly attribute sets.
 */
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Crimson.Core;
using Host;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using Xunit;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Crimson.Tests;

/// <summary>
/// The session is created inside the test, after the preferences file exists, so loading reads the
/// out-of-range BloodAmount of 9.
/// </summary>
public class LoadingTests() : HostTest(start: false)
{
    sealed class OtherMod : MelonMod { }

    [Fact]
    public void Loading_saves_and_clamps_preferences_builds_the_menu_and_warns_of_overlapping_mods()
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText("UserData/MelonPreferences.cfg", "[Crimson]\nBloodAmount = 9\n");
        // A second mod registered under the name BloodFX is the one the overlap warning reports.
        var other = new OtherMod { Info = new MelonInfoAttribute(typeof(OtherMod), "BloodFX", "1.0", "") };
        Host = new Session("Stand-in level", other);
        Assert.Contains("Crimson 1.1.8 initialized", Log.ToString());
        Assert.Contains("Overlapping effects/physics mods found: BloodFX", Log.ToString());
        // The loaded 9 is clamped to 3, and the clamped value is written back to the file
        // alongside BulletHoles = true.
        Assert.Equal(3f, Settings.Amount.Value);
        var saved = File.ReadAllText("UserData/MelonPreferences.cfg");
        Assert.Contains("BloodAmount = 3", saved);
        Assert.Contains("BulletHoles = true", saved);
        foreach (var path in new[] { "CRIMSON/Enabled", "CRIMSON/Blood & surfaces/Dry time", "CRIMSON/Injuries & audio/Bone breaks", "CRIMSON/Performance/Surface tiles", "CRIMSON/Print diagnostics" })
            Assert.NotNull(Page.Find(path));

        // The menu change has to survive a quit and a fresh session in the same working folder,
        // which shows it was saved to the preferences file.
        Host.Menu("CRIMSON/Blood & surfaces/Blood amount 2");
        Host.Quit();
        Host = new Session();
        Assert.Equal(2f, Settings.Amount.Value);
    }
}

public class NpcTests : HostTest
{
    [Fact]
    public void A_shot_sprays_finds_an_organ_and_an_exit_and_the_wound_keeps_dripping()
    {
        // A chest shot counts as one hit, with spray, a found organ and one exit.
        Host.Shoot("chest");
        Assert.Equal(1, Mod.Npcs.HitCount);
        Assert.True(Mod.Blood.DropCount > 0);
        Assert.NotEqual(Organ.Unknown, Mod.Npcs.LastOrgan);
        Assert.Equal(1, Mod.Npcs.ExitHits);
        // After 200 frames the first spray has landed, so any drops now come from the wound
        // dripping.
        Host.Frames(200);
        Assert.True(Mod.Blood.DropCount > 0, "a bleeding wound drips after the spray has landed");
    }

    [Fact]
    public void Blunt_hits_up_to_the_threshold_break_the_limb_with_a_crack_and_a_weak_drive()
    {
        // 30 blunt damage stays under the break threshold, while a second 30 on the same muscle
        // crosses it, so the threshold lies above 30 and at most 60.
        Host.Shoot("left upper arm", 30, AttackType.Blunt);
        Host.Frames(1);
        Assert.Equal(0, Mod.Npcs.FractureCount);
        Host.Shoot("left upper arm", 30, AttackType.Blunt);
        Host.Frames(1);
        Assert.Equal(1, Mod.Npcs.FractureCount);
        Assert.Contains(Show.Sounds(), s => s.StartsWith("Crimson crack"));
        // The broken arm's drive weight drops to .18, while the unhurt arm keeps 1.
        Assert.Equal(.18f, Host.Level.MuscleNamed("left upper arm").lastDriveWeight, 3);
        Assert.Equal(1f, Host.Level.MuscleNamed("right upper arm").lastDriveWeight);
    }

    [Fact]
    public void Piercing_hits_leave_entry_and_exit_holes_and_blunt_hits_a_bruise_on_the_body()
    {
        Host.Shoot("chest");
        Host.Shoot("right lower leg", 10, AttackType.Blunt);
        Host.Frames(4);
        var marks = Show.Marks();
        // The chest shot leaves an entry hole and an exit hole on the target, and the blunt leg
        // hit leaves a single bruise.
        Assert.Equal(2, marks.Count(m => m.Kind == "bullet" && m.Body == "Target"));
        Assert.Single(marks, m => m.Kind == "bruise");
    }

    [Fact]
    public void With_bullet_holes_off_none_are_made_and_existing_ones_go()
    {
        Host.Shoot("chest");
        Host.Frames(3);
        Assert.NotEmpty(Show.Marks());
        // The setting is changed directly. One frame later the existing marks are gone, and a new
        // shot adds none.
        Settings.BulletHoles.Value = false;
        Host.Frames(1);
        Assert.Empty(Show.Marks());
        Host.Shoot("head");
        Host.Frames(3);
        Assert.Empty(Show.Marks());
    }

    [Fact]
    public void Respawn_clears_the_npc_injuries_and_marks()
    {
        Host.Shoot("chest");
        Host.Shoot("left upper arm", 60, AttackType.Blunt);
        Host.Frames(4);
        Assert.Equal(1, Mod.Npcs.Count);
        Assert.NotEmpty(Mod.Npcs.BrokenMuscles);
        Assert.NotEmpty(Show.Marks());
        // Respawn resets the counts, broken muscles and marks at once, with no frames stepped.
        Host.Npc("respawn");
        Assert.Equal(0, Mod.Npcs.Count);
        Assert.Empty(Mod.Npcs.BrokenMuscles);
        Assert.Empty(Show.Marks());
    }
}

public class SurfaceTests : HostTest
{
    [Fact]
    public void Droplets_land_as_red_stains_and_gather_in_a_floor_pool()
    {
        // A small drop released at (.3, .5, -1) lands within 60 frames as one floor stain near x
        // .3 and z -1.
        Mod.Blood.Drip(new Vector3(.3f, .5f, -1), 0, small: true);
        Host.Frames(60);
        var stain = Assert.Single(Show.Stains());
        Assert.Equal("Floor", stain.Surface);
        // The mean colour counts as red when red is more than twice both green and blue.
        Assert.True(stain.Painted > 0 && stain.Mean.r > 2 * stain.Mean.g && stain.Mean.r > 2 * stain.Mean.b, "a red stain");
        Assert.True(MathF.Abs(stain.At.x - .3f) < .05f && MathF.Abs(stain.At.z + 1) < .05f, "where the droplet landed");
        Assert.Contains(Show.Pools(Mod), radius => radius > 0);
        // Fresh blood is glossy in every texel, grainy ones most of all.
        var gloss = (UnityEngine.Texture2D)Object.FindObjectsOfType<UnityEngine.MeshRenderer>().First(r => r.gameObject.name == "Crimson surface").sharedMaterial.GetTexture("_MetallicGlossMap");
        // The gloss map's alpha holds smoothness, and every painted texel must read at least 100
        // because fresh blood is wet.
        Assert.All(gloss.GetPixels32().Where(texel => texel.a > 0), texel => Assert.InRange(texel.a, 100, 255));
    }

    [Fact]
    public void Suppressed_stock_blood_is_counted_and_only_the_mod_bleeds()
    {
        // One chest shot must raise each of the four counters by exactly one.
        var before = (VanillaBlood.ImpactsSuppressed, VanillaBlood.WoundsSuppressed, VanillaBlood.DecalsSuppressed, VanillaBlood.PooledEffectsSuppressed);
        Host.Shoot("chest");
        Assert.Equal(1, Mod.Npcs.HitCount);
        Assert.True(Mod.Blood.DropCount > 0);
        // No stock blood objects remain, and the chest collider holds no stock wound.
        Assert.Empty(Object.FindObjectsOfType<StockBlood>());
        Assert.Empty(Host.Level.MuscleNamed("chest").colliders[0].GetComponent<ImpactProperties>().wounds);
        Assert.Equal((before.Item1 + 1, before.Item2 + 1, before.Item3 + 1, before.Item4 + 1),
            (VanillaBlood.ImpactsSuppressed, VanillaBlood.WoundsSuppressed, VanillaBlood.DecalsSuppressed, VanillaBlood.PooledEffectsSuppressed));
    }

    [Fact]
    public void With_suppression_off_stock_blood_shows_uncounted_until_it_is_switched_back_on()
    {
        var before = VanillaBlood.ImpactsSuppressed + VanillaBlood.WoundsSuppressed + VanillaBlood.DecalsSuppressed + VanillaBlood.PooledEffectsSuppressed;
        Host.Menu("CRIMSON/Blood & surfaces/Remove BONELAB blood false");
        Host.Shoot("chest");
        // With suppression off, the same shot leaves three stock blood objects and one stock
        // wound, and the counters do not move.
        Assert.Equal(3, Object.FindObjectsOfType<StockBlood>().Length);
        Assert.Single(Host.Level.MuscleNamed("chest").colliders[0].GetComponent<ImpactProperties>().wounds);
        Assert.Equal(before, VanillaBlood.ImpactsSuppressed + VanillaBlood.WoundsSuppressed + VanillaBlood.DecalsSuppressed + VanillaBlood.PooledEffectsSuppressed);
        Host.Menu("CRIMSON/Blood & surfaces/Remove BONELAB blood true");
        // Switching suppression back on removes the stock blood within one frame.
        Host.Frames(1);
        Assert.Empty(Object.FindObjectsOfType<StockBlood>());
    }

    [Fact]
    public void A_world_blood_surface_splashes_and_a_wall_does_not()
    {
        // A wall is not a blood surface, so it gives no event and no drops. The prop is one, so it
        // splashes without counting an NPC hit.
        Host.Shoot("wall");
        Assert.Equal(0, Mod.BloodSurfaceEvents);
        Assert.Equal(0, Mod.Blood.DropCount);
        Host.Shoot("prop");
        Assert.Equal(1, Mod.BloodSurfaceEvents);
        Assert.Equal(0, Mod.Npcs.HitCount);
        Assert.True(Mod.Blood.DropCount > 0);
    }
}

public class PlayerTests : HostTest
{
    [Fact]
    public void A_shot_player_bleeds_with_a_mark_on_the_avatar_that_goes_with_player_blood()
    {
        // A shot at the player's chest counts as a player hit and bleeds, with an organ found.
        Host.Shoot("player Chest");
        Assert.Equal(1, Mod.Players.Hits);
        Assert.True(Mod.Blood.DropCount > 0);
        Assert.NotEqual(Organ.Unknown, Mod.Players.LastOrgan);
        Host.Frames(3);
        Assert.Contains(Show.Marks(), m => m.Kind == "bullet" && m.Body == "Avatar");
        // Turning off avatar blood clears the avatar mark within one frame.
        Host.Menu("CRIMSON/Blood & surfaces/Player avatar blood false");
        Host.Frames(1);
        Assert.Empty(Show.Marks());
    }

    [Fact]
    public void A_blast_rings_and_muffles_then_hearing_returns_and_the_api_does_the_same()
    {
        // An explosion at (0, 1.5, 1), with 4 as its second argument, starts ringing and lowers
        // the low-pass cutoff below 20000 within one frame.
        Host.Explode(new Vector3(0, 1.5f, 1), 4);
        Host.Frames(1);
        Assert.True(Show.Ringing() > 0);
        Assert.True(Host.Level.Audio.lowPassCutoff < 20000);
        // After 480 more frames both have recovered, with the cutoff back at 22000. The public API
        // then starts a second blast, so BlastCount reaches 2.
        Host.Frames(8 * 60);
        Assert.Equal(0f, Show.Ringing());
        Assert.Equal(22000f, Host.Level.Audio.lowPassCutoff);
        CrimsonApi.NotifyExplosion(new Vector3(0, 1.5f, 1), 4);
        Host.Frames(1);
        Assert.True(Show.Ringing() > 0);
        Assert.Equal(2, Mod.Audio.BlastCount);
    }
}

public class MenuTests : HostTest
{
    [Fact]
    public void Diagnostics_clear_and_test_blood_work_from_the_menu()
    {
        Host.Shoot("chest");
        Host.Frames(30);
        Host.Menu("CRIMSON/Print diagnostics");
        Assert.Contains("npcHits=1", Log.ToString());
        Host.Menu("CRIMSON/Clear blood / reset injuries");
        // Clearing empties drops, surfaces, NPC injuries and wounds in one step.
        Assert.Equal((0, 0, 0, 0), (Mod.Blood.DropCount, Mod.Surfaces.Count, Mod.Npcs.Count, Mod.Wounds.Count));
        Host.Menu("CRIMSON/Test blood in front of me");
        Assert.True(Mod.Blood.DropCount > 0);
        Host.Menu("CRIMSON/Blood & surfaces/Blood spray false");
        // With spray off, test blood makes nothing and logs its hint instead.
        Host.Menu("CRIMSON/Test blood in front of me");
        Assert.Contains("Test blood: enter a level and enable Crimson and Blood spray first.", Log.ToString());
    }

    [Fact]
    public void A_level_change_clears_everything()
    {
        Host.Shoot("chest");
        Host.Shoot("player Chest");
        Host.Frames(60);
        // Loading another level empties every store, pools included, and leaves the mod ready.
        Host.Load("Another level");
        Assert.Equal((0, 0, 0, 0, 0), (Mod.Blood.DropCount, Mod.Blood.PoolCount, Mod.Surfaces.Count, Mod.Npcs.Count, Mod.Wounds.Count));
        Assert.True(Mod.Ready);
    }

    [Fact]
    public void A_missing_shader_is_reported_once_and_blood_stays_off_until_the_next_level()
    {
        // Destroying every shader the level lists makes blood rendering fail on the next shot.
        foreach (var name in Level.Shaders) Object.Destroy(UnityEngine.Shader.Find(name));
        Host.Shoot("chest");
        Host.Frames(2);
        Host.Shoot("head");
        Host.Frames(2);
        // Two failing shots log the message only once, and the mod stays not ready.
        Assert.Single(Regex.Matches(Log.ToString(), @"blood rendering \(disabled until next level\)"));
        Assert.False(Mod.Ready);
        Host.Load("Next level");
        Assert.True(Mod.Ready);
        Host.Shoot("chest");
        Host.Frames(2);
        Assert.True(Mod.Blood.DropCount > 0);
        // After the next level loads, blood works again and no second rendering message is logged.
        Assert.Single(Regex.Matches(Log.ToString(), "blood rendering"));
    }

    [Fact]
    public void A_hit_shared_through_the_loopback_peer_replays_where_it_struck()
    {
        // With the loopback peer installed, the local hit comes back as a replay, so one shot
        // counts two hits and leaves two marks.
        Host.InstallPeer();
        Host.Shoot("chest");
        Assert.Equal(2, Mod.Npcs.HitCount);
        Host.Frames(6);
        Assert.Equal(2, Show.Marks().Count);
    }
}
