/*
 * Applies an explosion's effects and plays its visual. Explode copies the given data. On the
 * input-authority peer it then damages and pushes every player in the radius with falloff by
 * distance, and asks the level manager to stamp a hole if any destructible terrain is in reach.
 * The grow-and-shrink coroutine runs on every peer. During growth, the authority peer also sets
 * off each special weapon the expanding circle reaches, once each, and it despawns the explosion
 * when the shrink ends. shooterActorId must be set before Explode so that damage is credited.
 */
using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Managers;
using OverThrust.Network.Utilities;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    public class NetworkExplosion : NetworkBehaviour
    {
        public ExplosionData explosionData;
        public LayerMask damageableLayer;
        public LayerMask destructibleLayer;
        [SerializeField] private SpriteRenderer explosionSprite;
        [SerializeField] private float growthDuration = 0.1f;
        [SerializeField] private float shrinkDuration = 0.025f;
        [SerializeField] private string stampTexturePath;

        [HideInInspector] public int shooterActorId;
        NetworkLevelManager levelManager;
        private void Awake()
        {
            // Looked up once; if no level manager exists, destructible hits only log a message.
            levelManager = FindFirstObjectByType<NetworkLevelManager>();
        }
        public void Explode(ExplosionData passedData)
        {
            // A fresh copy, so later changes to the passed data do not alter this explosion.
            explosionData = new ExplosionData(passedData.Radius, passedData.MaxDamage, passedData.ExplosionForce);

            if (HasInputAuthority)
            {
                var damageableHits = Physics2D.OverlapCircleAll(transform.position, explosionData.Radius, damageableLayer);

                foreach (var hit in damageableHits)
                {
                    // Distance is measured to the hit object's transform, not its collider edge,
                    // so it can exceed the radius for a large collider. Damage and force are then
                    // held in range by CalculateDamage and Mathf.Lerp.
                    float distance = Vector2.Distance(transform.position, hit.transform.position);
                    float damage = CalculateDamage(distance);

                    NetworkPlayerHealthLogic playerHealth = hit.GetComponent<NetworkPlayerHealthLogic>();
                    NetworkMovementLogic playerMovementLogic = hit.GetComponent<NetworkMovementLogic>();

                    if (playerHealth != null)
                    {
                        playerHealth.RPC_TakeDamageWithShooter(damage, shooterActorId);
                    }

                    if (playerMovementLogic != null)
                    {
                        Vector2 forceDirection = (hit.transform.position - transform.position).normalized;
                        // Mathf.Lerp clamps its factor to 0..1. With a force of 20 and a radius of
                        // 4, a player 1 unit away gets 15, and one at 4 units or beyond gets 0.
                        float appliedForce = Mathf.Lerp(explosionData.ExplosionForce, 0, distance / explosionData.Radius);
                        playerMovementLogic.RPC_ApplyExplosionForce(forceDirection, appliedForce);
                    }
                }
                HandleDestructibleEnvironment();
            }
            // Started outside the authority check so that every peer shows the visual.
            StartCoroutine(GrowSpriteToSize(explosionData.Radius));
        }
        private void HandleDestructibleEnvironment()
        {
            var environmentHits = Physics2D.OverlapCircleAll(
                transform.position,
                explosionData.Radius,
                destructibleLayer
            );

            if (environmentHits.Length > 0)
            {
                if (levelManager != null)
                {
                    float textureSize = 1f;
                    // With a texture one unit across, the stamp scale equals the diameter: a
                    // radius of 1.5 gives a scale of 3.
                    float requiredScale = (2f * explosionData.Radius) / textureSize;
                    Vector3 stampSize = new Vector3(requiredScale, requiredScale, requiredScale);

                    // The RPC syncs the hole to the other peers, and the same stamp is also
                    // recorded locally in the level manager's stampEvents.
                    levelManager.RPC_SyncDestruction(
                        transform.position,
                        stampSize);

                    levelManager.stampEvents.Add(new StampEvent(
                        transform.position,
                        stampSize));
                }
                else
                {
                    Debug.Log($"error, levelmanager not found");
                }
            }
        }
        public IEnumerator GrowSpriteToSize(float targetSize)
        {
            // A zero or negative radius logs a warning and ends the coroutine before any growth.
            if (targetSize <= 0f)
            {
                Debug.LogWarning("Explosion target size is zero or negative.");
                yield break;
            }

            // Remembers which weapons this explosion has already set off, so each special weapon
            // is triggered once even though the overlap check repeats on every frame of growth.
            HashSet<NetworkSpecialWeapon> alreadyTriggered = new HashSet<NetworkSpecialWeapon>();

            float textureSize = 1f;
            float requiredScale = (2f * targetSize) / textureSize;
            Vector3 targetScale = new Vector3(requiredScale, requiredScale, requiredScale);
            float elapsedTime = 0f;
            while (elapsedTime < growthDuration)
            {
                // The trigger radius grows in step with the sprite: halfway through a 0.1 s growth
                // with a radius of 2, weapons within 1 unit are set off.
                float currentRadius = Mathf.Lerp(0, targetSize, elapsedTime / growthDuration);
                explosionSprite.transform.localScale = Vector3.Lerp(Vector3.zero, targetScale, elapsedTime / growthDuration);

                if (HasInputAuthority)
                {
                    HandleExplosiveColliders(currentRadius, alreadyTriggered);
                }

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            elapsedTime = 0f;
            while (elapsedTime < shrinkDuration)
            {
                explosionSprite.transform.localScale = Vector3.Lerp(targetScale, Vector3.zero, elapsedTime / shrinkDuration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            // Only the authority peer despawns, after both growth and shrink have finished.
            if (HasInputAuthority) Runner.Despawn(Object);
        }
        private void HandleExplosiveColliders(float currentRadius, HashSet<NetworkSpecialWeapon> alreadyTriggered)
        {
            // Uses damageableLayer, so only special weapons on that layer can be set off in a
            // chain.
            var explosiveHits = Physics2D.OverlapCircleAll(
                transform.position,
                currentRadius,
                damageableLayer
            );
            foreach (var hit in explosiveHits)
            {
                NetworkSpecialWeapon explosive = hit.GetComponent<NetworkSpecialWeapon>();

                if (explosive != null && !alreadyTriggered.Contains(explosive))
                {
                    // The growing radius reaches it only now, so it goes off with no further
                    // wait.
                    StartCoroutine(DelayedTriggerExplosion(explosive, 0f));
                    alreadyTriggered.Add(explosive);
                }
            }
        }
        private IEnumerator DelayedTriggerExplosion(NetworkSpecialWeapon explosive, float delay)
        {
            yield return new WaitForSeconds(delay);
            explosive.TriggerExplosion();
        }
        private float CalculateDamage(float distance)
        {
            // Falloff is linear but never below a third of the maximum. With a radius of 4 and a
            // maximum of 30, distance 1 gives 22.5, and distance 3.5 gives 9.9, because 0.125 is
            // raised to 0.33.
            float baseDamagePercentage = Mathf.Clamp(1f - (distance / explosionData.Radius), 0.33f, 1f);
            return baseDamagePercentage * explosionData.MaxDamage;
        }
    }
}
