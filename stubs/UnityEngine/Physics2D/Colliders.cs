// Stand-in for the Unity engine's 2D colliders: shapes placed in world space from the transform.
using System;

namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        protected Collider2D() { Physics2D.colliders.Add(this); }

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        public Bounds bounds
        {
            get
            {
                Shape s = GetShape();
                return new Bounds((s.min + s.max) / 2, s.max - s.min);
            }
        }

        internal abstract Shape GetShape();

        // World scale (x, y) from the transform chain.
        internal Vector2 Scale()
        {
            float x = 1, y = 1;
            for (Transform t = transform; t != null; t = t.parent)
            {
                x *= t.localScale.x;
                y *= t.localScale.y;
            }
            return new Vector2(MathF.Abs(x), MathF.Abs(y));
        }

        // A local point (already offset) scaled, rotated about z and moved to the transform's position.
        internal Vector2 World(Vector2 p)
        {
            Vector2 s = Scale();
            float a = transform.rotation.eulerAngles.z * Mathf.Deg2Rad, c = MathF.Cos(a), n = MathF.Sin(a);
            p = new Vector2(p.x * s.x, p.y * s.y);
            return (Vector2)transform.position + new Vector2(p.x * c - p.y * n, p.x * n + p.y * c);
        }

        // An axis-aligned box around a rotated local box (size), centred on the offset.
        internal Shape BoxShape(Vector2 size)
        {
            Vector2 s = Scale(), c = World(offset);
            float a = transform.rotation.eulerAngles.z * Mathf.Deg2Rad, cs = MathF.Abs(MathF.Cos(a)), sn = MathF.Abs(MathF.Sin(a));
            float hx = size.x * s.x / 2, hy = size.y * s.y / 2;
            Vector2 e = new Vector2(cs * hx + sn * hy, sn * hx + cs * hy);
            return Shape.Box(c - e, c + e);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override Shape GetShape()
        {
            Vector2 s = Scale();
            return Shape.Circle(World(offset), radius * MathF.Max(s.x, s.y));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override Shape GetShape() => BoxShape(size);
    }

    // Treated as its bounding box.
    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        internal override Shape GetShape() => BoxShape(size);
    }

    public class PolygonCollider2D : Collider2D
    {
        public Vector2[] points = new Vector2[0];

        internal override Shape GetShape()
        {
            if (points == null || points.Length == 0) return Shape.Box(World(offset), World(offset));
            Vector2[] w = new Vector2[points.Length];
            for (int i = 0; i < w.Length; i++) w[i] = World(offset + points[i]);
            return Shape.Polygon(w);
        }
    }
}
