/*
 * Adds a flight mode to ships and lets a player take the helm of a ship with boarding access
 * enabled. The two Harmony patches replace the helm's interact and control-request handling with a
 * direct request and reply RPC. ShipFlight keeps the flight flag in the ship's ZDO: a toggle
 * writes it there, and every client reads it back in FixedUpdate. The owner steers the rigidbody's
 * velocity from input, limited by an optional altitude cap, and makes the ship hover when nobody
 * steers. The ground and flight visuals are switched by turning their renderers on and off. Update
 * latches the toggle key for the next FixedUpdate, and ShipFlightChildSingleAnimation polls
 * IsFlying to drive a child Animator.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using PieceManager;

namespace Cytanix
{
    internal static class ShipBoardingControlPatch
    {
        /// <summary>
        /// Finds the ship through the controls' m_ship field, falling back to a parent lookup.
        /// Returns null when there is no ship, no ShipBoardingAccess, or EnableBoardingAccess is
        /// off, and a null result makes both prefixes return true so the game's own code runs.
        /// </summary>
        private static ShipBoardingAccess GetBoardingAccess(ShipControlls controls)
        {
            if (controls == null)
                return null;

            Ship ship = controls.m_ship;
            if (ship == null)
                ship = controls.GetComponentInParent<Ship>();

            if (ship == null)
                return null;

            ShipBoardingAccess boardingAccess = ship.GetComponent<ShipBoardingAccess>();
            if (boardingAccess == null || !boardingAccess.EnableBoardingAccess)
                return null;

            return boardingAccess;
        }

        /// <summary>
        /// A Harmony prefix returning true lets the original Interact run. Returning false skips
        /// it, and __result then supplies the value Interact reports to its caller.
        /// </summary>
        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
        private static class InteractPatch
        {
            private static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, ref bool __result)
            {
                // Held-key repeats fall through to the original method and never send a request.
                if (repeat)
                {
                    return true;
                }

                Player player = character as Player;
                // Non-player characters and encumbered players get the original interaction
                // unchanged.
                if (player == null || player.IsEncumbered())
                {
                    return true;
                }

                ShipBoardingAccess boardingAccess = GetBoardingAccess(__instance);
                if (boardingAccess == null)
                {
                    return true;
                }

                // The request below is an RPC on this net view, so without a valid one the
                // original method handles it.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return true;
                }

                // The boarding component is told about the player before control is requested.
                boardingAccess.EnsurePlayerKnownToShip(player);
                // RequestControl is answered by RPC_RequestControl, which the patch below takes
                // over for boarding-enabled ships. Setting __result and returning false reports
                // the interaction as handled without running the original Interact.
                __instance.m_nview.InvokeRPC("RequestControl", new object[] { player.GetPlayerID() });
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// Patched by method name string. Harmony's __0 and __1 bind the first two parameters by
        /// position, read here as the sender's peer id and the requesting player's id.
        /// </summary>
        [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
        private static class RequestControlPatch
        {
            private static bool Prefix(ShipControlls __instance, long __0, long __1)
            {
                long sender = __0;
                long playerID = __1;

                ShipBoardingAccess boardingAccess = GetBoardingAccess(__instance);
                if (boardingAccess == null)
                {
                    return true;
                }

                if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return true;
                }

                // Only the owner writes the helm user. Other peers return false, so they drop the
                // request without running the original handler.
                if (!__instance.m_nview.IsOwner())
                {
                    return false;
                }

                // A different player with a valid hold keeps the helm and the sender is refused.
                // The same player asking again passes: with GetUser() 42 and playerID 42, the
                // first test is false and control is granted again.
                if (__instance.GetUser() != playerID && __instance.HaveValidUser())
                {
                    __instance.m_nview.InvokeRPC(sender, "RequestRespons", new object[] { false });
                    return false;
                }

                // The reply goes only to the sender. It is false when no ZDO exists, since there
                // is nowhere to store the user.
                ZDO zdo = __instance.m_nview.GetZDO();
                if (zdo == null)
                {
                    __instance.m_nview.InvokeRPC(sender, "RequestRespons", new object[] { false });
                    return false;
                }

                // Control is recorded by writing the player id into the shared s_user ZDO value
                // before the success reply is sent.
                zdo.Set(ZDOVars.s_user, playerID);
                __instance.m_nview.InvokeRPC(sender, "RequestRespons", new object[] { true });
                return false;
            }
        }
    }

    /// <summary>
    /// An order of 1000 makes Unity run this component's Update and FixedUpdate after scripts left
    /// at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(1000)] 
    public class ShipFlight : MonoBehaviour
    {
        /// <summary>
        /// ZDO key of the shared flight flag. It is a stable hash, so every client derives the same
        /// key from the same text.
        /// </summary>
        private static readonly int s_flightModeHash = StringExtensionMethods.GetStableHashCode("VSR_ShipFlightMode");
        
        [Header("Activation")]
        public KeyCode ToggleFlightKey = KeyCode.F; 
        public bool ExitControlWithUseKey = false;
        /// <summary>
        /// Seconds the boost has been held together with forward, feeding the boost build-up and
        /// GetBoost01. It is reset whenever either key is released or the flight state changes.
        /// </summary>
        private float m_forwardHeldTime = 0f;

        [Header("Forward Boost")]
        public bool EnableForwardHoldBoost = true;
        public float ForwardBoostSpeed = 90f;
        /// <summary>
        /// Seconds until the full boost. After 1.25 s of a 2.5 s build-up, speed is Lerp(45, 90,
        /// 0.5) = 67.5 and acceleration is Lerp(55, 110, 0.5) = 82.5.
        /// </summary>
        public float ForwardBoostBuildUpTime = 2.5f;
        public float ForwardBoostAcceleration = 110f;
        public KeyCode BoostKey = KeyCode.LeftShift;
        /// <summary>
        /// Last piloting-experience sample: the pilot, body position, fixed time and the seconds of
        /// qualifying movement gathered so far. The time starts at -1 so the first sample only
        /// records a baseline.
        /// </summary>
        private Player m_trainingPilot;
        private Vector3 m_trainingPosition;
        private float m_trainingTime = -1f;
        private float m_trainingSeconds;
        /// <summary>
        /// Speed multiplier from the pilot's skill, set by the most recent ApplyFlight. GetSpeed01
        /// divides by it so the gauge matches the speed the pilot can actually reach.
        /// </summary>
        private float m_pilotSpeedMultiplier = 1f;

        [Header("Movement")]
        public KeyCode UpKey = KeyCode.R;
        public KeyCode DownKey = KeyCode.LeftControl;
        public float ForwardSpeed = 45f; 
        public float BackwardSpeed = 18f;
        public float StrafeSpeed = 22f;
        public float UpSpeed = 28f;
        public float DownSpeed = 22f;
        /// <summary>
        /// Largest change in velocity per second. ApplyFlight passes it to Vector3.MoveTowards, and
        /// LimitVerticalSpeed uses it to work out the stopping distance.
        /// </summary>
        public float Acceleration = 55f;

        [Header("Altitude Limit")]
        public bool LimitAltitude = false;
        public float MaxAltitudeAboveSurface = 15f;
        public float AltitudeSlowdownDistance = 4f;
        public float AltitudeRecoveryMargin = 2f;
        public float AltitudeDescentSpeed = 5f;
        /// <summary>
        /// Hysteresis flag: set once altitude exceeds the cap and cleared only after descending to
        /// the recovery level below it.
        /// </summary>
        private bool m_recoveringAltitude;

        [Header("Keyboard Fallback")]
        public bool UseDirectKeyboardInputFallback = true;
        public KeyCode ForwardKey = KeyCode.W;
        public KeyCode BackwardKey = KeyCode.S;
        public KeyCode LeftKey = KeyCode.A;
        public KeyCode RightKey = KeyCode.D;

        [Header("Rotation")]
        public bool UseCameraDirection = true;
        public float RotationSpeed = 3f;

        [Header("Physics")]
        public float FlightDrag = 2f;
        public float FlightAngularDrag = 8f;
        public bool ForceDynamicRigidbodyInFlight = true;
        public bool ClearRigidbodyConstraintsInFlight = false;

        [Header("Ground Stability")]
        public bool StabilizeWhenGrounded = false;
        /// <summary>
        /// ORed onto the snapshot of the original constraints, so constraints the body already had
        /// are kept.
        /// </summary>
        public RigidbodyConstraints GroundedExtraConstraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ; 

        [Header("Uncontrolled Hover")]
        public bool KeepFlightActiveWhenUncontrolled = true;
        public bool HoverWhenUncontrolled = true; 
        public float HoverDamping = 4f;
        public float HoverVerticalDamping = 8f;
        public float HoverAngularDamping = 10f;

        [Header("Visual Swap")]
        public bool EnableVisualSwap = true;
        public string GroundVisualName = "visual_ground";
        /// <summary>
        /// Matched by FindChildRecursive without regard to case.
        /// </summary>
        public string FlightVisualName = "visual_flight";

        [Header("Input Safety")]
        public bool BlockVanillaInputsWhileControlling = true;
        public bool BlockInputsOnlyWhileFlying = false;
        public bool BlockJumpInput = true;
        public bool BlockCrouchInput = true;
        public bool BlockAttackInput = true;
        public bool BlockSecondaryAttackInput = true;
        public bool BlockBlockInput = true;

        private Ship m_ship;
        private Rigidbody m_body;
        private ZNetView m_nview;
        /// <summary>
        /// Local copy of the ZDO flight flag. It changes only through ApplyFlightState.
        /// </summary>
        private bool m_flying;

        /// <summary>
        /// Snapshot of the body's settings, taken once by CacheOriginalPhysics and written back
        /// when flight ends.
        /// </summary>
        private float m_originalDrag;
        private float m_originalAngularDrag;
        private bool m_originalUseGravity;
        private bool m_originalIsKinematic;
        private RigidbodyConstraints m_originalConstraints;
        private bool m_originalPhysicsCached;

        private GameObject m_groundVisual;
        private GameObject m_flightVisual;
        private Renderer[] m_groundRenderers;
        private Renderer[] m_flightRenderers;
        private bool m_worldVisualsInitialized;
        private bool m_toggleFlightPressed;

        /// <summary>
        /// Visuals are cached here whatever the network state. The body may not exist yet, so
        /// FixedUpdate calls ResolveBody again on every step.
        /// </summary>
        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_nview = GetComponent<ZNetView>();
            ResolveBody();
            CacheVisualsOnly();
        }

        private void Start()
        {
            // Forced sync runs ApplyFlightState even when the stored flag equals the default
            // false, which sets the visuals and physics to match the stored state.
            if (!IsRealWorldInstance()) return;

            InitializeWorldVisuals();
            SyncFlightStateFromZDO(true);
        }

        private void FixedUpdate()
        {
            // The press latched by Update counts for this physics step only, so a press made
            // while not piloting never toggles later.
            bool toggleFlightPressed = m_toggleFlightPressed;
            m_toggleFlightPressed = false;
            // Retried on every step so a body that appears after Awake is picked up.
            ResolveBody();

            if (m_ship == null || m_body == null || m_nview == null || !m_nview.IsValid())
                return;

            if (!IsRealWorldInstance())
            {
                return;
            }

            InitializeWorldVisuals();
            // A non-forced sync applies the flag only when it differs, so a toggle made on another
            // client takes effect here.
            SyncFlightStateFromZDO(false);
            ApplyGroundStability();

            // With no local player, this instance only mirrors the flag in the visuals. If it owns
            // the ship, it also keeps a flying ship hovering.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                ForceFlightVisual(m_flying);
                if (m_flying && KeepFlightActiveWhenUncontrolled && m_nview.IsOwner() && HoverWhenUncontrolled)
                {
                    ApplyUncontrolledHover(Time.fixedDeltaTime);
                }
                return;
            }

            bool controlling = localPlayer.GetControlledShip() == m_ship;

            // Any player not steering this ship ends up here. The owner either hovers or switches
            // flight off, depending on KeepFlightActiveWhenUncontrolled.
            if (!controlling)
            {
                m_forwardHeldTime = 0f;
                ForceFlightVisual(m_flying);

                if (m_flying && KeepFlightActiveWhenUncontrolled)
                {
                    if (m_nview.IsOwner() && HoverWhenUncontrolled)
                    {
                        ApplyUncontrolledHover(Time.fixedDeltaTime);
                    }
                }
                else if (m_nview.IsOwner() && m_flying)
                {
                    SetFlightMode(false, false);
                }

                return;
            }

            // The pilot takes ownership because only the owner writes velocity. IsOwner is checked
            // again before ApplyFlight, so movement starts on a later step if the claim has not
            // taken effect yet.
            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }

            // Flight physics and visuals are applied again on every step while flying, not only
            // when flight is toggled.
            if (m_flying)
            {
                EnsureFlightPhysics();
                ForceFlightVisual(true);
            }

            // Leaving the helm is checked before the toggle, so that step returns without toggling
            // or moving.
            if (ShouldExitControl())
            {
                ExitControl(localPlayer);
                return;
            }

            // SetFlightMode writes the new flag to the ZDO and applies it locally at once, with an
            // on-screen message.
            if (toggleFlightPressed)
            {
                SetFlightMode(!m_flying, true);
            }

            if (!m_flying)
            {
                m_forwardHeldTime = 0f;
                ForceFlightVisual(false);
                return;
            }

            ForceFlightVisual(true);

            // Once ownership is confirmed, ApplyFlight alone decides the body's velocity and
            // rotation for this step.
            if (m_nview.IsOwner())
            {
                ApplyFlight();
            }
        }

        /// <summary>
        /// Key-down holds for one frame, which may run no physics step or several, so the toggle
        /// is read here and used once by the next FixedUpdate.
        /// </summary>
        private void Update()
        {
            m_toggleFlightPressed |= Input.GetKeyDown(ToggleFlightKey);
        }

        /// <summary>
        /// Exiting happens only when ExitControlWithUseKey is on and the radial menu is closed, so
        /// a use press inside the menu is not taken as an exit.
        /// </summary>
        private bool ShouldExitControl()
        {
            if (!ExitControlWithUseKey)
            {
                return false;
            }

            if (Hud.InRadial())
            {
                return false;
            }

            return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        }

        /// <summary>
        /// StopDoodadControl releases the helm. The hint shows only if the ship has a boarding
        /// component that asks for it.
        /// </summary>
        private void ExitControl(Player player)
        {
            ShipBoardingAccess boardingAccess = GetComponent<ShipBoardingAccess>();
            player.StopDoodadControl();
            if (boardingAccess != null && boardingAccess.ShowExitHintOnControlRelease)
            {
                player.Message(MessageHud.MessageType.Center, boardingAccess.GetExitHintText());
            }
        }

        /// <summary>
        /// Acts only while not flying. The constraints are compared first so they are written only
        /// when they differ.
        /// </summary>
        private void ApplyGroundStability()
        {
            if (!StabilizeWhenGrounded || m_body == null || m_flying)
            {
                return;
            }

            RigidbodyConstraints desiredConstraints = m_originalConstraints | GroundedExtraConstraints;
            if (m_body.constraints != desiredConstraints)
            {
                m_body.constraints = desiredConstraints;
            }
        }

        /// <summary>
        /// True only for an instance with a valid net view and a ZDO. Start and FixedUpdate do
        /// nothing for any other instance.
        /// </summary>
        private bool IsRealWorldInstance()
        {
            return m_nview != null && m_nview.IsValid() && m_nview.GetZDO() != null;
        }

        /// <summary>
        /// One-shot guard, reached from both Start and FixedUpdate, that sets the visuals once the
        /// instance is known to be a world object.
        /// </summary>
        private void InitializeWorldVisuals()
        {
            if (m_worldVisualsInitialized)
            {
                return;
            }

            m_worldVisualsInitialized = true;
            ForceFlightVisual(m_flying);
        }

        /// <summary>
        /// Overrides the body settings with flight values. The originals stay in the snapshot for
        /// ApplyFlightState to restore.
        /// </summary>
        private void EnsureFlightPhysics()
        {
            if (m_body == null)
            {
                return;
            }

            if (ForceDynamicRigidbodyInFlight)
            {
                m_body.isKinematic = false;
            }

            if (ClearRigidbodyConstraintsInFlight)
            {
                m_body.constraints = RigidbodyConstraints.None;
            }

            m_body.useGravity = false;
            m_body.drag = FlightDrag;
            m_body.angularDrag = FlightAngularDrag;
        }

        /// <summary>
        /// Each factor is per step. With dt 0.02 and HoverDamping 4, horizontal speed loses 8% a
        /// step (10 to 9.2), and vertical speed loses 16% with the default vertical damping of 8.
        /// </summary>
        private void ApplyUncontrolledHover(float dt)
        {
            if (m_body == null)
            {
                return;
            }

            EnsureFlightPhysics();

            Vector3 velocity = m_body.linearVelocity;
            velocity.x = Mathf.Lerp(velocity.x, 0f, dt * HoverDamping);
            velocity.z = Mathf.Lerp(velocity.z, 0f, dt * HoverDamping);
            velocity.y = Mathf.Lerp(velocity.y, 0f, dt * HoverVerticalDamping);

            // A limit of 0 with a negative result means the ship is above the cap while
            // recovering. In that case vertical speed moves from its undamped value toward the
            // descent speed, replacing the damping.
            float allowedVerticalSpeed = LimitVerticalSpeed(0f, Acceleration);
            if (allowedVerticalSpeed < 0f)
            {
                velocity.y = Mathf.MoveTowards(m_body.linearVelocity.y, allowedVerticalSpeed, Acceleration * dt);
            }

            m_body.linearVelocity = velocity;
            m_body.angularVelocity = Vector3.Lerp(m_body.angularVelocity, Vector3.zero, dt * HoverAngularDamping);
        }

        /// <summary>
        /// Takes ownership, stores the flag so other clients pick it up in SyncFlightStateFromZDO,
        /// and applies it locally without waiting for the sync.
        /// </summary>
        private void SetFlightMode(bool flying, bool showMessage)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo != null)
            {
                zdo.Set(s_flightModeHash, flying);
            }

            ApplyFlightState(flying, showMessage);
        }

        /// <summary>
        /// With force false, an unchanged flag only applies the visual state again.
        /// </summary>
        private void SyncFlightStateFromZDO(bool force)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            bool zdoFlying = zdo.GetBool(s_flightModeHash, false);
            if (!force && zdoFlying == m_flying)
            {
                ForceFlightVisual(m_flying);
                return;
            }

            ApplyFlightState(zdoFlying, false);
        }

        /// <summary>
        /// Both branches reset the boost timer. Leaving flight writes back every value in the
        /// snapshot, undoing EnsureFlightPhysics and any ground constraints.
        /// </summary>
        private void ApplyFlightState(bool flying, bool showMessage)
        {
            m_flying = flying;

            if (m_flying)
            {
                m_forwardHeldTime = 0f;
                EnsureFlightPhysics();
                ForceFlightVisual(true);

                if (showMessage)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "<color=orange>Modo vuelo activado</color>");
                }
            }
            else
            {
                m_forwardHeldTime = 0f;
                if (m_body != null)
                {
                    m_body.useGravity = m_originalUseGravity;
                    m_body.drag = m_originalDrag;
                    m_body.angularDrag = m_originalAngularDrag;
                    m_body.isKinematic = m_originalIsKinematic;
                    m_body.constraints = m_originalConstraints;
                }

                ForceFlightVisual(false);

                if (showMessage)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "<color=yellow>Modo vuelo desactivado</color>");
                }
            }
        }

        /// <summary>
        /// Drag is set to 0 after EnsureFlightPhysics, so speed is governed only by the MoveTowards
        /// step below.
        /// </summary>
        private void ApplyFlight()
        {
            EnsureFlightPhysics();
            m_body.drag = 0f;

            Transform referenceTransform = transform;

            if (UseCameraDirection && GameCamera.instance != null)
            {
                referenceTransform = GameCamera.instance.transform;
            }

            Vector3 forward = referenceTransform.forward;
            Vector3 right = referenceTransform.right;

            // Flattening the vectors stops camera pitch from tilting travel or rotation. A nearly
            // vertical camera leaves them almost zero and unnormalized, which stops both the
            // forward push and the turning.
            forward.y = 0f;
            right.y = 0f;

            if (forward.sqrMagnitude > 0.01f)
                forward.Normalize();

            if (right.sqrMagnitude > 0.01f)
                right.Normalize();

            Vector3 moveDirection = Vector3.zero;
            float currentAcceleration = Acceleration;

            Player pilot = Player.m_localPlayer;
            // Skill raises forward speed by 20% and acceleration by 25% of the factor. With a
            // factor of 0.5, the multipliers are 1.1 and 1.125.
            float pilotSkillFactor = PilotingSkill.Factor(pilot);
            m_pilotSpeedMultiplier = 1f + 0.20f * pilotSkillFactor;
            float pilotAccelerationMultiplier = 1f + 0.25f * pilotSkillFactor;

            bool forwardPressed = GetMoveInput("Forward", ForwardKey);
            bool boostPressed = Input.GetKey(BoostKey);

            // Only forward speed gets the boost and the skill multiplier. Backward and strafe use
            // their plain speeds.
            if (forwardPressed)
            {
                float currentForwardSpeed = ForwardSpeed;

                if (EnableForwardHoldBoost && boostPressed)
                {
                    m_forwardHeldTime += Time.fixedDeltaTime;
                    float buildUp = Mathf.Clamp01(m_forwardHeldTime / Mathf.Max(0.01f, ForwardBoostBuildUpTime));

                    currentForwardSpeed = Mathf.Lerp(ForwardSpeed, ForwardBoostSpeed, buildUp);
                    currentAcceleration = Mathf.Lerp(Acceleration, ForwardBoostAcceleration, buildUp);
                }
                else
                {
                    m_forwardHeldTime = 0f;
                }

                moveDirection += forward * currentForwardSpeed * m_pilotSpeedMultiplier;
            }
            else
            {
                m_forwardHeldTime = 0f;
            }

            // Opposite keys add up. Holding W and S with multiplier 1 gives 45 - 18 = 27 forward.
            if (GetMoveInput("Backward", BackwardKey))
                moveDirection -= forward * BackwardSpeed;

            if (GetMoveInput("Left", LeftKey))
                moveDirection -= right * StrafeSpeed;

            if (GetMoveInput("Right", RightKey))
                moveDirection += right * StrafeSpeed;

            // The vertical target is replaced, not added to, and Up wins when both keys are held.
            if (Input.GetKey(UpKey))
            {
                moveDirection.y = UpSpeed;
            }
            else if (Input.GetKey(DownKey))
            {
                moveDirection.y = -DownSpeed;
            }
            else
            {
                moveDirection.y = 0f;
            }

            currentAcceleration *= pilotAccelerationMultiplier;
            // Counts as movement input when the target speed is above 1 (squared magnitude > 1).
            UpdatePilotingExperience(pilot, moveDirection.sqrMagnitude > 1f);

            // Uses the acceleration after the skill multiplier, so the stopping distance matches
            // the rate actually applied below.
            moveDirection.y = LimitVerticalSpeed(moveDirection.y, currentAcceleration);

            // Velocity changes by at most dt × acceleration per step. At 0.02 and 55 that is 1.1
            // per step, so going from 0 to 45 takes about 41 steps.
            m_body.linearVelocity = Vector3.MoveTowards(
                m_body.linearVelocity,
                moveDirection,
                Time.fixedDeltaTime * currentAcceleration
            );

            // Turns toward the flattened camera heading. With dt 0.02, RotationSpeed 3 and
            // multiplier 1, it covers 6% of the remaining angle per step.
            if (UseCameraDirection && forward.sqrMagnitude > 0.01f)
            {
                Quaternion targetRotation = Quaternion.LookRotation(forward, Vector3.up);
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    targetRotation,
                    Time.fixedDeltaTime * RotationSpeed * pilotAccelerationMultiplier
                );
            }

            // Spin is cleared every step so physics torque does not fight the direct rotation.
            m_body.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Trains the skill once per 5 seconds of unbroken movement; leftover time carries over.
        /// The streak resets if the pilot changes or the last sample is over 1.5 fixed steps old. A
        /// sample counts only if average speed was between 2 and 250: at dt 0.02, a move of 0.04 to
        /// 5 units.
        /// </summary>
        private void UpdatePilotingExperience(Player pilot, bool hasMovementInput)
        {
            float elapsed = Time.fixedTime - m_trainingTime;
            float distance = Vector3.Distance(m_body.position, m_trainingPosition);

            if (pilot != m_trainingPilot || elapsed <= 0f || elapsed > Time.fixedDeltaTime * 1.5f)
            {
                m_trainingSeconds = 0f;
            }
            else if (hasMovementInput && distance > elapsed * 2f && distance < elapsed * 250f)
            {
                m_trainingSeconds += elapsed;

                if (m_trainingSeconds >= 5f)
                {
                    m_trainingSeconds -= 5f;
                    PilotingSkill.Train(pilot);
                }
            }

            m_trainingPilot = pilot;
            m_trainingPosition = m_body.position;
            m_trainingTime = Time.fixedTime;
        }

        /// <summary>
        /// Returns the vertical speed allowed now, never more than requested. If the ground height
        /// lookup fails, only downward or zero speed is allowed. Altitude is measured from the
        /// higher of ground and water level.
        /// </summary>
        private float LimitVerticalSpeed(float requestedSpeed, float acceleration)
        {
            if (!LimitAltitude || ZoneSystem.instance == null)
            {
                m_recoveringAltitude = false;
                return requestedSpeed;
            }

            Vector3 position = m_body.position;
            float groundHeight;
            if (!ZoneSystem.instance.GetGroundHeight(position, out groundHeight))
            {
                return Mathf.Min(requestedSpeed, 0f);
            }

            float surfaceHeight = Mathf.Max(groundHeight, ZoneSystem.instance.m_waterLevel);
            float altitude = position.y - surfaceHeight;
            float maxAltitude = Mathf.Max(1f, MaxAltitudeAboveSurface);
            // With the defaults (cap 15, margin 2) the recovery level is 13. The margin is clamped
            // to between 0.1 and half the cap.
            float recoveryTop = maxAltitude - Mathf.Clamp(AltitudeRecoveryMargin, 0.1f, maxAltitude * 0.5f);

            if (altitude > maxAltitude)
            {
                m_recoveringAltitude = true;
            }
            else if (altitude <= recoveryTop)
            {
                m_recoveringAltitude = false;
            }

            if (m_recoveringAltitude)
            {
                // Descent slows near the recovery level. At altitude 16 it is min(5, 3) = 3, and
                // at 13.2 it is min(5, 0.5) = 0.5.
                float descentSpeed = Mathf.Min(Mathf.Max(0.1f, AltitudeDescentSpeed), Mathf.Max(0.5f, altitude - recoveryTop));
                return Mathf.Min(requestedSpeed, -descentSpeed);
            }

            // Climb slows near the cap. At altitude 13 (2 below): the surface limit is 28 × 2/4 =
            // 14, the acceleration limit at 55 is √220 ≈ 14.8, so 14 applies. At the cap both are
            // 0.
            float distanceToLimit = Mathf.Max(0f, maxAltitude - altitude);
            float limitBySurfaceDistance = UpSpeed * Mathf.Clamp01(distanceToLimit / Mathf.Max(0.1f, AltitudeSlowdownDistance));
            float limitByAcceleration = Mathf.Sqrt(2f * Mathf.Max(0.1f, acceleration) * distanceToLimit);
            return Mathf.Min(requestedSpeed, Mathf.Min(limitBySurfaceDistance, limitByAcceleration));
        }

        /// <summary>
        /// Prefers the ship's body, then a Rigidbody on this object, and gives the found body to a
        /// ship that has none. Returns whether a body is known.
        /// </summary>
        private bool ResolveBody()
        {
            if (m_body != null)
            {
                CacheOriginalPhysics();
                return true;
            }

            if (m_ship != null && m_ship.m_body != null)
            {
                m_body = m_ship.m_body;
            }

            if (m_body == null)
            {
                m_body = GetComponent<Rigidbody>();
            }

            if (m_body != null && m_ship != null && m_ship.m_body == null)
            {
                m_ship.m_body = m_body;
            }

            CacheOriginalPhysics();
            return m_body != null;
        }

        /// <summary>
        /// Only the first call that finds a body records values, so the snapshot holds the settings
        /// from before flight changed them.
        /// </summary>
        private void CacheOriginalPhysics()
        {
            if (m_body == null || m_originalPhysicsCached)
            {
                return;
            }

            m_originalDrag = m_body.drag;
            m_originalAngularDrag = m_body.angularDrag;
            m_originalUseGravity = m_body.useGravity;
            m_originalIsKinematic = m_body.isKinematic;
            m_originalConstraints = m_body.constraints;
            m_originalPhysicsCached = true;
        }

        /// <summary>
        /// The named input button or, with the fallback on, the key. KeyCode.None turns off the
        /// fallback for that direction alone.
        /// </summary>
        private bool GetMoveInput(string zInputButton, KeyCode fallbackKey)
        {
            if (ZInput.GetButton(zInputButton))
            {
                return true;
            }

            return UseDirectKeyboardInputFallback
                && fallbackKey != KeyCode.None
                && Input.GetKey(fallbackKey);
        }

        /// <summary>
        /// The search includes this object itself and takes the first depth-first match. Renderer
        /// lists include inactive children and are fixed at this point. A missing visual is logged
        /// and then skipped by the swap.
        /// </summary>
        private void CacheVisualsOnly()
        {
            if (!EnableVisualSwap)
            {
                return;
            }

            Transform groundTransform = FindChildRecursive(transform, GroundVisualName);
            Transform flightTransform = FindChildRecursive(transform, FlightVisualName);

            if (groundTransform != null)
            {
                m_groundVisual = groundTransform.gameObject;
                m_groundRenderers = m_groundVisual.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                Debug.LogWarning("[ShipFlight] No encontré GroundVisualName: " + GroundVisualName + " en " + gameObject.name);
            }

            if (flightTransform != null)
            {
                m_flightVisual = flightTransform.gameObject;
                m_flightRenderers = m_flightVisual.GetComponentsInChildren<Renderer>(true);
            }
            else
            {
                Debug.LogWarning("[ShipFlight] No encontré FlightVisualName: " + FlightVisualName + " en " + gameObject.name);
            }
        }

        /// <summary>
        /// Both visual objects are kept active. The swap only toggles Renderer.enabled, so their
        /// other components stay active in both modes. In flight mode the ground renderers are off
        /// and the flight renderers are on.
        /// </summary>
        private void ForceFlightVisual(bool flightMode)
        {
            if (!EnableVisualSwap)
            {
                return;
            }

            if (m_groundVisual != null && !m_groundVisual.activeSelf)
            {
                m_groundVisual.SetActive(true);
            }

            if (m_flightVisual != null && !m_flightVisual.activeSelf)
            {
                m_flightVisual.SetActive(true);
            }

            if (m_groundRenderers != null)
            {
                foreach (Renderer r in m_groundRenderers)
                {
                    if (r != null)
                    {
                        r.enabled = !flightMode;
                    }
                }
            }

            if (m_flightRenderers != null)
            {
                foreach (Renderer r in m_flightRenderers)
                {
                    if (r != null)
                    {
                        r.enabled = flightMode;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search in pre-order that compares names ordinally, ignoring case. Returns
        /// the first match, the parent itself included, or null for an empty name.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears each flag whose Block option is on. Leaves all flags untouched when blocking is
        /// off, or when it applies only in flight and the ship is grounded.
        /// </summary>
        public void HandleBlockedInputs(ref bool jump, ref bool crouch, ref bool attack, ref bool secondaryAttack, ref bool block)
        {
            if (!BlockVanillaInputsWhileControlling)
            {
                return;
            }

            if (BlockInputsOnlyWhileFlying && !m_flying)
            {
                return;
            }

            if (BlockJumpInput) jump = false;
            if (BlockCrouchInput) crouch = false;
            if (BlockAttackInput) attack = false;
            if (BlockSecondaryAttackInput) secondaryAttack = false;
            if (BlockBlockInput) block = false;
        }

        public bool IsFlying()
        {
            return m_flying;
        }

        /// <summary>
        /// Total speed, vertical included, relative to the highest forward speed times the last
        /// skill multiplier. Speed 49.5 against 90 × 1.1 = 99 gives 0.5. Without a body or with a
        /// maximum of 0 or less, the result is 0.
        /// </summary>
        public float GetSpeed01()
        {
            if (m_body == null)
            {
                return 0f;
            }

            float maxSpeed = ForwardSpeed;
            if (EnableForwardHoldBoost)
            {
                maxSpeed = Mathf.Max(ForwardSpeed, ForwardBoostSpeed);
            }

            if (maxSpeed <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01(m_body.linearVelocity.magnitude / (maxSpeed * m_pilotSpeedMultiplier));
        }

        /// <summary>
        /// Build-up fraction: 1.25 s of 2.5 s gives 0.5. It drops to 0 as soon as forward or boost
        /// is released, because the timer resets then.
        /// </summary>
        public float GetBoost01()
        {
            if (!EnableForwardHoldBoost || ForwardBoostBuildUpTime <= 0f)
            {
                return 0f;
            }

            return Mathf.Clamp01(m_forwardHeldTime / ForwardBoostBuildUpTime);
        }
    }

    /// <summary>
    /// Plays one Animator state on a named child while the sibling ShipFlight is flying. It detects
    /// starts and stops by comparing IsFlying with the previous frame's value.
    /// </summary>
    public class ShipFlightChildSingleAnimation : MonoBehaviour
    {
        [Header("Target")]
        public string AnimatedChildName = "Arturitoroot";

        [Header("Animation")]
        public string AnimationStateName = "DroidSpin";
        public bool ResetWhenNotFlying = true;

        [Header("Options")]
        public bool EnableAnimator = true;
        public float FlyingSpeed = 1f;
        public float IdleSpeed = 0f;

        private ShipFlight m_flight;
        private Animator m_animator;
        private bool m_wasFlying;

        /// <summary>
        /// The Animator may be on the child or any descendant, inactive ones included. Root motion
        /// is off so the clip cannot move the object, and AlwaysAnimate keeps it running
        /// off-screen. It starts at IdleSpeed.
        /// </summary>
        private void Awake()
        {
            m_flight = GetComponent<ShipFlight>();

            Transform childTransform = FindChildRecursive(transform, AnimatedChildName);
            if (childTransform == null)
            {
                Debug.LogWarning("[ShipFlightChildSingleAnimation] No encontré '" + AnimatedChildName + "' en " + gameObject.name);
                return;
            }

            m_animator = childTransform.GetComponent<Animator>();
            if (m_animator == null)
            {
                m_animator = childTransform.GetComponentInChildren<Animator>(true);
            }

            if (m_animator == null)
            {
                Debug.LogWarning("[ShipFlightChildSingleAnimation] '" + AnimatedChildName + "' no tiene Animator en " + gameObject.name);
                return;
            }

            m_animator.applyRootMotion = false;
            m_animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            m_animator.speed = IdleSpeed;
        }

        private void Update()
        {
            // Without a ShipFlight or an Animator the component stays idle, and m_wasFlying is not
            // updated.
            if (!EnableAnimator || m_flight == null || m_animator == null)
            {
                return;
            }

            bool isFlying = m_flight.IsFlying();

            if (isFlying)
            {
                // When flight starts, the state restarts on layer 0 from time 0. After that only
                // the speed is set each frame.
                if (!m_wasFlying)
                {
                    if (!string.IsNullOrEmpty(AnimationStateName))
                    {
                        m_animator.Play(AnimationStateName, 0, 0f);
                    }
                }

                m_animator.speed = FlyingSpeed;
            }
            else
            {
                m_animator.speed = IdleSpeed;

                // When flight ends, Update(0) shows the first frame at once. With the default
                // IdleSpeed of 0, the Animator would not move on by itself.
                if (ResetWhenNotFlying && m_wasFlying && !string.IsNullOrEmpty(AnimationStateName))
                {
                    m_animator.Play(AnimationStateName, 0, 0f);
                    m_animator.Update(0f);
                }
            }

            m_wasFlying = isFlying;
        }

        /// <summary>
        /// Same case-insensitive depth-first search as ShipFlight's, including the starting
        /// transform.
        /// </summary>
        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
