using System.Numerics;

namespace Crimson.Core
{
    internal sealed class BloodProjection
    {
        internal const float Clearance = .002f;
        internal const int RaysPerFrame = 512;
        readonly byte[] _state = new byte[BloodRelief.VertexCount];
        readonly SurfacePoint[] _points = new SurfacePoint[BloodRelief.VertexCount];
        readonly System.Collections.Generic.List<int> _candidates = [];
        int _cursor;
        internal readonly System.Collections.Generic.List<int> Triangles = [];
        internal bool Pending { get; private set; }
        internal bool Valid(int vertex) => _state[vertex] == 1;

        internal void Begin(System.ReadOnlySpan<float> density)
        {
            BloodRelief.Triangles(density, System.ReadOnlySpan<bool>.Empty, _candidates);
            _cursor = 0;
            Pending = true;
        }

        internal int Advance(int budget, System.Func<int, int, SurfacePoint?> project)
        {
            if (!Pending) return 0;
            var rays = 0;
            for (; _cursor < _candidates.Count; _cursor += 1)
            {
                var index = _candidates[_cursor];
                if (_state[index] != 0) continue;
                if (rays >= budget) return rays;
                var result = project(index % BloodRelief.Side, index / BloodRelief.Side);
                rays += 1;
                if (result is { } point &&
                    float.IsFinite(point.Point.X + point.Point.Y + point.Point.Z + point.Normal.X + point.Normal.Y + point.Normal.Z) &&
                    point.Normal.LengthSquared() > .25f)
                {
                    _points[index] = point;
                    _state[index] = 1;
                }
                else _state[index] = 2;
            }
            Triangles.Clear();
            for (var i = 0; i < _candidates.Count; i += 3)
            {
                var a = _candidates[i];
                var b = _candidates[i + 1];
                var c = _candidates[i + 2];
                if (!Valid(a) || !Valid(b) || !Valid(c)) continue;
                var p = _points[a]; var q = _points[b]; var r = _points[c];
                if (!SurfacePatch.Connected(p.Point, q.Point, r.Point, p.Normal, q.Normal, r.Normal, .008333334f)) continue;
                Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
            }
            Pending = false;
            return rays;
        }
    }
}
