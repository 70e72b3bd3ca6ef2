/*
 * Drives a self-propelled missile that first flies straight along its launch direction. After an
 * activation delay it homes on the first Player that enters its trigger, and it explodes once on
 * contact or on request. ResetState must run before physics updates, since it fetches the
 * Rigidbody2D, kicks the missile backward and arms the timers. Update counts down activation and
 * ramps up speed, and FixedUpdate turns that speed into force. Explode spawns the explosion
 * prefab, passes it the shooter id and the explosion data, possibly dampened by a shield, then
 * destroys the missile.
 */
using OverThrust.Local.Utilities;
using UnityEngine;
namespace OverThrust.Local.Weapons
{
    public class MissileWeapon : SpecialWeapon
    {
        [SerializeField] private ExplosionData explosionData;
        [SerializeField] private GameObject explosionPrefab;
        [SerializeField] private float startSpeed = 2f;
        [SerializeField] private float maxSpeed = 5f;
        [SerializeField] private float acceleration = 0.5f;
        /// <summary>
        /// Fraction of startSpeed applied as a backward impulse on reset; with the defaults this is
        /// 2 × 0.25 = 0.5.
        /// </summary>
        [SerializeField] private float deployFactor = 0.25f;
        [SerializeField] private float activationTimerStartValue;
        private float activationTimer;

        private Rigidbody2D rb;
        private Transform target;
        private bool hasTarget = false;
        private float currentSpeed;
        private Vector2 initialDirection;
        private bool isFollowing = false;
        private float timeSinceStart = 0f;
        private bool hasExploded = false;

        public override void ResetState()
        {
            rb = GetComponent<Rigidbody2D>();

            currentSpeed = startSpeed;
            // The launch direction is fixed here from the current facing and used until homing
            // begins.
            initialDirection = transform.up;
            // With the defaults, this impulse changes velocity by 0.5 / mass, opposite to the
            // launch direction.
            rb.AddForce(-initialDirection * (startSpeed * deployFactor), ForceMode2D.Impulse);

            timeSinceStart = 0f;
            hasExploded = false;

            hasTarget = false;
            target = null;
            isFollowing = activationTimerStartValue <= 0;

            // With a start value of zero or below, Update never sets isFollowing, so the line
            // above lets the missile home at once.
            activationTimer = activationTimerStartValue;
        }

        private void Update()
        {
            if (activationTimer > 0f)
            {
                activationTimer -= Time.deltaTime;

                if (activationTimer <= 0f)
                {
                    isFollowing = true;
                }
            }
            timeSinceStart += Time.deltaTime;
            // Speed grows with the square of elapsed time and caps at maxSpeed. With the defaults,
            // 2 + 0.5·t² reaches 5 at t ≈ 2.45 s.
            currentSpeed = Mathf.Min(startSpeed + Mathf.Pow(timeSinceStart, 2) * acceleration, maxSpeed);

        }

        private void FixedUpdate()
        {
            if (!hasTarget || !isFollowing)
            {
                // Move forward the current initial direction
                rb.AddForce(initialDirection * currentSpeed * rb.mass);
                // The force above is scaled by mass, so the acceleration equals currentSpeed for
                // any mass; this clamp caps the actual velocity at maxSpeed.
                rb.linearVelocity = Vector2.ClampMagnitude(rb.linearVelocity, maxSpeed);
                return;
            }

            // If the locked target has been destroyed, no force is applied and the missile keeps
            // its current velocity.
            if (target != null)
            {
                Vector2 directionToTarget = (target.position - transform.position).normalized;
                float angleToTarget = Mathf.Atan2(directionToTarget.y, directionToTarget.x) * Mathf.Rad2Deg;

                // Atan2 measures from +X while the missile points along its local up, hence the
                // 90° offset. A target straight above gives 90 - 90 = 0.
                transform.rotation = Quaternion.Euler(new Vector3(0, 0, angleToTarget - 90));

                rb.AddForce(directionToTarget * currentSpeed * rb.mass);
                rb.linearVelocity = Vector2.ClampMagnitude(rb.linearVelocity, maxSpeed);
            }
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            // Ensure that the player target is only assigned once per missile/greandre
            if (hasTarget == false && collision.tag == "Player" && isFollowing == true)
            {
                target = collision.transform;
                hasTarget = true;
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // The shield returns altered explosion data, which is used for this blast. The later
            // Explode call in this method then returns early through hasExploded.
            if (collision.collider.CompareTag("ArcShield"))
            {
                ArcShield arcShield = collision.collider.GetComponent<ArcShield>();
                explosionData = arcShield.DampenExplosion(explosionData);

                Explode();
            }

            // Do not explode self
            if (collision.collider.tag != "Explosion")
                Explode();
        }

        public override void TriggerExplosion()
        {
            Explode();
        }

        private void Explode()
        {
            // Stops the several paths into Explode, such as a shield hit followed by the general
            // collision check, from spawning more than one explosion.
            if (hasExploded) return;
            hasExploded = true;

            GameObject explosionGameObject = Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            FindFirstObjectByType<AudioManager>().
                PlayEffect("Explosion", explosionGameObject, true);
            explosionGameObject.SetActive(true);


            Explosion explosionScript = explosionGameObject.GetComponent<Explosion>();
            // shooterActorId is inherited from SpecialWeapon and is copied so that the explosion
            // carries the shooter's id.
            explosionScript.shooterActorId = shooterActorId;

            explosionScript.Explode(explosionData);

            Destroy(gameObject);
        }
    }
}
