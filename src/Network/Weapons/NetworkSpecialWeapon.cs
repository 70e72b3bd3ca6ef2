/*
 * Base for networked special weapons. Subclasses must supply ResetState and may override the
 * explosion, end-of-constant and secondary hooks, which do nothing here beyond sound. Sound and
 * shooter-collision work runs only on the instance that has input authority. PlaySoundSequence
 * plays an opening effect, then the looping effect once the opening clip's length has passed.
 * EndConstant cancels that pending step, stops the loop and plays a power-down effect.
 * InitializeWithShooter lets the weapon pass through the collider that fired it for
 * shooterIgnoreTime seconds.
 */
using System.Collections;
using Fusion;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    public abstract class NetworkSpecialWeapon : NetworkBehaviour
    {
        // Define spawn point types
        public enum SpawnPointType
        {
            Front,
            Rear,
            Middle
        }

        public float fireRate;
        public float ammoConsumption;
        
        public float damage;
        /// <summary>
        /// Hidden from the Inspector and set at runtime; the mine and missile copy it onto the
        /// explosions they spawn.
        /// </summary>
        [HideInInspector] public int shooterActorId;
        public float lastFireTime;
        public float shooterIgnoreTime;
        public Sprite weaponImage;
        
        public bool isConstant;
        public bool hasSecondary;
        
        public string soundEffect;
        public string loopingSoundEffect;
        public string powerDownSoundEffect;
        
        protected AudioManager audioManager;
        private Coroutine soundSequenceCoroutine;
        
        public SpawnPointType spawnPointType;
        private Collider2D shooterCollider;

        public abstract void ResetState();

        protected virtual void Awake() 
        {
            // The AudioManager is looked up once here, and the sound methods below use it without
            // a null check, so one must exist in the scene.
            audioManager = FindFirstObjectByType<AudioManager>();
        }

        // Plays the weapon's activated sound effect(s) when it starts
        public virtual void PlaySoundSequence()
        {
            if (!Object.HasInputAuthority)
                return;
            // If there's a initial sound effect, start by playing it.
            if (!string.IsNullOrEmpty(soundEffect))
            {
                audioManager.PlayEffect(soundEffect, gameObject);
                
                // Start a coroutine to handle the sounds (plays looping sound effect after the initial)
                soundSequenceCoroutine = StartCoroutine(HandleSoundSequence());
            }
            else if (!string.IsNullOrEmpty(loopingSoundEffect))
            {
                // If no initial sound effect, start the looping sound effect immediately
                audioManager.PlayEffect(loopingSoundEffect, gameObject);
            }
        }

        // Handles playing the weapon's sound effect(s) when it starts
        private IEnumerator HandleSoundSequence()
        {
            if (!Object.HasInputAuthority)
                yield break;
            // If an initial sound effect exists, wait for it to finish
            if (!string.IsNullOrEmpty(soundEffect))
            {
                AudioClip clip = audioManager.GetClip(soundEffect);
                // The loop starts after the opening clip's full length, so a 1.5 s clip delays it
                // by 1.5 s. GetClip must return a clip for this name.
                yield return new WaitForSeconds(clip.length);
            }

            // Then start playing the looping sound effect
            if (!string.IsNullOrEmpty(loopingSoundEffect))
                audioManager.PlayEffect(loopingSoundEffect, gameObject);
        }
        
        public void InitializeWithShooter(Collider2D shooterCol)
        {
            if (!Object.HasInputAuthority)
                return;
            shooterCollider = shooterCol;
            // On an inactive object the coroutine cannot be started, so in that case the shooter
            // collision is never ignored at all.
            if (shooterCollider != null && gameObject.activeInHierarchy) {
                Physics2D.IgnoreCollision(GetComponent<Collider2D>(), shooterCollider, true);
                StartCoroutine(ReenableCollisionAfterDelay());
            }
        }

        private IEnumerator ReenableCollisionAfterDelay()
        {
            yield return new WaitForSeconds(shooterIgnoreTime);
            // Checked again after the wait, because the object may have been deactivated or lost
            // authority in the meantime.
            if (Object.HasInputAuthority && gameObject.activeInHierarchy && shooterCollider != null) {
                Physics2D.IgnoreCollision(GetComponent<Collider2D>(), shooterCollider, false);
            }
        }

        public virtual void TriggerExplosion()
        {
        }

        public virtual void EndConstant()
        {
            if (!Object.HasInputAuthority)
                return;
            
            if (soundSequenceCoroutine != null)
            {
                StopCoroutine(soundSequenceCoroutine);
                soundSequenceCoroutine = null;
            }
            
            // The loop is stopped by its name even when it was never started.
            audioManager.StopEffect(loopingSoundEffect);
            
            // The power-down effect plays only when a name is set for it.
            if (!string.IsNullOrEmpty(powerDownSoundEffect))
            {
                audioManager.PlayEffect(powerDownSoundEffect, gameObject);
            }
        }

        public virtual void SecondaryFunction()
        {
        }
    }
}
