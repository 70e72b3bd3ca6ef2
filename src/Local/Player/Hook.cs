using System.Collections.Generic;
using OverThrust.Local.Player;
using UnityEngine;

namespace OverThrust.Local.Player
{
    /// <summary>
    /// Grappling hook fired by a pilot. It flies along its up axis, laying a chain of hinge-jointed
    /// nodes behind it, and turns static on first contact, after which the pilot is hinged into the
    /// chain and can climb.
    /// </summary>
    public class Hook : MonoBehaviour
    {
        [SerializeField] private float speed = 10f;
        [HideInInspector] public Vector2 targetPosition;
        private Transform target;
        private Rigidbody2D rb;
        [HideInInspector] public int playerIndex;
        private Transform player;
        private bool isMoving = true;
        /// <summary>
        /// Line vertices: hook plus trailing end to start with, then one for each node created and
        /// one for the weight node.
        /// </summary>
        private int vertexCount = 2;
        [SerializeField] private float nodeDistance = 0.5f;
        [SerializeField] private GameObject nodePrefab, weightNodePrefab;
        [SerializeField] private List<GameObject> nodes = new List<GameObject>();
        private List<GameObject> climbingNodes = new List<GameObject>(); // New list for climbing nodes
        private GameObject lastNode;
        private LineRenderer lr;
        private int nodeCount;
        private GameObject weightNode;
        public bool isConnected;
        private bool isSet;

        // Start is called once before the first execution of Update after the MonoBehaviour is created
        private void Start()
        {
            rb = GetComponent<Rigidbody2D>();
            lr = GetComponent<LineRenderer>();
            lastNode = gameObject;
            nodes.Add(gameObject);

            // Finds the owning pilot by playerIndex, so playerIndex has to be set before Start
            // runs; if no pilot matches, player stays null and the rope code that follows fails.
            var players = GameObject.FindGameObjectsWithTag("Pilot");
            foreach (var p in players)
            {
                if (p.GetComponent<PilotControlLogic>().playerIndex == playerIndex)
                {
                    player = p.transform;
                }
            }
        }

        public void Climb(float climbSpeed)
        {
            if (!isConnected || player == null || climbingNodes.Count < 2)
            {
                return; // Ensure there are enough nodes to climb
            }

            // Find the index of the player's node in the climbing nodes
            int playerNodeIndex = climbingNodes.IndexOf(player.gameObject);

            // Calculate the direction to climb (move towards surface or toward pilot)
            int targetNodeIndex = playerNodeIndex;

            // Positive speed moves one slot toward index 0, the first node laid, which sits
            // nearest the hook; negative speed moves toward the weight node at the end.
            if (climbSpeed > 0)
            {
                // Move towards the surface (move one node down in the climbingNodes list)
                targetNodeIndex = Mathf.Max(0, playerNodeIndex - 1);
            }
            else if (climbSpeed < 0)
            {
                // Move towards the pilot (move one node up in the climbingNodes list)
                targetNodeIndex = Mathf.Min(climbingNodes.Count - 1, playerNodeIndex + 1);
            }

            // If climbSpeed is 0, no movement should happen
            if (climbSpeed == 0) return;

            // Get the target node the player should move towards
            GameObject targetNode = climbingNodes[targetNodeIndex];

            // Calculate direction towards the target node
            Vector2 directionToNode = (targetNode.transform.position - player.transform.position).normalized;

            // Check how far the player is from the target node
            float distanceToTargetNode = Vector2.Distance(player.transform.position, targetNode.transform.position);

            // Only move the player along the rope if they aren't already right next to the target node
            float moveDistance = Mathf.Abs(climbSpeed) * Time.deltaTime;

            // Ensure that the player doesn't move more than the allowed distance
            if (distanceToTargetNode > moveDistance)
            {
                // Move towards the target node along the rope direction
                player.transform.position += (Vector3)(directionToNode * moveDistance);
            }
            else
            {
                // Directly snap the player to the target node if they are close enough
                player.transform.position = targetNode.transform.position;

                // Update the climbing nodes to maintain proper joint connections
                if (playerNodeIndex != targetNodeIndex)
                {
                    // Swap the player's node and the target node in the climbing nodes list
                    climbingNodes[playerNodeIndex] = targetNode;
                    // The pilot takes the target node's slot in the list, and then every joint
                    // gets rewired in list order so the chain stays continuous through the pilot.
                    climbingNodes[targetNodeIndex] = player.gameObject;

                    // Update the joints to reflect the new node positions
                    for (int i = 0; i < climbingNodes.Count - 1; i++)
                    {
                        HingeJoint2D joint = climbingNodes[i].GetComponent<HingeJoint2D>();
                        if (joint != null)
                        {
                            joint.connectedBody = climbingNodes[i + 1].GetComponent<Rigidbody2D>();
                        }
                    }
                }
            }
        }

