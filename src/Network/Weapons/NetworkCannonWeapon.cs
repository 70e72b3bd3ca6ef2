/*
 * Fires a cannon ball from the owner's ship and explodes it on impact. ResetState finds the owning
 * player by shooterActorId, pushes that player backward scaled by the player's weightFactor and
 * launches the ball forward, so shooterActorId must be set before it runs. Any contact other than
 * one tagged Explosion spawns a single explosion, halved first against an arc shield, and despawns
 * the weapon.
 */
using UnityEngine;
using OverThrust.Network.Utilities;
using Fusion;
using OverThrust.Network.Player;

namespace OverThrust.Network.Weapons
{
    public class NetworkCannonWeapon : NetworkSpecialWeapon
    {
        private bool hasExploded;
        [SerializeField] private ExplosionData explosionData;
        [SerializeField] private GameObject explosionPrefab;
        Rigidbody2D playerRb2D;
        [SerializeField] private float kickbackForce;
        [SerializeField] private Rigidbody2D cannonBallRb2D;
        /// <summary>
        /// Replaced in ResetState by the matching player's component once a match is found.
        /// </summary>
        [SerializeField] private NetworkMovementLogic playerMovementLogic;
        [SerializeField] private float cannonBallForce;
        public override void ResetState()
        {
            if (!HasInputAuthority) return;

            hasExploded = false;

            NetworkObject[] objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
            foreach (var obj in objects)
            {
                if (obj.InputAuthority.PlayerId == shooterActorId && obj.CompareTag("Player"))
                {
                    playerMovementLogic = obj.GetComponent<NetworkMovementLogic>();
                    playerRb2D = obj.GetComponent<Rigidbody2D>();
                    break;
                }
            }

            // Kickback goes opposite the cannon's up direction and is scaled by weightFactor, so a
            // factor of 0.5 halves the push.
            playerRb2D.AddForce((-transform.up * kickbackForce * playerMovementLogic.weightFactor), ForceMode2D.Impulse);
            cannonBallRb2D.AddForce((transform.up * cannonBallForce), ForceMode2D.Impulse);
        }
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (!HasInputAuthority) return;
            if (collision.collider.CompareTag("ArcShield"))
            {
                NetworkArcShield shield = collision.collider.GetComponent<NetworkArcShield>();
                explosionData = shield.DampenExplosion(explosionData);
                // The second Explode call below then returns early because hasExploded is already
                // set.
                Explode();
            }

            if (collision.collider.tag != "Explosion") Explode();
        }
        private void Explode()
        {
            if (!HasInputAuthority) return;

            if (hasExploded) return;
            hasExploded = true;

            NetworkObject networkExplosion = Runner.Spawn(
                explosionPrefab,
                transform.position,
                Quaternion.identity,
                inputAuthority: Object.InputAuthority
                );

            networkExplosion.gameObject.SetActive(true);
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", networkExplosion.gameObject, false);

            NetworkExplosion explosion = networkExplosion.GetComponent<NetworkExplosion>();
            explosion.shooterActorId = shooterActorId;

            explosion.Explode(explosionData);

            Runner.Despawn(Object);
        }
    }
}
