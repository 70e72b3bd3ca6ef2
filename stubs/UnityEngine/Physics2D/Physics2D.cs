// Stand-in for the Unity engine's 2D physics (Physics2D): queries, the fixed-step simulation and contact messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        public Collider2D collider;
        public float distance;
        public Vector2 point;
        public Vector2 normal;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactPoint2D
    {
        public Vector2 point;
        public Vector2 normal;
        public float normalImpulse;
    }

    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public ContactPoint2D[] contacts { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
    }

    public static class Physics2D
    {
        const float Skin = 0.01f;
        static readonly Vector2 DefaultGravity = new Vector2(0, -9.81f);
        public static Vector2 gravity = DefaultGravity;

        internal static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        internal static readonly List<Collider2D> colliders = new List<Collider2D>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static Dictionary<(int, int), Contact> touching = new Dictionary<(int, int), Contact>();

        sealed class Contact
        {
            public Collider2D a, b;
            public Rigidbody2D ra, rb;
            public bool trigger;
            public Vector2 n, point, va, vb; // n points from b toward a; velocities before solid contact
        }

        [ModuleInitializer]
        internal static void Init()
        {
            EngineHost.PhysicsStep += Step;
            EngineHost.Resetting += () =>
            {
                bodies.Clear(); colliders.Clear(); ignored.Clear(); touching.Clear();
                gravity = DefaultGravity;
            };
        }

        static bool Live(Collider2D c) => c != null && c.isActiveAndEnabled;

        static bool InMask(Collider2D c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static bool Moves(Rigidbody2D rb) => rb != null && rb.bodyType != RigidbodyType2D.Static;

        static bool IsDynamic(Rigidbody2D rb) => rb != null && rb.bodyType == RigidbodyType2D.Dynamic;

        static Vector2 Vel(Rigidbody2D rb) => rb != null ? rb.linearVelocity : Vector2.zero;

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignored.Add(Key(collider1, collider2));
            else ignored.Remove(Key(collider1, collider2));
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            Shape q = Shape.Circle(point, radius);
            List<Collider2D> hits = new List<Collider2D>();
            foreach (Collider2D c in colliders)
                if (Live(c) && InMask(c, layerMask) && Shape.Touch(q, c.GetShape(), 0, out _, out _, out _))
                    hits.Add(c);
            return hits.ToArray();
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            Collider2D[] hits = OverlapCircleAll(point, radius, layerMask);
            return hits.Length > 0 ? hits[0] : null;
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            RaycastHit2D best = default;
            Vector2 dir = direction.normalized;
            foreach (Collider2D c in colliders)
            {
                if (!Live(c) || !InMask(c, layerMask)) continue;
                if (!c.GetShape().Ray(origin, dir, distance, out float d, out Vector2 n)) continue;
                if (best.collider != null && d >= best.distance) continue;
                best = new RaycastHit2D { collider = c, distance = d, point = origin + dir * d, normal = n };
            }
            return best;
        }

        // One fixed step: move bodies, find contacts, push dynamic bodies out of solids, send messages.
        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            bodies.RemoveAll(b => b == null);
            colliders.RemoveAll(c => c == null);
            foreach (Rigidbody2D b in bodies)
                if (b.gameObject.activeInHierarchy) b.Integrate(dt);

            List<(Collider2D c, Rigidbody2D rb, Shape s)> live = new List<(Collider2D, Rigidbody2D, Shape)>();
            foreach (Collider2D c in colliders)
                if (Live(c)) live.Add((c, c.attachedRigidbody, c.GetShape()));
            Dictionary<(int, int), Contact> now = new Dictionary<(int, int), Contact>();
            for (int i = 0; i < live.Count; i++)
            {
                for (int j = i + 1; j < live.Count; j++)
                {
                    var A = live[i];
                    var B = live[j];
                    if (!Moves(A.rb) && !Moves(B.rb)) continue;
                    if (A.rb != null && A.rb == B.rb) continue;
                    var key = Key(A.c, B.c);
                    bool trigger = A.c.isTrigger || B.c.isTrigger;
                    // A kinematic body and a static collider (no body or a static one) touch only as triggers.
                    if (!trigger && !IsDynamic(A.rb) && !IsDynamic(B.rb) && Moves(A.rb) != Moves(B.rb)) continue;
                    // Two kinematic bodies pass the check above and get OnCollision messages here,
                    // whereas Unity by default creates no collision contacts between kinematic
                    // bodies unless useFullKinematicContacts is set.
                    if (ignored.Contains(key) || !Shape.Touch(A.s, B.s, Skin, out Vector2 n, out _, out Vector2 p)) continue;
                    now[key] = new Contact
                    {
                        a = A.c, b = B.c, ra = A.rb, rb = B.rb, trigger = trigger,
                        n = n, point = p, va = Vel(A.rb), vb = Vel(B.rb)
                    };
                }
            }

            foreach (Contact k in now.Values)
            {
                // Only a dynamic body touching a non-dynamic one is pushed apart, by moving the
                // dynamic body alone; two dynamic bodies are left overlapping, whereas Unity's
                // solver separates them and exchanges impulses.
                if (k.trigger || IsDynamic(k.ra) == IsDynamic(k.rb)) continue;
                // Shapes are taken again: an earlier push may already have moved the body.
                if (!Shape.Touch(k.a.GetShape(), k.b.GetShape(), 0, out Vector2 n, out float depth, out _) || depth <= 0) continue;
                if (IsDynamic(k.ra)) k.ra.PushOut(n, depth);
                else k.rb.PushOut(-n, depth);
            }

            Dictionary<(int, int), Contact> before = touching;
            touching = now;
            List<(Contact, string)> events = new List<(Contact, string)>();
            foreach (var e in now)
                events.Add((e.Value, before.ContainsKey(e.Key) ? "Stay" : "Enter"));
            foreach (var e in before)
                if (!now.ContainsKey(e.Key)) events.Add((e.Value, "Exit"));
            foreach (var (k, phase) in events)
            {
                Send(k, phase, k.a, k.b, k.ra, k.rb, k.n, k.va, k.vb);
                Send(k, phase, k.b, k.a, k.rb, k.ra, -k.n, k.vb, k.va);
            }
        }

        // Sends one side's message to the collider's object and to its body's object when that is another one.
        static void Send(Contact k, string phase, Collider2D self, Collider2D other, Rigidbody2D selfBody, Rigidbody2D otherBody,
            Vector2 n, Vector2 vSelf, Vector2 vOther)
        {
            if (self == null) return;
            string method = (k.trigger ? "OnTrigger" : "OnCollision") + phase + "2D";
            object arg = other;
            if (!k.trigger)
            {
                Rigidbody2D massBody = Moves(selfBody) ? selfBody : otherBody;
                // The contact's normalImpulse is estimated as approach speed along the normal
                // times the mass of one moving body, not read from a physics solver as in Unity,
                // so its values will not match Unity's.
                float speed = -Vector2.Dot(vSelf - vOther, n);
                ContactPoint2D cp = new ContactPoint2D
                {
                    point = k.point, normal = n,
                    normalImpulse = speed > 0 && massBody != null ? speed * massBody.mass : 0
                };
                arg = new Collision2D
                {
                    collider = other, otherCollider = self, rigidbody = otherBody, relativeVelocity = vOther - vSelf,
                    contacts = phase == "Exit" ? new ContactPoint2D[0] : new[] { cp }
                };
            }
            GameObject go = self.gameObject;
            go.SendMessage(method, arg);
            if (selfBody != null && selfBody.gameObject != go) selfBody.gameObject.SendMessage(method, arg);
        }
    }
}
