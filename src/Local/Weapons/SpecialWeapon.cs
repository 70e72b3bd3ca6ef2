/*
 * Base class for special weapons that holds firing, ammo and audio settings and two shared
 * behaviours: a fire sound sequence, and a short window in which the weapon's collider ignores its
 * shooter's. PlaySoundSequence plays a one-shot sound, waits for its clip length in a coroutine,
 * then starts the looping sound. EndConstant stops that coroutine and the loop, then plays a
 * power-down sound. InitializeWithShooter turns off collision with the shooter, and a coroutine
 * turns it back on after shooterIgnoreTime. Subclasses supply ResetState and may override the
 * explosion and secondary hooks.
 */
using System.Collections;
using UnityEngine;
namespace OverThrust.Local.Weapons
{
    public abstract class SpecialWeapon : MonoBehaviour
    {
        public float fireRate;
        public float ammoConsumption;
        public float damage;
        public float lastFireTime = 0f;
        public float shooterIgnoreTime;
        public bool isConstant;
        public bool hasSecondary;
        
        [HideInInspector] public int shooterActorId;

        public Sprite weaponImage;

        public string soundEffect;
        public string loopingSoundEffect;
        public string powerDownSoundEffect;

        protected AudioManager audioManager;

        private Coroutine soundSequenceCoroutine;

        public enum SpawnPointType { Front, Rear, Middle }
        public SpawnPointType spawnPointType;

        private Collider2D shooterCollider;

        public abstract void ResetState();

        protected virtual void Awake()
        {
            // A subclass that overrides Awake needs to call this base version, or audioManager
            // stays null.
            audioManager = FindFirstObjectByType<AudioManager>();
        }

        public virtual void PlaySoundSequence() // For non-constant weapons
        {
            if (!string.IsNullOrEmpty(soundEffect))
            {
                audioManager.PlayEffect(soundEffect, gameObject);
                soundSequenceCoroutine = StartCoroutine(HandleSoundSequence());
            }
            else
            {
                // With no one-shot sound, the loop starts at once and no coroutine is stored.
                if (!string.IsNullOrEmpty(loopingSoundEffect))
                {
                    audioManager.PlayEffect(loopingSoundEffect, gameObject);
                }
            }
        }

        private IEnumerator HandleSoundSequence()
        {
            if (!string.IsNullOrEmpty(soundEffect))
            {
                AudioClip clip = audioManager.GetClip(soundEffect);
                yield return new WaitForSeconds(clip.length);
            }

            if (!string.IsNullOrEmpty(loopingSoundEffect))
            {
                audioManager.PlayEffect(loopingSoundEffect, gameObject);
            }
        }

        // can be called right after weapon is picked up
        public void InitializeWithShooter(Collider2D shooterCol)
        {
            shooterCollider = shooterCol;

            // StartCoroutine needs an active object, so nothing is ignored while the weapon is
            // inactive.
            if (shooterCollider != null && gameObject.activeInHierarchy)
            {
                Physics2D.IgnoreCollision(GetComponent<Collider2D>(), shooterCollider, true);
                StartCoroutine(ReenableCollisionAfterDelay());
            }
        }

        private IEnumerator ReenableCollisionAfterDelay()
        {
            yield return new WaitForSeconds(shooterIgnoreTime);

            // Collision is restored only if the weapon is still active and the shooter collider
            // still exists.
            if (gameObject.activeInHierarchy && shooterCollider != null)
            {
                Physics2D.IgnoreCollision(GetComponent<Collider2D>(), shooterCollider, false);
            }
        }

        public virtual void TriggerExplosion() { }

        public virtual void EndConstant()
        {
            if (soundSequenceCoroutine != null)
            {
                // Stopping the coroutine keeps a pending loop from starting after power-down.
                StopCoroutine(soundSequenceCoroutine);
                soundSequenceCoroutine = null;
            }
            audioManager.StopEffect(loopingSoundEffect);

            if (!string.IsNullOrEmpty(powerDownSoundEffect))
            {
                audioManager.PlayEffect(powerDownSoundEffect, gameObject);
            }
        }

        public virtual void SecondaryFunction() { }
    }
}
