// Stand-in host's `show`: what a player would see and hear in the stand-in level.
using System.Reflection;
using System.Text;
using Crimson;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static class Show
{
    public readonly record struct Stain(string Surface, int Painted, Color32 Mean, Vector3 At);

    public static List<Stain> Stains()
    {
        var stains = new List<Stain>();
        foreach (var renderer in Object.FindObjectsOfType<MeshRenderer>())
        {
            if (renderer.gameObject.name != "Crimson surface" || renderer.sharedMaterial.GetTexture("_BaseMap") is not Texture2D texture) continue;
            long r = 0, g = 0, b = 0; var painted = 0;
            foreach (var pixel in texture.GetPixels32())
                if (pixel.a > 0) { painted++; r += pixel.r; g += pixel.g; b += pixel.b; }
            var n = Math.Max(1, painted);
            stains.Add(new(renderer.transform.parent.name, painted, new((byte)(r / n), (byte)(g / n), (byte)(b / n), 255), renderer.bounds.center));
        }
        return stains;
    }

    /// <summary>Marks fitted on skinned bodies: "bullet" or "bruise", the body they sit on and where.</summary>
    public static List<(string Kind, string Body, Vector3 At)> Marks() =>
        Object.FindObjectsOfType<MeshRenderer>().Where(r => r.gameObject.name == "Crimson bullet wound")
            .Select(r => (r.sharedMaterial.name.Contains("bruise") ? "bruise" : "bullet", r.transform.parent.parent.name, r.bounds.center)).ToList();

    /// <summary>Pool radii, read from the simulation the way a player sees a pool's size.</summary>
    public static List<float> Pools(CrimsonMod mod)
    {
        var pools = (System.Collections.IEnumerable)typeof(BloodSimulation).GetField("_pools", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mod.Blood)!;
        return pools.Cast<object>().Select(p => (float)p.GetType().GetField("Radius", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(p)!).ToList();
    }

    public static List<string> Sounds() => Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying && s.clip).Select(s => s.clip.name).ToList();

    public static float Ringing() => Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.loop && s.isPlaying)?.volume ?? 0f;

    public static string Text(Session session)
    {
        var mod = (CrimsonMod)session.Mod;
        var text = new StringBuilder();
        text.AppendLine($"droplets in the air: {mod.Blood.DropCount}");
        foreach (var stain in Stains()) text.AppendLine($"stain on {stain.Surface} at ({stain.At.x:0.00}, {stain.At.y:0.00}, {stain.At.z:0.00}): {stain.Painted} pixels, colour ({stain.Mean.r}, {stain.Mean.g}, {stain.Mean.b})");
        text.AppendLine("pool radii (m): " + string.Join(", ", Pools(mod).Select(r => r.ToString("0.000"))));
        foreach (var (kind, body, at) in Marks()) text.AppendLine($"{kind} on {body} at ({at.x:0.00}, {at.y:0.00}, {at.z:0.00})");
        text.AppendLine("sounds playing: " + string.Join(", ", Sounds()));
        text.AppendLine($"ringing volume: {Ringing():0.000}; low-pass cutoff: {session.Level.Audio.lowPassCutoff:0} Hz");
        foreach (var (part, muscle) in Level.Body.Zip(session.Level.Puppet.muscles)) text.AppendLine($"muscle {part.Name}: drive {muscle.lastDriveWeight:0.00}");
        return text.ToString();
    }
}
