/*
 * Tracks a ship's health, turns collisions and weapon hits into damage, and draws the result on a
 * HUD meter. Collisions add up their contact impulses and go through TakeDamage, while weapon hits
 * go through TakeDamageWithShooter, which remembers the shooter for 0.25 seconds. Both paths scale
 * the damage, refresh the meter through UpdateHealth, and call HandleDeath once health reaches
 * zero. HandleDeath either destroys the object or asks GameController to respawn it. isAlive
 * blocks further damage until Start or ResetState sets it true again.
 */
using OverThrust.Local.Managers;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace OverThrust.Local.Player
{
    public class PlayerHealthLogic : MonoBehaviour
    {
        [Header("General settings")]
        private GameController gameController;

        [Header("HUD settings")]
        [SerializeField] private Image healthMeter;

        [Header("Health settings")]
        public float maxHealth;

        [HideInInspector] public float health = 0f;
        [SerializeField] private float impulseTreshold = 4f;

        [Tooltip("This affects how resistant to collision damage the ship is")] public float hullStrength = 1;
        [Tooltip("This affects how resistant to weapon damage the ship is")] public float shieldStrength = 1;

        [HideInInspector] public bool isAlive = true;

        private int? lastAttackerActorId = null;
        private Coroutine resetAttackerCoroutine;

        public int playerIndex;

        void Start()
        {
            gameController = FindFirstObjectByType<GameController>();
            isAlive = true;
            health = maxHealth;
            // Reads the index from PlayerLogic, or from PilotControlLogic when the first lookup
            // yields null.
            playerIndex = GetComponent<PlayerLogic>()?.playerIndex ?? GetComponent<PilotControlLogic>().playerIndex;
        }

        public void ResetState()
        {
            isAlive = true;
            health = maxHealth;
            playerIndex = GetComponent<PlayerLogic>().playerIndex;
        }

        void Update()
        {
            HealthMeter();
        }

        /// <summary>
        /// Three color bands: above half, the meter blends yellow to green; from a tenth to half,
        /// red to yellow; below a tenth, black to red. With maxHealth 100 and health 75, t is
        /// (75-50)/50 = 0.5, halfway from yellow to green. With health 30, t is (30-10)/(50-10) =
        /// 0.5, halfway from red to yellow.
        /// </summary>
        private void HealthMeter()
        {
            healthMeter.fillAmount = health / maxHealth;
            if (health > maxHealth / 2)
            {
                float t = (health - maxHealth / 2) / (maxHealth / 2);
                healthMeter.color = Color.Lerp(Color.yellow, Color.green, t);
            }
            else if (health > maxHealth / 10)
            {
                float t = (health - maxHealth / 10) / (maxHealth / 2 - maxHealth / 10);
                healthMeter.color = Color.Lerp(Color.red, Color.yellow, t);
            }
            else
            {
                float t = health / (maxHealth / 10);
                // Below a tenth the meter shifts from red toward black as health falls; at 0 or
                // below t is 0 and the color is black.
                healthMeter.color = Color.Lerp(Color.black, Color.red, t);
            }
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            float totalImpulse = 0f;
            // Impulses from all contacts are summed. Two contacts of 2.5 give 5, which passes the
            // default threshold of 4, and with hullStrength 1 they remove 5 health.
            foreach (ContactPoint2D contact in collision.contacts)
            {
                totalImpulse += contact.normalImpulse;
            }
            // Hits against objects tagged SoftCollider never deal damage, however hard they are.
            if (totalImpulse > impulseTreshold && collision.collider.tag != "SoftCollider")
            {
                TakeDamage(totalImpulse);
            }
        }

        /// <summary>
        /// Clears the remembered shooter after the delay, so later crash deaths go uncredited.
        /// </summary>
        private IEnumerator ResetAttacker(float delay)
        {
            yield return new WaitForSeconds(delay);
            lastAttackerActorId = null;
        }

        /// <summary>
        /// Crash damage is scaled by hullStrength. Passing lastAttackerActorId means a crash within
        /// 0.25 s of a weapon hit credits that shooter.
        /// </summary>
        public void TakeDamage(float damageAmount)
        {
            if (isAlive)
            {
                Object.FindFirstObjectByType<AudioManager>().PlayEffect("Crash", this.gameObject);
                health -= damageAmount * hullStrength;
                UpdateHealth(health);

                if (health <= 0)
                {
                    HandleDeath(lastAttackerActorId);
                }
            }
        }

        /// <summary>
        /// Weapon damage is scaled by shieldStrength instead of hullStrength.
        /// </summary>
        public void TakeDamageWithShooter(float damageAmount, int shooterActorId)
        {
            if (isAlive)
            {
                Object.FindFirstObjectByType<AudioManager>().PlayEffect("GotHit", this.gameObject);
                health -= damageAmount * shieldStrength;
                UpdateHealth(health);
                lastAttackerActorId = shooterActorId;
                // Keeps the shooter only briefly, so a later crash is not credited to them; each
                // hit restarts the timer, so an earlier hit's timer cannot clear a newer shooter.
                if (resetAttackerCoroutine != null) StopCoroutine(resetAttackerCoroutine);
                resetAttackerCoroutine = StartCoroutine(ResetAttacker(0.25f));
                if (health <= 0)
                {
                    HandleDeath(shooterActorId);
                }
            }
        }

        /// <summary>
        /// shooterActorId is null when no shooter is credited, and is passed as is to
        /// RespawnPlayer.
        /// </summary>
        private void HandleDeath(int? shooterActorId)
        {
            Object.FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", this.gameObject, isStatic: true);
            WeaponsLogic weaponsLogic = GetComponent<WeaponsLogic>();
            // With a WeaponsLogic whose boardCollider is active, the ship is destroyed and does
            // not respawn.
            if (weaponsLogic != null && weaponsLogic.boardCollider.activeSelf)
            {
                // Cleared so further hits this frame cannot run the death again.
                isAlive = false;
                Object.Destroy(gameObject);
            }
            else
            {
                isAlive = false;
                // Tells GameController whether the dying object is a pilot, judged by whether it
                // has a PilotControlLogic.
                bool isPilot = GetComponent<PilotControlLogic>() != null;
                gameController.RespawnPlayer(this, shooterActorId, isPilot);
                // Keeps the next life from inheriting credit for this one.
                lastAttackerActorId = null;
            }
        }

        /// <summary>
        /// Health is capped at maxHealth, so overhealing is discarded.
        /// </summary>
        public void Heal(float amount)
        {
            health += amount;
            health = Mathf.Min(health, maxHealth);
            UpdateHealth(health);
        }

        /// <summary>
        /// Redraws the meter at once instead of waiting for the next Update.
        /// </summary>
        public void UpdateHealth(float newHealth)
        {
            health = newHealth;
            HealthMeter();
        }
    }
}
