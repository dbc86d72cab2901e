// Stand-in for UnityEngine's Time and Random. Time is driven by the host through Advance/Reset;
// Random is an own xorshift128 generator, deterministic per seed.
namespace UnityEngine
{
    /// <summary>
    /// Time and unscaled time always advance together here because this stub has no timeScale; in
    /// Unity, time and deltaTime are scaled by Time.timeScale while the unscaled values are not.
    /// </summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static int frameCount { get; private set; }
        // Host-facing: one frame of dt seconds passes.
        public static void Advance(float dt) { time += dt; unscaledTime += dt; deltaTime = unscaledDeltaTime = dt; frameCount++; }
        public static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = 0; fixedDeltaTime = .02f; frameCount = 0; }
    }

    public static class Random
    {
        public struct State { internal uint s0, s1, s2, s3; }
        static State _s;
        static Random() => InitState(0);
        public static State state { get => _s; set => _s = value; }
        public static void InitState(int seed)
        {
            var s = (uint)seed;
            _s.s0 = s; _s.s1 = s = s * 1812433253u + 1; _s.s2 = s = s * 1812433253u + 1; _s.s3 = s * 1812433253u + 1;
            if ((_s.s0 | _s.s1 | _s.s2 | _s.s3) == 0) _s.s3 = 1;
        }
        static uint Next()
        {
            var t = _s.s0 ^ (_s.s0 << 11);
            _s.s0 = _s.s1; _s.s1 = _s.s2; _s.s2 = _s.s3;
            return _s.s3 = _s.s3 ^ (_s.s3 >> 19) ^ t ^ (t >> 8);
        }
        // 0..1, both ends included.
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float min, float max) => min + (max - min) * value;
        // Max is exclusive; an empty range returns min.
        public static int Range(int min, int max) => max > min ? min + (int)(Next() % (uint)(max - min)) : min;
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(value * 2 - 1, value * 2 - 1, value * 2 - 1);
                    if (p.sqrMagnitude <= 1) return p;
                }
            }
        }
    }
}
