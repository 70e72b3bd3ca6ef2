/*
 * Turns one player's input into on-foot movement for a 2D pilot on a Rigidbody2D: walking,
 * variable-height jumping, a rope hook for swinging and climbing, pistol fire and boarding ships.
 * Input callbacks registered in InitializeControls mostly write fields such as movement,
 * isFire5Down, boardShip and climbSpeed, and Update and FixedUpdate read those fields each frame
 * or physics step. The hook toggle, the air jump on release and firing run straight from the
 * callbacks. Every frame the left hand director aims at the nearest opposing pilot or ship within
 * searchRadius, while the right hand follows the hook or a pose that depends on movement. Ground
 * and slope probes choose a friction material, and holding the board input inside an "UnOccupied"
 * trigger passes the pilot to GameController to capture that ship. InitializeControls must run
 * before input can arrive, and CleanupBeforeDestruction undoes its subscriptions.
 */
using Destructible2D.Examples;
using OverThrust.Global;
using OverThrust.Local.Managers;
using OverThrust.Local.Weapons;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace OverThrust.Local.Player
{
    public class PilotControlLogic : MonoBehaviour
    {
        /// <summary>
        /// Prefab spawned once per Fire1 press; if it has an Ammunation component, that component
        /// gets the shooter, damage and velocity.
        /// </summary>
        [SerializeField]
        private GameObject ammo;
        [SerializeField]
        public float jumpVelocity = 10f; // Velocidade do pulo
        [SerializeField]
        private float fallMultiplier = 2.5f; // Modificador para descer mais rápido
        [SerializeField]
        private float lowJumpMultiplier = 2f; // Modificador para terminar mais cedo o pulo ao soltar o botão
        /// <summary>
        /// Set by a Fire5 press and used by ApplyJump only while grounded; CheckGround clears it
        /// once vertical velocity is not positive, and a collision with layerMask also clears it.
        /// </summary>
        private bool isJumping = true; // Controle para saber se o pulo foi iniciado
        private bool isAirborne = true;
        [SerializeField]
        private float accuracy;
        [SerializeField]
        private float speed = 10f; // Velocidade de movimento
        [SerializeField]
        private float weaponDamage;
        [SerializeField]
        private Transform shotPoint;
        /// <summary>
        /// Local-space rest target for the left hand director when SearchEnemy finds nothing in
        /// range.
        /// </summary>
        private Vector3 leftHandDefaultPosition = new Vector3(1.57f, 0.75f, 0);
        [SerializeField]
        private Transform leftHandDirector;
        private Vector3 rightHandDefaultPosition = new Vector3(-1.357f, 0.855f, 0);
        [SerializeField]
        private Transform rightHandDirector;
        [SerializeField]
        private LayerMask targetLayerMask;
        [SerializeField]
        public TMPro.TMP_Text playerNameText;
        PlayerInput playerInput;
        /// <summary>
        /// Created only in InitializeControls, so it is null before that, which is why OnEnable and
        /// OnDisable use ?. on it.
        /// </summary>
        PlayerControls playerControls;
        [HideInInspector]
        public int playerIndex;
        private bool isGrounded;
        [SerializeField]
        private LayerMask layerMask;
        [SerializeField]
        private float searchRadius;
        /// <summary>
        /// True only while Fire4 is held; OnTriggerStay2D consumes it to board a ship.
        /// </summary>
        private bool boardShip = false;
        private Rigidbody2D rb;
        /// <summary>
        /// Tracks whether Fire5 is held, so releasing it early makes the jump shorter through
        /// lowJumpMultiplier.
        /// </summary>
        private bool isFire5Down;
        [SerializeField]
        private float swingForce = 5f;
        [HideInInspector]
        public bool isFire2Down = false;
        /// <summary>
        /// Raw horizontal axis value, reset to 0 on release; it drives walking, swinging, facing
        /// and the right hand pose.
        /// </summary>
        private float movement = 0;
        [SerializeField]
        float groundCheckRadius;
        [SerializeField]
        float slopeCheckDistance;
        /// <summary>
        /// Degrees; a slope steeper than this, measured below or to the side, counts as not
        /// walkable.
        /// </summary>
        [SerializeField]
        float maxSlopeAngle;
        float slopeDownAngle;
        float slopeSideAngle;
        /// <summary>
        /// Down-ray angle from the previous physics step; a change from it marks the player as on a
        /// slope.
        /// </summary>
        float lastSlopeAngle;
        bool isOnSlope;
        bool canWalkOnSlope;
        Vector2 slopeNormalPerp;
        [SerializeField]
        Transform groundCheck;
        Vector2 capsuleColliderSize;
        [SerializeField]
        PhysicsMaterial2D fullFriction;
        [SerializeField]
        private PhysicsMaterial2D noFriction;
        [SerializeField]
        private GameObject hook;
        /// <summary>
        /// Flips on each ThrowHook call: false means the next call throws a hook, true means the
        /// next call releases it.
        /// </summary>
        private bool ropeActive = false;
        private GameObject curHook;
        [SerializeField]
        private Transform hookShotPoint;
        [SerializeField]
        private float climbSpeed;
        private bool isClimbing = false;
        /// <summary>
        /// X coordinate of the right hand target when the player is idle and pointing up.
        /// </summary>
        [SerializeField]
        private float offset;
        /// <summary>
        /// Scales the vertical axis into climb speed; with the default 3, a full push of 1 gives a
        /// speed of 3.
        /// </summary>
        [SerializeField]
        private float climbMagnitude = 3f;
        /// <summary>
        /// Multiplies jumpVelocity, fallMultiplier and lowJumpMultiplier in AirJump.
        /// </summary>
        [SerializeField]
        private float airJumpMagnitude = 1.5f;
        /// <summary>
        /// Caches the body and the capsule size; SlopeCheck uses half the capsule height to find
        /// the feet.
        /// </summary>
        void Start()
        {
            rb = this.GetComponent<Rigidbody2D>();
            capsuleColliderSize = this.GetComponent<CapsuleCollider2D>().size;
        }
        void OnEnable()
        {
            // Only re-enables controls that InitializeControls already created; before that,
            // playerControls is null and nothing happens.
            playerControls?.Enable();
        }
        void OnDisable()
        {
            playerControls?.Disable();
        }

        // Update is called once per frame
        void Update()
        {
            // Runs once per frame: status raycast, left hand aiming, then the right hand.
            CheckAirborneStatus();
            SearchEnemy();
            // While a hook exists, the right hand director tracks the hook in world space instead
            // of using the movement-based pose.
            if (curHook != null)
            {
                rightHandDirector.position = curHook.transform.position;
            }
            else
            {
                RightHandDirection();
            }
        }
        void FixedUpdate()
        {
            // The order matters here: movement sets x while keeping y, and the jump then sets y.
            // The ground check runs after the jump, so the jump reads isGrounded from the previous
            // step. SlopeCheck runs last and picks the material for the next step.
            ApplyMovement();
            ApplyJump();
            CheckGround();
            SlopeCheck();
            // Climbing requires both the flag from vertical input and a live hook.
            if (isClimbing && curHook != null)
                curHook.GetComponent<Hook>().Climb(climbSpeed);
        }
        private void ThrowHook()
        {
            // Facing comes from the sign of localScale.x, which ApplyMovement flips. The hook is
            // rotated by -90° when facing right and +90° when facing left, relative to
            // hookShotPoint.
            float rightDirection = this.transform.localScale.x < 0 ? -1 : 1;
            Quaternion hookRotation = hookShotPoint.rotation * Quaternion.Euler(0, 0, -90 * rightDirection);
            // The first call spawns and tags a hook. The next call destroys it, removes the
            // pilot's HingeJoint2D, stops climbing and air-jumps.
            if (!ropeActive)
            {
                curHook = Instantiate(hook, hookShotPoint.position, hookRotation);
                curHook.GetComponent<Hook>().playerIndex = playerIndex;
                ropeActive = true;
            }
            else
            {
                if (curHook != null)
                {
                    Destroy(curHook);
                    // Removing the joint lets the body move free of the rope.
                    Destroy(GetComponent<HingeJoint2D>());
                }
                isClimbing = false;
                ropeActive = false;
                AirJump();
            }
        }
        /// <summary>
        /// Sets vertical speed to jumpVelocity * airJumpMagnitude, then applies one step of the
        /// extra-gravity adjustment. The speed is positive with the defaults, so only the low-jump
        /// branch can run, and only if Fire5 is not held. Called from an input callback,
        /// Time.deltaTime here is the frame delta.
        /// </summary>
        private void AirJump()
        {
            rb.linearVelocity = new Vector2(rb.linearVelocity.x, jumpVelocity*airJumpMagnitude);
            if (rb.linearVelocity.y < 0) // Ao cair
            {
                rb.linearVelocity += Vector2.up * Physics2D.gravity.y * (fallMultiplier*airJumpMagnitude - 1) * Time.deltaTime;
            }
            else if (rb.linearVelocity.y > 0 && !isFire5Down) // Ao subir e soltar o botão
            {
                rb.linearVelocity += Vector2.up * Physics2D.gravity.y * (lowJumpMultiplier * airJumpMagnitude - 1) * Time.deltaTime;
            }
        }
        /// <summary>
        /// Searches in two passes: first opposing pilots on "PilotLayer"; only if none is within
        /// searchRadius, opposing ships on "ShipLayer". The strict &lt; keeps the first object
        /// found when distances are equal.
        /// </summary>
        private void SearchEnemy()
        {
            GameObject closestEnemy = null;
            float closestDistance = float.MaxValue;

            // Busca por um inimigo na área de busca do pistoleiro
            foreach (var enemy in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            {
                if (enemy.layer == LayerMask.NameToLayer("PilotLayer"))
                {
                    PilotControlLogic pilotLogic = enemy.GetComponent<PilotControlLogic>();
                    // The index check skips this pilot itself and any pilot sharing its
                    // playerIndex.
                    if (pilotLogic != null && pilotLogic.playerIndex != playerIndex) // Verifica se é outro piloto
                    {
                        float distance = Vector3.Distance(transform.position, enemy.transform.position);
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestEnemy = enemy;
                        }
                    }
                }
            }
            // closestDistance is reset, so any opposing ship replaces a pilot that was too far
            // away. If there is no ship, the far pilot stays in closestEnemy but its distance is
            // MaxValue, so the final test fails.
            if (closestEnemy == null || closestDistance > searchRadius)
            {
                closestDistance = float.MaxValue;
                foreach (var enemy in FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                {
                    if (enemy.layer == LayerMask.NameToLayer("ShipLayer")) // ShipLayer
                    {
                        PlayerLogic playerLogic = enemy.GetComponent<PlayerLogic>();
                        if (playerLogic != null && playerLogic.playerIndex != playerIndex)
                        {
                            float distance = Vector3.Distance(transform.position, enemy.transform.position);
                            if (distance < closestDistance)
                            {
                                closestDistance = distance;
                                closestEnemy = enemy;
                            }
                        }
                    }
                }
            }

            // Targets beyond searchRadius are ignored, and the hand eases back to its default
            // position.
            if (closestEnemy != null && closestDistance <= searchRadius)
            {
                // Inimigo encontrado, ajusta a mão
                Vector3 targetLocalPosition = transform.InverseTransformPoint(closestEnemy.transform.position);
                MoveHandDirector(targetLocalPosition);
            }
            else
            {
                // Nenhum inimigo detectado, volta a mão para a posição padrão
                MoveHandDirector(leftHandDefaultPosition);
            }
        }
        /// <summary>
        /// Eases the chosen director toward a local target with t = 10 * deltaTime. At 60 fps t ≈
        /// 0.167, so each frame covers about a sixth of the remaining gap. Vector3.Lerp clamps t to
        /// 1, which a deltaTime of 0.1 or more would reach.
        /// </summary>
        private void MoveHandDirector(Vector3 targetLocalPosition, bool isLeft = true)
        {
            Transform handDirector = isLeft ? leftHandDirector : rightHandDirector;
            float moveSpeed = 10;
            handDirector.localPosition = Vector3.Lerp(handDirector.localPosition, targetLocalPosition, moveSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Runs every physics step while overlapping. boardShip is cleared first, so one Fire4
        /// press captures at most once. The trigger's parent is treated as the ship and its
        /// SpriteRenderer is tinted white.
        /// </summary>
        void OnTriggerStay2D(Collider2D collision)
        {
            if (collision.CompareTag("UnOccupied") && boardShip)
            {
                boardShip = false;
                collision.GetComponentInParent<SpriteRenderer>().color = Color.white;
                // Any active hook and joint are removed before the pilot is handed to the
                // GameController.
                if (curHook != null)
                {

                    Destroy(curHook);
                    Destroy(GetComponent<HingeJoint2D>());
                }
                // The camera is detached from this pilot before CaptureShip receives the ship and
                // the pilot object.
                GameController gameController = FindFirstObjectByType<GameController>();
                gameController.RemoveCameraFromPlayer(gameObject, playerIndex);
                gameController.CaptureShip(playerIndex, collision.transform.parent.gameObject, gameObject);
            }
        }
        /// <summary>
        /// Coroutine that runs cleanup at once and then yields one frame before finishing.
        /// </summary>
        public IEnumerator DeferredCleanup()
        {
            CleanupBeforeDestruction();
            // Aguarde um frame para garantir que todos os inputs de fato sejam liberados
            yield return null;
        }
        /// <summary>
        /// Binds this pilot to one player's action map. Example: index 1 with scheme "Gamepad2"
        /// uses map "Player2" and actions such as "VerticalGamepad2". Any other scheme string
        /// selects the Keyboard variants, such as "VerticalKeyboard2". A previous instance is
        /// disposed first.
        /// </summary>
        public void InitializeControls(int _playerIndex, string controlScheme)
        {
            playerIndex = _playerIndex;
            GameController gameController = FindFirstObjectByType<GameController>();
            // Requires a GameController in the scene; the camera is assigned before input is
            // wired.
            gameController.AssignCameraToPilot(gameObject, _playerIndex);
            playerInput = this.GetComponent<PlayerInput>();
            playerInput.enabled = true;

            playerControls?.Dispose();
            playerControls = new PlayerControls();
            playerControls.Enable();
            string actionMapName = $"Player{playerIndex + 1}";
            string actionVertical = controlScheme == $"Gamepad{playerIndex + 1}" ? $"VerticalGamepad{playerIndex + 1}" : $"VerticalKeyboard{playerIndex + 1}";
            string actionHorizontal = controlScheme == $"Gamepad{playerIndex + 1}" ? $"HorizontalGamepad{playerIndex + 1}" : $"HorizontalKeyboard{playerIndex + 1}";
            string actionFire1 = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire1Gamepad{playerIndex + 1}" : $"Fire1Keyboard{playerIndex + 1}";
            string actionFire2 = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire2Gamepad{playerIndex + 1}" : $"Fire2Keyboard{playerIndex + 1}";
            string actionFire3 = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire3Gamepad{playerIndex + 1}" : $"Fire3Keyboard{playerIndex + 1}";
            string actionFire4 = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire4Gamepad{playerIndex + 1}" : $"Fire4Keyboard{playerIndex + 1}";
            string actionFire5 = controlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire5Gamepad{playerIndex + 1}" : $"Fire5Keyboard{playerIndex + 1}";

            // Every action gets both performed and canceled handlers, so held flags are cleared on
            // release.
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionVertical).performed += OnVerticalPerformed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionVertical).canceled += OnVerticalCanceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionHorizontal).performed += OnHorizontalPerformed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionHorizontal).canceled += OnHorizontalCanceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire1).performed += OnFire1Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire1).canceled += OnFire1Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire2).performed += OnFire2Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire2).canceled += OnFire2Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire3).performed += OnFire3Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire3).canceled += OnFire3Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire4).performed += OnFire4Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire4).canceled += OnFire4Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire5).performed += OnFire5Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire5).canceled += OnFire5Canceled;

            // Limits these controls to the first device paired with PlayerInput, which keeps
            // several players from sharing input; PlayerInput needs at least one paired device.
            playerControls.devices = new ReadOnlyArray<InputDevice>(new InputDevice[] { playerInput.devices[0] });
            // Enables this player's map again, passing true so that a missing map name throws
            // instead of returning null.
            playerControls.asset.FindActionMap(actionMapName, true).Enable();
        }
        /// <summary>
        /// Tears down what InitializeControls set up and needs playerControls to exist. Action
        /// names are rebuilt from playerInput.currentControlScheme, so they match the subscribed
        /// actions only if that scheme equals the one given at initialisation.
        /// </summary>
        public void CleanupBeforeDestruction()
        {
            string actionMapName = $"Player{playerIndex + 1}";
            string currentControlScheme = playerInput.currentControlScheme;
            // Input is deactivated before actions are disposed and handlers removed.
            playerInput.DeactivateInput();
            string actionVertical = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"VerticalGamepad{playerIndex + 1}" : $"VerticalKeyboard{playerIndex + 1}";
            string actionHorizontal = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"HorizontalGamepad{playerIndex + 1}" : $"HorizontalKeyboard{playerIndex + 1}";
            string actionFire1 = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire1Gamepad{playerIndex + 1}" : $"Fire1Keyboard{playerIndex + 1}";
            string actionFire2 = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire2Gamepad{playerIndex + 1}" : $"Fire2Keyboard{playerIndex + 1}";
            string actionFire3 = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire3Gamepad{playerIndex + 1}" : $"Fire3Keyboard{playerIndex + 1}";
            string actionFire4 = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire4Gamepad{playerIndex + 1}" : $"Fire4Keyboard{playerIndex + 1}";
            string actionFire5 = currentControlScheme == $"Gamepad{playerIndex + 1}" ? $"Fire5Gamepad{playerIndex + 1}" : $"Fire5Keyboard{playerIndex + 1}";

            // Dispose das ações antes de desregistrar
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionVertical).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionHorizontal).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire1).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire2).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire3).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire4).Dispose();
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire5).Dispose();

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionVertical).performed -= OnVerticalPerformed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionVertical).canceled -= OnVerticalCanceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionHorizontal).performed -= OnHorizontalPerformed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionHorizontal).canceled -= OnHorizontalCanceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire1).performed -= OnFire1Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire1).canceled -= OnFire1Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire2).performed -= OnFire2Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire2).canceled -= OnFire2Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire3).performed -= OnFire3Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire3).canceled -= OnFire3Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire4).performed -= OnFire4Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire4).canceled -= OnFire4Canceled;

            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire5).performed -= OnFire5Performed;
            playerControls.asset.FindActionMap(actionMapName).FindAction(actionFire5).canceled -= OnFire5Canceled;

            // The whole control instance is disabled and disposed, and a later InitializeControls
            // creates a fresh one.
            playerControls.Disable();
            playerControls.Dispose();
        }
        private void OnFire5Canceled(InputAction.CallbackContext context)
        {
            isFire5Down = false;
        }

        /// <summary>
        /// Fire5 is the jump: isJumping is used by the next grounded ApplyJump. With a hook out, a
        /// press goes through ThrowHook, which releases an active rope and air-jumps.
        /// </summary>
        private void OnFire5Performed(InputAction.CallbackContext context)
        {
            isFire5Down = true;
            isJumping = true; // Permite aumentar o pulo com o segurar do botão
            if (curHook != null)
                ThrowHook();
        }

        private void OnFire4Canceled(InputAction.CallbackContext context)
        {
            boardShip = false;
        }

        /// <summary>
        /// Boarding is possible only while this button is held.
        /// </summary>
        private void OnFire4Performed(InputAction.CallbackContext context)
        {
            boardShip = true;
        }

        private void OnFire3Canceled(InputAction.CallbackContext context)
        {
        }

        private void OnFire3Performed(InputAction.CallbackContext context)
        {
        }

        /// <summary>
        /// The hook acts on release, not on press. With ropeActive false, a release throws the
        /// hook; with it true, a release retracts the hook and air-jumps.
        /// </summary>
        private void OnFire2Canceled(InputAction.CallbackContext context)
        {
            if (isFire2Down)
            {
                ThrowHook();
            }
            isFire2Down = false;
        }

        private void OnFire2Performed(InputAction.CallbackContext context)
        {
            isFire2Down = true;
        }

        private void OnFire1Canceled(InputAction.CallbackContext context)
        {
        }

        /// <summary>
        /// Spawns one projectile per press. Its rotation combines shotPoint, a ±90° facing turn as
        /// in ThrowHook and the random spread.
        /// </summary>
        private void OnFire1Performed(InputAction.CallbackContext context)
        {
            // Adiciona uma rotação de dispersão aleatória dentro do limite
            Quaternion randomDispersion = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-accuracy, accuracy));
            float rightDirection = this.transform.localScale.x < 0 ? -1 : 1;
            Quaternion ammoRotation = shotPoint.rotation * Quaternion.Euler(0, 0, -90 * rightDirection) * randomDispersion;
            GameObject ammoInstance = Instantiate(ammo, shotPoint.position, ammoRotation);
            ammoInstance.SetActive(true);

            Ammunation ammunitionScript = ammoInstance.GetComponent<Ammunation>();
            if (ammunitionScript != null)
            {
                ammunitionScript.turretType = TurretType.Pistol;
                // State is reset before the shooter, damage and velocity are written, so the reset
                // cannot overwrite them.
                ammunitionScript.ResetState();

                ammunitionScript.shooterActorId = playerIndex;
                ammunitionScript.explosionData.MaxDamage = weaponDamage;
                // Velocity is the rotated local up vector times the projectile's own speed; a
                // spread of 0 fires straight along the turned shot point.
                Vector2 ammoVelocity = ammoRotation * Vector3.up * ammunitionScript.speed;
                ammunitionScript.ammoSpeed = ammoVelocity;
            }
        }



        private void OnVerticalPerformed(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            // Climbing starts only on a connected hook; the sign of the axis gives the climb
            // direction.
            if (curHook != null && curHook.GetComponent<Hook>().isConnected) 
            {
                isClimbing = true;
                climbSpeed = context.ReadValue<float>() * climbMagnitude;
            }
        }
        /// <summary>
        /// Releasing the axis stops climbing; climbSpeed keeps its last value until the next input.
        /// </summary>
        private void OnVerticalCanceled(UnityEngine.InputSystem.InputAction.CallbackContext context)
        {
            isClimbing = false;
        }
        private void OnHorizontalCanceled(InputAction.CallbackContext context)
        {
            movement = 0;
        }
        private void OnHorizontalPerformed(InputAction.CallbackContext context)
        {
            movement = context.ReadValue<float>(); // Armazena o valor do movimento
        }
        /// <summary>
        /// Adds a sideways force each physics step instead of setting velocity, so swing speed
        /// builds up: movement 1 with swingForce 5 pushes 5 units each step.
        /// </summary>
        public void ApplySwing(float movement)
        {
            // Aplica uma força lateral em vez de definir a velocidade
            Vector2 force = new Vector2(movement * swingForce, 0);
            rb.AddForce(force);
        }
        private void ApplyMovement()
        {
            // The current y velocity is kept so that walking does not cancel jumps or gravity.
            Vector2 walkMovement = new Vector2(movement * speed, rb.linearVelocity.y);

            // Se não há gancho ativo, aplica movimento normal
            if (curHook == null)
            {
                // Aplica o movimento somado no eixo X sem substituir o pulo
                rb.linearVelocity = walkMovement;
            }
            else if (curHook != null && !curHook.GetComponent<Hook>().isConnected)
            {
                // Aplica o movimento somado no eixo X sem substituir o pulo
                rb.linearVelocity = walkMovement;
            }
            else
            {
                // Swinging replaces walking only while the hook is connected; a flying,
                // unconnected hook still allows normal walking.
                ApplySwing(movement);
            }

            // Facing flips only when the input sign disagrees with the sign of localScale.x; zero
            // input keeps the current facing.
            if ((movement < 0 && transform.localScale.x > 0) || (movement > 0 && transform.localScale.x < 0))
            {
                transform.localScale = new Vector3(-transform.localScale.x, transform.localScale.y, transform.localScale.z);
            }
        }
        /// <summary>
        /// Jumps only when a jump is pending and the player is grounded. The fall and low-jump
        /// terms then strengthen gravity. Example: falling, with gravity -9.81, fallMultiplier 2.5
        /// and a 0.02 step, adds -9.81 * 1.5 * 0.02 ≈ -0.29 each step. In FixedUpdate,
        /// Time.deltaTime equals the fixed step.
        /// </summary>
        private void ApplyJump()
        {
            if (isJumping && isGrounded)
            {
                isGrounded = false;
                rb.linearVelocity = new Vector2(rb.linearVelocity.x, jumpVelocity);
            }

            if (rb.linearVelocity.y < 0) // Ao cair
            {
                
                rb.linearVelocity += Vector2.up * Physics2D.gravity.y * (fallMultiplier - 1) * Time.deltaTime;
            }
            else if (rb.linearVelocity.y > 0 && !isFire5Down) // Ao subir e soltar o botão
            {
                rb.linearVelocity += Vector2.up * Physics2D.gravity.y * (lowJumpMultiplier - 1) * Time.deltaTime;
            }
        }
        /// <summary>
        /// Idle gives the local target (offset, 5). Moving gives a 45° point at (5cos45°, 5sin45°)
        /// ≈ (3.54, 3.54). Both are local, so they mirror with facing.
        /// </summary>
        private void RightHandDirection()
        {
            float armLength = 5f;  // comprimento do braço
            Vector3 targetLocalPosition;

            if (movement == 0)  // Jogador parado
            {
                targetLocalPosition = new Vector3(offset, armLength, 0f); // posição pra cima
            }
            else  // Jogador andando
            {
                float angle = 45 * Mathf.Deg2Rad;  // ângulo de 45 graus
                float newX = armLength * Mathf.Cos(angle);
                float newY = armLength * Mathf.Sin(angle);
                targetLocalPosition = new Vector3(newX, newY, 0f); // posição ajustada pro ângulo
            }

            MoveHandDirector(targetLocalPosition, false); // Movimentando a mão direita

        }
        private void CheckAirborneStatus()
        {
            RaycastHit2D hit = Physics2D.Raycast(transform.position, -Vector2.up, 100f, layerMask); // Raycast para baixo
            // True only when ground is hit within 100 units and is farther than 0.5; no hit at all
            // gives false.
            isAirborne = hit.collider != null && hit.distance > 0.5f; // Verifica se o player está no ar
        }
        void CheckGround()
        {
            // Grounded means any collider on layerMask overlaps the circle at groundCheck.
            isGrounded = Physics2D.OverlapCircle(groundCheck.position, groundCheckRadius, layerMask); // Atualiza se está no chão

            // A pending jump is dropped once the body is not rising, so a jump pressed in mid-air
            // does not fire later on landing.
            if (rb.linearVelocity.y <= 0) // Impede de continuar pulando ao atingir o chão
            {
                isJumping = false;
            }
        }
        /// <summary>
        /// Probes from the bottom of the capsule, at position minus half its height, first sideways
        /// and then down.
        /// </summary>
        void SlopeCheck()
        {
            Vector2 checkPos = transform.position - new Vector3(0.0f, capsuleColliderSize.y / 2);

            SlopeCheckHorizontal(checkPos);
            SlopeCheckVertical(checkPos);
        }
        void SlopeCheckHorizontal(Vector2 checkPos)
        {
            // Both rays cover slopeCheckDistance; a front hit takes priority over a back hit for
            // the side angle.
            RaycastHit2D slopeHitFront = Physics2D.Raycast(checkPos, transform.right, slopeCheckDistance, layerMask);
            RaycastHit2D slopeHitBack = Physics2D.Raycast(checkPos, -transform.right, slopeCheckDistance, layerMask);

            if (slopeHitFront)
            {
                isOnSlope = true;
                slopeSideAngle = Vector2.Angle(slopeHitFront.normal, Vector2.up);
            }
            else if (slopeHitBack)
            {
                isOnSlope = true;
                slopeSideAngle = Vector2.Angle(slopeHitBack.normal, Vector2.up);
            }
            else
            {
                slopeSideAngle = 0.0f;
                isOnSlope = false;
            }
        }
        void SlopeCheckVertical(Vector2 checkPos)
        {
            RaycastHit2D hit = Physics2D.Raycast(checkPos, Vector2.down, slopeCheckDistance, layerMask);

            if (hit)
            {
                // Perpendicular turns the normal 90° counter-clockwise, giving the surface
                // direction that is drawn for debugging.
                slopeNormalPerp = Vector2.Perpendicular(hit.normal).normalized;
                slopeDownAngle = Vector2.Angle(hit.normal, Vector2.up);

                // A change of the ground angle between steps also counts as being on a slope. On
                // flat ground with no side hits, the angle stays 0 and isOnSlope stays false.
                if (slopeDownAngle != lastSlopeAngle)
                {
                    isOnSlope = true;
                }

                lastSlopeAngle = slopeDownAngle;
                Debug.DrawRay(hit.point, slopeNormalPerp, Color.blue);
                Debug.DrawRay(hit.point, hit.normal, Color.green);
            }

            // With no downward hit, slopeDownAngle keeps its previous value for this test.
            if (slopeDownAngle > maxSlopeAngle || slopeSideAngle > maxSlopeAngle)
            {
                canWalkOnSlope = false;
            }
            else
            {
                canWalkOnSlope = true;
            }

            // Full friction only when standing still on a walkable slope, so the player does not
            // slide; otherwise no friction, so walking is not slowed.
            if (isOnSlope && canWalkOnSlope && movement == 0.0f)
            {
                rb.sharedMaterial = fullFriction;
            }
            else
            {
                rb.sharedMaterial = noFriction;
            }

            // A live hook overrides both choices and clears the material.
            if (curHook != null)
            {
                rb.sharedMaterial = null;
            }
        }
        /// <summary>
        /// Tests the layer bit against the mask; layer 8 gives 1 &lt;&lt; 8 = 256, ANDed with
        /// layerMask. Any contact on those layers, from any direction, sets grounded until
        /// CheckGround recomputes it next step.
        /// </summary>
        void OnCollisionEnter2D(Collision2D collision)
        {
            // Verifica se o objeto colidido está em uma das layers da layerMask
            if (((1 << collision.gameObject.layer) & layerMask) != 0)
            {
                isJumping = false;
                isGrounded = true;
            }
        }
    }
}
