/*
 * Spawns a ring of networked balls that orbit a spawn point on the owner's ship and flings them
 * off along their orbit when the weapon ends. ResetState finds the owning player, clears the ball
 * list and restarts the spawning coroutine. That coroutine adds one ball at a time, grows each one
 * in, then locks its rigidbody so physics does not move it. While isHolding is true, FixedUpdate
 * places every ball on a circle around the spawn point at an angle that advances with time.
 * EndConstant clears isHolding, frees each ball with a tangential velocity and despawns the
 * shield, while the balls live on as separate objects.
 */
using Fusion;
using OverThrust.Network.Player;
using OverThrust.Network.Utilities;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace OverThrust.Network.Weapons
{
    public class NetworkBallShield : NetworkSpecialWeapon
    {
        Transform shieldPosition;
        /// <summary>
        /// Holds every ball spawned since the last ResetState, including one still growing in, so
        /// FixedUpdate spaces it into the ring straight away.
        /// </summary>
        List<GameObject> balls = new List<GameObject>();

        [SerializeField] private float radius;
        [SerializeField] private float speed;
        [SerializeField] private float timeBetweenBallInit;
        [SerializeField] private float flyAwayForce;
        [SerializeField] private Vector3 ballScale;
        [SerializeField] private GameObject ballPrefab;
        [SerializeField] private int ballCount;
        NetworkWeaponsLogic player;

        /// <summary>
        /// While true, FixedUpdate sets the ball positions; EndConstant clears it so the freed
        /// balls move under physics.
        /// </summary>
        private bool isHolding;
        private Coroutine ballCoroutine;

        public override void ResetState()
        {
            if (!HasInputAuthority) return;

            isHolding = true;
            NetworkObject[] objects = FindObjectsByType<NetworkObject>(FindObjectsSortMode.None);
            foreach (var obj in objects)
            {
                if (obj.InputAuthority.PlayerId == shooterActorId && obj.CompareTag("Player"))
                {
                    player = obj.GetComponent<NetworkWeaponsLogic>();
                    break;
                }
            }

            balls = new List<GameObject>();

            // Stops a spawn loop left from an earlier activation so that two loops never add balls
            // to the new list at once.
            if (ballCoroutine != null)
            {
                StopCoroutine(ballCoroutine);
            }

            shieldPosition = player.DetermineSpawnPoint(spawnPointType);

            ballCoroutine = StartCoroutine(InitializeBalls());
        }

        private IEnumerator InitializeBalls()
        {
            for (int i = 0; i < ballCount; i++)
            {
                NetworkObject networkBall = Runner.Spawn(
                        ballPrefab,
                        transform.position,
                        Quaternion.identity,
                        inputAuthority: Object.InputAuthority
                        );

                GameObject ball = networkBall.gameObject;

                ball.SetActive(true);
                // The ball's state is reset before shooterActorId is copied in, so its damage and
                // explosions are credited to this weapon's shooter.
                ball.GetComponent<NetworkBallShieldBall>().ResetState();
                ball.GetComponent<NetworkBallShieldBall>().shooterActorId = shooterActorId;

                balls.Add(ball);

                ball.transform.localScale = Vector3.zero;

                // Each ball grows from zero to ballScale over timeBetweenBallInit, then the loop
                // waits that long again. Example: with 3 balls at 0.5 s, the balls reach full size
                // at 0.5, 1.5 and 2.5 s, and the loop ends at 3.0 s.
                float timer = 0f;
                while (timer < timeBetweenBallInit)
                {
                    ball.transform.localScale = Vector3.Lerp(Vector3.zero, ballScale, timer / timeBetweenBallInit);
                    timer += Time.deltaTime;
                    yield return null;
                }

                ball.transform.localScale = ballScale;

                // Freezing position and rotation keeps the physics engine from pushing the ball
                // while FixedUpdate sets its transform directly.
                ball.GetComponent<Rigidbody2D>().constraints =
                    RigidbodyConstraints2D.FreezePositionX |
                    RigidbodyConstraints2D.FreezePositionY |
                    RigidbodyConstraints2D.FreezeRotation;

                yield return new WaitForSeconds(timeBetweenBallInit);
            }
        }

        private void Update()
        {
            if (!HasInputAuthority) return;
            transform.position = shieldPosition.position;
        }
        private void FixedUpdate()
        {
            if (!HasInputAuthority) return;

            if (isHolding)
            {
                // Spacing is recomputed each step from the current count, so 4 balls sit 90
                // degrees apart. With an empty list the division gives infinity, but the loop body
                // never runs.
                float angleStep = 360f / balls.Count;

                for (int i = 0; i < balls.Count; i++)
                {
                    // The angle is in degrees and grows by speed each second, so a speed of 90
                    // gives a quarter turn per second. The ring turns counterclockwise because x
                    // uses cos and y uses sin.
                    float angle = Time.time * speed + angleStep * i;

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

            if (HasInputAuthority)
            {
                isHolding = false;

                // Converts the orbit rate from degrees to radians per second so that FlyAway can
                // turn it into a linear speed with v = ω·r.
                float angularVelocity = speed * Mathf.Deg2Rad;

                foreach (GameObject ball in balls)
                {
                    if (ball != null)
                    {
                        Rigidbody2D rb = ball.GetComponent<Rigidbody2D>();
                        rb.constraints = RigidbodyConstraints2D.None;

                        NetworkBallShieldBall shieldBall = ball.GetComponent<NetworkBallShieldBall>();

                        if (shieldBall != null)
                        {
                            shieldBall.isConnected = false;

                            // Points from the ring's centre out to the ball; FlyAway turns this a
                            // quarter turn to get the orbit's tangent.
                            Vector2 direction = (ball.transform.position - shieldPosition.position).normalized;
                            shieldBall.FlyAway(direction, angularVelocity, radius);
                        }
                    }
                }

                Runner.Despawn(Object);
            }
        }
    }
}
