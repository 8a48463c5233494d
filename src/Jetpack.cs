/*
 * Lets the owning player fly with a jetpack and manages fuel, animation, effects, skill training
 * and a HUD. FixedUpdate runs only on the network owner: Jump with Shift starts flight if a
 * battery is present, and Jump with Alt, or running out of batteries, starts landing; landing then
 * eases the fall each step until the player is grounded. UpdateFlight is the per-step flight
 * routine: it steers the rigidbody from camera-relative input, burns fuel, caps altitude, trains
 * the skill and picks the flight animation. Physics values and the animator controller are saved
 * on takeoff and put back on landing, reset, disable or destroy. LateUpdate handles the periodic
 * performance log and the HUD.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Cytanix;
public class Jetpack : MonoBehaviour
{
    /// <summary>
    /// Player and ZNetView are looked up lazily from this GameObject by TryCacheComponents, which
    /// every entry point calls before touching them.
    /// </summary>
    private Player m_player;

    private ZNetView m_nview;

    /// <summary>
    /// Override controller built from OrigAnimator by JetpackFlight.MakeAoc; assigned to the
    /// animator only while Flying, and destroyed in OnDestroy or when StartFlight finds a different
    /// base controller.
    /// </summary>
    private UnityEngine.RuntimeAnimatorController CustomAnimator;
    /// <summary>
    /// Controller to restore after flight; never captured while the custom controller is the one on
    /// the animator.
    /// </summary>
    private UnityEngine.RuntimeAnimatorController OrigAnimator;

    private readonly List<ParticleSystem> particles = new();
    private readonly List<Light> lights = new();

    /// <summary>
    /// Set by FindJetEffects when either jet node yields at least one particle system or light;
    /// cleared by RefreshJetEffects and ResetFlightState.
    /// </summary>
    [Header("Jet Flames")]
    private bool FoundJetEffects = false;

    /// <summary>
    /// When false, SetupContinuousEffects creates no loop effects and stops any that exist.
    /// </summary>
    [Header("Loop Sound")]
    public bool m_enableContinuousLoopSound = false;

    // editable stop/start/continuous effect lists
    [Header("Sound Effects")]
    public static readonly EffectList m_stopEffects = new EffectList();
    /// <summary>
    /// These lists are static, so every Jetpack component shares the same start, stop and loop
    /// effects; start plays in StartFlight, stop in OnLand.
    /// </summary>
    public static readonly EffectList m_startEffects = new EffectList();
    public static readonly EffectList m_continuousEffects = new EffectList();

    // instantiated continuous effects
    private UnityEngine.GameObject[] m_instantiatedContinuousEffects;

    // === Fuel ===
    [Header("Fuel")]
    public ItemDrop m_fuelItem;
    /// <summary>
    /// Seconds left on the current battery, drained at a scaled rate; a battery is consumed
    /// whenever it reaches zero, and the remainder carries over between flights.
    /// </summary>
    public float m_fuelTimer = 0f;
    /// <summary>
    /// Nominal battery life at a drain multiplier of 1 and zero skill; also the divisor for the HUD
    /// energy bar.
    /// </summary>
    public float m_secondsPerFuel = 30f;
    public float m_normalFuelDrainMultiplier = 1f;
    /// <summary>
    /// With boost and zero skill a 30 second battery lasts 30 / 2.5 = 12 seconds.
    /// </summary>
    public float m_boostFuelDrainMultiplier = 2.5f;
    public float m_lastFuelWarningMsgTime = 0f;

    /// <summary>
    /// Stamina drain is off by default, and UpdateStaminaDrain also does nothing while the rate for
    /// the current mode is zero or negative.
    /// </summary>
    [Header("Stamina Balance")]
    public bool m_useStaminaDrain = false;
    public float m_normalStaminaDrainPerSecond = 0f;
    public float m_boostStaminaDrainPerSecond = 0f;
    public float m_minStaminaForBoost = 0f;

    /// <summary>
    /// Created lazily for the local player only; hidden when not flying and destroyed when the
    /// component is disabled or the player is not local.
    /// </summary>
    private FlightHudWidget m_jetpackHud;
    private float m_nextJetpackHudUpdate;
    /// <summary>
    /// NaN and null mean nothing has been sent yet; ResetFlightState and StartFlight put these
    /// back.
    /// </summary>
    private float m_lastForwardSpeed = float.NaN;
    private float m_lastAnimatorSpeed = float.NaN;
    /// <summary>
    /// -1 marks the count as stale so GetCachedFuelCount queries the inventory on its next call.
    /// </summary>
    private int m_cachedFuelCount = -1;
    private bool? m_lastOnGround;
    private bool? m_lastInWater;
    private bool? m_lastEncumbered;
    /// <summary>
    /// Pairs of original and replacement clips read from the override controller at takeoff;
    /// UpdateAnimation rewrites the replacements when the pose changes.
    /// </summary>
    private readonly List<KeyValuePair<AnimationClip, AnimationClip>> m_flightOverrides =
        new List<KeyValuePair<AnimationClip, AnimationClip>>();
    private float m_nextFuelCountRefresh;
    /// <summary>
    /// Milliseconds spent in UpdateFlight and the number of calls since the last performance log;
    /// the log prints their average and zeroes both.
    /// </summary>
    private float m_fixedWorkMs;
    private int m_fixedWorkSamples;
    private int m_fuelCountQueries;
    private float m_nextJetpackPerfLog;
    /// <summary>
    /// Also used in LimitJetpackAscent as the lower bound for several distances and speeds.
    /// </summary>
    private const float JetpackHudRefreshInterval = 0.1f;
    private const float FuelCountRefreshInterval = 0.25f;
    private const float JetpackPerfLogInterval = 5f;

    [Header("Jetpack HUD")]
    public bool m_showJetpackHud = true;
    public float m_hudWidth = 280f;
    public float m_hudHeight = 90f;
    public float m_hudBottomOffset = 145f;

    // === Flight ===
    [Header("Flight")]
    private bool Flying = false;
    private bool Landing = false;
    private bool m_isBoosting = false;
    /// <summary>
    /// Last velocity UpdateFlight aimed for, kept only so the performance log can print it.
    /// </summary>
    private Vector3 m_flightTargetVelocity;
    /// <summary>
    /// True while drag, gravity and root motion hold the values saved at takeoff, so a second
    /// StartFlight does not overwrite them with flight values.
    /// </summary>
    private bool m_flightPhysicsCached = false;
    private float m_originalFlightDrag = 0f;
    private bool m_originalFlightGravity = false;
    private bool m_originalRootMotion = false;
    private bool m_externalAnimationSuspended = false;
    /// <summary>
    /// Name of the pose currently applied to the override controller; null forces the next
    /// UpdateAnimation to apply one.
    /// </summary>
    private string m_flightPose;
    /// <summary>
    /// Hysteresis flag for the altitude cap: set above the ceiling, cleared only once the player is
    /// back at or below the recovery threshold.
    /// </summary>
    private bool m_recoveringAltitude;
    /// <summary>
    /// Position and accumulated seconds used to tell real flying apart from hovering when training
    /// the skill.
    /// </summary>
    private Vector3 m_trainingPosition;
    private float m_trainingSeconds;

    /// <summary>
    /// Puts back the drag, gravity and root-motion values saved by StartFlight; does nothing when
    /// nothing is saved, and clears the flag so the next takeoff saves fresh values.
    /// </summary>
    private void RestoreFlightPhysics()
    {
        if (!m_flightPhysicsCached)
        {
            return;
        }

        if (m_player != null && m_player.m_body != null)
        {
            m_player.m_body.drag = m_originalFlightDrag;
            m_player.m_body.useGravity = m_originalFlightGravity;

            if (m_player.m_animator != null)
            {
                m_player.m_animator.applyRootMotion = m_originalRootMotion;
            }
        }

        m_flightPhysicsCached = false;
    }

    /// <summary>
    /// True only while this enabled component is flying a living player whose network view is valid
    /// and owned here.
    /// </summary>
    internal bool ControlsFlightMotion =>
        isActiveAndEnabled && Flying && m_player != null && !m_player.IsDead() &&
        m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    /// <summary>
    /// Horizontal and climb speeds before the skill bonus; UpdateFlight multiplies them by 1 + 0.2
    /// × skill factor.
    /// </summary>
    public float normalSpeed = 18f;
    public float boostSpeed = 65f;

    public float ascendNormalSpeed = 34f;
    public float ascendBoostSpeed = 70f;

    [Header("Altitude Limit")]
    public float maxAltitudeAboveSurface = 60f;
    public float altitudeSlowdownDistance = 8f;
    public float altitudeRecoveryMargin = 3f;
    public float altitudeDescentSpeed = 6f;
    /// <summary>
    /// Fixed time of the previous training sample; -1 makes the next sample restart the count.
    /// </summary>
    private float m_lastTrainingTime = -1f;
    
    /// <summary>
    /// Vertical speed UpdateLanding blends toward while descending after the engines cut.
    /// </summary>
    public float landingSpeed = -3f;

    /// <summary>
    /// Vertical target while Alt is held during flight; it overrides the climb request.
    /// </summary>
    public float descendSpeed = -22f;

    public void Awake()
    {
        TryCacheComponents();
    }

    /// <summary>
    /// Awake may run before the player's body and animator are ready, so Start caches again, then
    /// captures the animator and looks up the fuel item.
    /// </summary>
    public void Start()
    {
        TryCacheComponents();
        EnsureAnimatorOverride();
        ResolveFuelItem();
    }

    /// <summary>
    /// Fills in any missing Player or ZNetView, then reports whether every part the jetpack drives
    /// is present; a false result makes most callers reset flight state.
    /// </summary>
    private bool TryCacheComponents()
    {
        if (m_player == null)
        {
            m_player = GetComponent<Player>();
        }

        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }

        return m_player != null && m_nview != null && m_player.m_body != null && m_player.m_zanim != null && m_player.m_animator != null;
    }

    /// <summary>
    /// OrigAnimator is only captured when it is unset and the current controller is not the custom
    /// one, so the override is never saved as the original; the override itself is built once from
    /// OrigAnimator.
    /// </summary>
    private void EnsureAnimatorOverride()
    {
        if (!TryCacheComponents())
        {
            return;
        }

        RuntimeAnimatorController currentRuntimeAnimator =m_player.m_animator.runtimeAnimatorController;
        if (currentRuntimeAnimator == null)
        {
            return;
        }

        if (OrigAnimator == null && (CustomAnimator == null || currentRuntimeAnimator != CustomAnimator))
        {
            OrigAnimator = currentRuntimeAnimator;
        }

        if (CustomAnimator == null && OrigAnimator != null)
        {
            CustomAnimator = JetpackFlight.MakeAoc(JetpackFlight.JetAnimMap, OrigAnimator);
        }
    }

    /// <summary>
    /// If the item database or prefab is missing, m_fuelItem stays null and fuel checks treat
    /// flight as unlimited.
    /// </summary>
    private void ResolveFuelItem()
    {
        if (ObjectDB.instance)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab("STA_Energybatery".GetStableHashCode());

            if (item != null && item.TryGetComponent(out ItemDrop itemDrop))
            {
                m_fuelItem = itemDrop;
            }
        }
    }

    /// <summary>
    /// Full teardown used on failure, death and disable: physics, loops and jet effects stop,
    /// gravity is forced on even if it was off before flight, all animation caches go stale, and
    /// suspended weapon animations resume.
    /// </summary>
    private void ResetFlightState(bool restoreAnimator = true)
    {
        RestoreFlightPhysics();
        StopContinuousEffects();
        DeactivateJetEffects();

        if (restoreAnimator && m_player != null &&m_player.m_animator != null && OrigAnimator != null)
        {
            m_player.m_animator.runtimeAnimatorController = OrigAnimator;
            m_player.m_animator.speed = 1f;
        }

        if (m_player != null && m_player.m_body != null)
        {
            m_player.m_body.useGravity = true;
        }

        Landing = false;
        Flying = false;
        m_isBoosting = false;
        FoundJetEffects = false;
        m_lastOnGround = null;
        m_lastInWater = null;
        m_lastEncumbered = null;
        m_lastForwardSpeed = float.NaN;
        m_lastAnimatorSpeed = float.NaN;
        m_cachedFuelCount = -1;
        m_nextFuelCountRefresh = 0f;
        ResumeWeaponAnimations();
    }

    /// <summary>
    /// The flag makes resuming happen at most once per suspension in StartFlight.
    /// </summary>
    private void ResumeWeaponAnimations()
    {
        if (!m_externalAnimationSuspended)
        {
            return;
        }

        m_externalAnimationSuspended = false;
        if (m_player != null)
        {
            RifleAnimationSystem.ResumeAfterExternalAnimation(m_player);
        }
    }

    /// <summary>
    /// Non-owners return before reading input, so only the owning client starts, lands or eases a
    /// landing.
    /// </summary>
    public void FixedUpdate()
    {
        if (!TryCacheComponents())
        {
            ResetFlightState();
            return;
        }

        // A dead player also gets this component disabled, so nothing more runs until it is
        // enabled again.
        if (!(m_nview && m_nview.IsValid()) || !m_nview.IsOwner())
        {
            return;
        }

        if (m_player.IsDead())
        {
            ResetFlightState();
            base.enabled = false;
            return;
        }

        // Both checks use the press of Jump in this step, so holding Shift and Alt together starts
        // nothing; landing wins while flying.
        bool startButtonPressed = ZInput.GetButtonDown("Jump") &&
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

        bool landButtonPressed = ZInput.GetButtonDown("Jump") &&
            (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));

        if (Flying && landButtonPressed)
        {
            StartLand();
        }
        else
        {
            if (!Flying)
            {
                // Takeoff needs a battery in the inventory, unless no fuel item was resolved.
                if (startButtonPressed && !landButtonPressed && HasFuel())
                {
                    StartFlight();
                }
            }
            else
            {
                if (!HasFuel())
                {
                    StartLand();
                }
            }

            // While flying the animator is told the player is on the ground so locomotion blending
            // keeps working; while landing it is told airborne.
            if (Flying || Landing)
            {
                SetJetAnimationBool(Character.s_onGround, Flying, ref m_lastOnGround);
                SetJetAnimationBool(Character.s_inWater, false, ref m_lastInWater);
                SetJetAnimationBool(Character.s_encumbered, false, ref m_lastEncumbered);
            }

            // UpdateLanding returns true while still in the air; once grounded or dead it returns
            // false and OnLand finishes the landing in the same step.
            if (Landing)
            {
                if (UpdateLanding())
                {
                    return;
                }

                OnLand();
            }
        }
    }

    /// <summary>
    /// LateUpdate runs every frame, so the HUD and log use their own unscaled-time intervals.
    /// </summary>
    private void LateUpdate()
    {
        LogJetpackPerformance();
        UpdateJetpackHud();
    }

    /// <summary>
    /// Takes off: suspends rifle animations, rebuilds the override if the base controller changed,
    /// saves physics once, refills an empty battery timer, disables gravity and root motion, swaps
    /// in the flight controller and starts the jet effects.
    /// </summary>
    public void StartFlight()
    {
        if (!TryCacheComponents())
        {
            return;
        }

        RifleAnimationSystem.SuspendForExternalAnimation(m_player);
        m_externalAnimationSuspended = true;

        RuntimeAnimatorController runtime =m_player.m_animator.runtimeAnimatorController;

        // The controller on the animator may be the flight override or a rifle override, so both
        // are peeled back to reach the true base controller.
        if (runtime == CustomAnimator)
            runtime = OrigAnimator;

        runtime = RifleAnimationSystem.UnwrapRifleOverride(m_player, runtime);

        // A new base means the old override was built from a stale controller; it is destroyed and
        // cleared so EnsureAnimatorOverride builds a fresh one.
        if (runtime != OrigAnimator)
        {
            if (CustomAnimator != null)
                UnityEngine.Object.Destroy(CustomAnimator);

            CustomAnimator = null;
            OrigAnimator = runtime;
        }

        EnsureAnimatorOverride();

        m_flightPose = null;
        m_flightOverrides.Clear();
        (CustomAnimator as AnimatorOverrideController)?.GetOverrides(m_flightOverrides);

        FindJetEffects();

        if (!m_flightPhysicsCached)
        {
            m_originalFlightDrag = m_player.m_body.drag;
            m_originalFlightGravity = m_player.m_body.useGravity;
            m_originalRootMotion = m_player.m_animator.applyRootMotion;
            m_flightPhysicsCached = true;
        }

        m_player.Message(MessageHud.MessageType.Center, "<color=orange>Jetpack activado</color>");

        Flying = true;
        Landing = false;
        m_recoveringAltitude = false;
        m_trainingSeconds = 0f;
        m_lastTrainingTime = -1f;
        m_trainingPosition = m_player.m_body.position;
        m_isBoosting = false;
        m_lastForwardSpeed = float.NaN;
        m_lastAnimatorSpeed = float.NaN;
        m_cachedFuelCount = -1;

        // Only an empty timer is refilled, so partial battery life from a previous flight is kept.
        if (m_fuelTimer <= 0f)
        {
            m_fuelTimer = m_secondsPerFuel;
        }

        m_player.m_body.useGravity = false;
        m_player.m_animator.applyRootMotion = false;

        if (CustomAnimator != null)
        {
            m_player.m_animator.runtimeAnimatorController = CustomAnimator;
        }

        ActivateJetEffects();

        m_startEffects.Create(
            transform.position,
            transform.rotation,
            null,
            1f);
    }

    /// <summary>
    /// Engines cut: physics and the normal controller come back and the loop effects stop, but jet
    /// flames keep burning until OnLand.
    /// </summary>
    public void StartLand()
    {
        RestoreFlightPhysics();
        Flying = false;
        Landing = true;
        m_isBoosting = false;
        StopContinuousEffects();

        if (m_player != null && m_player.m_animator != null && OrigAnimator != null)
        {
            m_player.m_animator.runtimeAnimatorController = OrigAnimator;
            m_player.m_animator.speed = 1f;
        }
    }

    /// <summary>
    /// Physics is restored before the component check so a failed check still leaves the body in
    /// its normal state.
    /// </summary>
    public void OnLand()
    {
        RestoreFlightPhysics();
        if (!TryCacheComponents())
        {
            ResetFlightState();
            return;
        }

        Landing = false;
        m_isBoosting = false;
        StopContinuousEffects();

        m_stopEffects.Create(
            transform.position,
            transform.rotation,
            null,
            1f);

        DeactivateJetEffects();

        if (OrigAnimator != null)
        {
            m_player.m_animator.runtimeAnimatorController = OrigAnimator;
        }

        m_player.m_body.useGravity = true;
        m_player.m_animator.speed = 1f;
        ResumeWeaponAnimations();
    }

    /// <summary>
    /// One flight step of length dt: camera-relative input gives a target velocity that the body
    /// approaches at a fixed acceleration, and all input is ignored while the player cannot take
    /// input.
    /// </summary>
    public void UpdateFlight(float dt)
    {
        if (!TryCacheComponents())
        {
            ResetFlightState();
            return;
        }

        float physicsStartTime = Time.realtimeSinceStartup;

        Vector3 inputDirection = Vector3.zero;

        bool isInputEnabled = m_player.TakeInput();

        bool isMovingForward = isInputEnabled && ZInput.GetButton("Forward");
        bool isMovingBackward = isInputEnabled && ZInput.GetButton("Backward");
        bool isMovingLeft = isInputEnabled && ZInput.GetButton("Left");
        bool isMovingRight = isInputEnabled && ZInput.GetButton("Right");

        if (GameCamera.instance != null)
        {
            if (isMovingForward)
            {
                inputDirection += GameCamera.instance.transform.forward;
            }

            if (isMovingBackward)
            {
                inputDirection -= GameCamera.instance.transform.forward;
            }

            if (isMovingLeft)
            {
                inputDirection -= GameCamera.instance.transform.right;
            }

            if (isMovingRight)
            {
                inputDirection += GameCamera.instance.transform.right;
            }
        }

        // Input is flattened and normalized, so forward plus right gives a unit diagonal and
        // camera pitch never adds climb.
        inputDirection.y = 0f;

        if (inputDirection.sqrMagnitude > 0.0001f)
        {
            inputDirection.Normalize();
        }

        bool isAscendButtonPressed = isInputEnabled && ZInput.GetButton("Jump");
        
        bool isVirtualDescendButtonPressed = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        // Descending needs Alt without Jump, so the two vertical requests never apply at once.
        bool isVirtualDescending = isInputEnabled && isVirtualDescendButtonPressed && !isAscendButtonPressed;
        bool isBoostButtonPressed = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        // Boost needs Shift plus horizontal input or Jump; descending alone does not count as
        // moving.
        bool isMoving = inputDirection.sqrMagnitude > 0.1f || isAscendButtonPressed;

        bool boostMode = isBoostButtonPressed && isMoving;
        m_isBoosting = boostMode;

        UpdateFuel(dt, boostMode);

        // Skill factor 0.5 gives an upgrade of 1.1, so normal speed 18 becomes 19.8 and boost 65
        // becomes 71.5.
        float skillFactor = JetpackSkill.Factor(m_player);
        float skillUpgrade = 1f + 0.2f * skillFactor;
        float currentHorizontalSpeed = (boostMode ? boostSpeed : normalSpeed) * skillUpgrade;
        float currentAscendSpeed = (boostMode ? ascendBoostSpeed : ascendNormalSpeed) * skillUpgrade;
        float acceleration = boostMode ? 90f : 40f;

        float verticalVelocity = 0f;

        if (isVirtualDescending)
        {
            verticalVelocity = descendSpeed;
        }
        else if (isAscendButtonPressed)
        {
            verticalVelocity = currentAscendSpeed;
        }

        Vector3 targetVelocity = inputDirection * currentHorizontalSpeed;
        targetVelocity.y = LimitJetpackAscent(verticalVelocity, acceleration, currentAscendSpeed);
        m_flightTargetVelocity = targetVelocity;
        UpdateJetpackExperience(dt, isMoving || isVirtualDescending);

        Vector3 currentVelocity = m_player.m_body.linearVelocity;
        // Velocity changes by at most dt × acceleration per step; with a 0.02 step that is 0.8 m/s
        // normally and 1.8 m/s with boost.
        Vector3 controlledVelocity = Vector3.MoveTowards(
            new Vector3(currentVelocity.x, 0f, currentVelocity.z),
            new Vector3(targetVelocity.x, 0f, targetVelocity.z),
            dt * acceleration);
        controlledVelocity.y = Mathf.MoveTowards(currentVelocity.y, targetVelocity.y, dt * acceleration);
        // The player's pushback is added on top of the steered velocity before it is written to
        // the body.
        m_player.AddPushbackForce(ref controlledVelocity);

        // Gravity and drag are forced off every step and spin is cleared, so nothing but this
        // routine changes the body's speed.
        m_player.m_body.useGravity = false;
        m_player.m_body.drag = 0f;
        m_player.m_body.linearVelocity = controlledVelocity;
        m_player.m_body.angularVelocity = Vector3.zero;
        // Ground-touch time, peak altitude and fall timer are pinned each step so time and height
        // spent flying are not carried into the player's airborne tracking.
        m_player.m_lastGroundTouch = 0f;
        m_player.m_maxAirAltitude = m_player.transform.position.y;

        float velocityY = m_player.m_body.linearVelocity.y;
        
        bool isRising = targetVelocity.y > 0.1f || velocityY > 1.0f;
        bool isDescending = isVirtualDescending || velocityY < -1.0f;
        bool isMovingHoriz = inputDirection.sqrMagnitude > 0.05f;
        
        SetJetAnimationBool(Character.s_onGround, true, ref m_lastOnGround);
        m_player.m_zanim.SetBool(Character.s_animatorFalling, false);
        m_player.m_fallTimer = 0f;

        // Forward speed 7 drives the sprint-like blend during boost, 1 a normal move and 0 idle.
        SetJetAnimationFloat(Character.s_forwardSpeed, isMovingHoriz ? (boostMode ? 7f : 1f) : 0f, ref m_lastForwardSpeed);

        UpdateAnimation(boostMode, isAscendButtonPressed, isRising, isDescending, isMovingHoriz);

        m_fixedWorkMs += (Time.realtimeSinceStartup - physicsStartTime) * 1000f;
        m_fixedWorkSamples++;
    }

    /// <summary>
    /// Caps the vertical speed so the player stays below maxAltitudeAboveSurface; without a ground
    /// height only hovering or descending is allowed.
    /// </summary>
    private float LimitJetpackAscent(float requestedSpeed, float acceleration, float ascentSpeed)
    {
        if (ZoneSystem.instance == null ||
            !ZoneSystem.instance.GetGroundHeight(m_player.m_body.position, out float groundHeight))
        {
            return Mathf.Min(requestedSpeed, 0f);
        }

        float terrainHeight = Mathf.Max(groundHeight, ZoneSystem.instance.m_waterLevel);
        float currentHeight = m_player.m_body.position.y - terrainHeight;
        float ceiling = Mathf.Max(1f, maxAltitudeAboveSurface);
        // With a 60 m ceiling and 3 m margin the threshold is 60 - Clamp(3, 0.1, 30) = 57.
        float recoveryThreshold = ceiling - Mathf.Clamp(
            altitudeRecoveryMargin,
            JetpackHudRefreshInterval,
            ceiling * 0.5f);

        if (currentHeight > ceiling)
        {
            m_recoveringAltitude = true;
        }
        else if (currentHeight <= recoveryThreshold)
        {
            m_recoveringAltitude = false;
        }

        // Recovering at 62 m gives min(6, max(0.5, 62 - 57)) = 5, so at most -5 m/s is returned
        // even while Jump is held.
        if (m_recoveringAltitude)
        {
            float recoverySpeed = Mathf.Min(
                Mathf.Max(JetpackHudRefreshInterval, altitudeDescentSpeed),
                Mathf.Max(0.5f, currentHeight - recoveryThreshold));
            return Mathf.Min(requestedSpeed, -recoverySpeed);
        }

        // At 56 m with ascent 34 and slowdown 8, proximity is 34 × 4/8 = 17 and braking is sqrt(2
        // × 40 × 4) - 0.8 ≈ 17.1 for a 0.02 step, so the climb is limited to 17.
        float heightLeft = Mathf.Max(0f, ceiling - currentHeight);
        float proximitySpeed = ascentSpeed * Mathf.Clamp01(
            heightLeft / Mathf.Max(JetpackHudRefreshInterval, altitudeSlowdownDistance));
        float brakingSpeed = Mathf.Max(
            0f,
            Mathf.Sqrt(2f * Mathf.Max(JetpackHudRefreshInterval, acceleration) * heightLeft) -
                acceleration * Time.fixedDeltaTime);

        return Mathf.Min(requestedSpeed, Mathf.Min(proximitySpeed, brakingSpeed));
    }

    /// <summary>
    /// Trains the skill once for every 10 seconds of sustained, controlled movement.
    /// </summary>
    private void UpdateJetpackExperience(float dt, bool hasMovementInput)
    {
        float elapsed = Time.fixedTime - m_lastTrainingTime;
        float traveled = Vector3.Distance(m_player.m_body.position, m_trainingPosition);

        // A first sample, a non-positive gap or a gap over 1.5 steps breaks the streak, so pauses
        // and teleports restart the count.
        if (m_lastTrainingTime < 0f || elapsed <= 0f || elapsed > dt * 1.5f)
        {
            m_trainingSeconds = 0f;
        }
        else if (hasMovementInput && !m_recoveringAltitude &&
                 traveled > elapsed * 2f && traveled < elapsed * 200f)
        {
            m_trainingSeconds += elapsed;
            // The remainder is kept, so 10.3 seconds trains once and leaves 0.3.
            if (m_trainingSeconds >= 10f)
            {
                m_trainingSeconds -= 10f;
                JetpackSkill.Train(m_player);
            }
        }

        m_lastTrainingTime = Time.fixedTime;
        m_trainingPosition = m_player.m_body.position;
    }

    public void UpdateAnimation(
        bool boostMode,
        bool ascending,
        bool isRising,
        bool isDescending,
        bool isMovingHoriz)
    {
        if (!TryCacheComponents())
        {
            ResetFlightState();
            return;
        }

        // Pose priority is boost, then rising, then descending, then horizontal motion, then idle.
        string pose = boostMode ? "Anim_Jetpack_Flight_Boost"
            : isRising ? "Anim_Jetpack_Flight_Up_01"
            : isDescending ? "Anim_Jetpack_Flight_Down_02"
            : isMovingHoriz ? "Anim_Jetpack_Flight_Forward"
            : "Anim_Jetpack_Flight_idle";

        // Overrides are rebuilt only when the pose changes, the flight controller is an override
        // controller and a clip exists for the pose; otherwise the previous pose stays.
        if (pose != m_flightPose && CustomAnimator is AnimatorOverrideController aoc && JetpackFlight.TryGetFlightClip(pose, out AnimationClip flightClip))
        {
            for (int index = 0; index < m_flightOverrides.Count; index++)
            {
                AnimationClip original = m_flightOverrides[index].Key;
                // Every original clip named in the jet map is pointed at the same pose clip.
                if (JetpackFlight.JetAnimMap.ContainsKey(original.name))
                    m_flightOverrides[index] = new KeyValuePair<AnimationClip, AnimationClip>(original, flightClip);
            }
            aoc.ApplyOverrides(m_flightOverrides);
            m_flightPose = pose;
        }

        SetJetAnimatorSpeed(1f);

        SetupContinuousEffects();
    }

    private void SetJetAnimationBool(int hash, bool value, ref bool? cachedValue)
    {
        if (m_player == null || m_player.m_zanim == null)
        {
            return;
        }

        // The cache field only records the last value; the value is still sent every call.
        cachedValue = value;
        m_player.m_zanim.SetBool(hash, value);
    }

    private void SetJetAnimationFloat(int hash, float value, ref float cachedValue)
    {
        if (m_player == null || m_player.m_zanim == null)
        {
            return;
        }

        cachedValue = value;
        m_player.m_zanim.SetFloat(hash, value);
    }

    private void SetJetAnimatorSpeed(float value)
    {
        if (m_player == null || m_player.m_animator == null)
        {
            return;
        }

        m_lastAnimatorSpeed = value;
        m_player.m_animator.speed = value;
    }

    /// <summary>
    /// Returns true while the player is still airborne and eases vertical speed; false means the
    /// landing is finished.
    /// </summary>
    public bool UpdateLanding()
    {
        if (!TryCacheComponents())
        {
            ResetFlightState();
            return false;
        }

        if (m_player.IsDead() || m_player.IsOnGround())
        {
            return false;
        }

        Vector3 velocity =m_player.m_body.linearVelocity;

        // Each step closes 5% of the gap: -20 m/s becomes -20 + 0.05 × 17 = -19.15.
        velocity.y = Mathf.Lerp(velocity.y, landingSpeed, 0.05f);

        m_player.m_body.linearVelocity = velocity;
        m_player.m_maxAirAltitude = m_player.transform.position.y;

        return true;
    }

    public void OnEnable()
    {
        TryCacheComponents();
        CytanixPlugin.CytanixLogger.LogDebug("Jetpack enabled");
        RefreshJetEffects();
    }

    /// <summary>
    /// Cancelling first leaves at most one search pending; the half-second delay gives the jet
    /// nodes time to appear under this transform.
    /// </summary>
    public void RefreshJetEffects()
    {
        CancelInvoke(nameof(FindJetEffects));
        FoundJetEffects = false;
        Invoke(nameof(FindJetEffects), 0.5f);
    }

    public void FindJetEffects()
    {
        // Both nodes are searched depth-first, and inactive children are included so effects
        // hidden before flight are still found.
        Transform jetL = Utils.FindChild(transform, "Jet_L", Utils.IterativeSearchType.DepthFirst);
        Transform jetR = Utils.FindChild(transform, "Jet_R", Utils.IterativeSearchType.DepthFirst);

        particles.Clear();
        lights.Clear();

        if (jetL != null)
        {
            particles.AddRange(jetL.GetComponentsInChildren<ParticleSystem>(true));
            lights.AddRange(jetL.GetComponentsInChildren<Light>(true));
        }

        if (jetR != null)
        {
            particles.AddRange(jetR.GetComponentsInChildren<ParticleSystem>(true));
            lights.AddRange(jetR.GetComponentsInChildren<Light>(true));
        }

        FoundJetEffects = particles.Count > 0 || lights.Count > 0;
    }

    public void OnDisable()
    {
        DestroyJetpackHud();

        // Awake and Start must both have run, so a component disabled before starting only loses
        // its HUD.
        if (!didStart || !didAwake)
        {
            return;
        }

        CancelInvoke(nameof(FindJetEffects));

        CytanixPlugin.CytanixLogger.LogDebug("Jetpack disabled");

        ResetFlightState();
    }

    /// <summary>
    /// The override controller is a runtime asset created here, so it is destroyed with the
    /// component.
    /// </summary>
    private void OnDestroy()
    {
        RestoreFlightPhysics();
        ResumeWeaponAnimations();

        if (CustomAnimator != null)
        {
            UnityEngine.Object.Destroy(CustomAnimator);
        }

        DestroyJetpackHud();
    }

    /// <summary>
    /// Called every flight step, but creates the loop effects only when none exist, parented to
    /// this transform.
    /// </summary>
    public void SetupContinuousEffects()
    {
        if (!m_enableContinuousLoopSound)
        {
            StopContinuousEffects();
            return;
        }

        if (m_instantiatedContinuousEffects == null)
        {
            m_instantiatedContinuousEffects = m_continuousEffects.Create(
                transform.position,
                transform.rotation,
                transform,
                1f);
        }
    }

    public void StopContinuousEffects()
    {
        if (m_instantiatedContinuousEffects != null)
        {
            for (int i = 0; i < m_instantiatedContinuousEffects.Length; i++)
            {
                GameObject effect = m_instantiatedContinuousEffects[i];

                if (effect == null)
                {
                    continue;
                }

                // Networked effects are claimed before destruction so this client may remove them
                // across the network; other objects are destroyed locally.
                if (effect.TryGetComponent<ZNetView>(out var nview))
                {
                    nview.ClaimOwnership();
                    nview.Destroy();
                }
                else
                {
                    UnityEngine.Object.Destroy(effect);
                }
            }

            m_instantiatedContinuousEffects = null;
        }
    }

    /// <summary>
    /// Each particle system is reactivated, cleared and replayed with its children so flames start
    /// fresh; lights turn on at intensity 2.5.
    /// </summary>
    public void ActivateJetEffects()
    {
        for (int i = 0; i < particles.Count; i++)
        {
            ParticleSystem particle = particles[i];

            if (particle == null)
            {
                continue;
            }

            particle.gameObject.SetActive(true);
            particle.Clear(true);
            particle.Play(true);
        }

        for (int i = 0; i < lights.Count; i++)
        {
            Light lightComponent = lights[i];

            if (lightComponent == null)
            {
                continue;
            }

            lightComponent.enabled = true;
            lightComponent.intensity = 2.5f;
        }
    }

    /// <summary>
    /// Particles stop and clear at once; their objects stay active for the next ActivateJetEffects.
    /// </summary>
    public void DeactivateJetEffects()
    {
        for (int i = 0; i < particles.Count; i++)
        {
            ParticleSystem particle = particles[i];

            if (particle == null)
            {
                continue;
            }

            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        for (int i = 0; i < lights.Count; i++)
        {
            Light lightComponent = lights[i];

            if (lightComponent == null)
            {
                continue;
            }

            lightComponent.enabled = false;
        }
    }

    public void UpdateStaminaDrain(float dt, bool boostMode)
    {
        if (!m_useStaminaDrain || !TryCacheComponents())
        {
            return;
        }

        float drainPerSecond = boostMode
            ? m_boostStaminaDrainPerSecond
            : m_normalStaminaDrainPerSecond;

        if (drainPerSecond <= 0f)
        {
            return;
        }

        m_player.UseStamina(drainPerSecond * dt);
    }

    /// <summary>
    /// Scaled drain: boost 2.5 with full skill gives 2.5 × 0.75 = 1.875 seconds per second, so a 30
    /// second battery lasts 16 seconds.
    /// </summary>
    public void UpdateFuel(float dt, bool boostMode)
    {
        if (!TryCacheComponents())
        {
            return;
        }

        float drainMultiplier = boostMode
            ? m_boostFuelDrainMultiplier
            : m_normalFuelDrainMultiplier;

        // Jetpack skill: efficiency lowers the fuel drain rate.
        float skillEfficiency = 1f - 0.25f * JetpackSkill.Factor(m_player);
        m_fuelTimer -= dt * drainMultiplier * skillEfficiency;

        // One battery is removed and the overshoot carried over, so -0.2 becomes 29.8 with a 30
        // second battery.
        if (m_fuelTimer <= 0f)
        {
            ConsumeFuel(1);
            m_fuelTimer += m_secondsPerFuel;
        }

        int fuelCount = GetCachedFuelCount();

        // The warning shows only when exactly one battery remains, at most once every 10 seconds.
        if (fuelCount == 1 && Time.time - m_lastFuelWarningMsgTime > 10f)
        {
            m_player.Message(MessageHud.MessageType.Center, $"<color=yellow>Baterías: {fuelCount}, aterrizaje recomendado.</color>");
            m_lastFuelWarningMsgTime = Time.time;
        }
    }

    /// <summary>
    /// Without a resolved fuel item flight is unlimited, while CountFuel reports 0 and ConsumeFuel
    /// removes nothing.
    /// </summary>
    public bool HasFuel()
    {
        string fuelItemName = GetFuelItemName();

        if (fuelItemName == null)
        {
            return true;
        }

        Inventory inventory = m_player != null ? m_player.GetInventory() : null;

        return inventory != null && inventory.HaveItem(fuelItemName, true);
    }

    public int CountFuel()
    {
        string fuelItemName = GetFuelItemName();

        if (fuelItemName == null)
        {
            return 0;
        }

        Inventory inventory = m_player != null ? m_player.GetInventory() : null;

        return inventory != null ? inventory.CountItems(fuelItemName, -1, true) : 0;
    }

    /// <summary>
    /// Counts the inventory at most every 0.25 seconds of unscaled time unless marked stale, and
    /// tallies each query for the performance log.
    /// </summary>
    private int GetCachedFuelCount()
    {
        if (m_cachedFuelCount < 0 || Time.unscaledTime >= m_nextFuelCountRefresh)
        {
            m_cachedFuelCount = CountFuel();
            m_fuelCountQueries++;
            m_nextFuelCountRefresh = Time.unscaledTime + FuelCountRefreshInterval;
        }

        return m_cachedFuelCount;
    }

    public void ConsumeFuel(int amount)
    {
        string fuelItemName = GetFuelItemName();

        if (fuelItemName == null)
        {
            return;
        }

        Inventory inventory = m_player != null ? m_player.GetInventory() : null;

        inventory?.RemoveItem(fuelItemName, amount, -1, true);
        // Marks the count stale so the next read reflects the removal.
        m_cachedFuelCount = -1;
    }

    private string GetFuelItemName()
    {
        if (m_fuelItem == null || m_fuelItem.m_itemData == null || m_fuelItem.m_itemData.m_shared == null)
        {
            return null;
        }

        return m_fuelItem.m_itemData.m_shared.m_name;
    }

    /// <summary>
    /// Order matters: a disabled HUD is hidden, a non-local player or disabled component destroys
    /// it, and a player not flying or landing hides it.
    /// </summary>
    private void UpdateJetpackHud()
    {
        if (!m_showJetpackHud)
        {
            HideJetpackHud();
            return;
        }

        if (!enabled || m_player == null || Player.m_localPlayer != m_player)
        {
            DestroyJetpackHud();
            return;
        }

        if (!Flying && !Landing)
        {
            HideJetpackHud();
            return;
        }

        EnsureJetpackHud();

        if (m_jetpackHud == null)
        {
            return;
        }

        m_jetpackHud.SetVisible(true);

        // Visibility updates every frame, but text and bars refresh only every 0.1 seconds.
        if (Time.unscaledTime < m_nextJetpackHudUpdate)
        {
            return;
        }

        m_nextJetpackHudUpdate = Time.unscaledTime + JetpackHudRefreshInterval;

        string state = Flying ? "VUELO" : "ATERRIZANDO";
        int fuelCount = GetCachedFuelCount();
        // 12 seconds left of 30 fills the energy bar to 0.4 and shows 40%; a non-positive battery
        // life shows an empty bar.
        float fuel01 = m_secondsPerFuel > 0f ? Mathf.Clamp01(m_fuelTimer / m_secondsPerFuel) : 0f;
        float boost01 = m_isBoosting ? 1f : 0f;

        m_jetpackHud.SetContent(
            $"JETPACK | {state} | Baterias: {fuelCount}",
            fuel01,
            $"ENERGIA {Mathf.RoundToInt(fuel01 * 100f)}%",
            boost01,
            m_isBoosting ? "BOOST ACTIVO" : "BOOST INACTIVO",
            "Shift+Espacio activar | Alt+Espacio aterrizar | Shift boost");
    }

    private void EnsureJetpackHud()
    {
        if (m_jetpackHud != null)
        {
            return;
        }

        // With default sizes the widget is anchored 145 + 90 × 0.5 = 190 units up.
        Vector2 anchoredPosition = new Vector2(0f, m_hudBottomOffset + (m_hudHeight * 0.5f));
        m_jetpackHud = FlightHudWidget.Create(
            "VOR_JetpackFlightHUD",
            "JetpackFlight",
            LightweightHudArt.LoadPanelSprite("jetpack_flight_hud_panel.png"),
            new Vector2(m_hudWidth, m_hudHeight),
            anchoredPosition,
            new Color(0.05f, 0.88f, 1f, 0.92f),
            new Color(1f, 0.42f, 0.04f, 0.92f),
            LightweightHudArt.LoadBarSprite("jetpack_energy_bar_fill.png"),
            LightweightHudArt.LoadBarSprite("jetpack_boost_bar_fill.png"));
    }

    private void HideJetpackHud()
    {
        if (m_jetpackHud != null)
        {
            m_jetpackHud.SetVisible(false);
        }
    }

    private void DestroyJetpackHud()
    {
        if (m_jetpackHud == null)
            return;

        UnityEngine.Object.Destroy(m_jetpackHud.gameObject);
        m_jetpackHud = null;
        // Zeroing the refresh time lets a new widget be filled on its first update.
        m_nextJetpackHudUpdate = 0f;
    }

    /// <summary>
    /// Logs flight state every 5 seconds of unscaled time for the local player; the timer advances
    /// even when there are no samples, and counters are zeroed only after a line is written.
    /// </summary>
    private void LogJetpackPerformance()
    {
        if (m_player == null || Player.m_localPlayer != m_player)
        {
            return;
        }

        float now = Time.unscaledTime;
        if (now < m_nextJetpackPerfLog)
        {
            return;
        }

        m_nextJetpackPerfLog = now + JetpackPerfLogInterval;

        if (m_fixedWorkSamples <= 0)
        {
            return;
        }

        // For example 12 ms over 250 steps logs 0.048.
        float fixedAvgMs = m_fixedWorkMs / m_fixedWorkSamples;
        Vector3 velocity = m_player.m_body != null ? m_player.m_body.linearVelocity : Vector3.zero;
        float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
        float targetHorizontalSpeed = new Vector2(m_flightTargetVelocity.x, m_flightTargetVelocity.z).magnitude;

        CytanixPlugin.CytanixLogger.LogInfo(
            "[JetpackPerf] flying=" + Flying +
            " landing=" + Landing +
            " boost=" + m_isBoosting +
            " speedH=" + horizontalSpeed.ToString("0.0") + "/" + targetHorizontalSpeed.ToString("0.0") +
            " speedY=" + velocity.y.ToString("0.0") + "/" + m_flightTargetVelocity.y.ToString("0.0") +
            " skill=" + (JetpackSkill.Factor(m_player) * 100f).ToString("0.0") +
            " fixedAvgMs=" + fixedAvgMs.ToString("0.###") +
            " samples=" + m_fixedWorkSamples +
            " fuelQueries=" + m_fuelCountQueries +
            " hud=" + (m_jetpackHud != null ? 1 : 0));

        m_fixedWorkMs = 0f;
        m_fixedWorkSamples = 0;
        m_fuelCountQueries = 0;
    }
}
