/*
 * Spawns ballCount BallShieldBall objects one at a time, growing each from zero to ballScale.
 * While the shield is held, it spins them in a circle of the given radius around a spawn point on
 * the owner. ResetState finds the owner's WeaponsLogic, replaces the ball list, restarts the
 * spawning coroutine and picks the spawn point that Update and FixedUpdate follow. EndConstant
 * stops the orbit, unfreezes each surviving ball and sends it off along the tangent of its circle
 * through FlyAway, then destroys the shield. The balls are not parented to it, so they stay in the
 * scene.
 */
using OverThrust.Local.Player;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Local.Weapons
{
    public class BallShield : SpecialWeapon
    {
        private WeaponsLogic player;
        private Transform shieldPosition;
        [SerializeField]
        private float radius;
        [SerializeField]
        private float speed;
        [SerializeField]
        private float timeBetweenBallInit;

        [SerializeField]
        private float flyAwayForce;
        [SerializeField]
        private Vector3 ballScale;
        [SerializeField]
        private GameObject ballPrefab;

        [SerializeField]
        private int ballCount;
        /// <summary>
        /// Balls are kept in spawn order. The orbit spacing is recomputed from Count each physics
        /// step, so the ring spaces itself out again as each new ball is added.
        /// </summary>
        private List<GameObject> balls = new List<GameObject>();
        private bool isHolding;

        private Coroutine ballCoroutine;

        public override void ResetState()
        {
            isHolding = true;
            foreach (var p in FindObjectsByType<PlayerLogic>(FindObjectsSortMode.None))
            {
                if (p.playerIndex == shooterActorId)
                {
                    player = p.GetComponent<WeaponsLogic>();
                    break;
                }
            }

            // A new list is made, so balls from an earlier reset are no longer orbited or released
            // by this shield.
            balls = new List<GameObject>();

            // Stops a spawn loop left running from an earlier reset, so that two loops never add
            // balls at the same time.
            if (ballCoroutine != null)
            {
                 StopCoroutine(ballCoroutine);
            }
            shieldPosition = player.DetermineSpawnPoint(spawnPointType);

            ballCoroutine = StartCoroutine(InitializeBalls());
        }
        /// <summary>
        /// For each ball, it spawns the ball at the shield and resets it, hands it the owner id,
        /// and grows its scale linearly over timeBetweenBallInit. It then freezes the rigidbody so
        /// only the orbit code moves the ball, and waits the same time again. With 4 balls and 0.5
        /// s, the last ball is full size after about 3.5 s. A zero interval skips the growth loop
        /// and sets full scale at once.
        /// </summary>
        IEnumerator InitializeBalls()
        {
            for (int i = 0; i < ballCount; i++)
            {
                GameObject ball = Instantiate(ballPrefab, this.transform.position, Quaternion.identity);
                ball.GetComponent<BallShieldBall>().ResetState();
                ball.GetComponent<BallShieldBall>().shooterActorId = this.shooterActorId;
                Debug.Log(ball.GetComponent<BallShieldBall>().shooterActorId);
                balls.Add(ball);

                ball.transform.localScale = Vector3.zero;
                float timer = 0f;
                while (timer < timeBetweenBallInit)
                {
                    ball.transform.localScale = Vector3.Lerp(Vector3.zero, ballScale, timer / timeBetweenBallInit);
                    timer += Time.deltaTime;
                    yield return null;
                }

                ball.transform.localScale = ballScale;
                ball.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.FreezeAll;

                yield return new WaitForSeconds(timeBetweenBallInit);
            }
        }

        private void Update()
        {
            this.transform.position = shieldPosition.position;
        }

        private void FixedUpdate()
        {
            if (isHolding)
            {
                // With no balls yet, 360/0 is float infinity, but the loop below doesn't run.
                float angleOffset = 360f / balls.Count;

                for (int i = 0; i < balls.Count; i++)
                {
                    // Angles are in degrees, so speed is degrees per second. Three balls at speed
                    // 90 sit 120 degrees apart and take 4 s for a full turn.
                    float angle = (Time.time * speed) + (angleOffset * i);
                    Vector3 newPosition = new Vector3(
                        shieldPosition.position.x + radius * Mathf.Cos(angle * Mathf.Deg2Rad),
                        shieldPosition.position.y + radius * Mathf.Sin(angle * Mathf.Deg2Rad),
                        shieldPosition.position.z
                    );

                    balls[i].transform.position = newPosition;
                }
            }
        }
        public override void EndConstant()
        {
            base.EndConstant();
            isHolding = false;

            // Converting degrees per second to radians per second makes angularVelocity × radius
            // in FlyAway equal the orbit's linear speed: speed 180 and radius 2 give about 6.28
            // units per second.
            float angularVelocity = speed * Mathf.Deg2Rad;

            foreach (var ball in balls)
            {
                // Unity's null check skips balls that have already been destroyed.
                if (ball != null)
                {
                    ball.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
                    BallShieldBall ballComponent = ball.GetComponent<BallShieldBall>();
                    if (ballComponent != null)
                    {
                        ballComponent.isConnected = false;

                        // Calculate the direction from the parent to the ball
                        Vector2 direction = (ball.transform.position - shieldPosition.position).normalized;
                        ballComponent.FlyAway(direction, angularVelocity, radius);
                    }
                }
            }

            // Destroying the shield also ends InitializeBalls, so no more balls appear after
            // release.
            Destroy(this.gameObject);
        }
    }
}
