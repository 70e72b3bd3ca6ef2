/*
 * Controls one ball of the orbiting shield. While connected, it damages any player it touches.
 * After the shield releases it through FlyAway, it explodes on its first contact with anything not
 * tagged Explosion, with the blast halved first if it hit an arc shield. Explode spawns the
 * explosion, passes on shooterActorId and explosionData, and despawns the ball, and a guard keeps
 * this to one run.
 */
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using UnityEngine;
using Fusion;

namespace OverThrust.Network.Weapons
{
    public class NetworkBallShieldBall : NetworkSpecialWeapon
    {
        [SerializeField] private float hitDamage;
        [SerializeField] private ExplosionData explosionData;
        [SerializeField] private GameObject explosionPrefab;
        [SerializeField] private SpriteRenderer shieldSprite;
        [SerializeField] private PlatformEffector2D oneWay;
        private bool hasExploded;
        /// <summary>
        /// Set true by ResetState and false by FlyAway or the releasing shield; it chooses between
        /// contact damage and exploding on contact.
        /// </summary>
        public bool isConnected = true;
        public float flyAwayForce;

        public override void ResetState()
        {
            if (!HasInputAuthority) return;

            isConnected = true;
            hasExploded = false;
        }
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!HasInputAuthority) return;

            if (!isConnected) //if ball was fled away
            {
                // An arc shield hit halves explosionData first; the later unconditional Explode
                // then returns early because of the hasExploded guard.
                if (collision.collider.CompareTag("ArcShield"))
                {
                    NetworkArcShield shield = collision.collider.GetComponent<NetworkArcShield>();
                    explosionData = shield.DampenExplosion(explosionData);
                    Explode();
                }

                // Contacts tagged Explosion do not set off a released ball here.
                if (collision.collider.tag != "Explosion") Explode();
            }
            else //if ball conntected
            {
                if (collision.collider.tag == "Player")
                {
                    NetworkPlayerHealthLogic hit = collision.collider.GetComponent<NetworkPlayerHealthLogic>();
                    if (hit != null) hit.RPC_TakeDamageWithShooter(hitDamage, shooterActorId);
                }
            }
        }
        void Update()
        {
            if (!HasInputAuthority) return;
        }
        public void FlyAway(Vector2 direction, float angularVelocity, float radius)
        {
            if (!HasInputAuthority) return;

            isConnected = false;
            Rigidbody2D rb = GetComponent<Rigidbody2D>();

            if (rb != null)
            {
                // Example: an angularVelocity of π rad/s and a radius of 2 give a speed of about
                // 6.28, which matches the orbit speed at release. (-y, x) turns the outward
                // direction a quarter turn counterclockwise, the way the ring was spinning.
                float linearVelocity = angularVelocity * radius;
                Vector2 flyingDirection = new Vector2(-direction.y, direction.x).normalized;

                rb.linearVelocity = flyingDirection * linearVelocity;
                // The flyAwayForce impulse is added on top of the orbit speed, along the same
                // tangent.
                rb.AddForce(flyingDirection * flyAwayForce, ForceMode2D.Impulse);
            }
        }
        private void Explode()
        {
            if (!HasInputAuthority) return;

            if (hasExploded) return;

            hasExploded = true;

            NetworkObject networkExplosion = Runner.Spawn(
                explosionPrefab,
                transform.position,
                Quaternion.identity,
                inputAuthority: Object.InputAuthority
                );

            networkExplosion.gameObject.SetActive(true);
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", networkExplosion.gameObject, false);

            NetworkExplosion explosion = networkExplosion.GetComponent<NetworkExplosion>();
            explosion.shooterActorId = shooterActorId;

            explosion.Explode(explosionData);

            Runner.Despawn(Object);
        }
    }
}
