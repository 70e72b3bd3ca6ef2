using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    /// <summary>
    /// A missile that is pushed backwards on launch, then thrusts forward with rising speed and,
    /// once activated, homes on the first player inside its trigger.
    /// </summary>
    public class NetworkMissileWeapon : NetworkSpecialWeapon
    {
        [SerializeField] private float startSpeed = 2f; // Initial speed of the missile
        [SerializeField] private float maxSpeed = 5f; // Maximum speed of the missile
        [SerializeField] private float acceleration = 0.5f; // Rate of acceleration over time
        [SerializeField] private ExplosionData explosionData;
        [SerializeField] private float deployFactor = 0.25f;
        [SerializeField] private GameObject explosionPrefab;
        /// <summary>
        /// Delay before homing is allowed. Players entering the trigger earlier are ignored, and
        /// they are not picked up later unless they re-enter.
        /// </summary>
        [SerializeField] private float activationTimerStartValue;
        private float activationTimer;

        private Rigidbody2D rb;
        private Transform target;
        private bool hasTarget;
        private float currentSpeed; // Current speed of the missile, private to adjust according to time since launch
        private Vector2 initialDirection;
        private bool isFollowing;
        private float timeSinceStart; // Tracks time since the missile was launched
        private bool hasExploded;


        /// Initializes the missile when it is spawned
        public override void ResetState()
        {
            if (!Object.HasInputAuthority)
                return;
            rb = GetComponent<Rigidbody2D>();
            currentSpeed = startSpeed; // Start at the minimum speed
            initialDirection = transform.up; // Assuming 'up' is forward // Sets the missile's initial heading
            // Impulse against the heading, a backward kick of startSpeed times deployFactor, 2 ×
            // 0.25 = 0.5 by default, before forward thrust takes over.
            rb.AddForce(-initialDirection * (startSpeed * deployFactor), ForceMode2D.Impulse);
            timeSinceStart = 0f; // Initialize time
            hasExploded = false;
            hasTarget = false;
            target = null;
            // With no activation delay the missile may home at once.
            isFollowing = activationTimerStartValue <= 0;
            activationTimer = activationTimerStartValue;
        }

        // Updates the missile's speed and tracks time on each frame
        private void Update()
        {
            if (!Object.HasInputAuthority)
                return;
            if (activationTimer > 0) {
                activationTimer -= Time.deltaTime;
                if (activationTimer <= 0) {
                    isFollowing = true;
                }
            }
            // Increments time and gradually increases missile speed up to a maximum
            timeSinceStart += Time.deltaTime;
            // Quadratic growth: with the defaults speed reaches 2 + 0.5·t², hitting the cap of 5
            // at about t ≈ 2.45 s.
            currentSpeed = Mathf.Min(startSpeed + Mathf.Pow(timeSinceStart, 2) * acceleration, maxSpeed);
        }

        // Applies physics updates in a fixed interval
        private void FixedUpdate()
        {
            if (!Object.HasInputAuthority)
                return;
            // If no target, move in the initial direction
            if (!hasTarget || !isFollowing) {
                // The force is scaled by mass, so currentSpeed acts as an acceleration whatever
                // the body's mass.
                rb.AddForce(initialDirection * currentSpeed * rb.mass);
                // Clamping caps the speed at maxSpeed, so the growth in currentSpeed only sharpens
                // acceleration.
                rb.linearVelocity = Vector2.ClampMagnitude(rb.linearVelocity, maxSpeed);
                return;
            }

            // If a target is present, calculate the direction to move towards it and adjust speed
            if (target != null)
            {
                // If the target is destroyed, hasTarget stays true and the null check skips all
                // thrust, leaving the missile to coast.
                Vector2 directionToTarget = (target.position - transform.position).normalized;
                // Calculate the angle of the direct path to the target
                float targetAngle = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg - 90;

                // Rotate to face the target direction
                transform.rotation = Quaternion.Euler(new Vector3(0, 0, targetAngle));
                // Update the missile's velocity to move towards the target
                rb.AddForce(directionToTarget * currentSpeed * rb.mass);
                rb.linearVelocity = Vector2.ClampMagnitude(rb.linearVelocity, maxSpeed);
            }
        }

        // Handles triggers for detecting targets within the missile's proximity
        private void OnTriggerEnter2D(Collider2D collision)
        {
            if (!Object.HasInputAuthority)
                return;
            // Checks if the target is a player and sets it as the new target
            if (!hasTarget && collision.tag == "Player" && isFollowing) {
                target = collision.transform;
                hasTarget = true;
            }
        }

        // Handles collisions with other objects in the environment
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!Object.HasInputAuthority)
                return;
            // Checks if it has something to do with the ArcShield or ground
            if (collision.collider.CompareTag("ArcShield")) {
                NetworkArcShield arcShield = collision.collider.GetComponent<NetworkArcShield>();
                explosionData = arcShield.DampenExplosion(explosionData);
                Explode();
            }
            
            // Check ground
            if (collision.collider.tag != "Explosion") {
                Explode();
            }
        }
        
        // Triggers an explosion with this weapon's type of explosion
        public override void TriggerExplosion()
        {
            Explode();
        }
        
        // Spawns an explosion to hit nearby players
        private void Explode()
        {
            if (!Object.HasInputAuthority)
                return;
            if (hasExploded)
                return;
            hasExploded = true;
            
            // Spawn the explosion object
            NetworkObject explosionInstance =
                Runner.Spawn(explosionPrefab, transform.position, Quaternion.identity, Object.InputAuthority);

            // Set the explosion's sound variables
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", explosionInstance.gameObject);
            
            // Unlike the mine, audio is started before activation.
            explosionInstance.gameObject.SetActive(true);

            // Components for handling explosion data
            NetworkExplosion explosion = explosionInstance.GetComponent<NetworkExplosion>();
            explosion.shooterActorId = shooterActorId;
            explosion.Explode(explosionData);

            Runner.Despawn(Object);
        }
    }
}
