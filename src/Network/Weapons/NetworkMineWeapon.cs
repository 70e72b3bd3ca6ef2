using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    /// <summary>
    /// A network-spawned mine that glides backwards from its launch heading, settles into a
    /// vertical hover and later drifts towards a player inside its trigger. All movement and
    /// detonation run only on the client with input authority.
    /// </summary>
    public class NetworkMineWeapon : NetworkSpecialWeapon
    {
        [SerializeField] private float hoverAmplitude = 0.5f;
        [SerializeField] private float hoverSpeed = 2f;
        [SerializeField] private GameObject explosionPrefab;
        [SerializeField] private ExplosionData explosionData;
        [SerializeField] private float followSpeed = 3f;
        [SerializeField] private float deploySpeed;
        [SerializeField] private float stopTime = 1f;
        /// <summary>
        /// Used as the Lerp fraction each step, so at 5 and a 0.02 s step the velocity loses 10%
        /// per step, roughly 0.9^50 of it left after one second.
        /// </summary>
        [SerializeField] private float decelerationRate = 5f; // Adjust this for smoothness
        [SerializeField] private float transitionDuration = 1f;
        /// <summary>
        /// Counts down only once hovering has begun. A value of 0 or below means the mine may
        /// chase as soon as it hovers.
        /// </summary>
        [SerializeField] private float activationTimer;
        /// <summary>
        /// Starts true so the hover amplitude ramps up from zero instead of jumping to full height
        /// as the glide ends.
        /// </summary>
        private bool isTransitioning = true;
        private float trueStopTime;
        private bool hasExploded;
        private float transitionElapsed = 0f;
        private float phaseOffset;
        private Vector2 initialVelocity;
        private Vector2 currentVelocity;
        private float originalY;
        private Transform target;
        private bool isFollowing = false;
        private Vector2 initialDirection;
        
        // Initializes the mine's state and position upon being added to the scene
        public override void ResetState()
        {
            // Non-authority copies skip setup, so their fields keep defaults and their FixedUpdate
            // and triggers also return early.
            if (!Object.HasInputAuthority)
                return;
            hasExploded = false;
            isFollowing = activationTimer <= 0;
            target = null;
            trueStopTime = stopTime;

            // Calculate the initial backward direction
            initialDirection = transform.up; // Assuming 'up' is forward
            // Calculate the initial velocity based on the direction and deploy speed
            initialVelocity = -initialDirection * deploySpeed;
            // Deploy velocity points opposite the launch heading, so the mine is dropped behind
            // the shooter.
            currentVelocity = initialVelocity;
            // Set phase offset
            phaseOffset = Random.Range(0f, 2f * Mathf.PI);
            // Rotation is reset after the heading is read, so later up-axis reads no longer give
            // the launch direction.
            transform.rotation = Quaternion.identity;
        }

        // Handles each physics update with adjustments for deceleration and follow behavior
        private void FixedUpdate()
        {
            if (!Object.HasInputAuthority)
                return;

            // Check if there's still initial deceleration time
            if (trueStopTime > 0)
            {
                // Gradually decelerate
                currentVelocity = Vector2.Lerp(currentVelocity, Vector2.zero, decelerationRate * Time.deltaTime);

                // Apply the calculated wake-like movement
                transform.position += (Vector3)currentVelocity * Time.deltaTime;

                // Decrease the stop timer and check if it's time to transition to hover
                trueStopTime -= Time.deltaTime;
                // The Y at the moment the glide ends becomes the centre line of the hover sine
                // wave.
                if (trueStopTime <= 0)
                {
                    // Without this the hover would centre on a stale or zero Y and the mine would
                    // snap there.
                    originalY = transform.position.y; // Update the Y level for the hover effect
                }
            }
            
            else
            {
                // Hovering only runs without a target, so a nearby player freezes the bobbing
                // while follow movement takes over.
                if (!target) {
                    // This new calculation adds a sine wave over the original Y position
                    float verticalOffset = Mathf.Sin(Time.fixedTime * hoverSpeed + phaseOffset) * hoverAmplitude;

                    // Calculate transition amplitude
                    if (isTransitioning) {
                        transitionElapsed += Time.fixedDeltaTime;
                        if (transitionElapsed > transitionDuration) {
                            isTransitioning = false;
                        }
                        else {
                            // Linear ramp: with a 1 s duration, after 0.25 s only a quarter of the
                            // amplitude applies.
                            verticalOffset *= transitionElapsed / transitionDuration;
                        }
                    }
                    
                    float newY = originalY + verticalOffset;
                    transform.position = new Vector3(transform.position.x, newY, transform.position.z);
                }
                
                // Ticks only in the hover phase, so the stop time and activation delay add up
                // rather than overlap.
                if (activationTimer > 0) {
                    activationTimer -= Time.deltaTime;
                    if (activationTimer <= 0) {
                        isFollowing = true;
                    }
                }

                // If following, override the position computation
                if (isFollowing && target != null) {
                    // Moves at a constant followSpeed with no acceleration. The mine keeps chasing
                    // until the target leaves the trigger.
                    Vector2 directionToTarget = (target.position - transform.position).normalized;
                    float newX = transform.position.x + directionToTarget.x * followSpeed * Time.deltaTime;
                    float newY = transform.position.y + directionToTarget.y * followSpeed * Time.deltaTime;
                    transform.position = new Vector3(newX, newY, transform.position.z);
                }
            }
        }

        // Handles triggers for detecting players and destructible terrain entering the mine's area
        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!Object.HasInputAuthority)
                return;
            // Check if the object entering the trigger is a player
            if (collision.tag == "Player") {
                target = collision.transform;
            }

            // Check explosion
            if (collision.tag == "Bullet") {
                // A bullet hit despawns the bullet as well, so it cannot also strike something
                // else.
                Runner.Despawn(collision.gameObject.GetComponent<NetworkObject>());
                Explode();
            }
        }

        // Handles triggers exits, such as when the player or target exits the mine's area
        private void OnTriggerExit2D(Collider2D collision)
        {
            if (!Object.HasInputAuthority)
                return;
            // Assume 'target' is the player that the mine is following
            // Check if the exiting object is the target the mine is following
            if (collision.transform == target) {
                // Re-centres the hover on the current spot so the mine does not jump back to its
                // old height.
                originalY = transform.position.y; // Update original Y level to current position
                target = null; // Stop following
            }
        }
        
        // Handles collisions detected through Unity's physics engine
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!Object.HasInputAuthority)
                return;
            // Checks collision with ArcShield or any non-explosion object to detonate the mine
            if (collision.collider.CompareTag("ArcShield")) {
                NetworkArcShield arcShield = collision.collider.GetComponent<NetworkArcShield>();
                // The shield's weakened data replaces the stored data before detonation. Explode
                // is reached again just below but is stopped by the hasExploded guard.
                explosionData = arcShield.DampenExplosion(explosionData);
                Explode();
            }
            
            // Check ground
            if (collision.collider.tag != "Explosion") {
                Explode();
            }
        }

        // Triggers an explosion, spawning the explosion object and handling related effects
        public override void TriggerExplosion()
        {
            Explode();
        }

        // Despawns the mine and, if required, spawns an explosion with related effects and parameters
        private void Explode()
        {
            if (!Object.HasInputAuthority)
                return;
            // Collision, trigger and external calls can all arrive in one step, so this guard
            // keeps it to one explosion and one despawn.
            if (hasExploded)
                return;
            hasExploded = true;
            
            // Spawn the explosion object and set it to active
            NetworkObject explosionInstance =
                Runner.Spawn(explosionPrefab, transform.position, Quaternion.identity, Object.InputAuthority);
            // The explosion is spawned with the mine's input authority, so the same client drives
            // it.
            explosionInstance.gameObject.SetActive(true);

            // Set the explosion's sound variables
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", explosionInstance.gameObject);

            // Components for handling explosion data
            NetworkExplosion explosion = explosionInstance.GetComponent<NetworkExplosion>();
            // Passes the shooter on, so damage from the blast is credited to whoever launched the
            // mine.
            explosion.shooterActorId = shooterActorId;
            explosion.Explode(explosionData);

            // Despawn the mine after the explosion is done
            Runner.Despawn(Object);
        }
    }
}
