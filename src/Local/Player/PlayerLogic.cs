/*
 * Places a ship at a random spawn point and leaves its body still, upright and dynamic, with its
 * MovementLogic inputs at zero. This state is set on Start and again through ResetState. The two
 * HUD canvases are held level while the ship rotates.
 */
using OverThrust.Local.Utilities;
using UnityEngine;
using OverThrust.Local.Managers;
using TMPro;

namespace OverThrust.Local.Player
{
    public class PlayerLogic : MonoBehaviour
    {
        [Header("Ship name settings")]
        public string shipName;

        [TextArea] public string description;

        private WeaponsLogic specialWeapon;
        private Unity.Cinemachine.CinemachineCamera playerCamera;
        public int playerIndex;

        public int originalIndex;

        [SerializeField] private Canvas generalHud;
        [SerializeField] private Canvas weaponsHud;

        [SerializeField] public TMP_Text playerNameText;

        private PlayerHealthLogic healthLogic;
        private MovementLogic movementLogic;
        private Rigidbody2D rb2d;
        private GameController gameController;

        void Awake()
        {
            // Done in Awake, so the position is set before any Start runs.
            Vector3 randomPosition = Utils.GetRandomSpawnPosition();
            transform.position = randomPosition;
            gameController = FindFirstObjectByType<GameController>();
        }

        void Start()
        {
            rb2d = GetComponent<Rigidbody2D>();
            movementLogic = GetComponent<MovementLogic>();
            rb2d.gravityScale = 1f;
            rb2d.linearVelocity = Vector2.zero;
            rb2d.angularVelocity = 0f;
            rb2d.rotation = 0f;
            rb2d.bodyType = RigidbodyType2D.Dynamic;
            movementLogic.turn = 0f;
            movementLogic.thrust = 0f;
            transform.rotation = Quaternion.identity;
        }

        public void ResetState()
        {
            // Fetches components again, so it works even if called before Start has cached them.
            rb2d = GetComponent<Rigidbody2D>();
            movementLogic = GetComponent<MovementLogic>();
            rb2d.gravityScale = 1f;
            rb2d.linearVelocity = Vector2.zero;
            rb2d.angularVelocity = 0f;
            rb2d.rotation = 0f;
            rb2d.bodyType = RigidbodyType2D.Dynamic;
            movementLogic.turn = 0f;
            movementLogic.thrust = 0f;
            transform.rotation = Quaternion.identity;
        }

        void FixedUpdate()
        {
            // Forces a zero world rotation after each physics step, keeping the HUD level as the
            // body turns.
            generalHud.transform.rotation = Quaternion.identity;
            weaponsHud.transform.rotation = Quaternion.identity;
        }

        void LateUpdate()
        {
            // Repeated after all Update calls, so rotation applied during the frame cannot tilt
            // the HUD when it renders.
            generalHud.transform.rotation = Quaternion.identity;
            weaponsHud.transform.rotation = Quaternion.identity;
        }
    }
}
