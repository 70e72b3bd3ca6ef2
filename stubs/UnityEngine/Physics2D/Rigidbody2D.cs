// Stand-in for the Unity engine's 2D physics (Rigidbody2D): a body moved each fixed step by Physics2D.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public enum ForceMode2D { Force, Impulse }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4,
        FreezePosition = FreezePositionX | FreezePositionY, FreezeAll = FreezePosition | FreezeRotation
    }

    public class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType;
        public float mass = 1f;
        public float gravityScale = 1f;
        public RigidbodyConstraints2D constraints;
        public PhysicsMaterial2D sharedMaterial;
        [NonSerialized] public Vector2 linearVelocity;
        [NonSerialized] public float angularVelocity;
        private Vector2 force; // accumulated ForceMode2D.Force, used up by the next step

        public Rigidbody2D() { Physics2D.bodies.Add(this); }

        /// <summary>
        /// Reads and writes the transform directly, keeping its z. In Unity, setting a Rigidbody2D
        /// position moves the body, and the transform follows only after the next physics step.
        /// </summary>
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        // Degrees about z, read from and written to the transform.
        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0, 0, value);
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) linearVelocity += force / mass;
            else this.force += force;
        }

        internal bool Frozen(RigidbodyConstraints2D c) => (constraints & c) != 0;

        internal void Integrate(float dt)
        {
            if (bodyType == RigidbodyType2D.Static)
            {
                linearVelocity = Vector2.zero;
                angularVelocity = 0;
            }
            else if (bodyType == RigidbodyType2D.Dynamic)
                linearVelocity += (Physics2D.gravity * gravityScale + force / mass) * dt;
            force = Vector2.zero;
            if (Frozen(RigidbodyConstraints2D.FreezePositionX)) linearVelocity.x = 0;
            if (Frozen(RigidbodyConstraints2D.FreezePositionY)) linearVelocity.y = 0;
            if (Frozen(RigidbodyConstraints2D.FreezeRotation)) angularVelocity = 0;
            if (linearVelocity.x != 0 || linearVelocity.y != 0) position += linearVelocity * dt;
            if (angularVelocity != 0) rotation += angularVelocity * dt;
        }

        // Moves the body out of a solid along n (unit) and drops the velocity into it.
        internal void PushOut(Vector2 n, float depth)
        {
            Vector2 d = n * depth;
            if (Frozen(RigidbodyConstraints2D.FreezePositionX)) d.x = 0;
            if (Frozen(RigidbodyConstraints2D.FreezePositionY)) d.y = 0;
            position += d;
            float into = Vector2.Dot(linearVelocity, n);
            if (into < 0) linearVelocity -= n * into;
        }
    }
}
