/*
 * A shield that follows a spawn point on its owner, hurts and shoves players it touches, gives its
 * owner an impulse boost on the secondary action, and halves explosions that hit it. ResetState
 * finds the owner among PlayerLogic objects by matching playerIndex to shooterActorId and caches
 * its WeaponsLogic, Rigidbody2D and MovementLogic. It then starts both particle systems looping
 * and picks the spawn point that Update copies every frame, so ResetState must run before Update.
 * EndConstant either lets the particles fade through EndAnimation and then destroys the object, or
 * destroys it at once if it is inactive.
 */
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using System.Collections;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    public class ArcShield : SpecialWeapon
    {
        [SerializeField]
        private float hitDamage;

        [SerializeField]
        private float hitForce;
        [SerializeField]
        private ParticleSystem leftPart;
        [SerializeField]
        private ParticleSystem rightPart;
        private WeaponsLogic player;
        private Transform shieldPosition;
        [SerializeField]
        private float speedBoostForce;

        [SerializeField]
        private float boostFlameScaleMultiplier = 1.5f;
        [SerializeField]
        private float boostFlameDuration = 0.15f;

        /// <summary>
        /// An owner whose playerIndex equals shooterActorId must exist, since the spawn point
        /// lookup at the end goes through the cached WeaponsLogic.
        /// </summary>
        public override void ResetState()
        {
            foreach (var p in FindObjectsByType<PlayerLogic>(FindObjectsSortMode.None))
            {
                if (p.playerIndex == this.shooterActorId)
                {
                    player = p.GetComponent<WeaponsLogic>();
                    playerRb2D = p.GetComponent<Rigidbody2D>();
                    playerMovement = p.GetComponent<MovementLogic>();
                    break;
                }
            }

            // Looping is turned on so the particles keep emitting for as long as the shield is
            // held; EndAnimation turns it off to let them fade.
            var mainLeft = leftPart.main;
            mainLeft.loop = true;

            var mainRight = rightPart.main;
            mainRight.loop = true;

            leftPart.Play();
            rightPart.Play();
            shieldPosition = player.DetermineSpawnPoint(spawnPointType);
        }
        /// <summary>
        /// Position and rotation are both copied, so transform.up, which the boost and the
        /// knockback use, turns with the owner's spawn point.
        /// </summary>
        private void Update()
        {
            this.transform.position = shieldPosition.position;
            this.transform.rotation = shieldPosition.rotation;
        }

        [SerializeField]
        private string boostSoundEffect;
        private Rigidbody2D playerRb2D;
        private MovementLogic playerMovement;

        /// <summary>
        /// Each effect has its own guard, so a missing rigidbody, movement component or sound name
        /// skips only that effect. The impulse pushes along the shield's up axis.
        /// </summary>
        public override void SecondaryFunction()
        {
            if (playerRb2D != null)
            {
                playerRb2D.AddForce(this.transform.up * speedBoostForce, ForceMode2D.Impulse);
            }

            if (playerMovement != null)
            {
                playerMovement.PulseBackFlames(boostFlameScaleMultiplier, boostFlameDuration);
            }

            if (audioManager != null && !string.IsNullOrEmpty(boostSoundEffect))
            {
                audioManager.PlayEffect(boostSoundEffect, gameObject, false, new Vector3());
            }
        }

        /// <summary>
        /// The touched player must carry both PlayerHealthLogic and a Rigidbody2D; the damage is
        /// credited to shooterActorId.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.collider.tag == "Player")
            {
                collision.collider.GetComponent<PlayerHealthLogic>().TakeDamageWithShooter(hitDamage, this.shooterActorId);
                collision.collider.GetComponent<Rigidbody2D>().AddForce(this.transform.up * hitForce, ForceMode2D.Impulse);
            }
        }

        /// <summary>
        /// Unity can't start a coroutine on an inactive GameObject, so an inactive shield is
        /// destroyed at once and an active one waits for its particles.
        /// </summary>
        public override void EndConstant()
        {
            base.EndConstant();
            if (gameObject.activeSelf)
            {
                StartCoroutine(EndAnimation());
            }
            else
            {
                Destroy(gameObject);
            }

        }
        /// <summary>
        /// Explosives that hit an ArcShield pass their data through here and store the result.
        /// Radius, force and max damage are each halved and floored at 0.01, so repeated dampening
        /// never reaches zero: radius 3 becomes 1.5, then 0.75. The floor also keeps the radius
        /// positive for Explosion.GrowSpriteToSize.
        /// </summary>
        public ExplosionData DampenExplosion(ExplosionData explosionData)
        {
            float minValue = 0.01f;
            explosionData.Radius = Mathf.Max(explosionData.Radius / 2, minValue);
            explosionData.ExplosionForce = Mathf.Max(explosionData.ExplosionForce / 2, minValue);
            explosionData.MaxDamage = Mathf.Max(explosionData.MaxDamage / 2, minValue);
            return explosionData;
        }

        private IEnumerator EndAnimation()
        {
            // Stop particle systems from looping
            var mainLeft = leftPart.main;
            mainLeft.loop = false;

            var mainRight = rightPart.main;
            mainRight.loop = false;
            // Wait until both particle systems have finished
            yield return new WaitUntil(() => !leftPart.IsAlive(true));
            yield return new WaitUntil(() => !rightPart.IsAlive(true));

            // Destroy this GameObject after particle systems are done
            Destroy(this.gameObject);
        }
    }
}
