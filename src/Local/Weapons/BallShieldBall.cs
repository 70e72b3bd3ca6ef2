/*
 * One orb of the ball shield. While isConnected is true, it only deals hitDamage to players it
 * touches. After FlyAway clears that flag, it flies off and explodes on its first collision with
 * anything not tagged Explosion, spawning an Explosion that carries the owner id. An ArcShield hit
 * halves the blast first. ResetState re-arms both flags.
 */
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    public class BallShieldBall : SpecialWeapon
    {
        public bool isConnected = true;

        [SerializeField]
        private float hitDamage;

        /// <summary>
        /// Ensures that only one explosion is spawned, however many collision callbacks call
        /// Explode before destruction takes effect.
        /// </summary>
        private bool hasExploded = false;
        [SerializeField]
        private ExplosionData explosionData;
        [SerializeField]
        private GameObject explosionPrefab;
        [SerializeField]
        private SpriteRenderer shieldSprite;

        public float flyAwayForce;

        public override void ResetState()
        {
            isConnected = true;
            hasExploded = false;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // An ArcShield hit satisfies both branches below; the dampened call comes first, and
            // the second call returns early through hasExploded.
            if (!isConnected)
            {
                if (collision.collider.CompareTag("ArcShield"))
                {
                    ArcShield arcShield = collision.collider.GetComponent<ArcShield>();
                    explosionData = arcShield.DampenExplosion(explosionData);
                    Explode();
                }
                if (collision.collider.tag != "Explosion")
                {
                    Explode();
                }

            }
            else
            {
                if (collision.collider.tag == "Player")
                {
                    collision.collider.GetComponent<PlayerHealthLogic>().TakeDamageWithShooter(hitDamage, this.shooterActorId);
                }
            }
        }

        private void Update()
        {
        }

        /// <summary>
        /// The direction points outward from the orbit centre. Turning it from (x, y) to (-y, x)
        /// gives the counterclockwise tangent, which matches the orbit for positive speed. The
        /// velocity is set to the orbit speed first and the impulse is added on top, so a positive
        /// flyAwayForce makes the ball leave faster than it circled.
        /// </summary>
        public void FlyAway(Vector2 direction, float angularVelocity, float radius)
        {
            isConnected = false;

            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            if (rb != null)
            {
                // Calculate the linear velocity based on angular velocity and radius
                float linearVelocity = angularVelocity * radius;

                // Calculate the tangent direction perpendicular to the outward direction
                Vector2 tangentDirection = new Vector2(-direction.y, direction.x).normalized;

                // Set the initial velocity to match the linear motion
                rb.linearVelocity = tangentDirection * linearVelocity;

                // Continue applying the fly-away force in the tangent direction
                rb.AddForce(tangentDirection * flyAwayForce, ForceMode2D.Impulse);
            }
        }

        /// <summary>
        /// An AudioManager must be in the scene and the prefab must carry an Explosion component.
        /// The ball destroys itself once the explosion has its data.
        /// </summary>
        private void Explode()
        {
            if (hasExploded) return;
            hasExploded = true;

            GameObject explosionGameObject = Instantiate(explosionPrefab, this.transform.position, Quaternion.identity);
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", explosionGameObject, true, new Vector3());
            explosionGameObject.SetActive(true);
            Explosion explosion = explosionGameObject.GetComponent<Explosion>();
            explosion.shooterActorId = this.shooterActorId;
            explosion.Explode(explosionData);
            Destroy(this.gameObject);
        }

    }
}
