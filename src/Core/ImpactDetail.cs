/*
 * Generates seed-driven blood visuals and sounds, and carries hit effects between peers. Seeded
 * helpers produce satellite droplets, deposit shading and stain outlines. ShuffleBag picks which
 * image comes next without repeats, and SoundBank synthesizes drip, crack and ring samples at one
 * fixed rate. EffectPacket packs an effect into a fixed 92-byte little-endian record, and
 * TryDecode returns it only when Valid passes. PeerWindow then applies rate, epoch and sequence
 * rules for each sender. Equal seeds reproduce equal output.
 */
namespace Crimson.Core
{
    internal static class ImpactDetail
    {
        /// <summary>
        /// Places 2 to 4 satellites (seed % 3 adds 0–2) at distance .72–1.04 from the origin. Each
        /// gets a third value of .065–.135, a fourth of 1.05–1.7 and an aim within ±.325 rad of its
        /// own direction.
        /// </summary>
        internal static Satellite[] Tendrils(int seed)
        {
            // XOR-ing the seed with a constant keeps seed 0 from starting the xorshift state at 0,
            // a state the shifts would never leave. Next keeps the low 24 bits and divides by
            // 2^24, so every result is exact in a float and lies in [0, 1).
            uint random = unchecked((uint)seed ^ 0xc8013ea4);
            float Next()
            {
                random ^= random << 13;
                random ^= random >> 17;
                random ^= random << 5;
                return (random & 0x00ffffff) / 16777216f;
            }
            // The uint cast keeps negative seeds from giving a negative remainder: seed -1 becomes
            // 4294967295, whose remainder mod 3 is 0, giving two satellites.
            var satellites = new Satellite[2 + (int)((uint)seed % 3)];
            for (int index = 0; index < satellites.Length; index++)
            {
                float theta = Next() * MathF.PI * 2f;
                float distance = .72f + Next() * .32f;
                satellites[index] = new(
                    MathF.Cos(theta) * distance,
                    MathF.Sin(theta) * distance,
                    .065f + Next() * .07f,
                    1.05f + Next() * .65f,
                    theta + (Next() - .5f) * .65f);
            }
            return satellites;
        }

        /// <summary>
        /// Builds 6 to 12 specks at distance 1–2.15. A different mixing constant from Tendrils
        /// keeps the two sequences unrelated for the same seed.
        /// </summary>
        internal static Satellite[] Specks(int seed)
        {
            uint random = unchecked((uint)seed ^ 0xa341306c);
            float Next()
            {
                random ^= random << 13;
                random ^= random >> 17;
                random ^= random << 5;
                return (random & 0x00ffffff) / 16777216f;
            }
            var satellites = new Satellite[6 + (int)((uint)seed % 7)];
            for (int index = 0; index < satellites.Length; index++)
            {
                // Every third speck (index 0, 3, 6, ...) may take any direction. The rest fall
                // within ±.75 rad of angle 0, so most of the spray leans toward +x.
                float theta = index % 3 == 0 ? Next() * MathF.PI * 2f : (Next() * 2f - 1f) * .75f;
                float distance = 1f + Next() * 1.15f;
                float aim = theta + (Next() - .5f) * .8f;
                satellites[index] = new(
                    MathF.Cos(theta) * distance,
                    MathF.Sin(theta) * distance,
                    .008f + MathF.Pow(Next(), 2.8f) * .12f,
                    1f + Next() * 1.3f,
                    aim);
            }
            return satellites;
        }

