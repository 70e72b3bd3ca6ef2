/*
 * Applies an explosion once and then plays it out. Explode damages and pushes everything on
 * damageableLayer within the radius. If any destructible collider is in range, it asks the
 * LevelManager to carve terrain, and then it starts GrowSpriteToSize. That coroutine grows the
 * sprite to the blast diameter and, on each growth frame, sets off any SpecialWeapon the growing
 * circle reaches. It then shrinks the sprite and destroys the object. Damage and push both fall
 * off with distance from the centre.
 */
using OverThrust.Local.Managers;
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    public class Explosion : MonoBehaviour
    {
        public ExplosionData explosionData;
        public LayerMask damageableLayer; // Layer for objects like players and SOLIDS
        public LayerMask destructibleLayer;
        [SerializeField]
        private float growthDuration = 0.1f; // Time to reach target size
        [SerializeField]
        private float shrinkDuration = 0.025f; // Time to shrink to zero
        [SerializeField]
        private SpriteRenderer explosionSprite;

        [SerializeField]
        private string stampTexturePath;
        [HideInInspector]
        public int shooterActorId;
        private LevelManager levelManager;
        private void Awake()
        {
            levelManager = FindFirstObjectByType<LevelManager>();
        }

        public void Explode(ExplosionData passedData)
        {
            // Only radius, max damage and force are taken from passedData; the caller's
            // shooterActorId must already be set, since damage is credited to it.
            explosionData = new ExplosionData(passedData.Radius, passedData.MaxDamage, passedData.ExplosionForce);
            Collider2D[] hitObjects = Physics2D.OverlapCircleAll(this.transform.position, explosionData.Radius, damageableLayer);

            foreach (var obj in hitObjects)
            {
                // Distance is measured to the hit object's transform, not to its nearest edge. An
                // object whose centre lies beyond the radius can still be caught; it gets the
                // minimum damage, and Lerp clamps its push to zero.
                float distance = Vector2.Distance(transform.position, obj.transform.position);

                float damage = CalculateDamage(distance);
                PlayerHealthLogic health = obj.GetComponent<PlayerHealthLogic>();
                MovementLogic movementLogic = obj.GetComponent<MovementLogic>();
                if (health != null)
                {
                    health.TakeDamageWithShooter(damage, shooterActorId);
                }
                if (movementLogic != null)
                {
                    Vector2 forceDirection = (obj.transform.position - transform.position).normalized;
                    // The push drops linearly from full force at the centre to zero at the edge:
                    // with force 10 and radius 4, an object 1 unit away gets 7.5.
                    float appliedForce = Mathf.Lerp(explosionData.ExplosionForce, 0f, distance / explosionData.Radius);
                    movementLogic.ApplyExplosionForce(forceDirection, appliedForce);
                }
            }

            HandleDestructibleEnvironment();



            StartCoroutine(GrowSpriteToSize(explosionData.Radius));
        }

        /// <summary>
        /// destructibleLayer is used only to decide whether to carve at all. The size sent to
        /// SyncDestruction is a uniform scale equal to the blast diameter, because dividing by a
        /// diameter of 1 leaves it unchanged: radius 1.5 gives 3 on each axis.
        /// </summary>
        private void HandleDestructibleEnvironment()
        {
            Collider2D[] hitObjects = Physics2D.OverlapCircleAll(this.transform.position, explosionData.Radius, destructibleLayer);

            if (hitObjects.Length > 0)
            {
                if (levelManager != null)
                {
                    float worldSpaceDestructibleMapSize = 2 * explosionData.Radius;
                    float pixelSpaceDestructibleDiameter = 1f;

                    float requiredScaleValue = worldSpaceDestructibleMapSize / pixelSpaceDestructibleDiameter;

                    // Construct the scale vector dynamically
                    Vector3 sizeVector = new Vector3(requiredScaleValue, requiredScaleValue, requiredScaleValue);

                    levelManager.SyncDestruction(this.transform.position, sizeVector);
                }
                else
                {
                    Debug.Log("error, levelmanager not found");
                }
            }
        }

        /// <summary>
        /// A radius of zero or less exits without the shrink or the Destroy at the end, so that
        /// object is left in the scene. The sprite's target scale is the diameter, twice
        /// targetSize.
        /// </summary>
        public IEnumerator GrowSpriteToSize(float targetSize)
        {
            if (targetSize <= 0)
            {
                Debug.LogWarning("Explosion target size is zero or negative.");
                yield break; // Exit coroutine if size is invalid
            }
            // The set is shared across all growth frames, so each SpecialWeapon is triggered at
            // most once per explosion, even while it stays inside the circle on later frames.
            HashSet<SpecialWeapon> alreadyTriggered = new HashSet<SpecialWeapon>();
            float pixelToWorldRatio = 1f;  // Assuming 1 pixel = 1 unit for now

            // Calculate the required scale to match the target size
            float requiredScale = (2 * targetSize) / pixelToWorldRatio;
            Vector3 targetScale = new Vector3(requiredScale, requiredScale, requiredScale);

            float elapsedTime = 0f;

            // Growth Phase
            while (elapsedTime < growthDuration)
            {
                // The trigger radius grows in step with the sprite. Halfway through
                // growthDuration, only explosives within half the radius have been set off, so
                // nearer ones chain first.
                float currentRadius = Mathf.Lerp(0, targetSize, elapsedTime / growthDuration);
                explosionSprite.transform.localScale = Vector3.Lerp(Vector3.zero, targetScale, elapsedTime / growthDuration);
                HandleExplosiveColliders(currentRadius, alreadyTriggered);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Shrink Phase
            elapsedTime = 0f;
            // Nothing is triggered while the sprite shrinks; only growth frames reach explosives.
            while (elapsedTime < shrinkDuration)
            {
                explosionSprite.transform.localScale = Vector3.Lerp(targetScale, Vector3.zero, elapsedTime / shrinkDuration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Cleanup
            Destroy(this.gameObject);
        }

        /// <summary>
        /// An explosive is chained only if its collider is on damageableLayer. Repeat calls are
        /// left to the weapon; MineWeapon ignores them through hasExploded.
        /// </summary>
        private void HandleExplosiveColliders(float currentRadius, HashSet<SpecialWeapon> alreadyTriggered)
        {
            Collider2D[] hitObjects = Physics2D.OverlapCircleAll(transform.position, currentRadius, damageableLayer);
            foreach (var obj in hitObjects)
            {
                SpecialWeapon explosive = obj.GetComponent<SpecialWeapon>();

                if (explosive != null && !alreadyTriggered.Contains(explosive))
                {
                    // The growing ring reaches the object only now, so it goes off with no
                    // further wait.
                    StartCoroutine(DelayedTriggerExplosion(explosive, 0f));
                    alreadyTriggered.Add(explosive);
                }
            }
        }

        private IEnumerator DelayedTriggerExplosion(SpecialWeapon explosive, float delay)
        {
            yield return new WaitForSeconds(delay);
            explosive.TriggerExplosion();
        }

        /// <summary>
        /// Damage falls linearly with distance but never below a third. With radius 4 and max
        /// damage 30, distance 1 gives 0.75 × 30 = 22.5, while distance 3.5 gives 0.125, which is
        /// raised to 0.33, so 9.9.
        /// </summary>
        private float CalculateDamage(float distance)
        {
            float attenuationClamp = 0.33f;
            float attenuationFactor = Mathf.Clamp01(1f - (distance / explosionData.Radius));
            float damageMultiplier = Mathf.Clamp(attenuationFactor, attenuationClamp, 1f);
            return damageMultiplier * explosionData.MaxDamage;
        }
    }
}
