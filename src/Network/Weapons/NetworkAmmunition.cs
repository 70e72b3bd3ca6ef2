/*
 * Moves a networked projectile in a straight line and turns it into a spawned explosion on its
 * first real hit. Only the peer with input authority moves it, counts its age and handles
 * contacts; other peers just see the synced object. Shield and player hits go through a shared
 * helper, which can let the shot pass through the shooter's own objects during its first 0.15
 * seconds and halves the blast against an arc shield. Explode spawns the explosion, hands over
 * shooterActorId and explosionData, then despawns the projectile, so both fields must be set
 * before impact.
 */
using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace OverThrust.Network.Weapons
{
    public class NetworkAmmunition : NetworkBehaviour
    {
        [SerializeField] private TrailRenderer trailRenderer;
        [SerializeField] private GameObject explosionPrefab;
        /// <summary>
        /// Velocity in world units per second, set by the caller and added to the position on each
        /// physics step in FixedUpdate.
        /// </summary>
        [HideInInspector] public Vector2 ammoSpeed;
        public ExplosionData explosionData;
        private bool hasExploded;
        [HideInInspector] public int shooterActorId;
        /// <summary>
        /// Seconds since the last ResetState, counted only on the authority peer; it is compared
        /// with 0.15 to decide whether hits on the shooter's own objects are ignored.
        /// </summary>
        private float lifeSpan = 0f;        
        /// <summary>
        /// Prepares a shot for flight: it resets the age and the explode guard, clears the trail so
        /// it does not streak from an old position, and plays the firing sound.
        /// </summary>
        public void ResetState()
        {
            if (!HasInputAuthority) return;

            lifeSpan = 0f;
            hasExploded = false;

            ResetTrail();
            FindFirstObjectByType<AudioManager>().PlayEffect("ShotAmmo", gameObject, false);
        }
        private void FixedUpdate()
        {
            if (!HasInputAuthority) return;
            lifeSpan += Time.fixedDeltaTime;

            // Inside FixedUpdate, Time.deltaTime returns the fixed step, so a velocity of (10, 0)
            // moves the shot 0.2 units per step at a 0.02-second step.
            transform.position += (new Vector3(ammoSpeed.x, ammoSpeed.y, 0f) * Time.deltaTime);
        }
        public float speed = 25f;

        public void ResetTrail()
        {
            if (HasInputAuthority && trailRenderer != null) trailRenderer.Clear();
        }
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!HasInputAuthority) return;

            if (collision.collider.CompareTag("ArcShield") || collision.collider.CompareTag("Shield") || collision.collider.CompareTag("Player"))
            {
                NetworkObject colliderNetworkObject = collision.collider.GetComponent<NetworkObject>();
                HandleShieldPlayerCollision(colliderNetworkObject, collision.collider, collision.collider.tag);
                return;
            }

            Explode();
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!HasInputAuthority) return;

            if (collision.CompareTag("ArcShield") || collision.CompareTag("Shield") || collision.CompareTag("Player"))
            {
                NetworkObject colliderNetworkObject = collision.GetComponent<NetworkObject>();
                HandleShieldPlayerCollision(colliderNetworkObject, collision, collision.tag);
                return;
            }

            Explode();
        }
        private void HandleShieldPlayerCollision(NetworkObject colliderNetworkObject, Collider2D collider, string tag)
        {
            // The hit object's own NetworkObject having input authority on this peer marks it as
            // the local shooter's object. Example: with a 0.02 s step, seven steps give a lifeSpan
            // of 0.14, so a shot still overlapping its shooter passes through; from 0.16 on it
            // explodes instead.
            if (colliderNetworkObject != null && colliderNetworkObject.HasInputAuthority && lifeSpan < 0.15f)
            {
                Physics2D.IgnoreCollision(collider, GetComponent<Collider2D>());
                return;
            }

            if (tag == "ArcShield")
            {
                NetworkArcShield shield = collider.GetComponent<NetworkArcShield>();
                // Halves the blast before Explode reads explosionData.
                explosionData = shield.DampenExplosion(explosionData);
            }

            Explode();
        }
        private void Explode()
        {
            if (!HasInputAuthority) return;
            // The collision and trigger callbacks can both fire for one impact, so this guard
            // keeps the spawn and despawn to a single run.
            if (hasExploded) return;
            hasExploded = true;

            NetworkObject networkExplosion = Runner.Spawn(
                explosionPrefab,
                transform.position,
                Quaternion.identity,
                inputAuthority: Object.InputAuthority
                );
            networkExplosion.gameObject.SetActive(true);
            FindFirstObjectByType<AudioManager>().PlayEffect("SmallExplosion", networkExplosion.gameObject, false);

            NetworkExplosion explosion = networkExplosion.GetComponent<NetworkExplosion>();
            explosion.shooterActorId = shooterActorId;
            explosion.Explode(explosionData); 

            Runner.Despawn(Object);
        }
    }
}
