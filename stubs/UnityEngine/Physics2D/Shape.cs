// Stand-in for the Unity engine's 2D physics: world-space shapes and their overlap and ray tests.
using System;

namespace UnityEngine
{
    // A circle, or a polygon (a box is its four corners); min/max are the bounds.
    internal sealed class Shape
    {
        public bool circle;
        public Vector2 c;
        public float r;
        public Vector2 min, max;
        public Vector2[] pts;

        public static Shape Circle(Vector2 c, float r) =>
            new Shape { circle = true, c = c, r = r, min = c - new Vector2(r, r), max = c + new Vector2(r, r) };

        public static Shape Box(Vector2 min, Vector2 max) =>
            new Shape { min = min, max = max, pts = new[] { min, new Vector2(max.x, min.y), max, new Vector2(min.x, max.y) } };

        public static Shape Polygon(Vector2[] pts)
        {
            Shape s = new Shape { pts = pts, min = pts[0], max = pts[0] };
            foreach (Vector2 p in pts)
            {
                s.min = new Vector2(MathF.Min(s.min.x, p.x), MathF.Min(s.min.y, p.y));
                s.max = new Vector2(MathF.Max(s.max.x, p.x), MathF.Max(s.max.y, p.y));
            }
            return s;
        }

        public bool Inside(Vector2 p)
        {
            if (circle) return (p - c).sqrMagnitude <= r * r;
            bool inside = false;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            {
                Vector2 a = pts[i], b = pts[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            return inside;
        }

        // Nearest point on a polygon's outline.
        Vector2 Closest(Vector2 p)
        {
            Vector2 best = pts[0];
            float bd = float.MaxValue;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            {
                Vector2 a = pts[j], e = pts[i] - a;
                float t = e.sqrMagnitude > 0 ? Math.Clamp(Vector2.Dot(p - a, e) / e.sqrMagnitude, 0f, 1f) : 0f;
                Vector2 q = a + e * t;
                float d = (p - q).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        // Overlap of a and b: n (unit) points from b toward a, depth > 0 when they overlap
        // (negative = gap, only meaningful near contact). Polygon pairs use their bounds.
        public static bool Touch(Shape a, Shape b, float skin, out Vector2 n, out float depth, out Vector2 point)
        {
            n = Vector2.up; depth = 0; point = a.c;
            if (a.min.x > b.max.x + skin || b.min.x > a.max.x + skin || a.min.y > b.max.y + skin || b.min.y > a.max.y + skin)
                return false;
            if (a.circle && b.circle)
            {
                Vector2 d = a.c - b.c;
                float m = d.magnitude;
                if (m > 1e-6f) n = d / m;
                depth = a.r + b.r - m;
                point = b.c + n * b.r;
            }
            else if (a.circle || b.circle)
            {
                Shape ci = a.circle ? a : b, po = a.circle ? b : a;
                Vector2 q = po.Closest(ci.c), d = ci.c - q;
                float m = d.magnitude;
                bool inside = po.Inside(ci.c);
                if (m > 1e-6f) n = inside ? -d / m : d / m;
                else n = (ci.c - (po.min + po.max) / 2).normalized;
                depth = ci.r + (inside ? m : -m);
                point = q;
                if (!a.circle) n = -n;
            }
            else
            {
                float ox = MathF.Min(a.max.x, b.max.x) - MathF.Max(a.min.x, b.min.x);
                float oy = MathF.Min(a.max.y, b.max.y) - MathF.Max(a.min.y, b.min.y);
                Vector2 ca = (a.min + a.max) / 2, cb = (b.min + b.max) / 2;
                // Two polygons are treated as their axis-aligned bounds, so the normal always lies
                // along x or y, on the axis that overlaps less. Unity's physics uses the true
                // outlines instead. For example, bounds that overlap 0.2 in x and 1 in y give
                // depth 0.2 along x, even against a slanted edge.
                if (ox < oy) { depth = ox; n = new Vector2(ca.x >= cb.x ? 1 : -1, 0); }
                else { depth = oy; n = new Vector2(0, ca.y >= cb.y ? 1 : -1); }
                point = new Vector2((MathF.Max(a.min.x, b.min.x) + MathF.Min(a.max.x, b.max.x)) / 2,
                    (MathF.Max(a.min.y, b.min.y) + MathF.Min(a.max.y, b.max.y)) / 2);
            }
            return depth > -skin;
        }

        // Distance along the unit direction to the first surface point (0 when the origin is inside).
        public bool Ray(Vector2 o, Vector2 dir, float maxDist, out float dist, out Vector2 normal)
        {
            dist = 0; normal = -dir;
            if (Inside(o)) return true;
            dist = float.MaxValue;
            if (circle)
            {
                Vector2 f = o - c;
                float bq = Vector2.Dot(f, dir), cq = f.sqrMagnitude - r * r, disc = bq * bq - cq;
                if (disc < 0) return false;
                float t = -bq - MathF.Sqrt(disc);
                if (t < 0 || t > maxDist) return false;
                dist = t;
                normal = (o + dir * t - c).normalized;
                return true;
            }
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
            {
                Vector2 a = pts[j], e = pts[i] - a;
                float den = dir.x * e.y - dir.y * e.x;
                if (MathF.Abs(den) < 1e-9f) continue;
                Vector2 w = a - o;
                float t = (w.x * e.y - w.y * e.x) / den, u = (w.x * dir.y - w.y * dir.x) / den;
                if (t < 0 || t > maxDist || u < 0 || u > 1 || t >= dist) continue;
                dist = t;
                normal = new Vector2(e.y, -e.x).normalized;
                if (Vector2.Dot(normal, dir) > 0) normal = -normal;
            }
            return dist != float.MaxValue;
        }
    }
}