        /// <summary>
        /// Returns a shading factor for a point in a unit disc. The dome term sqrt(1 - r²) is 1 at
        /// the centre and 0 from r = 1 outward, and it is scaled into .48–1 so edges keep about
        /// half strength. Two grain samples at scales 29 and 83 add coarse and fine texture. The
        /// seed's low 8 bits shift where both are sampled, so different seeds give different
        /// stains.
        /// </summary>
        internal static float Deposit(float u, float v, int seed)
        {
            float radius2 = u * u + v * v;
            // Clamping r² to 1 keeps the square-root argument non-negative outside the disc, where
            // the dome term becomes 0.
            float sphere = MathF.Sqrt(MathF.Max(0, 1f - MathF.Min(1, radius2)));
            float offset = (seed & 255) * .371f;
            float grain = BloodAppearance.Grain(u * 29 + offset, v * 29 - offset);
            float finer = BloodAppearance.Grain(u * 83 - offset, v * 83 + offset);
            return (.48f + .52f * sphere) * (.72f + .48f * grain + .16f * finer);
        }
    }

    /// <summary>A shuffled round from which each image appears once before any image repeats.</summary>
    public sealed class ShuffleBag
    {
        private readonly int[] _indices;
        private readonly Random _random;
        /// <summary>
        /// _cursor starts at count, so the first Next shuffles. _last = -1 matches no index, so the
        /// first round is never adjusted.
        /// </summary>
        private int _cursor, _last = -1;
        public ShuffleBag(int count, int seed)
        {
            // At least two images are needed because the boundary swap uses index 1.
            if (count < 2) throw new ArgumentOutOfRangeException(nameof(count));
            _indices = Enumerable.Range(0, count).ToArray(); _random = new(seed); _cursor = count;
        }
        public int Next()
        {
            if (_cursor == _indices.Length)
            {
                // Fisher–Yates shuffle: each position i swaps with a random j in 0..i, so every
                // order is equally likely.
                for (int i = _indices.Length - 1; i > 0; i--)
                {
                    int j = _random.Next(i + 1); (_indices[i], _indices[j]) = (_indices[j], _indices[i]);
                }
                // If a new round would start with the image that ended the previous one, swapping
                // the first two entries prevents a repeat across rounds. For example, round
                // [2,0,1] ends on 1, and the next shuffle [1,2,0] becomes [2,1,0].
                if (_indices[0] == _last) (_indices[0], _indices[1]) = (_indices[1], _indices[0]);
                _cursor = 0;
            }
            return _last = _indices[_cursor++];
        }
    }

    /// <summary>Procedural sound keeps the mod small.</summary>
    public static class SoundBank
    {
        /// <summary>
        /// Every buffer holds one value per sample at this rate, so a length in samples is seconds
        /// × 24,000.
        /// </summary>
        public const int SampleRate = 24_000;

        public static float[] Drip(int index)
        {
            // The index seeds the generator, so each index always gives the same drip.
            var random = new Random(4909 + index * 937);
            // The duration of .13–.32 s gives 3,120–7,680 samples.
            double duration = .13 + random.NextDouble() * .19;
            var samples = new float[(int)(duration * SampleRate)];
            double frequency = 430 + random.NextDouble() * 1300, phase = 0, smooth = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                double time = i / (double)SampleRate;
                // The pitch starts at 2.8 times the base frequency and decays toward it as
                // exp(-38t). The phase is accumulated per sample, so the sweep has no jumps.
                phase += Math.Tau * frequency * (1 + 1.8 * Math.Exp(-time * 38)) / SampleRate;
                // A one-pole low-pass of white noise, weighting each new value by .32, gives a
                // softer splash than raw noise.
                smooth = smooth * .68 + (random.NextDouble() * 2 - 1) * .32;
                double tone = Math.Sin(phase) * Math.Exp(-time * (30 + index % 9));
                double splash = smooth * Math.Exp(-time * 24) * (.25 + index % 5 * .07);
                // A lower partial at .63 of the phase, present only after 40 ms and decaying fast.
                double throat = time > .04 ? Math.Sin(phase * .63) * Math.Exp(-(time - .04) * 52) * .15 : 0;
                // A 1 ms linear fade-in and a 25 ms fade-out reach zero at the buffer's end, so
                // playback starts and stops without a click.
                double envelope = Math.Min(1, time / .001) * Math.Min(1, (duration - time) / .025);
                // Clamping to ±.9 leaves headroom when the three layers add up.
                samples[i] = (float)Math.Clamp((tone + splash + throat) * envelope * .55, -.9, .9);
            }
            return samples;
        }

