/*
 * Makes a collider into a zone that heals players and recharges their ammo while they touch it,
 * and pulses and tints a 2D light. The three collision callbacks share a set of players inside and
 * a per-player last-contact time. Enter or stay adds a Player-tagged object, enables its weapon
 * selection and locks its rotation. Stay also applies healing and ammo on each physics step, and
 * exit undoes the rest. The first player in starts the particles and a fade to green, and the last
 * one out stops them and fades back to white. A separate static helper turns a given transform
 * upright.
 */
using System.Collections.Generic;
using OverThrust.Local.Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace OverThrust.Local.Utilities
{
    public class HealingZone : MonoBehaviour
    {
        [SerializeField] private Light2D light2D;
        [SerializeField] private ParticleSystem particles;
        [SerializeField] private float maxIntensity = 1f;
        [SerializeField] private float pulseSpeed = 1f;
        [SerializeField] private float transitionDuration = 0.2f;

        /// <summary>
        /// Health restored per second of contact. Each stay callback heals healingRate times the
        /// step time, so 5 × 0.02 gives 0.1 per fixed step of 0.02 s.
        /// </summary>
        public float healingRate = 5f;
        /// <summary>
        /// Ammo added per second of contact, scaled the same way as healingRate.
        /// </summary>
        public float ammoRechargeRate = 0.25f;

        /// <summary>
        /// Holds the running fade so that a new fade can stop the old one before it starts.
        /// </summary>
        private Coroutine colorRoutine;

        private readonly HashSet<MovementLogic> playersInZone = new();
        /// <summary>
        /// Holds the Time.time of each player's latest enter or stay contact; the entry is removed
        /// on exit.
        /// </summary>
        private readonly Dictionary<MovementLogic, float> lastStayTime = new();

        private void FixedUpdate()
        {
            // Maps sine's -1..1 range to 0..1, so intensity swings between 0 and maxIntensity.
            // With pulseSpeed 1, one full pulse takes 2π ≈ 6.3 s of fixed time.
            float intensityMultiplier = 0.5f * (Mathf.Sin(Time.fixedTime * pulseSpeed) + 1);
            light2D.intensity = intensityMultiplier * maxIntensity;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // Searching the parents lets a hit on any child collider resolve to the player's
            // MovementLogic. Only a MovementLogic whose own GameObject is tagged Player counts.
            var movementLogic = collision.collider.GetComponentInParent<MovementLogic>();
            if (movementLogic != null && movementLogic.gameObject.CompareTag("Player"))
            {
                // HashSet.Add returns false for a player already inside, so weapon selection and
                // the zone start-up run once per entry.
                if (playersInZone.Add(movementLogic))
                {
                    var weaponsLogic = movementLogic.GetComponent<WeaponsLogic>();
                    if (weaponsLogic != null)
                        weaponsLogic.ActivateWeaponSelection();

                    // Start healing zone behavior when first player enters
                    if (playersInZone.Count == 1)
                    {
                        particles.Play();
                        StartColorChange(Color.green);
                    }
                }
                
                movementLogic.SetHealingZoneRotationLock(true);
                
                lastStayTime[movementLogic] = Time.time;
            }
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            var movementLogic = collision.collider.GetComponentInParent<MovementLogic>();
            if (movementLogic != null && movementLogic.gameObject.CompareTag("Player"))
            {
                lastStayTime[movementLogic] = Time.time;

                // Contact that reaches this callback without a prior enter goes through the same
                // admission steps as OnCollisionEnter2D, including the first-player start-up.
                if (!playersInZone.Contains(movementLogic))
                {
                    if (playersInZone.Add(movementLogic))
                    {
                        var weaponsLogic = movementLogic.GetComponent<WeaponsLogic>();
                        if (weaponsLogic != null)
                            weaponsLogic.ActivateWeaponSelection();

                        if (playersInZone.Count == 1)
                        {
                            particles.Play();
                            StartColorChange(Color.green);
                        }
                    }
                    
                    movementLogic.SetHealingZoneRotationLock(true);

                }
                
                movementLogic.SetHealingZoneRotationLock(true);
                
                var healthLogic = movementLogic.GetComponent<PlayerHealthLogic>();
                var weaponry = movementLogic.GetComponent<WeaponsLogic>();

                // Inside a physics callback Time.deltaTime holds the fixed step, so healing builds
                // up at healingRate per second of contact.
                if (healthLogic != null)
                    healthLogic.Heal(healingRate * Time.deltaTime);

                if (weaponry != null)
                    weaponry.RechargeAmmo(ammoRechargeRate * Time.deltaTime);
            }

        }

        private void OnCollisionExit2D(Collision2D collision)
        {
            var movementLogic = collision.collider.GetComponentInParent<MovementLogic>();
            if (movementLogic != null && movementLogic.gameObject.CompareTag("Player"))
            {
                // Only a player that was in the set has weapon selection turned off, but the
                // rotation lock is released either way.
                bool wasInZone = playersInZone.Remove(movementLogic);
                lastStayTime.Remove(movementLogic);

                if (wasInZone)
                {
                    var weaponsLogic = movementLogic.GetComponent<WeaponsLogic>();
                    if (weaponsLogic != null)
                        weaponsLogic.DeactivateWeaponSelection();
                }
                
                movementLogic.SetHealingZoneRotationLock(false);

                // Wind down healing zone if last one out
                if (playersInZone.Count == 0)
                {
                    particles.Stop();
                    StartColorChange(Color.white);
                }
            }
        }

        private void StartColorChange(Color targetColor)
        {
            // StartCoroutine cannot run on an inactive object, so the fade is skipped while this
            // GameObject is inactive.
            if (!gameObject.activeSelf) return;
            if (colorRoutine != null)
                StopCoroutine(colorRoutine);
            colorRoutine = StartCoroutine(ChangeColor(targetColor));
        }

        /// <summary>
        /// Each call zeroes spin and turns target back toward zero Z rotation. Within
        /// toleranceDegrees it snaps exactly upright; otherwise it slerps by turnSpeed ×
        /// fixedDeltaTime of the remaining angle, so turnSpeed 5 at 0.02 s closes 10% per call.
        /// Does nothing when unlocked or when either reference is null.
        /// </summary>
        public static void ApplyRotationLock(bool isLocked, Rigidbody2D rb2d, Transform target, float turnSpeed, float toleranceDegrees)
        {
            if (!isLocked || rb2d == null || target == null)
                return;

            rb2d.angularVelocity = 0f;

            // Looking along +Z with +Y as up gives the identity rotation, meaning an unrotated 2D
            // object.
            Quaternion upright = Quaternion.LookRotation(Vector3.forward, Vector2.up);
            
            if (Quaternion.Angle(target.rotation, upright) <= toleranceDegrees)
            {
                target.rotation = upright;
                return;
            }

            target.rotation = Quaternion.Slerp(target.rotation, upright, turnSpeed * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Lerps from the light's current color, so a fade that replaces an unfinished one starts
        /// from the partway color. The final assignment lands exactly on the target, and a
        /// transitionDuration of 0 or less sets it at once.
        /// </summary>
        private System.Collections.IEnumerator ChangeColor(Color targetColor)
        {
            float time = 0f;
            Color startColor = light2D.color;

            while (time < transitionDuration)
            {
                light2D.color = Color.Lerp(startColor, targetColor, time / transitionDuration);
                time += Time.deltaTime;
                yield return null;
            }

            light2D.color = targetColor;
        }
    }
}
