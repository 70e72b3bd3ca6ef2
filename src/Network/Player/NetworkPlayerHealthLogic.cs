/*
 * Tracks a ship's networked health, applies crash and weapon damage on the instance with input
 * authority, and colours a HUD meter from the health ratio. Damage RPCs reach every instance, but
 * only the owner subtracts health and remembers a recent shooter. At 0 or below, the owner marks
 * the ship dead and asks the game controller to respawn it with the kill credited. New values go
 * to all instances through RPC_UpdateHealth, which redraws their meters, while the owner also
 * redraws every frame.
 */
using System.Collections;
using OverThrust.Global;
using OverThrust.Network.Managers;
using UnityEngine;
using Fusion;
using UnityEngine.UI;

namespace OverThrust.Network.Player
{
    public class NetworkPlayerHealthLogic : NetworkBehaviour
    {
        [Header("General settings")]
        NetworkGameController gameHandler;

        [Header("HUD settings")]
        [SerializeField] Image healthMeter;

        [Header("Health settings")]
        public float maxHealth;
        /// <summary>
        /// Summed contact impulse a collision must exceed before it deals damage.
        /// </summary>
        [SerializeField] float impulseTreshold = 4;
        [TooltipAttribute("This affects how resistant to collision damage the ship is")]
        public float hullStrength = 1;
        [TooltipAttribute("This affects how resistant to weapon damage the ship is")]
        public float shieldStrength = 1;
        [Networked] [DrawIf("IsEditorWritable", true)]
        public bool isAlive { get; set; }
        [Networked] [DrawIf("IsEditorWritable", true)]
        public float health { get; set; }

        /// <summary>
        /// Shooter of the latest weapon hit, kept for 0.25 seconds so a crash right after a hit
        /// still credits that shooter with the kill.
        /// </summary>
        int? lastAttackerActorId = null;
        Coroutine resetAttackerCoroutine;

        void Start()
        {
            if (Object.HasInputAuthority)
            {
                // Looked up only here, so the death paths that use it work only on the owner.
                gameHandler = FindFirstObjectByType<NetworkGameController>();
                isAlive = true;
                health = maxHealth;
                // The owner sets up the starting state; other instances draw their meter with the
                // value they currently hold.
                UpdatePlayerHealthProperty(health);
            }
            else
            {
                HealthMeter();
            }
        }

        /// <summary>
        /// Restores full health and life without sending an RPC or redrawing the meter.
        /// </summary>
        public void ResetState()
        {
            isAlive = true;
            health = maxHealth;
        }

        void Update()
        {
            if (Object.HasInputAuthority)
            {
                HealthMeter();
            }
        }

        void HealthMeter()
        {
            // The colour runs in three bands over the health ratio; Color.Lerp clamps its factor,
            // so health below 0 stays black.
            healthMeter.fillAmount = health / maxHealth;

            if (health > maxHealth / 2)
            {
                // With maxHealth 100 and health 75 this gives 0.5, halfway from yellow to green.
                float greenPercentage = (health - maxHealth / 2) / (maxHealth / 2);
                healthMeter.color = Color.Lerp(Color.yellow, Color.green, greenPercentage);
            }
            else if (health > (maxHealth / 10))
            {
                // Maps 10% to 50% of maxHealth onto 0 to 1: health 30 of 100 gives 0.5, halfway
                // from red to yellow.
                float yellowPercentage = (health - (maxHealth / 10)) / ((maxHealth / 2) - (maxHealth / 10));
                healthMeter.color = Color.Lerp(Color.red, Color.yellow, yellowPercentage);
            }
            else
            {
                // Below 10% the colour runs from red toward black as health reaches 0.
                float redPercentage = health / (maxHealth / 10); // Calculate blend percentage
                healthMeter.color = Color.Lerp(Color.black, Color.red, redPercentage);
            }
            
            
        }

        public void UpdatePlayerHealthProperty(float currentHealth)
        {
            health = currentHealth;
        }

        void OnCollisionEnter2D(Collision2D collision)
        {
            if (!Object.HasInputAuthority)
                return;

            float totalImpulse = 0;

            // A hit with several contact points counts their impulses together: impulses of 3 and
            // 2.5 sum to 5.5, which passes the default threshold of 4 and deals 5.5 times
            // hullStrength.
            foreach (UnityEngine.ContactPoint2D contact in collision.contacts)
            {
                totalImpulse += contact.normalImpulse;
            }

            if (totalImpulse > impulseTreshold && collision.collider.tag != "SoftCollider")
            {
                RPC_TakeDamage(totalImpulse);
            }
        }

        IEnumerator ResetAttacker(float delay)
        {
            yield return new WaitForSeconds(delay);
            lastAttackerActorId = null;
        }

        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        public void RPC_TakeDamage(float damageAmount)
        {
            // isAlive keeps later hits from triggering a second death and respawn before the ship
            // is reset.
            if (Object.HasInputAuthority && isAlive)
            {
                FindFirstObjectByType<AudioManager>().PlayEffect("Crash", gameObject);
                health -= damageAmount * hullStrength;
                RPC_UpdateHealth(health);
                UpdatePlayerHealthProperty(health);
                if (health <= 0)
                {
                    FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", gameObject, true);
                    isAlive = false;
                    // Passes the shooter remembered from a recent weapon hit, or null for a plain
                    // crash, then clears it so it cannot carry into the next life.
                    gameHandler.RespawnPlayer(this, lastAttackerActorId);
                    lastAttackerActorId = null;
                }
            }
        }

        // Sent by the shooter's machine (blasts, shields), so any machine may send it; only the
        // owner applies it.
        [Rpc(RpcSources.All, RpcTargets.All)]
        public void RPC_TakeDamageWithShooter(float damageAmount, int shooterActorId)
        {
            if (Object.HasInputAuthority && isAlive)
            {
                FindFirstObjectByType<AudioManager>().PlayEffect("GotHit", gameObject);
                // shieldStrength scales weapon damage the way hullStrength scales crash damage.
                health -= damageAmount * shieldStrength;
                RPC_UpdateHealth(health);
                UpdatePlayerHealthProperty(health);
                lastAttackerActorId = shooterActorId;
                // A newer hit restarts the timer, so an older hit's timer cannot clear this shooter.
                if (resetAttackerCoroutine != null)
                    StopCoroutine(resetAttackerCoroutine);
                resetAttackerCoroutine = StartCoroutine(ResetAttacker(0.25f));
                if (health <= 0)
                {
                    FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", gameObject, true);
                    isAlive = false;
                    gameHandler.RespawnPlayer(this, shooterActorId);
                }
            }
        }

        /// <summary>
        /// Caps at maxHealth: healing 30 at health 90 of 100 leaves 100.
        /// </summary>
        public void Heal(float amount)
        {
            health += amount;
            health = Mathf.Min(health, maxHealth);
            RPC_UpdateHealth(health);
        }

        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        public void RPC_UpdateHealth(float newHealth)
        {
            health = newHealth;
            HealthMeter();
        }
    }
}