        public static float[] Crack(int index)
        {
            var random = new Random(6143 + index * 1213);
            // Length is .15 s plus 12 ms per index: index 0 gives 3,600 samples and index 5 gives
            // 5,040.
            var samples = new float[(int)(SampleRate * (.15 + .012 * index))];
            double smooth = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                double time = i / (double)SampleRate;
                double noise = random.NextDouble() * 2 - 1;
                smooth = .78 * smooth + .22 * noise;
                // A fast exponential decay plus a second sharp burst peaking at 23 ms + 2 ms per
                // index.
                double envelope = Math.Exp(-time * 85) + .48 * Math.Exp(-Math.Abs(time - .023 - index * .002) * 240);
                // time * 620 has no 2π factor, so this is 620 rad/s, about 99 Hz, a decaying low
                // body under the noise.
                double crack = (noise * .5 + smooth * .7) * envelope + Math.Sin(time * 620) * Math.Exp(-time * 45) * .25;
                // A 0.8 ms ramp softens the first samples.
                samples[i] = (float)Math.Clamp(crack * .6 * Math.Min(1, time / .0008), -.9, .9);
            }
            return samples;
        }

        public static float[] Ring()
        {
            // Two seconds give 48,000 samples.
            var samples = new float[SampleRate * 2];
            for (int i = 0; i < samples.Length; i++)
            {
                double time = i / (double)SampleRate;
                // Partials at 2,550 and 2,710 Hz, peak magnitude at most .68. The cosine swells
                // the level from 1 at t = 0 to .7 at 1 s and back to 1 at 2 s. Both partials
                // complete whole cycles in 2 s, so the buffer loops without a seam.
                samples[i] = (float)((Math.Sin(Math.Tau * 2550 * time) * .5 +
                    Math.Sin(Math.Tau * 2710 * time) * .18) *
                    (.85 + .15 * Math.Cos(Math.PI * time)));
            }
            return samples;
        }
    }

    /// <summary>Irregular outlines for stains and marks, as a radius multiplier by angle.</summary>
    internal static class StainShape
    {
        /// <summary>
        /// Returns a radius multiplier near 1 for a direction. Ring-noise layers with 3 or 5, 11,
        /// 23 and 47 knots add large lobes down to fine jags.
        /// </summary>
        internal static float Radius(float angle, int seed)
        {
            // Conversion to degrees would create a 359 degree lip.
            float turn = angle / (MathF.PI * 2);
            // Wraps into [0, 1), so negative angles work: -π/2 gives -.25, which becomes .75.
            turn -= MathF.Floor(turn);
            // The unsigned seed % 4 picks the lobe amplitude. Mode 2 also gets stronger 11-knot
            // variation, and mode 3 uses 3 large lobes instead of 5.
            int mode = (int)((uint)seed % 4);
            float body = mode switch
            {
                0 => .16f,
                1 => .27f,
                2 => .39f,
                _ => .31f
            };
            float round = mode == 2 ? .19f : .12f;
            float coarse = .085f * RingNoise(turn, 23, seed ^ 0x2a17) + .045f * RingNoise(turn, 47, seed ^ 0x4b29);
            // One-sided processes make the silhouette traceable instead of a noisy circle.
            float pseudopods = .34f * MathF.Pow(MathF.Max(0, RingNoise(turn, 9, seed ^ 0x73c1)), 5);
            // Puckers only dent inward, at most .19 deep, and the power 6 keeps them rare and
            // sharp. Pseudopods likewise only push outward, at most .34.
            float puckers = -.19f * MathF.Pow(MathF.Max(0, -RingNoise(turn, 17, seed ^ 0x318d)), 6);
            return 1 + body * RingNoise(turn, mode == 3 ? 3 : 5, seed) + round * RingNoise(turn, 11, seed ^ 0x651d) +
                coarse + pseudopods + puckers;
        }

        /// <summary>
        /// Value noise on a circle: count knots with smoothstep blending between neighbours. The %
        /// count wraps the last interval back to knot 0, so turn 0 and turn 1 meet without a seam.
        /// For example, count 5 and turn .9 give x = 4.5: knots 4 and 0, blended at .5.
        /// </summary>
        private static float RingNoise(float turn, int count, int seed)
        {
            float x = turn * count;
            int lower = (int)x;
            float blend = x - lower;
            blend *= blend * (3 - 2 * blend);
            float left = Noise(lower % count, seed), right = Noise((lower + 1) % count, seed);
            return left + (right - left) * blend;
        }

        private static float Noise(int index, int seed)
        {
            // An integer hash of index and seed. The logical shifts (>>>) keep negative
            // intermediates from smearing sign bits.
            int x = seed ^ ((index + 1) * unchecked((int)0x9e3779b9));
            x = (x ^ (x >>> 16)) * unchecked((int)0x7feb352d);
            x = (x ^ (x >>> 15)) * unchecked((int)0x846ca68b);
            // The low 16 bits map to [-1, 1]: 0 gives -1 and 65535 gives 1.
            return ((x ^ (x >>> 16)) & 0xffff) / 32767.5f - 1;
        }

        /// <summary>Glancing impacts stretch the stain modestly, at most by 1.65.</summary>
        internal static float ImpactStretch(float incidence)
        {
            // NaN or infinite input means no stretch.
            if (!float.IsFinite(incidence)) return 1;
            // |incidence| 1 gives 1, .5 gives 1 + .65 × .25 = 1.1625, and 0 gives the 1.65
            // maximum.
            float near = 1 - Math.Clamp(MathF.Abs(incidence), 0, 1);
            return 1 + .65f * near * near;
        }
    }

    internal static class SurfacePatch
    {
        /// <summary>Rejects any spatial/topological jump instead of bridging with a long triangle.</summary>
        internal static bool Connected(
            System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c,
            System.Numerics.Vector3 na, System.Numerics.Vector3 nb, System.Numerics.Vector3 nc, float cellSize)
        {
            // The limit is squared once so the edge tests avoid square roots. Any edge longer than
            // 2.2 cells rejects the triangle.
            float maximumEdge = cellSize * 2.2f; maximumEdge *= maximumEdge;
            if (System.Numerics.Vector3.DistanceSquared(a, b) > maximumEdge ||
                System.Numerics.Vector3.DistanceSquared(b, c) > maximumEdge ||
                System.Numerics.Vector3.DistanceSquared(c, a) > maximumEdge) return false;
            // A near-zero cross product means collinear or coincident corners, a triangle with no
            // area.
            if (System.Numerics.Vector3.Cross(b - a, c - a).LengthSquared() <= 1e-12f) return false;
            // For unit normals, a dot of .35 is about 69.5° between each pair; any sharper fold is
            // rejected.
            return System.Numerics.Vector3.Dot(na, nb) > .35f &&
                System.Numerics.Vector3.Dot(nb, nc) > .35f &&
                System.Numerics.Vector3.Dot(nc, na) > .35f;
        }
    }

    /// <summary>
    /// 92-byte version 3 wire format. Every packet carries the sender's epoch, a sequence number
    /// and a hash of the current level.
    /// </summary>
    internal struct EffectPacket
    {
        internal const int Size = 92;
        internal const ushort NoEntity = ushort.MaxValue;
        internal EffectKind Kind; internal ushort Flags; internal ushort Entity; internal ushort Muscle;
        internal ulong Epoch, Level; internal uint Sequence;
        internal int Seed, AttackType;
        internal System.Numerics.Vector3 Point, Direction, Normal, ExitPoint;
        internal float Amount;
        internal BloodKind Blood
        {
            // Flags bits 1–2 hold Blood, bits 3–6 Organ and bit 7 HasExit. Valid rejects any bit
            // above 7.
            get => (BloodKind)((Flags >> 1) & 3);
            // The setter clears its own bits (mask 6) before OR-ing, so old values never survive:
            // value 2 is stored as 4.
            set => Flags = (ushort)((Flags & ~6) | ((byte)value & 3) << 1);
        }
        internal Organ Organ
        {
            get => (Organ)((Flags >> 3) & 15);
            // Organ 5 is stored as 5 << 3 = 40 within mask 120.
            set => Flags = (ushort)((Flags & ~120) | ((byte)value & 15) << 3);
        }
        internal bool HasExit
        {
            get => (Flags & 128) != 0;
            set => Flags = (ushort)(value ? Flags | 128 : Flags & ~128);
        }

        /// <summary>
        /// A Begin packet returns right after the flag, finiteness and exit checks, so its
        /// position, amount and vectors are not range-checked.
        /// </summary>
        internal bool Valid()
        {
            // Unknown kinds, flag bits and organs are rejected, so a packet from another version is
            // never misread.
            if ((byte)Kind > 5 || Epoch == 0 || Level == 0 || Sequence == 0 || Flags > 255 || Organ > (Organ)9) return false;
            if (!Finite(Point) || !Finite(Direction) || !Finite(Normal) || !Finite(ExitPoint) || !float.IsFinite(Amount)) return false;
            // Without HasExit, ExitPoint must be exactly zero, so each packet has only one
            // accepted encoding.
            if (!HasExit && ExitPoint != System.Numerics.Vector3.Zero) return false;
            if ((HasExit || Organ != Organ.Unknown) && Kind is not (EffectKind.Hit or EffectKind.PlayerHit or EffectKind.Splash)) return false;
            if (Kind == EffectKind.Begin) return true;
            if (MathF.Abs(Point.X) > 100000 || MathF.Abs(Point.Y) > 100000 || MathF.Abs(Point.Z) > 100000) return false;
            if (MathF.Abs(ExitPoint.X) > 100000 || MathF.Abs(ExitPoint.Y) > 100000 || MathF.Abs(ExitPoint.Z) > 100000) return false;
            // AttackType is stored as an int but must fit in 16 unsigned bits.
            if (Amount < 0 || Amount > 500 || AttackType < 0 || AttackType > ushort.MaxValue) return false;
            // Hit positions must lie within 1,000 units of the origin (squared length 1,000,000),
            // tighter than the per-axis limit of 100,000.
            if (Kind == EffectKind.Hit && (Entity == NoEntity || Muscle > 512 || Point.LengthSquared() > 1_000_000)) return false;
            if (Kind == EffectKind.PlayerHit && (Entity > 254 || Muscle >= 55 || Point.LengthSquared() > 1_000_000)) return false;
            // `is Hit or PlayerHit` binds as one pattern, so this reads HasExit && (Kind is Hit or
            // PlayerHit).
            if (HasExit && Kind is EffectKind.Hit or EffectKind.PlayerHit &&
                ExitPoint.LengthSquared() > 1_000_000) return false;
            if (Kind is EffectKind.Hit or EffectKind.Splash or EffectKind.PlayerHit)
            {
                float length = Direction.LengthSquared();
                // A squared length in (.25, 4) means a length strictly between .5 and 2. Vectors
                // need only be near unit length.
                if (length is <= .25f or >= 4) return false;
                length = Normal.LengthSquared();
                return length > .25f && length < 4;
            }
            // Blast needs Amount in (0, 100]; all other kinds pass here.
            return Kind != EffectKind.Blast || Amount is > 0 and <= 100;
        }

        private static bool Finite(System.Numerics.Vector3 v) =>
            float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

        /// <summary>
        /// Writes the fields as they stand without calling Valid. Offsets: magic 0, version 4, kind
        /// 5, flags 6, epoch 8, sequence 16, level 20, entity 28, muscle 30, seed 32, attack type
        /// 36, point 40, direction 52, normal 64, amount 76, exit 80, ending at 92.
        /// </summary>
        internal byte[] Encode()
        {
            var bytes = new byte[Size]; var s = bytes.AsSpan();
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(s, 0x4d49_5243);
            s[4] = 3; s[5] = (byte)Kind;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[6..], Flags);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(s[8..], Epoch);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(s[16..], Sequence);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(s[20..], Level);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[28..], Entity);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[30..], Muscle);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s[32..], Seed);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s[36..], AttackType);
            WriteVector(s[40..], Point); WriteVector(s[52..], Direction); WriteVector(s[64..], Normal);
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(s[76..], Amount);
            WriteVector(s[80..], ExitPoint);
            return bytes;
        }
        internal static bool TryDecode(ReadOnlySpan<byte> s, out EffectPacket p)
        {
            // p is default when the framing fails. When Valid fails, p still holds the decoded
            // fields, so only the return value says whether to use it.
            p = default;
            if (s.Length != Size || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(s) != 0x4d49_5243 ||
                s[4] != 3) return false;
            p = new()
            {
                Kind = (EffectKind)s[5],
                Flags = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[6..]),
                Epoch = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(s[8..]),
                Sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(s[16..]),
                Level = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(s[20..]),
                Entity = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[28..]),
                Muscle = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[30..]),
                Seed = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s[32..]),
                AttackType = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s[36..]),
                Point = ReadVector(s[40..]),
                Direction = ReadVector(s[52..]),
                Normal = ReadVector(s[64..]),
                Amount = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(s[76..]),
                ExitPoint = ReadVector(s[80..])
            };
            return p.Valid();
        }
        private static void WriteVector(Span<byte> s, System.Numerics.Vector3 v)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(s, v.X);
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(s[4..], v.Y);
            System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(s[8..], v.Z);
        }
        private static System.Numerics.Vector3 ReadVector(ReadOnlySpan<byte> s) => new(
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(s),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(s[4..]),
            System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(s[8..]));

        internal static ulong LevelHash(string value)
        {
            ulong hash = 14695981039346656037;
            // Each UTF-8 byte is XOR-ed into the state, which is then multiplied by a constant.
            // ulong arithmetic wraps modulo 2^64.
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(value)) hash = (hash ^ b) * 1099511628211;
            return hash;
        }
    }

    /// <summary>
    /// Receiver-local admission: a per-peer rate limit, epoch switching on Begin packets and
    /// strictly increasing sequence numbers within the current epoch.
    /// </summary>
    internal sealed class PeerWindow
    {
        /// <summary>
        /// Epochs this peer has left. Once 64 are stored, no further epoch switch is accepted.
        /// </summary>
        private readonly HashSet<ulong> _retired = new();
        private ulong _epoch;
        private uint _sequence;
        /// <summary>
        /// The bucket starts full. _epoch starts at 0, which Valid never allows, so a peer's first
        /// accepted packet is always a Begin.
        /// </summary>
        private double _tokens = 120, _at;
        internal bool Accept(EffectPacket p, double now)
        {
            // One sender gets at most 60 packets per second on average, with bursts of up to 120.
            _tokens = Math.Min(120, _tokens + Math.Max(0, now - _at) * 60); _at = now;
            // Example: an empty bucket refills 30 tokens after .5 s.
            if (_tokens < 1) return false;
            // The token is spent before the epoch and sequence checks, so rejected packets still
            // count toward the limit.
            _tokens--;
            // Switch epochs only on a Begin packet. A retired epoch is never accepted again.
            if (p.Kind == EffectKind.Begin && p.Epoch != _epoch)
            {
                if (_retired.Contains(p.Epoch) || _retired.Count >= 64) return false;
                if (_epoch != 0) _retired.Add(_epoch);
                // The sequence resets to 0. Valid requires Sequence ≥ 1, so the Begin packet
                // itself then passes the check below.
                _epoch = p.Epoch; _sequence = 0;
            }
            // Duplicate and reordered packets are rejected, as are packets from an epoch whose
            // Begin has not arrived.
            if (p.Epoch != _epoch || p.Sequence <= _sequence) return false;
            _sequence = p.Sequence;
            return true;
        }
    }
}
