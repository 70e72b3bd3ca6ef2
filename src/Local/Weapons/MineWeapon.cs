/*
 * A mine that slides out backwards from its spawn direction, slows to a stop and then bobs up and
 * down in place. A Player entering its trigger becomes the target. Once the activation timer has
 * run out, the mine drifts toward that target, and when the target leaves it bobs again from its
 * new height. It explodes on a Bullet trigger, on a collision with anything not tagged Explosion,
 * or through TriggerExplosion from a nearby Explosion; an ArcShield collision halves the blast
 * first. ResetState reads transform.up before clearing the rotation, so the spawn rotation must be
 * set first.
 */
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace OverThrust.Local.Weapons
{
    public class MineWeapon : SpecialWeapon
    {
        [SerializeField]
        private float hoverAmplitude = 0.5f;
        [SerializeField]
        private float hoverSpeed = 2f;
        [SerializeField]
        private float followSpeed = 3f;
        [SerializeField]
        private GameObject explosionPrefab;
        [SerializeField]
        private ExplosionData explosionData;
        [SerializeField]
        private float deploySpeed;
        [SerializeField]
        private float stopTime = 1f;
        [SerializeField]
        private float decelerationRate = 5f;
        /// <summary>
        /// Counts down only after the slide ends; a value of zero or less when ResetState runs
        /// makes the mine follow from the start.
        /// </summary>
        [SerializeField]
        private float activationTimer;
        [SerializeField]
        private float transitionDuration = 1f;

        private bool isTransitioning = true;
        private float trueStopTime;

        private bool hasExploded;

        private float transitionElapsed;
        private float phaseOffset;
        private Vector2 initialVelocity;
        private Vector2 currentVelocity;

        private float originalY;
        private Transform target;
        private bool isFollowing;

        private Vector2 initialDirection;


        public override void ResetState()
        {
            this.hasExploded = false;
            this.isFollowing = activationTimer <= 0;
            this.target = null;

            this.trueStopTime = this.stopTime;

            this.initialDirection = this.transform.up;
            // The mine moves opposite to transform.up, backwards from the way it was facing at
            // spawn, at deploySpeed.
            this.initialVelocity = -this.initialDirection * deploySpeed;
            this.currentVelocity = initialVelocity;

            // A random phase stops mines laid together from bobbing in step.
            this.phaseOffset = UnityEngine.Random.Range(0f, 2f * Mathf.PI);

            // Rotation is cleared only after transform.up has been read, so the mine floats
            // upright.
            this.transform.rotation = Quaternion.identity;
        }

        private void FixedUpdate()
        {
            if (trueStopTime > 0)
            {
                // Gradually decelerate until stopped
                currentVelocity = Vector2.Lerp(currentVelocity, Vector2.zero, decelerationRate * Time.deltaTime);
                this.transform.position += (Vector3)currentVelocity * Time.deltaTime;
                trueStopTime -= Time.deltaTime;

                if (trueStopTime <= 0)
                {
                    // The resting height is stored once, when the slide ends, and becomes the
                    // centre of the bob.
                    originalY = transform.position.y;
                }
            }
            else
            {
                // The mine bobs only when there is no target, so it doesn't fight the follow
                // movement below.
                if (!target)
                {
                    // Smooth joining hover effect
                    float offset = Mathf.Sin(Time.fixedTime * hoverSpeed + phaseOffset) * hoverAmplitude;

                    if (isTransitioning)
                    {
                        transitionElapsed += Time.fixedDeltaTime;

                        if (transitionElapsed > transitionDuration)
                        {
                            isTransitioning = false; // End transition phase
                        }
                        else
                        {
                            // Over the first transitionDuration seconds of hovering, the bob grows
                            // linearly from zero, so the mine eases into the sine wave without a
                            // jump; halfway through, the offset is at half size.
                            offset *= transitionElapsed / transitionDuration; // Scale amplitude gradually
                        }
                    }

                    float newY = originalY + offset;
                    transform.position = new Vector3(transform.position.x, newY, transform.position.z);
                }

                // Handle activation timer
                if (activationTimer > 0)
                {
                    activationTimer -= Time.deltaTime;
                    if (activationTimer <= 0)
                    {
                        isFollowing = true;
                    }
                }

                // Hover and follow target if activated
                if (isFollowing && target != null)
                {
                    Vector2 direction = (target.position - transform.position).normalized;
                    float x = transform.position.x + direction.x * followSpeed * Time.deltaTime;
                    float y = transform.position.y + direction.y * followSpeed * Time.deltaTime;

                    transform.position = new Vector3(x, y, transform.position.z);
                }
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            // A Player in the trigger only becomes the target; it doesn't set the mine off.
            if (collision.tag == "Player")
            {
                target = collision.transform;
            }
            // A bullet entering the trigger is destroyed along with the mine.
            if (collision.tag == "Bullet")
            {
                Destroy(collision.gameObject);
                Explode();
            }
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            if (collision.transform == target)
            {
                // The bob resumes around the height where following stopped, not the earlier
                // resting height.
                originalY = transform.position.y; // Update hover base position
                target = null;
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.collider.CompareTag("ArcShield"))
            {
                ArcShield arcShield = collision.collider.GetComponent<ArcShield>();
                explosionData = arcShield.DampenExplosion(explosionData);
                Explode();
            }
            // For an ArcShield this second Explode call returns early, so only the dampened blast
            // appears.
            if (collision.collider.tag != "Explosion")
            {
                Explode();
            }
        }

        /// <summary>
        /// Explosion calls this when its growing circle reaches the mine; hasExploded makes any
        /// repeat call return early.
        /// </summary>
        public override void TriggerExplosion()
        {
            Explode();
        }

        /// <summary>
        /// An AudioManager must be in the scene and the prefab must carry an Explosion component.
        /// </summary>
        private void Explode()
        {
            if (hasExploded) return;
            hasExploded = true;

            GameObject explosionGameObject = Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", explosionGameObject, true, new Vector3());
            explosionGameObject.SetActive(true);

            Explosion explosion = explosionGameObject.GetComponent<Explosion>();
            explosion.shooterActorId = this.shooterActorId;
            explosion.Explode(explosionData);
            Destroy(gameObject);
        }
    }
}