        private void FixedUpdate()
        {
            MoveTowardsTarget();
        }

        void MoveTowardsTarget()
        {
            if (target != null)
            {
                targetPosition = target.position;
            }

            if (isMoving)
            {
                // Moves by transform, not by velocity, at speed units per physics step until a
                // collision stops it.
                transform.position += (transform.up * speed) * Time.fixedDeltaTime;
                CreateNode();
            } else if (!isSet)
            {
                isSet = true;
                // Made static once, after the hit, so the hook acts as a fixed anchor for the
                // rope.
                rb.bodyType = RigidbodyType2D.Static;
            }

            RenderLine();
        }

        private void RenderLine()
        {
            // vertexCount has to equal nodes.Count + 1 while flying and nodes.Count + 2 once set,
            // or the SetPosition calls below go out of range.
            lr.positionCount = vertexCount;

            int i;
            for (i = 0; i < nodes.Count; i++)
            {
                lr.SetPosition(i, nodes[i].transform.position);
            }

            if (isSet)
            {
                // The pilot hangs between the last node and the weight node.
                lr.SetPosition(i, player.transform.position);
                lr.SetPosition(i + 1, weightNode.transform.position);
            }
            else
            {
                // Always update the position of the last vertex to the player’s position
                lr.SetPosition(i, player.transform.position);
            }
        }

        // Create a node when the rope is shooting out of the player, these nodes represent the flexibility of the rope
        private void CreateNode()
        {
            // Calculates the distance between the player and the last node
            if (Vector2.Distance(player.transform.position, lastNode.transform.position) >= nodeDistance)
            {
                // Places the new node one node distance from the last node, in the direction of the player
                Vector2 direction = (player.transform.position - lastNode.transform.position);
                // Example: with nodeDistance 0.5, a pilot 1.3 away puts the node 0.5 from the last
                // node toward the pilot; the next ones follow on later steps as the gap grows.
                direction.Normalize();
                direction *= nodeDistance;
                direction += (Vector2)lastNode.transform.position;

                // Creates a node object 
                GameObject node = Instantiate(nodePrefab, direction, Quaternion.identity);
                node.transform.SetParent(transform);
                node.name = "node: " + nodeCount;
                // Every node is hinged to the one before it, so nodePrefab must carry both
                // HingeJoint2D and Rigidbody2D.
                lastNode.GetComponent<HingeJoint2D>().connectedBody = node.GetComponent<Rigidbody2D>();
                lastNode = node;
                nodes.Add(lastNode);
                climbingNodes.Add(lastNode);

                vertexCount++;
                nodeCount++;
            }
        }

        // Once the rope is attached to an object add an extra Hingejoint that handles the physics between the rope and the player
        private void ConnectPlayerToRope()
        {
            // Define the start and end positions for the rope
            Vector2 playerPosition = new Vector2(player.transform.position.x, player.transform.position.y);

            // The pilot gets its own hinge joint, which links it to the weight node hanging
            // beneath it.
            var playerJoint = player.gameObject.AddComponent<HingeJoint2D>();
            // Instantiate a weight node at the player's position to represent the rope
            weightNode = Instantiate(weightNodePrefab, playerPosition, Quaternion.identity);
            weightNode.transform.SetParent(transform);
            weightNode.name = "WeightNode";

            // Connect the last rope node to the player, and the player to the weight node, using Hinge Joints
            lastNode.GetComponent<HingeJoint2D>().connectedBody = playerJoint.GetComponent<Rigidbody2D>();
            climbingNodes.Add(playerJoint.gameObject);

            playerJoint.connectedBody = weightNode.GetComponent<Rigidbody2D>();
            climbingNodes.Add(weightNode);

            // Update the line renderer vertex count to include the new weight node
            vertexCount++;
        }

        void OnCollisionEnter2D(Collision2D collision)
        {
            // Passes through its own pilot and any other; any other contact stops the hook.
            if (collision.collider.CompareTag("Pilot")) return;
            isMoving = false;
            targetPosition = transform.position;

            if (collision.collider.CompareTag("Player"))
            {
                target = collision.transform;
                targetPosition = target.position;
            }

            // Attaches the pilot only once, even if the hook collides again.
            if (!isConnected)
            {
                isConnected = true;
                ConnectPlayerToRope();
            }
        }
    }
}
