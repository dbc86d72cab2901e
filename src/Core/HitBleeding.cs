/*
 * Decides how a wound bleeds. TryFrame builds a body frame from the hips and head, and BodyPoint
 * maps world points into that normalized space. AlongPath tests a wound segment there against
 * fixed organ ellipsoids and picks the organ with the strongest flow. Profile's multipliers feed
 * Stronger, Duration and Interval.
 */
using System;
using System.Numerics;

namespace Crimson.Core
{
    internal readonly record struct BleedProfile(float Spray, float Flow, float Duration);

    internal static class HitBleeding
    {
        readonly record struct Zone(Organ Organ, Vector3 Center, Vector3 Radius);
        /// <summary>
        /// Ellipsoids in BodyPoint space, where the hips sit at the origin and the head at Y 1,
        /// with X and Z in units of .32 and .22 of body height.
        /// </summary>
        static readonly Zone[] Zones =
        {
            new(Organ.Heart, new Vector3(-.18f,.62f,.08f), new Vector3(.26f,.16f,.55f)),
            new(Organ.Lung, new Vector3(-.53f,.68f,0), new Vector3(.29f,.24f,.58f)),
            new(Organ.Lung, new Vector3(.53f,.68f,0), new Vector3(.29f,.24f,.58f)),
            new(Organ.Liver, new Vector3(.36f,.36f,.15f), new Vector3(.48f,.17f,.5f)),
            new(Organ.Kidney, new Vector3(-.48f,.3f,-.48f), new Vector3(.22f,.15f,.27f)),
            new(Organ.Kidney, new Vector3(.48f,.3f,-.48f), new Vector3(.22f,.15f,.27f)),
            new(Organ.Abdomen, new Vector3(0,.12f,.08f), new Vector3(.73f,.18f,.65f))
        };

        internal static BleedProfile Profile(Organ organ) => organ switch
        {
            Organ.Heart => new BleedProfile(2.6f, 2.8f, 1.4f),
            Organ.Liver => new BleedProfile(2.1f, 2.3f, 1.3f),
            Organ.Brain => new BleedProfile(2f, 1.9f, 1.15f),
            Organ.Neck => new BleedProfile(2.2f, 2.4f, 1.25f),
            Organ.Lung => new BleedProfile(1.7f, 1.65f, 1.1f),
            Organ.Kidney => new BleedProfile(1.45f, 1.5f, 1f),
            Organ.Abdomen => new BleedProfile(1.15f, 1.1f, .9f),
            Organ.SoftTissue => new BleedProfile(.65f, .6f, .65f),
            Organ.Extremity => new BleedProfile(.4f, .35f, .5f),
            _ => new BleedProfile(1, 1, 1),
        };

        /// <summary>
        /// On equal flow a is kept, so AlongPath keeps the organ it already found.
        /// </summary>
        internal static Organ Stronger(Organ a, Organ b) => Profile(a).Flow >= Profile(b).Flow ? a : b;

        internal static float Duration(Organ organ, float seconds) =>
            Math.Clamp((float.IsFinite(seconds) ? seconds : 35f) * Profile(organ).Duration, 1f, 120f);

        /// <summary>
        /// Lower remaining lengthens the interval, but only down to .15. For example, baseline 1 on
        /// the heart with remaining .1 gives 1/(2.8*.15)≈2.38 seconds.
        /// </summary>
        internal static float Interval(Organ organ, float baseline, float remaining = 1) =>
            Math.Clamp(baseline / (Profile(organ).Flow * Math.Clamp(remaining, .15f, 1f)), .06f, 20f);

        internal static int SprayCount(float damage, float setting, float scale)
        {
            if (!float.IsFinite(damage + setting + scale) || damage <= 0 || setting <= 0 || scale <= 0) return 0;
            // Grows with the square root of damage; damage 100 with setting and scale 1 gives
            // 5+10*2=25 drops.
            var count = (5 + MathF.Sqrt(Math.Clamp(damage, 0f, 500f)) * 2) *
                        Math.Clamp(setting, .2f, 3f) * Math.Clamp(scale, .25f, 3f);
            return Math.Clamp((int)MathF.Round(count), 2, 48);
        }

        internal static Organ AlongPath(Vector3 entry, Vector3 end)
        {
            if (!Finite(entry) || !Finite(end)) return Organ.Unknown;
            // Starts at SoftTissue so a path that misses every zone still counts as a tissue
            // wound.
            var found = Organ.SoftTissue;
            foreach (var zone in Zones) if (Crosses(entry, end, zone.Center, zone.Radius)) found = Stronger(found, zone.Organ);
            return found;
        }

        static bool Crosses(Vector3 start, Vector3 end, Vector3 center, Vector3 radius)
        {
            // Dividing by the radii turns the ellipsoid into a unit sphere, so the test asks
            // whether the segment's closest point to the origin lies within distance 1.
            var s = (start - center) / radius; var d = (end - start) / radius;
            var length = d.LengthSquared();
            var t = length > 1e-6f ? Math.Clamp(-Vector3.Dot(s, d) / length, 0f, 1f) : 0f;
            return (s + d * t).LengthSquared() <= 1f;
        }

        internal static bool TryFrame(Vector3 hips, Vector3 head, Vector3 rightHint,
            out Vector3 up, out Vector3 right, out Vector3 forward, out float height)
        {
            up = right = forward = default; height = 0;
            if (!Finite(hips) || !Finite(head) || !Finite(rightHint)) return false;
            height = Vector3.Distance(hips, head);
            if (height is < .08f or > 8f) return false;
            up = (head - hips) / height;
            // Removes the part of the hint along up, leaving a perpendicular right axis; a hint
            // parallel to up leaves nothing and fails.
            right = rightHint - up * Vector3.Dot(rightHint, up);
            if (right.LengthSquared() < 1e-5f) return false;
            right = Vector3.Normalize(right);
            forward = Vector3.Normalize(Vector3.Cross(right, up));
            return true;
        }

        internal static Vector3 BodyPoint(Vector3 point, Vector3 hips, Vector3 up, Vector3 right, Vector3 forward, float height)
        {
            var delta = point - hips;
            return new Vector3(Vector3.Dot(delta, right) / (height * .32f), Vector3.Dot(delta, up) / height,
                Vector3.Dot(delta, forward) / (height * .22f));
        }

        internal static bool ValidExit(Vector3 entry, Vector3 exit, Vector3 direction, Vector3 normal, float reach)
        {
            if (!Finite(entry) || !Finite(exit) || !Finite(direction) || !Finite(normal) || !float.IsFinite(reach) ||
                direction.LengthSquared() < .001f) return false;
            direction = Vector3.Normalize(direction);
            var delta = exit - entry;
            var depth = Vector3.Dot(delta, direction);
            // The exit must lie more than .015 past the entry along the shot, and no farther than
            // reach.
            if (depth <= .015f || depth > reach) return false;
            // It must also lie within .01 of the shot line sideways (the square root of .0001).
            if ((delta - direction * depth).LengthSquared() >= .0001f) return false;
            // Requires the exit normal to point along the shot, with a cosine above .1.
            return Vector3.Dot(normal, direction) > .1f;
        }

        static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}
