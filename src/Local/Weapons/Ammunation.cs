/*
 * A fired round that travels in a straight line at ammoSpeed world units per second. On its first
 * contact that counts, it spawns one explosion carrying the shooter's id and the explosion data,
 * then destroys itself. Collision and trigger contacts both go through one handler. ResetState
 * readies the round for a new shot by clearing its age, its explosion flag and its trail.
 */
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    /// <summary>
    /// Main gun and pistol round: moves itself and explodes on first contact.
    /// </summary>
    public class Ammunation : MonoBehaviour
    {
        [SerializeField] private TrailRenderer trailRenderer;
        [SerializeField] private GameObject explosionPrefab;
        [HideInInspector] public Vector2 ammoSpeed;
        public ExplosionData explosionData;
        private bool hasExploded;
        [HideInInspector] public int shooterActorId;
        [HideInInspector] public TurretType turretType;
        public float speed = 25f;
        private float lifeSpan = 0f;

        public void ResetState()
        {
            lifeSpan = 0f;
            hasExploded = false;

            if (trailRenderer != null) trailRenderer.Clear();
            FindFirstObjectByType<AudioManager>().PlayEffect("ShotAmmo", gameObject, false);
        }
        private void FixedUpdate()
        {
            // lifeSpan is the round's age in seconds; HandleContact compares it with 0.15 to spare
            // the shooter.
            lifeSpan += Time.fixedDeltaTime;

            // Inside FixedUpdate, Time.deltaTime equals the fixed step, so with ammoSpeed (25, 0)
            // and a 0.02 s step the round moves 0.5 units per step.
            transform.position += (new Vector3(ammoSpeed.x, ammoSpeed.y, 0f) * Time.deltaTime);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            HandleContact(collision.collider);
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            HandleContact(collision);
        }
        /// <summary>
        /// Within the first 0.15 seconds, a hit on the shooter's own ship or pilot is ignored for
        /// good, so the round can leave it; an arc shield halves the blast before it is made.
        /// </summary>
        private void HandleContact(Collider2D collider)
        {
            // GetComponentInParent lets a hit on any child collider count as a hit on that ship or
            // pilot.
            PlayerLogic ship = collider.GetComponentInParent<PlayerLogic>();
            PilotControlLogic pilot = collider.GetComponentInParent<PilotControlLogic>();
            if (lifeSpan < 0.15f && ((ship != null && ship.playerIndex == shooterActorId) || (pilot != null && pilot.playerIndex == shooterActorId)))
            {
                Physics2D.IgnoreCollision(collider, GetComponent<Collider2D>());
                return;
            }

            if (collider.CompareTag("ArcShield"))
            {
                explosionData = collider.GetComponent<ArcShield>().DampenExplosion(explosionData);
            }

            Explode();
        }
        private void Explode()
        {
            // Destroy only takes effect after the frame, so without this flag a second contact in
            // the same frame would spawn a second explosion.
            if (hasExploded) return;
            hasExploded = true;

            GameObject explosionGameObject = Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            explosionGameObject.SetActive(true);
            FindFirstObjectByType<AudioManager>().PlayEffect("SmallExplosion", explosionGameObject, false);

            Explosion explosion = explosionGameObject.GetComponent<Explosion>();
            explosion.shooterActorId = shooterActorId;
            explosion.Explode(explosionData);

            Destroy(gameObject);
        }
    }
}
