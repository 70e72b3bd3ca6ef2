/*
 * Drives a shield that follows a spawn point on its owner's ship, damages and pushes other players
 * it touches, and weakens explosions that hit it. ResetState finds the owning player by matching
 * shooterActorId, starts both particle halves looping and picks the spawn point. Update then
 * copies that point's position and rotation each frame. SecondaryFunction gives the owner an
 * impulse along the shield's facing. EndConstant lets the particles finish before despawning, and
 * projectiles call DampenExplosion when they hit a shield.
 */
using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    public class NetworkArcShield : NetworkSpecialWeapon
    {
        [SerializeField] private float hitDamage;
        [SerializeField] private float hitForce;

        [SerializeField] private ParticleSystem leftPart;
        [SerializeField] private ParticleSystem rightPart;
        NetworkWeaponsLogic player;

        Transform shieldPosition;
        [SerializeField] private float speedBoostForce;
        Rigidbody2D playerRb2D;
        public override void ResetState()
        {
            if (!HasInputAuthority) return;

            // Scans every NetworkObject for the Player-tagged one owned by shooterActorId and
            // keeps the first match. shooterActorId must therefore be set before this call,
            // because player is used right after the loop.
            NetworkObject[] objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
            foreach (var obj in objects)
            {
                if (obj.InputAuthority.PlayerId == shooterActorId && obj.CompareTag("Player"))
                {
                    player = obj.GetComponent<NetworkWeaponsLogic>();
                    playerRb2D = obj.GetComponent<Rigidbody2D>();
                    break;
                }
            }

            var mainLeft = leftPart.main;
            mainLeft.loop = true;

            var mainRight = rightPart.main;
            mainRight.loop = true;

            leftPart.Play();
            rightPart.Play();

            shieldPosition = player.DetermineSpawnPoint(spawnPointType);
        }
        private void Update()
        {
            if (HasInputAuthority)
            {
                transform.position = shieldPosition.position;
                transform.rotation = shieldPosition.rotation;
            }
        }
        public override void SecondaryFunction()
        {
            // Each call adds a one-off momentum of speedBoostForce along the shield's up
            // direction. Nothing happens until ResetState has found the player's body.
            if (playerRb2D != null) playerRb2D.AddForce((transform.up * speedBoostForce), ForceMode2D.Impulse);
        }
        private void OnCollisionEnter2D(Collision2D collision)
        {
            // This handler has no input-authority check, so it runs on whichever peer reports the
            // contact; the hit player takes hitDamage and an impulse along the shield's up
            // direction.
            if (collision.collider.tag == "Player")
            {
                NetworkPlayerHealthLogic playerHealth = collision.collider.GetComponent<NetworkPlayerHealthLogic>();
                if (playerHealth != null) playerHealth.RPC_TakeDamageWithShooter(hitDamage, shooterActorId);
                collision.collider.GetComponent<Rigidbody2D>().AddForce((transform.up * hitForce), ForceMode2D.Impulse);
            }
        }
        public override void EndConstant()
        {
            base.EndConstant();

            if (HasInputAuthority)
            {
                // Coroutines cannot start on an inactive GameObject, so an inactive shield is
                // despawned at once instead of waiting for its particles.
                if (gameObject.activeSelf)
                {
                    StartCoroutine(EndAnimation());
                }
                else
                {
                    Runner.Despawn(Object);
                }
            }
        }
        public ExplosionData DampenExplosion(ExplosionData explosionData)
        {
            // Each value is halved but kept at no less than 0.01: a radius of 3 becomes 1.5, and a
            // radius of 0.015 becomes 0.01 rather than 0.0075, so the blast never shrinks to zero.
            float minValue = 0.01f;
            explosionData.Radius = Mathf.Max(explosionData.Radius / 2f, minValue);
            explosionData.ExplosionForce = Mathf.Max(explosionData.ExplosionForce / 2f, minValue);
            explosionData.MaxDamage = Mathf.Max(explosionData.MaxDamage / 2f, minValue);
            return explosionData;
        }
        IEnumerator EndAnimation()
        {
            if (HasInputAuthority)
            {
                var mainLeft = leftPart.main;
                // Turning off looping lets the current particles play out. IsAlive(true) turns
                // false once a system and its children have no particles left, and the shield is
                // despawned only after both halves are done.
                mainLeft.loop = false;

                var mainRight = rightPart.main;
                mainRight.loop = false;

                yield return new WaitUntil(() => !leftPart.IsAlive(true));
                yield return new WaitUntil(() => !rightPart.IsAlive(true));

                Runner.Despawn(Object);
            }
        }
    }
}
