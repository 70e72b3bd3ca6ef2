/*
 * A cannon shot. ResetState finds the owner by matching playerIndex to shooterActorId and pushes
 * the owner backwards along the shot's up axis. It also launches the ball forward with
 * cannonBallForce. The first collision with anything not tagged Explosion spawns one Explosion and
 * destroys the shot; an ArcShield hit halves the blast first.
 */
using OverThrust.Local.Player;
using OverThrust.Local.Utilities;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    public class CannonWeapon : SpecialWeapon
    {
        [SerializeField]
        private float kickbackForce;
        private bool hasExploded = false;
        [SerializeField]
        private ExplosionData explosionData;
        [SerializeField]
        private GameObject explosionPrefab;
        private Rigidbody2D playerRb2D;
        [SerializeField]
        private Rigidbody2D cannonBallRb2D;
        [SerializeField]
        private MovementLogic playerMovementLogic;
        [SerializeField]
        private float cannonBallForce;

        /// <summary>
        /// Both impulses use transform.up at the moment of this call, so the shot's rotation has to
        /// be set before ResetState runs.
        /// </summary>
        public override void ResetState()
        {
            hasExploded = false;

            foreach (var p in FindObjectsByType<PlayerLogic>(FindObjectsSortMode.None))
            {
                if (p.playerIndex == shooterActorId)
                {
                    playerMovementLogic = p.GetComponent<MovementLogic>();
                    playerRb2D = p.GetComponent<Rigidbody2D>();
                    break;
                }
            }

            // The recoil scales with the owner's weightFactor but the launch doesn't: a
            // weightFactor of 2 doubles the kickback while the ball leaves at the same speed.
            playerRb2D.AddForce(-this.transform.up * kickbackForce * playerMovementLogic.weightFactor, ForceMode2D.Impulse);
            cannonBallRb2D.AddForce(this.transform.up * cannonBallForce, ForceMode2D.Impulse);
        }
        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (collision.collider.CompareTag("ArcShield"))
            {
                ArcShield arcShield = collision.collider.GetComponent<ArcShield>();
                explosionData = arcShield.DampenExplosion(explosionData);
                Explode();
            }
            // For an ArcShield this runs a second Explode, which returns early, so only the
            // dampened blast appears.
            if (collision.collider.tag != "Explosion")
            {
                Explode();
            }
        }


        /// <summary>
        /// hasExploded blocks repeat calls, since Destroy only takes effect at the end of the frame
        /// and further collisions can still arrive.
        /// </summary>
        private void Explode() 
        {
            if (hasExploded) return;
            hasExploded = true;


            GameObject explosionGameObject = Instantiate(explosionPrefab, this.transform.position, Quaternion.identity);
            explosionGameObject.SetActive(true);
            FindFirstObjectByType<AudioManager>().PlayEffect("Explosion", explosionGameObject, true, new Vector3());
            Explosion explosion = explosionGameObject.GetComponent<Explosion>();
            explosion.shooterActorId = this.shooterActorId;
            explosion.Explode(explosionData);
            Destroy(this.gameObject);
        }
    }
}
