/*
 * Per-player component that switches a character between the game's native Animator and a rifle
 * presentation built from an AnimatorOverrideController plus a PlayableGraph. Signals come in
 * three ways: local equip and unequip calls, replicated hand hashes for remote players, and a ZDO
 * integer used as a fallback. These feed ActivateRifle and DeactivateRifle, which install or
 * remove the override controller and build or destroy the graph. While a rifle is active, Update
 * copies Animator parameters into the graph's controller playable at 20 Hz, reads its base and
 * upper layer states, and picks a clip role and avatar mask for a second layer-mixer input,
 * crossfading between two clip slots. Dodges, external suspension and controller overwrites tear
 * the graph down and replay the captured layer states onto the native Animator so the pose carries
 * across. Local hotkeys add state and bone logging and an editor for per-rifle visual offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Cytanix
{
    /// <summary>
    /// Per-player runtime locomotion/equipment transition controller.
    ///
    /// Composition:
    ///   - Crossbow = vanilla Valheim Animator base/network layer.
    ///   - Rifle    = persistent upper-body visual PlayableGraph for local AND remote players.
    ///   - Melee    = vanilla while externally suspended; the rifle graph cannot override its torso pose.
    ///
    /// The Animator's original RuntimeAnimatorController is only ever mutated by an
    /// AnimatorOverrideController, and it is always restored to the original vanilla
    /// controller when the rifle is removed.
    /// </summary>
    internal sealed class RifleAnimationController : MonoBehaviour
    {
        /// <summary>
        /// ZDO key where the owning client publishes the active rifle hash, or 0 when none. Remote
        /// copies read it in RefreshRemoteFromZdo when their VisEquipment hashes are not known yet.
        /// </summary>
        private const string ZdoRifleWeaponHash = "VOR_RifleAnimWeaponHash_AOC_V1";
        /// <summary>
        /// Seconds between EnforceAoc checks. InvokeRepeating schedules them on activation and
        /// again when external suspension ends.
        /// </summary>
        private const float EnforceInterval = 1f;
        /// <summary>
        /// Calibration hotkeys are read only on the local player while a rifle is active. F7
        /// toggles the editor, Insert logs the current values and Delete resets the active rifle's
        /// entry.
        /// </summary>
        private const KeyCode RifleCalibrationToggleKey = KeyCode.F7;
        private const KeyCode RifleCalibrationPrintKey = KeyCode.Insert;
        private const KeyCode RifleCalibrationResetKey = KeyCode.Delete;
        /// <summary>
        /// Per-keypress increments for the calibration editor. Shift multiplies them by 5 and Ctrl
        /// by 0.2, so one position press moves 0.025 or 0.001 instead of 0.005.
        /// </summary>
        private const float RifleCalibrationPositionStep = 0.005f;
        private const float RifleCalibrationRotationStep = 1f;
        private const float RifleCalibrationScaleStep = 0.01f;

        /// <summary>
        /// Static, so calibration mode is shared by every controller instance. Only the local
        /// player's instance reads the keys that change or use it.
        /// </summary>
        private static bool _rifleCalibrationMode;
        private Player _player;
        private ZNetView _nview;
        private Animator _animator;
        /// <summary>
        /// The controller the override controller was built from. It goes back onto the Animator on
        /// removal, suspension, dodge bypass and cleanup, but only when the Animator still holds
        /// _rifleAoc or the bypass forces it.
        /// </summary>
        private RuntimeAnimatorController _baseController;
        /// <summary>
        /// Override controller wrapping _baseController. RestoreOriginalOverrides runs after every
        /// install and rebuild, so each original clip maps to itself and the graph's controller
        /// playable plays vanilla motion.
        /// </summary>
        private AnimatorOverrideController _rifleAoc;
        /// <summary>
        /// Source of the current _rifleAoc. When the Animator's controller differs from it,
        /// EnsurePersistentAocInstalled builds a new override controller.
        /// </summary>
        private RuntimeAnimatorController _aocBuiltFrom;
        private bool _rifleActive;
        /// <summary>
        /// Set by SetExternalSuspended. While true, no graph is built, Update skips the rifle loop
        /// and EnforceAoc does nothing.
        /// </summary>
        private bool _externalSuspended;
        /// <summary>
        /// Re-entry guard so CleanupControllerState cannot recurse if destruction triggers another
        /// cleanup call while one is running.
        /// </summary>
        private bool _cleaningUp;
        /// <summary>
        /// Stable hash of the active rifle prefab; 0 means none. It is also the key into
        /// RifleVisualCalibrations.
        /// </summary>
        private int _activeRifleHash;
        /// <summary>
        /// Item hashes last reported for a remote player's right and left hands. A change to either
        /// re-runs EvaluateRemoteHashes.
        /// </summary>
        private int _remoteRightHash;
        private int _remoteLeftHash;
        /// <summary>
        /// Last value written to the ZDO key. The int.MinValue start makes the first write happen
        /// even when that value is 0.
        /// </summary>
        private int _lastWrittenNetworkHash = int.MinValue;
        /// <summary>
        /// Limits the animator clip inventory log to one time per controller instance.
        /// </summary>
        private bool _loggedAnimatorInventory;

        // Persistent upper-body graph state.
        private bool _persistentAocInstalled;
        /// <summary>
        /// Time.time at which Update next runs parameter sync and role selection. Graph creation
        /// sets it to 0 so the first tick runs on the next frame.
        /// </summary>
        private float _nextUpperTick;
        private const float UpperTickInterval = 0.05f; // 20 Hz sync/select loop; graph itself evaluates every frame.
        /// <summary>
        /// Length of the mask fade-in used when the body returns from an equip, reload, dodge or
        /// unsupported state.
        /// </summary>
        private const float SpecialRecoveryFadeSeconds = 0.18f;
        /// <summary>
        /// Set whenever vanilla has taken the whole body. The next SwitchRoleContinuous with a
        /// non-Off mask clears it and fades the custom layer in instead of snapping input 1 to
        /// weight 1.
        /// </summary>
        private bool _recoverCustomAfterSpecialState;

        // Native dodge bypass. The persistent AOC intercepts every post-dodge
        // locomotion transition; pulling runtimeAnimatorController out here lets
        // vanilla Dodge -> Movement play cleanly with NO vanilla transition delay,
        // then the AOC is reinstalled once the native controller is stable again.
        private bool _nativeDodgeBypass;
        /// <summary>
        /// Bypass bookkeeping. It records whether a dodge state has been seen, when the base layer
        /// first settled on a supported state (0 means not yet), and when the bypass began, for the
        /// failsafe.
        /// </summary>
        private bool _nativeDodgeSawDodge;
        private float _nativeDodgeStableSince;
        private float _nativeDodgeStartedAt;
        /// <summary>
        /// A supported, non-transitioning base state must hold for 0.12 s before the override
        /// controller returns. If no dodge ever appears, or recovery lands on an unsupported state,
        /// the bypass ends after 3 s instead.
        /// </summary>
        private const float NativeDodgeRecoveryStableSeconds = 0.12f;
        private const float NativeDodgeFailsafeSeconds = 3f;

        // A mask change behaves like a static pose at a totally different progress time.
        // Fade the live upper-body mask instead of replacing 0->1 with a hard switch.
        private bool _customMaskFadeActive;
        /// <summary>
        /// Parameters read by UpdateCustomMaskFade. Input 1 weight moves from From to To over
        /// Duration seconds, counted from StartedAt.
        /// </summary>
        private float _customMaskFadeStartedAt;
        private float _customMaskFadeDuration;
        private float _customMaskFadeFrom;
        private float _customMaskFadeTo;
        /// <summary>
        /// Mode the running fade was started for. SetCustomMaskMode lets an in-progress fade
        /// continue when it is asked for this same mode.
        /// </summary>
        private RifleCustomMaskMode _customMaskFadeMode = RifleCustomMaskMode.Off;
        /// <summary>
        /// Graph layout: the controller playable feeds layer-mixer input 0 under the full-body
        /// mask, and the clip mixer feeds input 1 under the selected custom mask. The layer mixer
        /// drives an AnimationPlayableOutput on _animator.
        /// </summary>
        private PlayableGraph _upperGraph;
        private AnimationLayerMixerPlayable _upperLayerMixer;
        private AnimationMixerPlayable _upperClipMixer;
        /// <summary>
        /// Runs _rifleAoc inside the graph. Its parameters are copied from _animator, and its layer
        /// 0 and 1 states drive role selection.
        /// </summary>
        private AnimatorControllerPlayable _vanillaControllerPlayable;

        // Two upper-body roles can crossfade while the source role keeps advancing.
        private const float UpperCrossfadeSeconds = 0.10f;
        /// <summary>
        /// The clip mixer has two slots, and the active slot holds the current role. During a fade
        /// the weight moves from the FadeFrom slot to the FadeTo slot over UpperCrossfadeSeconds.
        /// </summary>
        private int _upperActiveSlot;
        private int _upperFadeFromSlot;
        private int _upperFadeToSlot;
        private bool _upperFadeActive;
        private float _upperFadeStartedAt;
        /// <summary>
        /// True only between a successful EnsureUpperBodyGraph and the next DestroyUpperBodyGraph.
        /// Most graph operations return early when it is false.
        /// </summary>
        private bool _upperGraphValid;
        /// <summary>
        /// Masks are created lazily in EnsureUpperBodyGraph, reused across graph rebuilds, and
        /// destroyed only in CleanupControllerState.
        /// </summary>
        private AvatarMask _lowerBodyMask;
        private AvatarMask _fullBodyMask;
        private AvatarMask _upperBodyMask;
        private AvatarMask _movementArmsMask;
        /// <summary>
        /// The mask on layer-mixer input 1; Off means that input's weight is 0. _customUpperMode
        /// tracks whether the mode is anything other than Off.
        /// </summary>
        private RifleCustomMaskMode _customMaskMode = RifleCustomMaskMode.Off;
        private bool _customUpperMode;
        /// <summary>
        /// Full Animator parameter list and the subset not driven by curves.
        /// BuildSyncableParameterCache fills both.
        /// </summary>
        private AnimatorControllerParameter[] _cachedAnimatorParameters;
        private AnimatorControllerParameter[] _syncableAnimatorParameters;
        /// <summary>
        /// Last value pushed to the controller playable per parameter hash, so unchanged values are
        /// not rewritten. Every cache rebuild clears them, so everything is pushed again.
        /// </summary>
        private readonly Dictionary<int, float> _lastSyncedFloat = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> _lastSyncedBool = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> _lastSyncedInt = new Dictionary<int, int>();
        /// <summary>
        /// One clip playable per role, created on demand in the current graph. The dictionary is
        /// cleared when the graph is destroyed, because its playables go with it.
        /// </summary>
        private readonly Dictionary<RifleAnimationSystem.RifleClipRole, AnimationClipPlayable> _upperPlayables = new Dictionary<RifleAnimationSystem.RifleClipRole, AnimationClipPlayable>();
        /// <summary>
        /// Role bound to the active clip-mixer slot. It is meaningful only while
        /// _hasCurrentUpperRole is true.
        /// </summary>
        private RifleAnimationSystem.RifleClipRole _currentUpperRole;
        private bool _hasCurrentUpperRole;
        /// <summary>
        /// Shot, one-shot and suppression timestamps. DeactivateRifle and CleanupControllerState
        /// reset them.
        /// </summary>
        private float _lastUpperShootAt = -999f;
        private float _upperOneShotUntil;
        private float _suppressUpperUntil;
        /// <summary>
        /// Last base and upper fullPathHash seen by UpdateUpperBodyVisual. A change in the base
        /// hash restarts the fire clip.
        /// </summary>
        private int _lastObservedBaseStateHash;
        private int _lastObservedUpperStateHash;

        // Manual diagnostics. F8 reports the actual current state instead of a
        // theoretical phase estimate, including both halves of an Animator transition.
        private const KeyCode AnimatorStateDumpKey = KeyCode.F8;
        /// <summary>
        /// F9 toggles bone logging every 0.05 s in LateUpdate. A rotation change of 18 degrees or
        /// more, or a hip move of 0.08 or more between samples, is also reported as a jump.
        /// </summary>
        private const KeyCode BoneDiagToggleKey = KeyCode.F9;
        private const float BoneDiagSampleInterval = 0.05f;
        private const float BoneDiagRotationJumpDegrees = 18f;
        private const float BoneDiagHipPositionJump = 0.08f;
        /// <summary>
        /// Set by F9 and read by LateUpdate. _boneDiagSession numbers each run so log lines from
        /// separate rolls can be told apart.
        /// </summary>
        private bool _boneDiagEnabled;
        private float _nextBoneDiagSample;
        private int _boneDiagSession;
        /// <summary>
        /// Snapshot of the last STATE line. The int.MinValue hashes and the -1 mask mode make the
        /// first sample after a reset always count as a change.
        /// </summary>
        private int _boneDiagLastBaseHash = int.MinValue;
        private int _boneDiagLastNextBaseHash = int.MinValue;
        private int _boneDiagLastUpperHash = int.MinValue;
        private int _boneDiagLastNextUpperHash = int.MinValue;
        private bool _boneDiagLastBaseTransition;
        private bool _boneDiagLastUpperTransition;
        private bool _boneDiagLastRifleActive;
        private RifleCustomMaskMode _boneDiagLastMaskMode = (RifleCustomMaskMode)(-1);
        private Vector3 _boneDiagPreviousHipLocalPosition;
        private bool _boneDiagHasPreviousHipPosition;
        /// <summary>
        /// Previous local rotation per sampled bone, used to compute the per-sample angle change.
        /// </summary>
        private readonly Dictionary<HumanBodyBones, Quaternion> _boneDiagPreviousRotations = new Dictionary<HumanBodyBones, Quaternion>();
        /// <summary>
        /// Attack gate. Each StartAttack raises the sequence and opens a 2 s window; the first Hit
        /// inside that window marks the sequence consumed, and later Hits with the same sequence
        /// are rejected.
        /// </summary>
        private int _attackEventSequence;
        private int _consumedAttackEventSequence = -1;
        private float _attackEventWindowUntil;
        private float _lastAttackStartedAt = -999f;
        /// <summary>
        /// Clones of replacement clips that carry copied events, keyed by the source crossbow clip,
        /// so each source is cloned once.
        /// </summary>
        private readonly Dictionary<AnimationClip, AnimationClip> _mechanicsSafeClones = new Dictionary<AnimationClip, AnimationClip>();

        /// <summary>
        /// Per-rifle visual offsets keyed by stable prefab hash, shared by all players because the
        /// dictionary is static. A rifle missing here gets an identity entry on first use, and the
        /// editor changes entries in place for the rest of the session.
        /// </summary>
        private static readonly Dictionary<int, RifleVisualCalibration> RifleVisualCalibrations =
            new Dictionary<int, RifleVisualCalibration>()
            {
                // Initial per-rifle visual offsets. Tune in game with F7 calibration mode;
                // the calibration is a local offset over the equipped visual.
                ["STA_T7IONRIFLE".GetStableHashCode()] = new RifleVisualCalibration(new Vector3( 0.080f, -0.020f,  0.545f), new Vector3(  6f,  8f,  -2f), 0.75f),
                [StringExtensionMethods.GetStableHashCode("STA_ImperialRailblaster")] = new RifleVisualCalibration(new Vector3( 0.060f, -0.025f,  0.165f), new Vector3( 27f,  2f, -21f), 0.42f),
                [StringExtensionMethods.GetStableHashCode("STA_A280C")] = new RifleVisualCalibration(new Vector3( 0.050f,  0.070f,  0.075f), new Vector3( 10f, 4f, -10f), 0.42f),
                [StringExtensionMethods.GetStableHashCode("STA_E11D")] = new RifleVisualCalibration(new Vector3( 0.095f,  0.025f,  0.255f), new Vector3( 19f,  7f, -10f), 0.62f),
                [StringExtensionMethods.GetStableHashCode("STA_E22")] = new RifleVisualCalibration(new Vector3( 0.215f, -0.160f,  0.295f), new Vector3( 34f, 17f, -3f), 0.75f),
                [StringExtensionMethods.GetStableHashCode("STA_E5BLASTER")] = new RifleVisualCalibration(new Vector3( 0.095f, -0.030f,  0.140f), new Vector3( 29f,  6f, -37f), 0.48f),
                [StringExtensionMethods.GetStableHashCode("Riflemandaloriano1")] = new RifleVisualCalibration(new Vector3( 0.060f,  0.090f, -0.135f), new Vector3( 17f,  8f, -99f), 0.52f),
                [StringExtensionMethods.GetStableHashCode("STA_Relbyv10")] = new RifleVisualCalibration(new Vector3( 0.055f, -0.030f,  0.165f), new Vector3( 20f,  6f,  18f), 0.47f),
                [StringExtensionMethods.GetStableHashCode("STA_DLT19BLASTER")] = new RifleVisualCalibration(new Vector3( 0.065f, -0.045f,  0.395f), new Vector3( 14f,  5f, -20f), 0.57f),
                [StringExtensionMethods.GetStableHashCode("Riflemandaloriano")] = new RifleVisualCalibration(new Vector3( 0.076f,  0.130f, -0.140f), new Vector3( 26f,  5.8f, -105f), 1f),
                [StringExtensionMethods.GetStableHashCode("STA_E11BLASTER")] = new RifleVisualCalibration(new Vector3( 0.020f,  0.005f,  0.080f), new Vector3( 35f, -14f, -24f), 0.33f),
                [StringExtensionMethods.GetStableHashCode("STA_EE3")] = new RifleVisualCalibration(new Vector3( 0.030f, -0.020f,  0.050f), new Vector3( 41f, -6f, -10f), 0.49f),
                [StringExtensionMethods.GetStableHashCode("STA_M5")] = new RifleVisualCalibration(new Vector3( 0.085f,  0.130f,  0.285f), new Vector3( 0f,  6f, -17f), 0.70f),
                [StringExtensionMethods.GetStableHashCode("STA_DC15BLASTER")] = new RifleVisualCalibration(new Vector3( 0.010f, -0.050f,  0.205f), new Vector3( 26f, -1f, -12f), 0.65f),
                [StringExtensionMethods.GetStableHashCode("STA_A280BLASTER")] = new RifleVisualCalibration(new Vector3( 0.045f, -0.015f,  0.130f), new Vector3( 34f, -2f, 2f), 0.48f),
            };

        /// <summary>
        /// Reflection handles for the item instance fields on VisEquipment, read through
        /// GetVisEquipmentInstance. A null handle makes that lookup return null.
        /// </summary>
        private static readonly FieldInfo VisEquipmentLeftItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo VisEquipmentRightItemInstanceField =
            AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");

        /// <summary>
        /// Parameter hashes computed once and read on every tick and in diagnostics.
        /// </summary>
        private static readonly int ForwardSpeedHash = Animator.StringToHash("forward_speed");
        private static readonly int SidewaySpeedHash = Animator.StringToHash("sideway_speed");
        private static readonly int StateIHash = Animator.StringToHash("statei");
        /// <summary>
        /// Bones sampled by the diagnostics, in log order. Bones the avatar lacks return null and
        /// are skipped.
        /// </summary>
        private static readonly HumanBodyBones[] BoneDiagBones = new[]
        {
            HumanBodyBones.Hips,
            HumanBodyBones.Spine,
            HumanBodyBones.Chest,
            HumanBodyBones.UpperChest,
            HumanBodyBones.Neck,
            HumanBodyBones.Head,
            HumanBodyBones.LeftShoulder,
            HumanBodyBones.LeftUpperArm,
            HumanBodyBones.LeftLowerArm,
            HumanBodyBones.LeftHand,
            HumanBodyBones.RightShoulder,
            HumanBodyBones.RightUpperArm,
            HumanBodyBones.RightLowerArm,
            HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperLeg,
            HumanBodyBones.LeftLowerLeg,
            HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg,
            HumanBodyBones.RightLowerLeg,
            HumanBodyBones.RightFoot,
        };

        /// <summary>
        /// Mutable local position, euler rotation and uniform scale handed to
        /// RifleVisualCalibrationAnchor.Apply. The parameterless constructor and Reset both give
        /// zero offset, zero rotation and scale 1.
        /// </summary>
        private sealed class RifleVisualCalibration
        {
            internal Vector3 Position;
            internal Vector3 RotationEuler;
            internal float Scale;

            internal RifleVisualCalibration() : this(Vector3.zero, Vector3.zero, 1f) { }

            internal RifleVisualCalibration(Vector3 position, Vector3 rotationEuler, float scale)
            {
                Position = position;
                RotationEuler = rotationEuler;
                Scale = scale;
            }

            internal void Reset()
            {
                Position = Vector3.zero;
                RotationEuler = Vector3.zero;
                Scale = 1f;
            }
        }

        /// <summary>
        /// Eight-way movement direction produced by ResolveDirection and mapped to aim roles.
        /// </summary>
        private enum Direction8 { Forward, Back, Left, Right, ForwardLeft, ForwardRight, BackLeft, BackRight }
        /// <summary>
        /// Which avatar mask layer-mixer input 1 uses. Off means the custom layer has zero weight.
        /// </summary>
        private enum RifleCustomMaskMode { Off, UpperRifle, MovementArmsOnly }

        /// <summary>
        /// Runs when the component is added. Update stays off until ActivateRifle or
        /// EnableDiagnosticHotkeys enables the component.
        /// </summary>
        private void Awake()
        {
            // Components are disabled until this character is actually using a rifle. A per-frame
            // no-op on every nearby Valheim player caused avoidable native Update spill in RenderDoc.
            CacheComponents();
            enabled = false;
        }

        /// <summary>
        /// Turns Update on only for the local player, so the F9 diagnostics work before any rifle
        /// is equipped. Remote instances stay disabled.
        /// </summary>
        internal void EnableDiagnosticHotkeys()
        {
            if (!CacheComponents() || _player == null || _player != Player.m_localPlayer) return;
            enabled = true;
        }

        /// <summary>
        /// Per-frame order: local hotkeys first, then the dodge-bypass monitor, which excludes
        /// everything else, then fades every frame, then the 20 Hz parameter sync and role
        /// selection.
        /// </summary>
        private void Update()
        {
            // Hotkeys are read before the early returns so F9 works even without a rifle or graph.
            // F7 and F8 need an active rifle.
            if (_player != null && _player == Player.m_localPlayer)
            {
                HandleBoneDiagnosticsInput();
                if (_rifleActive)
                {
                    HandleRifleCalibrationInput();
                    HandleAnimatorStateDumpInput();
                }
            }

            if (_player == null) return;

            // During a native dodge the graph does not exist, so only the bypass monitor runs
            // until it hands control back.
            if (_nativeDodgeBypass)
            {
                UpdateNativeDodgeBypass();
                return;
            }

            // With a melee suspension in effect or no graph, nothing below applies, because every
            // step writes to graph playables.
            if (_externalSuspended || !_upperGraphValid) return;

            // Weight fades advance every frame for smooth motion. Only the sync and selection
            // below are throttled to UpperTickInterval.
            UpdateUpperCrossfade();
            UpdateCustomMaskFade();
            if (Time.time < _nextUpperTick) return;
            _nextUpperTick = Time.time + UpperTickInterval;

            SyncVanillaControllerParameters();
            // Mirror native Animator parameters into the graph's controller playable,
            // then pick the rifle upper-body role from the mirrored state.
            if (_rifleActive) UpdateUpperBodyVisual();
            else SetCustomUpperMode(false);
        }

        /// <summary>
        /// Samples in LateUpdate, after animation has been applied for the frame, so the bone
        /// transforms show the final pose. The sampling rate is capped by BoneDiagSampleInterval.
        /// </summary>
        private void LateUpdate()
        {
            if (!_boneDiagEnabled || _player == null || _player != Player.m_localPlayer || _animator == null) return;
            if (Time.time < _nextBoneDiagSample) return;

            _nextBoneDiagSample = Time.time + BoneDiagSampleInterval;
            LogBoneDiagnosticSample();
        }

        /// <summary>
        /// Toggles bone diagnostics on F9 and logs a START or STOP line with the controller and
        /// graph state, plus a HUD message.
        /// </summary>
        private void HandleBoneDiagnosticsInput()
        {
            if (!Input.GetKeyDown(BoneDiagToggleKey)) return;

            _boneDiagEnabled = !_boneDiagEnabled;
            if (_boneDiagEnabled)
            {
                // The new session number tags every log line. Resetting the stored pose stops the
                // first sample from reporting jumps measured against the previous session.
                _boneDiagSession++;
                _nextBoneDiagSample = 0f;
                ResetBoneDiagnosticPreviousPose();
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleBoneDiag START] session=" + _boneDiagSession
                    + " rifle=" + (_rifleActive ? "ON" : "OFF")
                    + " graph=" + (_upperGraphValid ? "ON" : "OFF")
                    + " mask=" + _customMaskMode
                    + " nativeDodge=" + _nativeDodgeBypass
                    + " controller=" + CurrentAnimatorControllerName()
                    + " baseController=" + (_baseController != null ? _baseController.name : "NULL")
                    + " | Press F9 again after the roll.");
                _player?.Message(MessageHud.MessageType.Center, "BONE DIAG ON — haz la rodada", 0, null);
            }
            else
            {
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleBoneDiag STOP] session=" + _boneDiagSession
                    + " rifle=" + (_rifleActive ? "ON" : "OFF")
                    + " frame=" + Time.frameCount);
                _player?.Message(MessageHud.MessageType.Center, "BONE DIAG OFF", 0, null);
            }
        }

        private void ResetBoneDiagnosticPreviousPose()
        {
            _boneDiagPreviousRotations.Clear();
            _boneDiagHasPreviousHipPosition = false;
            _boneDiagLastBaseHash = int.MinValue;
            _boneDiagLastNextBaseHash = int.MinValue;
            _boneDiagLastUpperHash = int.MinValue;
            _boneDiagLastNextUpperHash = int.MinValue;
            _boneDiagLastBaseTransition = false;
            _boneDiagLastUpperTransition = false;
            // Stored as the opposite of the current flag, so the first sample always sees a
            // difference and logs STATE.
            _boneDiagLastRifleActive = !_rifleActive;
            _boneDiagLastMaskMode = (RifleCustomMaskMode)(-1);
        }

        /// <summary>
        /// Logs a STATE line only when a layer state, transition target, rifle flag or mask mode
        /// differs from the previous sample, then always logs the pose. Values come from the
        /// graph's controller playable when it exists, otherwise from the native Animator.
        /// </summary>
        private void LogBoneDiagnosticSample()
        {
            if (_animator == null) return;

            AnimatorStateInfo baseState;
            AnimatorStateInfo upperState;
            AnimatorStateInfo nextBaseState = default;
            AnimatorStateInfo nextUpperState = default;
            bool baseTransition = false;
            bool upperTransition = false;
            float baseTransitionT = 0f;
            float upperTransitionT = 0f;
            if (!TryGetDiagnosticAnimatorStates(out baseState, out upperState,
                out baseTransition, out nextBaseState, out baseTransitionT,
                out upperTransition, out nextUpperState, out upperTransitionT)) return;

            // Next-state hashes are forced to 0 outside a transition, so a transition that ends
            // counts as a change even if the current hash is unchanged.
            int nextBaseHash = baseTransition ? nextBaseState.fullPathHash : 0;
            int nextUpperHash = upperTransition ? nextUpperState.fullPathHash : 0;
            bool stateChanged =
                baseState.fullPathHash != _boneDiagLastBaseHash
                || nextBaseHash != _boneDiagLastNextBaseHash
                || upperState.fullPathHash != _boneDiagLastUpperHash
                || nextUpperHash != _boneDiagLastNextUpperHash
                || baseTransition != _boneDiagLastBaseTransition
                || upperTransition != _boneDiagLastUpperTransition
                || _rifleActive != _boneDiagLastRifleActive
                || _customMaskMode != _boneDiagLastMaskMode;

            if (stateChanged)
            {
                _boneDiagLastBaseHash = baseState.fullPathHash;
                _boneDiagLastNextBaseHash = nextBaseHash;
                _boneDiagLastUpperHash = upperState.fullPathHash;
                _boneDiagLastNextUpperHash = nextUpperHash;
                _boneDiagLastBaseTransition = baseTransition;
                _boneDiagLastUpperTransition = upperTransition;
                _boneDiagLastRifleActive = _rifleActive;
                _boneDiagLastMaskMode = _customMaskMode;

                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleBoneDiag STATE] s=" + _boneDiagSession
                    + " t=" + Time.time.ToString("0.000")
                    + " frame=" + Time.frameCount
                    + " rifle=" + (_rifleActive ? "ON" : "OFF")
                    + " graph=" + (_upperGraphValid ? "ON" : "OFF")
                    + " mask=" + _customMaskMode
                    + " maskWeight=" + GetCustomMaskWeightForDiag().ToString("0.000")
                    + " nativeDodge=" + _nativeDodgeBypass
                    + " controller=" + CurrentAnimatorControllerName()
                    + " baseController=" + (_baseController != null ? _baseController.name : "NULL")
                    + " | Base=" + DescribeBaseState(baseState) + "#" + baseState.fullPathHash
                    + " norm=" + baseState.normalizedTime.ToString("0.000")
                    + " trans=" + baseTransition
                    + (baseTransition
                        ? "->" + DescribeBaseState(nextBaseState) + "#" + nextBaseState.fullPathHash
                            + " transT=" + baseTransitionT.ToString("0.000")
                        : "")
                    + " | Upper=" + DescribeUpperState(upperState) + "#" + upperState.fullPathHash
                    + " norm=" + upperState.normalizedTime.ToString("0.000")
                    + " trans=" + upperTransition
                    + (upperTransition
                        ? "->" + DescribeUpperState(nextUpperState) + "#" + nextUpperState.fullPathHash
                            + " transT=" + upperTransitionT.ToString("0.000")
                        : "")
                    + " | fwd=" + GetDiagnosticFloat(ForwardSpeedHash).ToString("0.000")
                    + " side=" + GetDiagnosticFloat(SidewaySpeedHash).ToString("0.000")
                    + " crouch=" + GetDiagnosticBool(Animator.StringToHash("crouching"))
                    + " block=" + GetDiagnosticBool(Animator.StringToHash("blocking"))
                    + " statei=" + GetDiagnosticInt(StateIHash)
                    + " customRole=" + (_hasCurrentUpperRole ? _currentUpperRole.ToString() : "NONE"));
            }

            // Pose lines are written on every sample, independent of stateChanged.
            LogBoneDiagnosticPose(baseState, nextBaseState, baseTransition);
        }

        /// <summary>
        /// Fills every out value with defaults first, so callers get zeros when a read fails. The
        /// graph's controller playable is preferred because it is what actually poses the body
        /// while the graph exists.
        /// </summary>
        private bool TryGetDiagnosticAnimatorStates(out AnimatorStateInfo baseState, out AnimatorStateInfo upperState,
            out bool baseTransition, out AnimatorStateInfo nextBaseState, out float baseTransitionT,
            out bool upperTransition, out AnimatorStateInfo nextUpperState, out float upperTransitionT)
        {
            baseState = default;
            upperState = default;
            nextBaseState = default;
            nextUpperState = default;
            baseTransition = false;
            upperTransition = false;
            baseTransitionT = 0f;
            upperTransitionT = 0f;

            try
            {
                // With a valid graph, layer 1 is read without checking the count, and any
                // exception falls through to the catch, which returns false.
                if (_upperGraphValid && _vanillaControllerPlayable.IsValid())
                {
                    baseState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(0);
                    upperState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(1);
                    baseTransition = _vanillaControllerPlayable.IsInTransition(0);
                    upperTransition = _vanillaControllerPlayable.IsInTransition(1);
                    if (baseTransition)
                    {
                        nextBaseState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(0);
                        baseTransitionT = Mathf.Clamp01(_vanillaControllerPlayable.GetAnimatorTransitionInfo(0).normalizedTime);
                    }
                    if (upperTransition)
                    {
                        nextUpperState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(1);
                        upperTransitionT = Mathf.Clamp01(_vanillaControllerPlayable.GetAnimatorTransitionInfo(1).normalizedTime);
                    }
                    return true;
                }

                // Native path: layer 1 is read only if the Animator has it. Otherwise upperState
                // stays default and upperTransition stays false.
                baseState = _animator.GetCurrentAnimatorStateInfo(0);
                if (_animator.layerCount > 1)
                {
                    upperState = _animator.GetCurrentAnimatorStateInfo(1);
                }
                baseTransition = _animator.IsInTransition(0);
                upperTransition = _animator.layerCount > 1 && _animator.IsInTransition(1);
                if (baseTransition)
                {
                    nextBaseState = _animator.GetNextAnimatorStateInfo(0);
                    baseTransitionT = Mathf.Clamp01(_animator.GetAnimatorTransitionInfo(0).normalizedTime);
                }
                if (upperTransition)
                {
                    nextUpperState = _animator.GetNextAnimatorStateInfo(1);
                    upperTransitionT = Mathf.Clamp01(_animator.GetAnimatorTransitionInfo(1).normalizedTime);
                }
                return true;
            }
            catch (Exception ex)
            {
                CytanixPlugin.CytanixLogger.LogWarning("[RifleBoneDiag] State read failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Layer-mixer input 1 weight is the blend of the custom rifle layer. Returns 0 when there
        /// is no graph or the read throws.
        /// </summary>
        private float GetCustomMaskWeightForDiag()
        {
            try
            {
                return _upperGraphValid && _upperLayerMixer.IsValid()
                    ? _upperLayerMixer.GetInputWeight(1)
                    : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Diagnostic parameter reads share one pattern: the graph playable if it is valid, else
        /// the native Animator, and 0 or false on any exception.
        /// </summary>
        private float GetDiagnosticFloat(int hash)
        {
            try
            {
                if (_upperGraphValid && _vanillaControllerPlayable.IsValid())
                {
                    return _vanillaControllerPlayable.GetFloat(hash);
                }
                return _animator != null ? _animator.GetFloat(hash) : 0f;
            }
            catch { return 0f; }
        }

        private int GetDiagnosticInt(int hash)
        {
            try
            {
                if (_upperGraphValid && _vanillaControllerPlayable.IsValid())
                {
                    return _vanillaControllerPlayable.GetInteger(hash);
                }
                return _animator != null ? _animator.GetInteger(hash) : 0;
            }
            catch { return 0; }
        }

        private bool GetDiagnosticBool(int hash)
        {
            try
            {
                if (_upperGraphValid && _vanillaControllerPlayable.IsValid())
                {
                    return _vanillaControllerPlayable.GetBool(hash);
                }
                return _animator != null && _animator.GetBool(hash);
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs local rotations as signed eulers for each sampled bone, plus the hip position. It
        /// also logs a JUMP line listing any bone whose change since the previous sample reaches
        /// the thresholds.
        /// </summary>
        private void LogBoneDiagnosticPose(AnimatorStateInfo baseState, AnimatorStateInfo nextBaseState, bool baseTransition)
        {
            if (_animator == null) return;

            var poseParts = new List<string>();
            var jumpParts = new List<string>();

            for (int i = 0; i < BoneDiagBones.Length; i++)
            {
                HumanBodyBones hb = BoneDiagBones[i];
                Transform bone = null;
                try { bone = _animator.GetBoneTransform(hb); }
                catch { }
                if (bone == null) continue;

                Quaternion q = bone.localRotation;
                Vector3 euler = NormalizeEuler180(q.eulerAngles);
                float rotDelta = 0f;

                // A bone's first sample has no previous rotation, so its delta stays 0 and it
                // cannot be reported as a jump.
                if (_boneDiagPreviousRotations.TryGetValue(hb, out Quaternion prev))
                {
                    rotDelta = Quaternion.Angle(prev, q);
                    if (rotDelta >= BoneDiagRotationJumpDegrees)
                    {
                        jumpParts.Add(ShortBoneName(hb) + " dR=" + rotDelta.ToString("0.0") + "deg");
                    }
                }
                // Stored after the comparison, so each delta measures one sample interval, about
                // 0.05 s.
                _boneDiagPreviousRotations[hb] = q;

                // Hips alone also track local position, since root motion and dodges move them.
                if (hb == HumanBodyBones.Hips)
                {
                    Vector3 p = bone.localPosition;
                    float posDelta = 0f;
                    if (_boneDiagHasPreviousHipPosition)
                    {
                        posDelta = Vector3.Distance(_boneDiagPreviousHipLocalPosition, p);
                        if (posDelta >= BoneDiagHipPositionJump)
                        {
                            jumpParts.Add("Hips dP=" + posDelta.ToString("0.000") + "m");
                        }
                    }
                    _boneDiagPreviousHipLocalPosition = p;
                    _boneDiagHasPreviousHipPosition = true;

                    poseParts.Add(
                        "HipsP=" + FormatDiagVector(p)
                        + " HipsR=" + FormatDiagVector(euler)
                        + " dR=" + rotDelta.ToString("0.0"));
                }
                else
                {
                    poseParts.Add(
                        ShortBoneName(hb)
                        + "=" + FormatDiagVector(euler)
                        + " dR=" + rotDelta.ToString("0.0"));
                }
            }

            // The next state name is shown only during a base transition, so a pose can be matched
            // to the two states being blended.
            string nextName = baseTransition ? DescribeBaseState(nextBaseState) : "NONE";
            CytanixPlugin.CytanixLogger.LogInfo(
                "[RifleBoneDiag POSE] s=" + _boneDiagSession
                + " t=" + Time.time.ToString("0.000")
                + " frame=" + Time.frameCount
                + " rifle=" + (_rifleActive ? "ON" : "OFF")
                + " mask=" + _customMaskMode
                + " base=" + DescribeBaseState(baseState)
                + " next=" + nextName
                + " | " + string.Join(" | ", poseParts));

            if (jumpParts.Count > 0)
            {
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleBoneDiag JUMP] s=" + _boneDiagSession
                    + " t=" + Time.time.ToString("0.000")
                    + " frame=" + Time.frameCount
                    + " rifle=" + (_rifleActive ? "ON" : "OFF")
                    + " mask=" + _customMaskMode
                    + " base=" + DescribeBaseState(baseState)
                    + " next=" + nextName
                    + " | " + string.Join(", ", jumpParts));
            }
        }

        /// <summary>
        /// Maps each euler component into the range -180 to 180, so small negative rotations read
        /// as negative. For example, 350 becomes -10 and 90 stays 90.
        /// </summary>
        private static Vector3 NormalizeEuler180(Vector3 euler)
        {
            return new Vector3(
                Mathf.DeltaAngle(0f, euler.x),
                Mathf.DeltaAngle(0f, euler.y),
                Mathf.DeltaAngle(0f, euler.z));
        }

        /// <summary>
        /// One decimal per axis keeps pose lines short, for example "(12.3,-4.0,0.5)".
        /// </summary>
        private static string FormatDiagVector(Vector3 value)
        {
            return "(" + value.x.ToString("0.0") + "," + value.y.ToString("0.0") + "," + value.z.ToString("0.0") + ")";
        }

        /// <summary>
        /// Short labels for the pose and jump logs. Bones not listed fall back to the enum name.
        /// </summary>
        private static string ShortBoneName(HumanBodyBones bone)
        {
            switch (bone)
            {
                case HumanBodyBones.Spine: return "Spine";
                case HumanBodyBones.Chest: return "Chest";
                case HumanBodyBones.UpperChest: return "UpperChest";
                case HumanBodyBones.Neck: return "Neck";
                case HumanBodyBones.Head: return "Head";
                case HumanBodyBones.LeftShoulder: return "LShoulder";
                case HumanBodyBones.LeftUpperArm: return "LUpperArm";
                case HumanBodyBones.LeftLowerArm: return "LLowerArm";
                case HumanBodyBones.LeftHand: return "LHand";
                case HumanBodyBones.RightShoulder: return "RShoulder";
                case HumanBodyBones.RightUpperArm: return "RUpperArm";
                case HumanBodyBones.RightLowerArm: return "RLowerArm";
                case HumanBodyBones.RightHand: return "RHand";
                case HumanBodyBones.LeftUpperLeg: return "LUpperLeg";
                case HumanBodyBones.LeftLowerLeg: return "LLowerLeg";
                case HumanBodyBones.LeftFoot: return "LFoot";
                case HumanBodyBones.RightUpperLeg: return "RUpperLeg";
                case HumanBodyBones.RightLowerLeg: return "RLowerLeg";
                case HumanBodyBones.RightFoot: return "RFoot";
                case HumanBodyBones.Hips: return "Hips";
                default: return bone.ToString();
            }
        }

        /// <summary>
        /// Unity calls this when the component or its object is destroyed; cleanup restores the
        /// base controller if the override controller is still installed.
        /// </summary>
        private void OnDestroy()
        {
            CleanupControllerState("OnDestroy");
        }

        /// <summary>
        /// Finds the Player on this object or a parent. The network view and Animator are taken
        /// from the player's fields first, then found by component search, with the Animator search
        /// including inactive children. Returns true only when both the player and the animator
        /// exist; cached references are only ever filled, never cleared, here.
        /// </summary>
        private bool CacheComponents()
        {
            if (_player == null) _player = GetComponent<Player>() ?? GetComponentInParent<Player>();
            if (_player != null && _nview == null)
            {
                _nview = _player.m_nview != null ? _player.m_nview : _player.GetComponent<ZNetView>();
            }
            if (_player != null && _animator == null)
            {
                _animator = _player.m_animator != null ? _player.m_animator : _player.GetComponentInChildren<Animator>(true);
            }
            return _player != null && _animator != null;
        }

        /// <summary>
        /// Re-evaluates rifle state after settings change: the local player from its equipped
        /// items, remote players from their last reported hand hashes.
        /// </summary>
        internal void RefreshAfterConfigChange()
        {
            if (!CacheComponents() || _player == null) return;
            if (_player == Player.m_localPlayer)
            {
                RefreshLocalFromEquippedItems("config_changed");
            }
            else
            {
                EvaluateRemoteHashes("config_changed");
            }
        }

        /// <summary>
        /// Initial evaluation when the controller is attached. The local player reads its hands
        /// directly; remote players read the ZDO now and again one second later.
        /// </summary>
        internal void RefreshInitialEquipment()
        {
            if (!CacheComponents() || _player == null) return;
            if (_player == Player.m_localPlayer)
            {
                RefreshLocalFromEquippedItems("initial_local");
            }
            else
            {
                // Remote players may not have their VisEquipment hashes immediately after
                // the ZNet view wakes them. Try the replicated ZDO snapshot first, then a
                // short delayed refresh when the view/prefab finish booting.
                RefreshRemoteFromZdo("initial_remote_zdo");
                // Cancelling first leaves at most one pending retry, even when this is called
                // repeatedly.
                CancelInvoke(nameof(DelayedRemoteZdoRefresh));
                Invoke(nameof(DelayedRemoteZdoRefresh), 1.0f);
            }
        }

        /// <summary>
        /// Delayed second ZDO read for remote players whose network state was not ready on the
        /// first attempt.
        /// </summary>
        private void DelayedRemoteZdoRefresh()
        {
            RefreshRemoteFromZdo("delayed_remote_zdo");
        }

        /// <summary>
        /// Called for each local equip. Only rifle items have an effect; activation, the ZDO write
        /// and the visual offset are applied in that order.
        /// </summary>
        internal void HandleLocalEquip(ItemDrop.ItemData item)
        {
            if (!CacheComponents() || _player == null || _player != Player.m_localPlayer) return;

            if (RifleAnimationSystem.IsRifleItem(item, out int hash, out string prefab))
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] LOCAL EquipItem rifle detected | prefab='{prefab}' | hash={hash}");
                }
                ActivateRifle(hash, "local_EquipItem");
                // Publishes the rifle hash so remote copies of this player can activate their
                // rifle animation from the ZDO.
                WriteOwnerRifleStateIfChanged(hash);
                // Applies the calibration offset to the new weapon model now and again after short
                // delays.
                NotifyVisualEquipmentChanged();
            }
        }

        /// <summary>
        /// Called for each local unequip. Non-rifle items are ignored, so unequipping a shield or
        /// tool does not remove the rifle state.
        /// </summary>
        internal void HandleLocalUnequip(ItemDrop.ItemData item)
        {
            if (!CacheComponents() || _player == null || _player != Player.m_localPlayer) return;

            if (!RifleAnimationSystem.IsRifleItem(item, out int hash, out string prefab)) return;

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] LOCAL UnequipItem rifle detected | prefab='{prefab}' | hash={hash}");
            }

            // Use UnequipItem as the primary deactivation signal.
            DeactivateRifle("local_UnequipItem");
            // Writing 0 tells remote copies that reading the ZDO should no longer activate a
            // rifle.
            WriteOwnerRifleStateIfChanged(0);
        }

        /// <summary>
        /// Equal hashes return early, so repeated VisEquipment updates with the same item do not
        /// re-run evaluation.
        /// </summary>
        internal void SetRemoteRightHash(int hash)
        {
            if (_remoteRightHash == hash) return;
            _remoteRightHash = hash;
            EvaluateRemoteHashes("VisEquipment.right");
        }

        internal void SetRemoteLeftHash(int hash)
        {
            if (_remoteLeftHash == hash) return;
            _remoteLeftHash = hash;
            EvaluateRemoteHashes("VisEquipment.left");
        }

        /// <summary>
        /// Applies the active rifle's offset to its attached model right away and again at 0.05 s
        /// and 0.2 s. The single CancelInvoke drops any earlier pending pair before the new pair is
        /// scheduled.
        /// </summary>
        internal void NotifyVisualEquipmentChanged()
        {
            if (!CacheComponents() || _player == null) return;

            ApplyCurrentRifleVisualCalibration();

            // The replacement item instance may be created a frame later on some Valheim paths.
            CancelInvoke(nameof(DelayedApplyVisualCalibration));
            Invoke(nameof(DelayedApplyVisualCalibration), 0.05f);
            Invoke(nameof(DelayedApplyVisualCalibration), 0.2f);
        }

        /// <summary>
        /// Invoke target for the delayed offset retries; it does nothing if the rifle was
        /// deactivated in the meantime.
        /// </summary>
        private void DelayedApplyVisualCalibration()
        {
            ApplyCurrentRifleVisualCalibration();
        }

        /// <summary>
        /// Remote players only. The right hand takes priority: right is a rifle → right hash; else
        /// left is a rifle → left hash; else 0, which deactivates. For example, right 0 and left a
        /// rifle hash activates the left hash.
        /// </summary>
        private void EvaluateRemoteHashes(string source)
        {
            if (!CacheComponents() || _player == null || _player == Player.m_localPlayer) return;

            int active = RifleAnimationSystem.IsRifleHash(_remoteRightHash)
                ? _remoteRightHash
                : (RifleAnimationSystem.IsRifleHash(_remoteLeftHash) ? _remoteLeftHash : 0);

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] REMOTE equipment | player={_player.name} | source={source} | right={_remoteRightHash} | left={_remoteLeftHash} | rifle={active}");
            }

            if (active != 0) ActivateRifle(active, source);
            else DeactivateRifle(source);
        }

        /// <summary>
        /// Local player refresh. The right item is checked before the left; the first rifle found
        /// is activated and published, and with neither the rifle is deactivated and 0 is
        /// published.
        /// </summary>
        private void RefreshLocalFromEquippedItems(string source)
        {
            if (_player == null) return;

            ItemDrop.ItemData right = null;
            ItemDrop.ItemData left = null;

            // Each hand read is wrapped on its own, so a failed read counts as no item instead of
            // aborting the refresh.
            try { right = _player.m_rightItem; } catch { }
            try { left = _player.m_leftItem; } catch { }

            if (RifleAnimationSystem.IsRifleItem(right, out int rightHash, out string rightPrefab))
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Initial/local refresh found RIGHT rifle | source={source} | prefab='{rightPrefab}' | hash={rightHash}");
                }
                ActivateRifle(rightHash, source);
                WriteOwnerRifleStateIfChanged(rightHash);
            }
            else if (RifleAnimationSystem.IsRifleItem(left, out int leftHash, out string leftPrefab))
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Initial/local refresh found LEFT rifle | source={source} | prefab='{leftPrefab}' | hash={leftHash}");
                }
                ActivateRifle(leftHash, source);
                WriteOwnerRifleStateIfChanged(leftHash);
            }
            else
            {
                DeactivateRifle(source + "_no_rifle");
                WriteOwnerRifleStateIfChanged(0);
            }
        }

        /// <summary>
        /// ZDO fallback for remote players. It can only activate; a 0 or non-rifle value leaves the
        /// current state alone, since deactivation comes from hand hash updates.
        /// </summary>
        private void RefreshRemoteFromZdo(string source)
        {
            if (_player == null || _player == Player.m_localPlayer || _nview == null || !_nview.IsValid()) return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;

            // Defaults to 0 when the owner has never written the key, which IsRifleHash does not
            // treat as a rifle.
            int hash = zdo.GetInt(ZdoRifleWeaponHash, 0);
            if (RifleAnimationSystem.IsRifleHash(hash))
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] REMOTE ZDO fallback found rifle | player={_player.name} | source={source} | hash={hash}");
                }
                ActivateRifle(hash, source);
            }
        }

        /// <summary>
        /// Hands the body to the native controller for a dodge. It captures the graph's layer
        /// states, destroys the graph, clears overrides, puts _baseController back, and replays the
        /// captured states so the dodge starts from the current pose. Ignored when no rifle is
        /// active, a bypass is already running, or melee suspension is in effect.
        /// </summary>
        internal void BeginNativeDodgeBypass(string reason)
        {
            if (!_rifleActive || _nativeDodgeBypass || _externalSuspended || !CacheComponents() || _animator == null) return;

            _nativeDodgeBypass = true;
            _nativeDodgeSawDodge = false;
            _nativeDodgeStableSince = 0f;
            _nativeDodgeStartedAt = Time.time;

            // Captured before the graph is destroyed, because the controller playable holding
            // these states goes with it.
            CapturePlayableStateForNativeHandoff(out AnimatorStateInfo[] states, out float[] weights);

            if (_upperGraphValid)
            {
                // Abort any in-flight crossfade, snap the masked upper mixer down to
                // vanilla-only, and evaluate once before the graph is torn down.
                FinishUpperCrossfade();
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                try { _upperGraph.Evaluate(0f); }
                catch { }
                DestroyUpperBodyGraph(false, "native_dodge_enter:" + reason);
            }

            // Overrides are reset to identity so the override controller plays vanilla clips when
            // reinstalled later.
            RestoreOriginalOverrides();

            // Put the vanilla controller back right now so native dodge plays without the AOC.
            if (_animator != null && _baseController != null && _animator.runtimeAnimatorController != _baseController)
            {
                _animator.runtimeAnimatorController = _baseController;
            }
            _persistentAocInstalled = false;

            // Assigning runtimeAnimatorController resets the Animator, so the captured layer
            // states are replayed after the swap, not before.
            ReplayStateOnNativeAnimator(states, weights);

            // Mask and fade flags are cleared directly because the graph they describe no longer
            // exists.
            _customMaskMode = RifleCustomMaskMode.Off;
            _customUpperMode = false;
            _customMaskFadeActive = false;
            _upperFadeActive = false;
        }

        /// <summary>
        /// Runs every frame during a bypass. While the base layer is in or entering a dodge, it
        /// waits; after the dodge, it waits for a supported state to hold for 0.12 s, then ends the
        /// bypass. Losing the rifle, player or animator ends the bypass silently, without
        /// reinstalling anything.
        /// </summary>
        private void UpdateNativeDodgeBypass()
        {
            if (!_nativeDodgeBypass) return;
            if (!_rifleActive || _player == null || _animator == null)
            {
                _nativeDodgeBypass = false;
                return;
            }

            // Something re-assigned the controller mid-bypass: keep it vanilla
            // rather than installing the AOC, since native dodge now owns the body.
            if (_baseController != null && _animator.runtimeAnimatorController != _baseController)
            {
                _animator.runtimeAnimatorController = _baseController;
            }

            AnimatorStateInfo current;
            AnimatorStateInfo next = default;
            bool inTransition;
            try
            {
                current = _animator.GetCurrentAnimatorStateInfo(0);
                inTransition = _animator.IsInTransition(0);
                if (inTransition)
                {
                    next = _animator.GetNextAnimatorStateInfo(0);
                }
            }
            catch { return; }

            // A dodge counts as active in the current state or as the destination of a transition,
            // so the start of the roll is caught even mid-blend.
            bool dodgeActive = IsDodgeAnimatorState(current);
            bool dodgeEntering = inTransition && IsDodgeAnimatorState(next);

            if (dodgeActive || dodgeEntering)
            {
                _nativeDodgeSawDodge = true;
                _nativeDodgeStableSince = 0f;
                return;
            }

            // The dodge may take a few frames to appear after the bypass begins. If it never shows
            // up, the bypass ends 3 s after it started.
            if (!_nativeDodgeSawDodge)
            {
                // No vanilla dodge animation appeared yet: wait up to the failsafe time.
                if (Time.time - _nativeDodgeStartedAt < NativeDodgeFailsafeSeconds) return;
                EndNativeDodgeBypass("failsafe_no_dodge");
                return;
            }

            // Any transition resets the stability timer. Only a non-transitioning supported state
            // can complete recovery.
            if (inTransition)
            {
                // Still leaving the dodge.
                _nativeDodgeStableSince = 0f;
            }
            else if (!IsSupportedRifleBaseState(current))
            {
                // Dodge exited onto a state the rifle graph does not model (stagger,
                // custom state). Keep native authority until the body reaches a supported
                // state or the failsafe time runs out.
                _nativeDodgeStableSince = 0f;
                if (Time.time - _nativeDodgeStartedAt > NativeDodgeFailsafeSeconds)
                {
                    EndNativeDodgeBypass("failsafe_unknown_recovery");
                }
            }
            else if (_nativeDodgeStableSince <= 0f)
            {
                // First frame on a settled supported state: the timer starts here and completes
                // once 0.12 s have passed in later frames.
                _nativeDodgeStableSince = Time.time;
            }
            else if (Time.time - _nativeDodgeStableSince >= NativeDodgeRecoveryStableSeconds)
            {
                EndNativeDodgeBypass("native_recovery_stable");
            }
        }

        /// <summary>
        /// Returns from a native dodge to the rifle setup. It captures the native layer states,
        /// reinstalls the override controller, replays the states, rebuilds the graph from that
        /// pose, and arms a fade-in for the custom layer.
        /// </summary>
        private void EndNativeDodgeBypass(string reason)
        {
            if (!_nativeDodgeBypass || !_rifleActive || _animator == null)
            {
                _nativeDodgeBypass = false;
                return;
            }

            // Captured before EnsurePersistentAocInstalled, because assigning a controller resets
            // the Animator state this loop reads.
            int layerCount = _animator.layerCount;
            var states = new AnimatorStateInfo[layerCount];
            var weights = new float[layerCount];
            try
            {
                for (int i = 0; i < layerCount; i++)
                {
                    states[i] = _animator.GetCurrentAnimatorStateInfo(i);
                    weights[i] = _animator.GetLayerWeight(i);
                }
            }
            catch { }

            // Cleared before reinstalling, so EnforceAoc and Update treat the rifle setup as
            // normal again from here.
            _nativeDodgeBypass = false;
            _nativeDodgeSawDodge = false;
            _nativeDodgeStableSince = 0f;

            // Reinstall the AOC first (this resets the Animator state and weights), then
            // replay the native state onto it so the body reappears in the exact
            // pose native handed off with no vanilla transition fade.
            EnsurePersistentAocInstalled();
            // Overrides are reset after the replay so the graph, built next from the Animator's
            // current state, starts on vanilla clips.
            ReplayStateOnNativeAnimator(states, weights);
            RestoreOriginalOverrides();
            EnsureUpperBodyGraph();

            // After dodge/special states the custom rifle upper body fades back in
            // even when the state already settled back to idle.
            _recoverCustomAfterSpecialState = true;
            // The custom layer starts at weight 0. The _recoverCustomAfterSpecialState flag makes
            // the next supported state fade it in over SpecialRecoveryFadeSeconds.
            if (_upperGraphValid)
            {
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                PrewarmCurrentCustomPose();
            }
        }

        /// <summary>
        /// A state counts as a dodge by its name "Dodge" or its tag "dodge".
        /// </summary>
        private static bool IsDodgeAnimatorState(AnimatorStateInfo state)
        {
            return state.IsName("Dodge") || state.IsTag("dodge");
        }

        /// <summary>
        /// Turns rifle animation on for a hash. It requires the system to be enabled, the
        /// components cached, and the rifle clips loaded. Re-activating the same rifle with the
        /// override controller installed and a graph present only re-enables the component.
        /// </summary>
        private void ActivateRifle(int rifleHash, string reason)
        {
            if (!RifleAnimationSystem.Enabled || !CacheComponents() || _animator == null) return;
            // Rifle clips are loaded lazily on the first real rifle equip.
            if (!RifleAnimationSystem.EnsureAnimationClipsLoaded()) return;

            // "same" means this rifle was already active. A different hash or a fresh activation
            // goes through the full install path.
            bool same = _rifleActive && _activeRifleHash == rifleHash;
            if (same
                && _persistentAocInstalled
                && _rifleAoc != null
                && _animator.runtimeAnimatorController == _rifleAoc
                && (_externalSuspended || _upperGraphValid))
            {
                enabled = true;
                return;
            }

            _activeRifleHash = rifleHash;
            _rifleActive = true;
            enabled = true;
            // A new rifle arms the recovery fade, so the custom layer blends in instead of popping
            // on.
            if (!same) _recoverCustomAfterSpecialState = true;

            // Order matters: the override controller must be on the Animator before the graph
            // wraps it in a controller playable, and overrides are reset before the graph copies
            // the current state.
            EnsurePersistentAocInstalled();
            RestoreOriginalOverrides();
            if (!_externalSuspended)
            {
                EnsureUpperBodyGraph();
                // Entering/re-equipping a rifle starts from native locomotion; evaluate
                // the graph once before the custom mask is shown.
                if (!same)
                {
                    SetCustomUpperMode(false);
                    PrewarmCurrentCustomPose();
                }
            }

            // Restarts the periodic check so exactly one EnforceAoc repeat is running, first
            // firing after EnforceInterval.
            CancelInvoke(nameof(EnforceAoc));
            InvokeRepeating(nameof(EnforceAoc), EnforceInterval, EnforceInterval);

            if (RifleAnimationSystem.DebugLogging && !same)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Activated | player={_player?.name ?? "null"} | hash={rifleHash} | reason={reason}");
            }
        }

        /// <summary>
        /// Reads every layer's state and weight from the graph's controller playable. With no valid
        /// graph, or on a read error, both arrays stay null, and ReplayStateOnNativeAnimator then
        /// does nothing.
        /// </summary>
        private void CapturePlayableStateForNativeHandoff(out AnimatorStateInfo[] states, out float[] weights)
        {
            states = null;
            weights = null;
            if (_upperGraphValid && _vanillaControllerPlayable.IsValid())
            {
                try
                {
                    int count = _vanillaControllerPlayable.GetLayerCount();
                    states = new AnimatorStateInfo[count];
                    weights = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        states[i] = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(i);
                        weights[i] = _vanillaControllerPlayable.GetLayerWeight(i);
                    }
                }
                catch { states = null; weights = null; }
            }
        }

        /// <summary>
        /// Plays each captured state on the native Animator at its fractional progress and restores
        /// layer weights. Only layers that exist on both sides are copied. States with hash 0 are
        /// skipped, but their weights are still applied. Looping progress is wrapped: 2.3 becomes
        /// 0.3 and 1.0 becomes 0.
        /// </summary>
        private void ReplayStateOnNativeAnimator(AnimatorStateInfo[] states, float[] weights)
        {
            if (_animator == null || states == null) return;
            try
            {
                int n = Mathf.Min(_animator.layerCount, states.Length);
                for (int i = 0; i < n; i++)
                {
                    AnimatorStateInfo state = states[i];
                    if (state.fullPathHash != 0)
                    {
                        float normalized = state.normalizedTime;
                        if (normalized >= 1f) normalized %= 1f;
                        _animator.Play(state.fullPathHash, i, normalized);
                    }
                    if (weights != null && i < weights.Length)
                    {
                        _animator.SetLayerWeight(i, weights[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Controller name for logs. Returns "NULL" when there is no animator or controller, and
        /// "ERROR" if reading the name throws.
        /// </summary>
        private string CurrentAnimatorControllerName()
        {
            try
            {
                return _animator != null && _animator.runtimeAnimatorController != null
                    ? _animator.runtimeAnimatorController.name
                    : "NULL";
            }
            catch { return "ERROR"; }
        }

        /// <summary>
        /// Removes rifle animation. It captures the graph pose, destroys the graph, resets
        /// overrides, returns _baseController, replays the pose onto it, and clears all rifle
        /// state. It returns at once when no rifle is active and no hash is stored, so repeated
        /// calls cost nothing.
        /// </summary>
        private void DeactivateRifle(string reason)
        {
            if (!_rifleActive && _activeRifleHash == 0) return;

            CancelInvoke(nameof(EnforceAoc));
            CapturePlayableStateForNativeHandoff(out AnimatorStateInfo[] states, out float[] weights);

            // Clean removal: destroy the upper-body graph and restore original vanilla
            // overrides. Do NOT blend the old PlayableGraph weights into vanilla layers and
            // do NOT round-trip the vanilla controller through AnimatorControllerPlayable;
            // VIS_Equipment relies on runtimeAnimatorController being the original vanilla.
            if (_upperGraphValid)
            {
                FinishUpperCrossfade();
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                try { _upperGraph.Evaluate(0f); }
                catch { }
                DestroyUpperBodyGraph(false, "clean_non_rifle_handoff:" + reason);
            }

            RestoreOriginalOverrides();

            // The base controller is restored only when the Animator still holds this override
            // controller. A controller set by other code is left in place.
            if (_animator != null && _rifleAoc != null && _animator.runtimeAnimatorController == _rifleAoc && _baseController != null)
            {
                _animator.runtimeAnimatorController = _baseController;
            }

            _persistentAocInstalled = false;
            ReplayStateOnNativeAnimator(states, weights);

            // Clearing the hash and timers means a later activation of the same rifle takes the
            // full install path.
            _rifleActive = false;
            _activeRifleHash = 0;
            _attackEventWindowUntil = 0f;
            _consumedAttackEventSequence = -1;
            _upperOneShotUntil = 0f;
            _suppressUpperUntil = 0f;
            _lastUpperShootAt = -999f;
            _lastObservedBaseStateHash = 0;
            _lastObservedUpperStateHash = 0;
            _upperFadeActive = false;
            _customMaskMode = RifleCustomMaskMode.Off;
            _nativeDodgeBypass = false;
            _nativeDodgeSawDodge = false;
            _nativeDodgeStableSince = 0f;
            _recoverCustomAfterSpecialState = false;
            _customMaskFadeActive = false;
            _customMaskFadeMode = RifleCustomMaskMode.Off;
            // The local player stays enabled so the F9 diagnostics keep working; remote players go
            // back to no per-frame cost.
            enabled = _player != null && _player == Player.m_localPlayer;

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Deactivated CLEAN | player={_player?.name ?? "null"} | reason={reason}");
            }
        }

        /// <summary>
        /// Makes _rifleAoc the Animator's controller. A new override controller is built, and
        /// _baseController updated, whenever the Animator holds a controller other than the one
        /// _rifleAoc was built from. With no controller on the Animator, nothing is installed.
        /// </summary>
        internal void EnsurePersistentAocInstalled()
        {
            if (!CacheComponents() || _animator == null) return;
            if (_persistentAocInstalled && _rifleAoc != null && _animator.runtimeAnimatorController == _rifleAoc) return;

            RuntimeAnimatorController current = _animator.runtimeAnimatorController;
            // A null controller gives nothing to wrap, so the installed flag stays false and
            // callers continue without the override.
            if (current == null) return;
            if (_rifleAoc != null && current == _rifleAoc)
            {
                _persistentAocInstalled = true;
                return;
            }

            RuntimeAnimatorController source = current == _rifleAoc && _baseController != null ? _baseController : current;
            // Rebuilding here follows equipment changes that swap the base controller, so
            // _baseController always matches what the override wraps.
            if (_rifleAoc == null || _aocBuiltFrom != source)
            {
                _baseController = source;
                _aocBuiltFrom = source;
                _rifleAoc = new AnimatorOverrideController(source)
                {
                    name = "VOR_Rifle_Persistent_AOC_" + (_player != null ? _player.GetPlayerID().ToString() : "unknown")
                };
                // A fresh override controller is reset to identity overrides right away.
                RestoreOriginalOverrides();
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Persistent AOC built | player={_player?.name ?? "null"} | sourceController='{source.name}' | overrides={_rifleAoc.overridesCount}");
                }
            }

            // Assigned only when different, because each assignment resets the Animator's playback
            // state.
            if (_animator.runtimeAnimatorController != _rifleAoc)
            {
                _animator.runtimeAnimatorController = _rifleAoc;
            }
            _persistentAocInstalled = true;
        }

        /// <summary>
        /// Maps each overridden clip whose name resolves to a crossbow role onto the loaded rifle
        /// clip for that role. Replacements keep the source clip's events through event-carrying
        /// clones. Every other entry is set back to its original. All changes go in with one
        /// ApplyOverrides call.
        /// </summary>
        private void ApplyRifleOverrides()
        {
            if (_rifleAoc == null) return;

            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(_rifleAoc.overridesCount);
            _rifleAoc.GetOverrides(overrides);

            int replaced = 0;
            var mapping = new List<string>();
            var inventory = new List<string>();
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip original = overrides[i].Key;
                if (original == null) continue;

                // Every entry starts as identity, so clips without a role, or roles without a
                // loaded clip, keep vanilla motion.
                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, original);
                if (RifleAnimationSystem.IsInterestingAnimatorClip(original.name)) inventory.Add(original.name);

                RifleAnimationSystem.RifleClipRole? role = RifleAnimationSystem.ResolveCrossbowRole(original.name);
                if (!role.HasValue) continue;
                AnimationClip replacement = RifleAnimationSystem.GetClip(role.Value);
                if (replacement == null) continue;
                // The replacement carries the source clip's animation events, so attack and reload
                // callbacks still fire when the clip plays.
                var safeReplacement = MakeMechanicsSafeReplacement(original, replacement);
                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, safeReplacement);
                replaced++;
                mapping.Add(original.name + " -> " + safeReplacement.name + (original.events != null && original.events.Length > 0 ? $" [copiedEvents={original.events.Length}]" : ""));
            }

            // In-place override application: never call AnimatorOverrideController.clips here.
            // That getter allocates/copies on every access.
            _rifleAoc.ApplyOverrides(overrides);

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Rifle overrides applied IN PLACE | player={_player?.name ?? "null"} | replacements={replaced}");
                foreach (string line in mapping.Distinct()) CytanixPlugin.CytanixLogger.LogInfo("[RifleAnimations] MAP: " + line);

                if (!_loggedAnimatorInventory)
                {
                    _loggedAnimatorInventory = true;
                    string inv = string.Join(", ", inventory.Distinct().OrderBy(s => s));
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Relevant Animator clips ({inventory.Distinct().Count()}): [{inv}]");
                }
            }
        }

        /// <summary>
        /// Returns a clone of the replacement carrying the source clip's events, placed at the same
        /// fraction of clip length. For example, an event at 0.4 s in a 1.0 s source lands at 0.8 s
        /// in a 2.0 s replacement. A source without events returns the replacement unchanged.
        /// </summary>
        private AnimationClip MakeMechanicsSafeReplacement(AnimationClip source, AnimationClip replacement)
        {
            if (source == null || replacement == null) return replacement;

            // Human crossbow clips drive weapon attack/reload/block/equip events.
            // The replacement clip gets copies of those events at the same normalized time.
            AnimationEvent[] sourceEvents = source.events ?? Array.Empty<AnimationEvent>();
            if (sourceEvents.Length == 0) return replacement;

            AnimationClip clone;
            // The cache is keyed by the source clip, so later calls for the same source return the
            // first clone made for it.
            if (_mechanicsSafeClones.TryGetValue(source, out clone) && clone != null) return clone;

            clone = UnityEngine.Object.Instantiate(replacement);
            clone.name = replacement.name + "_VOR_EventSafe";

            var copiedEvents = new AnimationEvent[sourceEvents.Length];
            for (int e = 0; e < sourceEvents.Length; e++)
            {
                AnimationEvent src = sourceEvents[e];
                // A source shorter than 0.0001 s puts every event at time 0, which avoids dividing
                // by a zero length.
                float normalized = source.length > 0.0001f ? Mathf.Clamp01(src.time / source.length) : 0f;
                AnimationEvent dst = new AnimationEvent
                {
                    functionName = src.functionName,
                    time = normalized * Mathf.Max(0.0001f, clone.length),
                    floatParameter = src.floatParameter,
                    intParameter = src.intParameter,
                    stringParameter = src.stringParameter,
                    objectReferenceParameter = src.objectReferenceParameter,
                    messageOptions = src.messageOptions
                };
                copiedEvents[e] = dst;
            }

            clone.events = copiedEvents;
            _mechanicsSafeClones[source] = clone;

            if (RifleAnimationSystem.DebugLogging)
            {
                string eventText = string.Join(", ", copiedEvents.Select(e => $"{e.functionName}@{e.time:0.000}"));
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Copied required Fire AnimationEvent | source='{source.name}' | replacement='{replacement.name}' | count={copiedEvents.Length} | events=[{eventText}]");
            }
            return clone;
        }

        /// <summary>
        /// Sets every override in _rifleAoc back to its original clip, so the wrapper plays exactly
        /// what the base controller would. Entries with a null key are left as they are.
        /// </summary>
        private void RestoreOriginalOverrides()
        {
            if (_rifleAoc == null) return;

            var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(_rifleAoc.overridesCount);
            _rifleAoc.GetOverrides(overrides);
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip original = overrides[i].Key;
                if (original != null) overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, original);
            }
            _rifleAoc.ApplyOverrides(overrides);
        }

        /// <summary>
        /// Builds the graph when a rifle is active, no suspension is in effect, no graph exists
        /// yet, and the override controller exists. The controller playable starts from the
        /// Animator's current layer states. On any exception the partial graph is destroyed and
        /// _upperGraphValid stays false.
        /// </summary>
        private void EnsureUpperBodyGraph()
        {
            if (_upperGraphValid || !_rifleActive || _externalSuspended) return;
            if (!CacheComponents() || _animator == null || _rifleAoc == null) return;

            try
            {
                // The native states are captured first, because once the graph's output binds to
                // the Animator, the graph sets the pose.
                int layerCount = _animator.layerCount;
                var states = new AnimatorStateInfo[layerCount];
                var weights = new float[layerCount];
                for (int i = 0; i < layerCount; i++)
                {
                    states[i] = _animator.GetCurrentAnimatorStateInfo(i);
                    weights[i] = _animator.GetLayerWeight(i);
                }

                // The parameter cache is rebuilt per graph so the new controller playable receives
                // every value once.
                BuildSyncableParameterCache();

                _upperGraph = PlayableGraph.Create("VOR_RifleUpper_" + (_player != null ? _player.GetPlayerID().ToString() : "0"));
                // GameTime mode follows Time.timeScale, so pauses and slow motion affect rifle
                // clips as they affect the native Animator.
                _upperGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

                _vanillaControllerPlayable = AnimatorControllerPlayable.Create(_upperGraph, _rifleAoc);

                int baseLayerCount = _vanillaControllerPlayable.GetLayerCount();
                int copyLayers = Mathf.Min(layerCount, baseLayerCount);
                // Each shared layer starts at the captured state and wrapped progress with the
                // same weight, so creating the graph causes no visible pose jump.
                for (int i = 0; i < copyLayers; i++)
                {
                    AnimatorStateInfo state = states[i];
                    if (state.fullPathHash != 0)
                    {
                        float normalized = state.normalizedTime;
                        if (normalized >= 1f) normalized %= 1f;
                        _vanillaControllerPlayable.Play(state.fullPathHash, i, normalized);
                    }
                    _vanillaControllerPlayable.SetLayerWeight(i, weights[i]);
                }

                // Input 0 is the vanilla controller at full weight. Input 1 is the rifle clip
                // mixer and starts at weight 0.
                _upperLayerMixer = AnimationLayerMixerPlayable.Create(_upperGraph, 2);
                _upperGraph.Connect(_vanillaControllerPlayable, 0, _upperLayerMixer, 0);
                _upperLayerMixer.SetInputWeight(0, 1f);

                if (_lowerBodyMask == null) _lowerBodyMask = CreateLowerBodyMask();
                if (_fullBodyMask == null) _fullBodyMask = CreateFullBodyMask();
                if (_upperBodyMask == null) _upperBodyMask = CreateUpperBodyMask();
                if (_movementArmsMask == null) _movementArmsMask = CreateMovementArmsMask();

                // Layer 1 overrides rather than adds, so the rifle clip replaces the masked bones
                // instead of offsetting them.
                _upperLayerMixer.SetLayerAdditive(1, false);
                // Default inactive: one fixed full-body vanilla pass; the rifle layer
                // has zero weight until a custom mask is selected.
                _upperLayerMixer.SetLayerMaskFromAvatarMask(1, _upperBodyMask);
                _upperLayerMixer.SetLayerMaskFromAvatarMask(0, _fullBodyMask);
                _customMaskMode = RifleCustomMaskMode.Off;
                _customUpperMode = false;

                // Two clip slots let roles crossfade. Both start at weight 0 until SwitchUpperRole
                // binds the first clip.
                _upperClipMixer = AnimationMixerPlayable.Create(_upperGraph, 2);
                _upperGraph.Connect(_upperClipMixer, 0, _upperLayerMixer, 1);
                _upperLayerMixer.SetInputWeight(1, 0f);
                _upperClipMixer.SetInputWeight(0, 0f);
                _upperClipMixer.SetInputWeight(1, 0f);
                _upperActiveSlot = 0;
                _upperFadeActive = false;

                // Binding an output to _animator makes this graph's result the pose applied to the
                // character.
                var output = AnimationPlayableOutput.Create(_upperGraph, "VOR_RifleUpperOutput", _animator);
                output.SetSourcePlayable(_upperLayerMixer);

                _upperGraph.Play();
                _upperGraphValid = true;
                _hasCurrentUpperRole = false;
                // Clearing the role and the tick time makes the next Update select a role
                // immediately.
                _nextUpperTick = 0f;

                SyncVanillaControllerParameters();
                // Upper mask stays inactive until an equipment/locomotion state needs a
                // masked override; bind the idle role so it is ready.
                SwitchUpperRole(RifleAnimationSystem.RifleClipRole.IdleHold, true);

                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Upper-body graph CREATED | player={_player?.name ?? "null"} | baseLayers={baseLayerCount} | mask=Body+Arms+Fingers");
                }
            }
            catch (Exception ex)
            {
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleAnimations] Could not create upper-body graph: " + ex.Message);
                // Cleans up whatever was partly built, so a failed graph leaves the controller
                // state exactly as before.
                DestroyUpperBodyGraph(false, "graph_create_failed");
            }
        }

        /// <summary>
        /// AvatarMaskBodyPart has 13 values, Root through RightHandIK; each loop starts by setting
        /// all of them. This mask keeps only the root, legs and foot IK.
        /// </summary>
        private AvatarMask CreateLowerBodyMask()
        {
            var mask = new AvatarMask { name = "VOR_Rifle_LowerBodyOnly" };
            for (int i = 0; i < 13; i++)
            {
                mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false);
            }
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Root, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftLeg, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightLeg, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFootIK, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFootIK, true);
            return mask;
        }

        /// <summary>
        /// All 13 body parts active. Layer-mixer input 0 uses this so the vanilla controller poses
        /// the whole body.
        /// </summary>
        private AvatarMask CreateFullBodyMask()
        {
            var mask = new AvatarMask { name = "VOR_Rifle_FullBodyVanilla" };
            for (int i = 0; i < 13; i++)
            {
                mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, true);
            }
            return mask;
        }

        /// <summary>
        /// Spine, arms, fingers and hand IK for standing and crouched rifle roles. Head, root, legs
        /// and foot IK stay with vanilla.
        /// </summary>
        private AvatarMask CreateUpperBodyMask()
        {
            var mask = new AvatarMask { name = "VOR_Rifle_IdleShootCrouch_Upper" };
            for (int i = 0; i < 13; i++)
            {
                mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false);
            }
            // Spine + arms + fingers + hand IK only. Exclude Root, head, legs, and feet IK.
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Body, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftArm, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightArm, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFingers, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFingers, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftHandIK, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightHandIK, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Root, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.Head, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftLeg, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightLeg, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFootIK, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFootIK, false);
            return mask;
        }

        /// <summary>
        /// Arms, fingers and hand IK only. It is used while moving or jumping so the spine keeps
        /// vanilla locomotion sway.
        /// </summary>
        private AvatarMask CreateMovementArmsMask()
        {
            var mask = new AvatarMask { name = "VOR_Rifle_MovementArmsOnly" };
            for (int i = 0; i < 13; i++) mask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)i, false);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftArm, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightArm, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftFingers, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightFingers, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.LeftHandIK, true);
            mask.SetHumanoidBodyPartActive(AvatarMaskBodyPart.RightHandIK, true);
            return mask;
        }

        /// <summary>
        /// Re-applies the full-body mask on input 0 and picks the input 1 mask for the mode. Off
        /// changes nothing on input 1, since its weight is handled by SetCustomMaskMode.
        /// </summary>
        private void ApplyCustomMask(RifleCustomMaskMode mode)
        {
            if (!_upperGraphValid || !_upperLayerMixer.IsValid() || _fullBodyMask == null || _upperBodyMask == null || _movementArmsMask == null) return;
            _upperLayerMixer.SetLayerMaskFromAvatarMask(0, _fullBodyMask);
            switch (mode)
            {
                case RifleCustomMaskMode.UpperRifle: _upperLayerMixer.SetLayerMaskFromAvatarMask(1, _upperBodyMask); break;
                case RifleCustomMaskMode.MovementArmsOnly: _upperLayerMixer.SetLayerMaskFromAvatarMask(1, _movementArmsMask); break;
                default: break;
            }
        }

        /// <summary>
        /// Selects a mask mode. Off drops input 1 to weight 0 and cancels any fade. Other modes
        /// apply the mask and snap the weight to 1, unless a fade for that same mode is running,
        /// which is left to finish. With no graph, only the flags are stored.
        /// </summary>
        private void SetCustomMaskMode(RifleCustomMaskMode mode)
        {
            if (!_upperGraphValid || !_upperLayerMixer.IsValid())
            {
                _customMaskMode = mode;
                _customUpperMode = mode != RifleCustomMaskMode.Off;
                return;
            }
            if (_customMaskMode == mode)
            {
                _customUpperMode = mode != RifleCustomMaskMode.Off;
                return;
            }
            try
            {
                if (mode == RifleCustomMaskMode.Off)
                {
                    _customMaskFadeActive = false;
                    _customMaskFadeMode = RifleCustomMaskMode.Off;
                    _upperLayerMixer.SetInputWeight(1, 0f);
                    _customMaskMode = RifleCustomMaskMode.Off;
                    _customUpperMode = false;
                    return;
                }

                ApplyCustomMask(mode);
                // A fade toward this mode is already raising the weight, so snapping to 1 here
                // would undo the gradual recovery.
                if (_customMaskFadeActive && _customMaskFadeMode == mode)
                {
                    _customMaskMode = mode;
                    _customUpperMode = true;
                    return;
                }

                // Select the posed mask immediately by driving the mixer input weight to 1.
                _customMaskFadeActive = false;
                _upperLayerMixer.SetInputWeight(1, 1f);
                _customMaskMode = mode;
                _customUpperMode = true;
            }
            catch { }
        }

        /// <summary>
        /// Starts a smooth rise of input 1 weight to 1 for the given mode, from whatever weight it
        /// has now. For example, from 0 with a 0.18 s duration, the weight reaches 1 at 0.18 s. Off
        /// is forwarded to SetCustomMaskMode.
        /// </summary>
        private void BeginCustomMaskFadeIn(RifleCustomMaskMode mode, float duration)
        {
            if (mode == RifleCustomMaskMode.Off)
            {
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                return;
            }

            if (!_upperGraphValid || !_upperLayerMixer.IsValid())
            {
                return;
            }

            try
            {
                ApplyCustomMask(mode);
                float current = Mathf.Clamp01(_upperLayerMixer.GetInputWeight(1));
                _customMaskMode = mode;
                _customUpperMode = true;
                _customMaskFadeMode = mode;
                _customMaskFadeFrom = current;
                _customMaskFadeTo = 1f;
                _customMaskFadeStartedAt = Time.time;
                // The duration is at least 0.01 s, so UpdateCustomMaskFade never divides by zero.
                _customMaskFadeDuration = Mathf.Max(RifleCalibrationScaleStep, duration);
                _customMaskFadeActive = true;
                _upperLayerMixer.SetInputWeight(1, current);
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        "[RifleMaskRecovery START] mode=" + mode
                        + " from=" + current.ToString("0.000")
                        + " duration=" + _customMaskFadeDuration.ToString("0.000"));
                }
            }
            catch
            {
                _customMaskFadeActive = false;
            }
        }

        /// <summary>
        /// Advances the mask fade with smoothstep easing. With a 0.18 s duration, 0.045 s in gives
        /// raw 0.25 and eased 0.156; 0.09 s in gives raw 0.5 and eased 0.5. At raw 1 the exact
        /// target weight is written and the fade ends.
        /// </summary>
        private void UpdateCustomMaskFade()
        {
            if (!_customMaskFadeActive || !_upperGraphValid || !_upperLayerMixer.IsValid()) return;

            float raw = Mathf.Clamp01((Time.time - _customMaskFadeStartedAt) / _customMaskFadeDuration);
            // Smoothstep for a visibly gradual return, especially from crouch to standing.
            float eased = raw * raw * (3f - 2f * raw);
            float weight = Mathf.Lerp(_customMaskFadeFrom, _customMaskFadeTo, eased);

            try { _upperLayerMixer.SetInputWeight(1, weight); }
            catch
            {
                _customMaskFadeActive = false;
                return;
            }

            // Weight is the single writer here; no layer-mask APIs run while fading.

            if (raw >= 1f)
            {
                // The flag is cleared before the final write, so a failing write still leaves no
                // fade running.
                _customMaskFadeActive = false;
                try { _upperLayerMixer.SetInputWeight(1, _customMaskFadeTo); }
                catch { }
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        "[RifleMaskRecovery DONE] mode=" + _customMaskFadeMode);
                }
            }
        }

        /// <summary>
        /// True selects the upper-body rifle mask with an instant snap; false turns the custom
        /// layer off.
        /// </summary>
        private void SetCustomUpperMode(bool enabled)
        {
            SetCustomMaskMode(enabled ? RifleCustomMaskMode.UpperRifle : RifleCustomMaskMode.Off);
        }

        /// <summary>
        /// Destroys the graph and resets all graph-bound flags. With preserveAnimatorState, the
        /// controller playable's layer states are first copied back onto the native Animator. With
        /// no graph, only the role cache is cleared.
        /// </summary>
        private void DestroyUpperBodyGraph(bool preserveAnimatorState, string reason)
        {
            if (!_upperGraphValid)
            {
                _upperPlayables.Clear();
                _hasCurrentUpperRole = false;
                return;
            }

            // The states are read before Destroy, because afterwards the controller playable no
            // longer exists.
            AnimatorStateInfo[] statesToPreserve = null;
            float[] weightsToPreserve = null;

            if (preserveAnimatorState && _animator != null && _vanillaControllerPlayable.IsValid())
            {
                try
                {
                    int count = _vanillaControllerPlayable.GetLayerCount();
                    statesToPreserve = new AnimatorStateInfo[count];
                    weightsToPreserve = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        statesToPreserve[i] = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(i);
                        weightsToPreserve[i] = _vanillaControllerPlayable.GetLayerWeight(i);
                    }
                }
                catch { statesToPreserve = null; weightsToPreserve = null; }
            }

            // Destroying the graph also destroys its playables and output, so the Animator goes
            // back to evaluating its own controller.
            try { if (_upperGraph.IsValid()) _upperGraph.Destroy(); }
            catch { }

            // Role, slot and fade state are reset so the next graph starts by binding a clip, not
            // by crossfading from a playable that no longer exists.
            _upperGraphValid = false;
            _upperPlayables.Clear();
            _hasCurrentUpperRole = false;
            _upperFadeActive = false;
            _upperActiveSlot = 0;
            _upperFadeFromSlot = 0;
            _upperFadeToSlot = 0;
            _customUpperMode = false;
            _recoverCustomAfterSpecialState = false;
            _customMaskFadeActive = false; // old custom-layer weights are gone; never replay a half-mask.
            _customMaskFadeMode = RifleCustomMaskMode.Off;

            // The preserved states are replayed with progress wrapped into the range 0 to 1, as in
            // ReplayStateOnNativeAnimator.
            if (preserveAnimatorState && _animator != null && statesToPreserve != null)
            {
                try
                {
                    int n = Mathf.Min(_animator.layerCount, statesToPreserve.Length);
                    for (int i = 0; i < n; i++)
                    {
                        AnimatorStateInfo state = statesToPreserve[i];
                        if (state.fullPathHash != 0)
                        {
                            float normalized = state.normalizedTime;
                            if (normalized >= 1f) normalized %= 1f;
                            _animator.Play(state.fullPathHash, i, normalized);
                        }
                        if (weightsToPreserve != null && i < weightsToPreserve.Length) _animator.SetLayerWeight(i, weightsToPreserve[i]);
                    }
                }
                catch { }
            }

            if (RifleAnimationSystem.DebugLogging && _player != null)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Upper-body graph DESTROYED | player={_player.name} | reason={reason}");
            }
        }

        /// <summary>
        /// Splits the Animator's parameters into those that can be copied to the controller
        /// playable and those driven by clip curves, which are skipped so the playable's own curves
        /// keep driving them.
        /// </summary>
        private void BuildSyncableParameterCache()
        {
            if (_animator == null) return;
            _cachedAnimatorParameters = _animator.parameters;

            var syncable = new List<AnimatorControllerParameter>();
            var curveControlled = new List<string>();
            foreach (AnimatorControllerParameter p in _cachedAnimatorParameters)
            {
                bool isCurveControlled = false;
                // A failed check counts as not curve-driven, so the parameter is still copied.
                try { isCurveControlled = _animator.IsParameterControlledByCurve(p.nameHash); }
                catch { isCurveControlled = false; }
                if (isCurveControlled)
                {
                    curveControlled.Add($"{p.name}({p.nameHash})");
                    continue;
                }
                syncable.Add(p);
            }
            _syncableAnimatorParameters = syncable.ToArray();

            // Clear stale cached values so every syncable parameter is pushed once after a rebuild.
            _lastSyncedFloat.Clear();
            _lastSyncedBool.Clear();
            _lastSyncedInt.Clear();

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Parameter sync cache | total={_cachedAnimatorParameters.Length} | syncable={_syncableAnimatorParameters.Length} | curveControlled={curveControlled.Count}");
                if (curveControlled.Count > 0)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        "[RifleAnimations] Curve-controlled parameters skipped: [" + string.Join(", ", curveControlled) + "]");
                }
            }
        }

        /// <summary>
        /// Copies float, bool and int parameters from the native Animator to the graph's controller
        /// playable. A value is written only when it changed since the last push: floats by 0.0005
        /// or more, others on any difference. For example, forward_speed going from 2.0000 to
        /// 2.0003 is not pushed.
        /// </summary>
        private void SyncVanillaControllerParameters()
        {
            if (!_upperGraphValid || !_vanillaControllerPlayable.IsValid() || _animator == null) return;

            if (_syncableAnimatorParameters == null)
            {
                BuildSyncableParameterCache();
            }

            if (_syncableAnimatorParameters == null) return;

            foreach (AnimatorControllerParameter p in _syncableAnimatorParameters)
            {
                int hash = p.nameHash;

                try
                {
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float:
                        {
                            float v = _animator.GetFloat(hash);
                            float old;
                            // The first read of a hash has no cached value, so it is always
                            // pushed.
                            if (_lastSyncedFloat.TryGetValue(hash, out old) && Mathf.Abs(old - v) < 0.0005f) break;
                            _vanillaControllerPlayable.SetFloat(hash, v);
                            _lastSyncedFloat[hash] = v;
                            break;
                        }
                        case AnimatorControllerParameterType.Bool:
                        {
                            bool v = _animator.GetBool(hash);
                            bool old;
                            if (_lastSyncedBool.TryGetValue(hash, out old) && old == v) break;
                            _vanillaControllerPlayable.SetBool(hash, v);
                            _lastSyncedBool[hash] = v;
                            break;
                        }
                        case AnimatorControllerParameterType.Int:
                        {
                            int v = _animator.GetInteger(hash);
                            int old;
                            if (_lastSyncedInt.TryGetValue(hash, out old) && old == v) break;
                            _vanillaControllerPlayable.SetInteger(hash, v);
                            _lastSyncedInt[hash] = v;
                            break;
                        }
                        case AnimatorControllerParameterType.Trigger:
                            // Triggers are sticky one-shot signals and are not mirrored here.
                            // Remote trigger events are handled by ObserveZSyncTrigger.
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Forwards a replicated trigger to the controller playable, then reacts by name. Reload
        /// turns the custom layer off and sets a 1.5 s suppression time; attack, fire or crossbow
        /// triggers record a shot time for remote players only.
        /// </summary>
        internal void ObserveZSyncTrigger(string triggerName)
        {
            if (!_rifleActive || !_upperGraphValid || string.IsNullOrWhiteSpace(triggerName)) return;
            try { if (_vanillaControllerPlayable.IsValid()) _vanillaControllerPlayable.SetTrigger(triggerName); }
            catch { }

            string normalized = RifleAnimationSystem.Normalize(triggerName);
            if (normalized.Contains("reload")) { _suppressUpperUntil = Mathf.Max(_suppressUpperUntil, Time.time + 1.50f); SetCustomUpperMode(false); }
            else if (normalized.Contains("attack") || normalized.Contains("fire") || normalized.Contains("crossbow"))
            {
                // The local player's shots come through BeginRifleAttackEventWindow, so this path
                // is for remote players.
                if (_player != Player.m_localPlayer) TriggerUpperShoot("remote_zsync:" + triggerName);
            }
        }

        /// <summary>
        /// Only records the time of the shot. The mask for firing is chosen later from the
        /// controller's own "crossbow fire" state.
        /// </summary>
        private void TriggerUpperShoot(string source)
        {
            if (!_rifleActive || _externalSuspended || !_upperGraphValid) return;
            _lastUpperShootAt = Time.time;
            // Do not force-select here. Attack can be requested while blocking, crouched,
            // or moving; the state-machine view decides which mask owns the body.
        }

        /// <summary>
        /// F8 logs the graph's base and upper states, transition targets, speeds and the bound
        /// role, and shows a short HUD summary.
        /// </summary>
        private void HandleAnimatorStateDumpInput()
        {
            if (_player == null || _player != Player.m_localPlayer) return;
            // F8 only reads the graph's controller playable. It never touches
            // _animator / Animator.Update, which is the heavy native path.
            if (!Input.GetKeyDown(AnimatorStateDumpKey) || !_vanillaControllerPlayable.IsValid()) return;

            try
            {
                AnimatorStateInfo bodyState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(0);
                AnimatorStateInfo upperState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(1);
                float forward = GetVanillaFloat(ForwardSpeedHash);
                float sideway = GetVanillaFloat(SidewaySpeedHash);
                int statei = GetVanillaInt(StateIHash);
                bool baseInTransition = _vanillaControllerPlayable.IsInTransition(0);
                bool upperInTransition = _vanillaControllerPlayable.IsInTransition(1);
                string nextBase = "NONE";
                string nextUpper = "NONE";
                if (baseInTransition)
                {
                    AnimatorStateInfo nextBodyState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(0);
                    nextBase = DescribeBaseState(nextBodyState) + "#" + nextBodyState.fullPathHash;
                }
                if (upperInTransition)
                {
                    AnimatorStateInfo nextUpperState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(1);
                    nextUpper = DescribeUpperState(nextUpperState) + "#" + nextUpperState.fullPathHash;
                }

                string msg =
                    "[RifleAnimator F8] Base=" + DescribeBaseState(bodyState) +
                    " hash=" + bodyState.fullPathHash +
                    " norm=" + bodyState.normalizedTime.ToString("0.000") +
                    " transition=" + baseInTransition +
                    " next=" + nextBase +
                    " | Upper=" + DescribeUpperState(upperState) +
                    " hash=" + upperState.fullPathHash +
                    " norm=" + upperState.normalizedTime.ToString("0.000") +
                    " transition=" + upperInTransition +
                    " next=" + nextUpper +
                    " | forward_speed=" + forward.ToString("0.000") +
                    " | sideway_speed=" + sideway.ToString("0.000") +
                    " | statei=" + statei +
                    " | custom=" + (_hasCurrentUpperRole ? _currentUpperRole.ToString() : "NONE");

                CytanixPlugin.CytanixLogger.LogInfo(msg);
                _player.Message(MessageHud.MessageType.Center, "ANIMATOR: " + DescribeBaseState(bodyState) + " / " + DescribeUpperState(upperState), 0, null);
            }
            catch (Exception ex) { CytanixPlugin.CytanixLogger.LogWarning("[RifleAnimator F8] " + ex.Message); }
        }

        /// <summary>
        /// Maps a base-layer state to a known name for logs. A dodge is checked first, by name or
        /// tag; anything else is "OtherBase".
        /// </summary>
        private static string DescribeBaseState(AnimatorStateInfo state)
        {
            if (state.IsName("Dodge") || state.IsTag("dodge")) return "Dodge";
            if (state.IsName("Movement")) return "Movement";
            if (state.IsName("Crouch")) return "Crouch";
            if (state.IsName("Crossbow Blocking")) return "Crossbow Blocking";
            if (state.IsName("crossbow fire")) return "crossbow fire";
            if (state.IsName("Jump")) return "Jump";
            if (state.IsName("Jump Loop")) return "Jump Loop";
            if (state.IsName("Jump End")) return "Jump End";
            if (state.IsName("In Water")) return "In Water";
            return "OtherBase";
        }

        /// <summary>
        /// Maps an upper-layer state to a known name for logs; anything else is "OtherUpper".
        /// </summary>
        private static string DescribeUpperState(AnimatorStateInfo state)
        {
            if (state.IsName("None")) return "None";
            if (state.IsName("Changing equipment")) return "Changing equipment";
            if (state.IsName("EquipExit")) return "EquipExit";
            if (state.IsName("Reload crossbow")) return "Reload crossbow";
            if (state.IsName("reload done")) return "reload done";
            return "OtherUpper";
        }

        /// <summary>
        /// Returns the offset entry for the active rifle, adding an identity entry to the shared
        /// table when it is missing. Edits therefore persist in that table for the rest of the
        /// session.
        /// </summary>
        private RifleVisualCalibration GetOrCreateCurrentCalibration()
        {
            if (!RifleVisualCalibrations.TryGetValue(_activeRifleHash, out var calibration) || calibration == null)
            {
                calibration = new RifleVisualCalibration();
                RifleVisualCalibrations[_activeRifleHash] = calibration;
            }

            return calibration;
        }

        /// <summary>
        /// Finds the prefab name of the equipped rifle that matches the active hash, checking right
        /// then left. With no match it returns "HASH_" plus the hash.
        /// </summary>
        private string GetCurrentRiflePrefabName()
        {
            if (_player == null) return "UNKNOWN_RIFLE";

            try
            {
                ItemDrop.ItemData right = _player.m_rightItem;
                if (RifleAnimationSystem.IsRifleItem(right, out int hash, out string prefab)
                    && hash == _activeRifleHash)
                {
                    return prefab;
                }
            }
            catch { }

            try
            {
                ItemDrop.ItemData left = _player.m_leftItem;
                if (RifleAnimationSystem.IsRifleItem(left, out int hash, out string prefab)
                    && hash == _activeRifleHash)
                {
                    return prefab;
                }
            }
            catch { }

            return "HASH_" + _activeRifleHash;
        }

        /// <summary>
        /// Finds the attached model of the active rifle. It uses, in order: the hand slot known to
        /// hold the active rifle, the only filled VisEquipment slot, a slot whose instance name
        /// matches the rifle prefab, and finally the left instance if the left hand is flagged as
        /// the rifle, otherwise the right.
        /// </summary>
        private GameObject GetAttachedRifleVisual()
        {
            if (_player == null) return null;

            VisEquipment vis = _player.GetComponent<VisEquipment>() ?? _player.GetComponentInChildren<VisEquipment>(true);
            if (vis == null) return null;

            bool rightIsRifle = false;
            bool leftIsRifle = false;

            if (_player == Player.m_localPlayer)
            {
                try
                {
                    rightIsRifle = RifleAnimationSystem.IsRifleItem(_player.m_rightItem, out int hash, out _)
                                   && hash == _activeRifleHash;
                }
                catch { }

                try
                {
                    leftIsRifle = RifleAnimationSystem.IsRifleItem(_player.m_leftItem, out int hash, out _)
                                  && hash == _activeRifleHash;
                }
                catch { }
            }
            else
            {
                rightIsRifle = RifleAnimationSystem.IsRifleHash(_remoteRightHash) && _remoteRightHash == _activeRifleHash;
                leftIsRifle = RifleAnimationSystem.IsRifleHash(_remoteLeftHash) && _remoteLeftHash == _activeRifleHash;
            }

            // Instances are read through reflection from VisEquipment. A missing field or a failed
            // read gives null.
            GameObject rightInstance = GetVisEquipmentInstance(vis, VisEquipmentRightItemInstanceField);
            GameObject leftInstance = GetVisEquipmentInstance(vis, VisEquipmentLeftItemInstanceField);

            if (rightIsRifle && rightInstance != null) return rightInstance;
            if (leftIsRifle && leftInstance != null) return leftInstance;

            // A left-hand blaster can still be represented by the left VisEquipment slot
            // after the vanilla hand slot no longer contains it. When only one slot holds
            // an instance, use that one.
            if (leftInstance != null && rightInstance == null) return leftInstance;
            if (rightInstance != null && leftInstance == null) return rightInstance;

            string riflePrefab = GetCurrentRiflePrefabName();
            if (!string.IsNullOrWhiteSpace(riflePrefab))
            {
                if (rightInstance != null && RifleVisualNameLooksLike(rightInstance, riflePrefab)) return rightInstance;
                if (leftInstance != null && RifleVisualNameLooksLike(leftInstance, riflePrefab)) return leftInstance;
            }

            // Final fallback for odd remote timing.
            return leftIsRifle ? leftInstance : rightInstance;
        }

        /// <summary>
        /// Accepts a field holding either a GameObject or a Component, and returns the GameObject
        /// for either.
        /// </summary>
        private static GameObject GetVisEquipmentInstance(VisEquipment vis, FieldInfo field)
        {
            if (vis == null || field == null) return null;
            try
            {
                object value = field.GetValue(vis);
                if (value is GameObject go) return go;
                if (value is Component c) return c.gameObject;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Matches when either normalized name contains the other, ignoring case, so suffixes added
        /// to a spawned instance name still match the prefab name.
        /// </summary>
        private static bool RifleVisualNameLooksLike(GameObject visual, string prefabName)
        {
            if (visual == null || string.IsNullOrWhiteSpace(prefabName)) return false;
            string visualName = RifleAnimationSystem.NormalizePrefabName(visual.name);
            string wanted = RifleAnimationSystem.NormalizePrefabName(prefabName);
            return visualName.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                || wanted.IndexOf(visualName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Applies the active rifle's offset to its attached model through a
        /// RifleVisualCalibrationAnchor, which is added to the model if missing. The anchor's
        /// EnsureCaptured runs before each Apply.
        /// </summary>
        private void ApplyCurrentRifleVisualCalibration()
        {
            if (!_rifleActive || _activeRifleHash == 0) return;

            GameObject visual = GetAttachedRifleVisual();
            if (visual == null) return;

            RifleVisualCalibration calibration = GetOrCreateCurrentCalibration();

            RifleVisualCalibrationAnchor anchor = visual.GetComponent<RifleVisualCalibrationAnchor>();
            if (anchor == null)
            {
                anchor = visual.AddComponent<RifleVisualCalibrationAnchor>();
            }

            anchor.EnsureCaptured();
            anchor.Apply(calibration.Position, calibration.RotationEuler, calibration.Scale);
        }

        /// <summary>
        /// Calibration editor. F7 toggles the mode and logs the help and current values. While on,
        /// each key press changes one field of the active rifle's shared entry, normalizes the
        /// rotation, re-applies it to the model, and shows the new values on the HUD.
        /// </summary>
        private void HandleRifleCalibrationInput()
        {
            if (_player == null || _player != Player.m_localPlayer || !_rifleActive || _activeRifleHash == 0) return;

            if (Input.GetKeyDown(RifleCalibrationToggleKey))
            {
                _rifleCalibrationMode = !_rifleCalibrationMode;
                _player.Message(MessageHud.MessageType.Center,
                    _rifleCalibrationMode ? "CALIBRACIÓN RIFLE: ACTIVADA" : "CALIBRACIÓN RIFLE: DESACTIVADA",
                    0, null);

                if (_rifleCalibrationMode)
                {
                    ShowRifleCalibrationHelp();
                    PrintCurrentRifleCalibration(true);
                }

                return;
            }

            if (!_rifleCalibrationMode) return;

            RifleVisualCalibration calibration = GetOrCreateCurrentCalibration();

            float posStep = RifleCalibrationPositionStep;
            float rotStep = RifleCalibrationRotationStep;
            float scaleStep = RifleCalibrationScaleStep;

            // Shift is checked first, so holding Shift and Ctrl together uses the x5 step.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                posStep *= 5f;
                rotStep *= 5f;
                scaleStep *= 5f;
            }
            else if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                posStep *= 0.2f;
                rotStep *= 0.2f;
                scaleStep *= 0.2f;
            }

            bool changed = false;
            string changedField = "";

            // GetKeyDown gives one step per press. Within a pair, the first key wins if both are
            // pressed in the same frame, but different axes can change together.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { calibration.Position.x -= posStep; changed = true; changedField = "X"; }
            else if (Input.GetKeyDown(KeyCode.RightArrow)) { calibration.Position.x += posStep; changed = true; changedField = "X"; }

            if (Input.GetKeyDown(KeyCode.H)) { calibration.Position.y += posStep; changed = true; changedField = "Y"; }
            else if (Input.GetKeyDown(KeyCode.G)) { calibration.Position.y -= posStep; changed = true; changedField = "Y"; }

            if (Input.GetKeyDown(KeyCode.UpArrow)) { calibration.Position.z += posStep; changed = true; changedField = "Z"; }
            else if (Input.GetKeyDown(KeyCode.DownArrow)) { calibration.Position.z -= posStep; changed = true; changedField = "Z"; }

            if (Input.GetKeyDown(KeyCode.J)) { calibration.RotationEuler.y -= rotStep; changed = true; changedField = "Yaw"; }
            else if (Input.GetKeyDown(KeyCode.L)) { calibration.RotationEuler.y += rotStep; changed = true; changedField = "Yaw"; }

            if (Input.GetKeyDown(KeyCode.I)) { calibration.RotationEuler.x -= rotStep; changed = true; changedField = "Pitch"; }
            else if (Input.GetKeyDown(KeyCode.K)) { calibration.RotationEuler.x += rotStep; changed = true; changedField = "Pitch"; }

            if (Input.GetKeyDown(KeyCode.U)) { calibration.RotationEuler.z -= rotStep; changed = true; changedField = "Roll"; }
            else if (Input.GetKeyDown(KeyCode.O)) { calibration.RotationEuler.z += rotStep; changed = true; changedField = "Roll"; }

            // Scale stays between 0.10 and 3, so repeated presses cannot shrink the model to
            // nothing or make it huge.
            if (Input.GetKeyDown(KeyCode.Period)) { calibration.Scale = Mathf.Clamp(calibration.Scale + scaleStep, 0.10f, 3f); changed = true; changedField = "Scale"; }
            else if (Input.GetKeyDown(KeyCode.Comma)) { calibration.Scale = Mathf.Clamp(calibration.Scale - scaleStep, 0.10f, 3f); changed = true; changedField = "Scale"; }

            if (Input.GetKeyDown(RifleCalibrationResetKey))
            {
                calibration.Reset();
                changed = true;
                changedField = "RESET";
            }

            // Insert prints the current values on demand instead of every frame.
            if (Input.GetKeyDown(RifleCalibrationPrintKey))
            {
                PrintCurrentRifleCalibration(true);
            }

            if (changed)
            {
                // Angles are normalized before applying, so repeated presses keep rotations in the
                // range -180 to 180.
                calibration.RotationEuler = NormalizeCalibrationEuler(calibration.RotationEuler);
                ApplyCurrentRifleVisualCalibration();
                ShowRifleCalibrationValue(calibration, changedField);
            }
        }

        /// <summary>
        /// Normalizes each euler axis on its own with NormalizeCalibrationAngle.
        /// </summary>
        private static Vector3 NormalizeCalibrationEuler(Vector3 euler)
        {
            euler.x = NormalizeCalibrationAngle(euler.x);
            euler.y = NormalizeCalibrationAngle(euler.y);
            euler.z = NormalizeCalibrationAngle(euler.z);
            return euler;
        }

        /// <summary>
        /// Wraps an angle into the range greater than -180 and up to 180. For example, 190 becomes
        /// -170 and -180 becomes 180.
        /// </summary>
        private static float NormalizeCalibrationAngle(float angle)
        {
            while (angle > 180f) angle -= 360f;
            while (angle <= -180f) angle += 360f;
            return angle;
        }

        /// <summary>
        /// Logs the key map for calibration mode.
        /// </summary>
        private void ShowRifleCalibrationHelp()
        {
            CytanixPlugin.CytanixLogger.LogInfo(
                "[RifleCalibration] CONTROLES V7 (PERSISTENTE) | F7 ON/OFF | ←/→ X | H / G Y | ↑/↓ Z | J/L Yaw | I/K Pitch | U/O Roll | ,/. Scale | Insert valores | Delete reset | Shift x5 | Ctrl x0.2");
        }

        /// <summary>
        /// HUD line with the field that changed and the full offset of the active rifle.
        /// </summary>
        private void ShowRifleCalibrationValue(RifleVisualCalibration calibration, string changedField)
        {
            if (_player == null || calibration == null) return;

            string riflePrefab = GetCurrentRiflePrefabName();
            string msg = riflePrefab + " | " + changedField
                + " | Pos " + FormatVector(calibration.Position)
                + " | Rot " + FormatVector(calibration.RotationEuler)
                + " | S " + calibration.Scale.ToString("0.000");

            _player.Message(MessageHud.MessageType.Center, msg, 0, null);
        }

        /// <summary>
        /// Logs the stored offset, the anchor's actual transform when a model and anchor exist, and
        /// a code line in the table's format. With showHud, it also shows the values on screen.
        /// </summary>
        private void PrintCurrentRifleCalibration(bool showHud)
        {
            if (_player == null || _activeRifleHash == 0) return;

            RifleVisualCalibration calibration = GetOrCreateCurrentCalibration();
            string riflePrefab = GetCurrentRiflePrefabName();

            string line = "[RifleCalibration] " + riflePrefab
                + " | Position=" + FormatVector(calibration.Position)
                + " | Rotation=" + FormatVector(calibration.RotationEuler)
                + " | Scale=" + calibration.Scale.ToString("0.000");

            CytanixPlugin.CytanixLogger.LogInfo(line);

            GameObject visual = GetAttachedRifleVisual();
            if (visual != null)
            {
                RifleVisualCalibrationAnchor anchor = visual.GetComponent<RifleVisualCalibrationAnchor>();
                if (anchor != null)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        "[RifleCalibration ACTUAL] " + anchor.GetActualTransformString());
                }
                else
                {
                    CytanixPlugin.CytanixLogger.LogWarning(
                        "[RifleCalibration ACTUAL] Visual found but calibration anchor is missing: " + visual.name);
                }
            }
            else
            {
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[RifleCalibration ACTUAL] No equipped rifle visual found.");
            }

            // Invariant culture keeps a dot as the decimal separator, and "0.###" drops trailing
            // zeros, so 0.750 prints as 0.75f.
            CytanixPlugin.CytanixLogger.LogInfo(
                "[RifleCalibration CODE] SetRifleVisualCalibration(\"" + riflePrefab + "\", new Vector3("
                + calibration.Position.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f, "
                + calibration.Position.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f, "
                + calibration.Position.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f), new Vector3("
                + calibration.RotationEuler.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f, "
                + calibration.RotationEuler.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f, "
                + calibration.RotationEuler.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f), "
                + calibration.Scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "f);");

            if (showHud)
            {
                _player.Message(MessageHud.MessageType.Center,
                    riflePrefab
                    + " | Pos " + FormatVector(calibration.Position)
                    + " | Rot " + FormatVector(calibration.RotationEuler)
                    + " | Scale " + calibration.Scale.ToString("0.000"),
                    0, null);
            }
        }

        /// <summary>
        /// Three decimals per axis for calibration HUD and log lines.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return
                "(" + value.x.ToString("0.000") +
                ", " + value.y.ToString("0.000") +
                ", " + value.z.ToString("0.000") + ")";
        }

        /// <summary>
        /// Chooses the custom layer's role and mask from the controller playable's state, in
        /// priority order: equip or reload turns it off, jumps use arms only, leaving for an
        /// unsupported state turns it off, then crossbow fire, crouch, blocking, and movement.
        /// </summary>
        private void UpdateUpperBodyVisual()
        {
            if (_player == null || !_upperGraphValid) return;
            if (!_vanillaControllerPlayable.IsValid()) return;

            // Read both the current and the transition-target states so a state that
            // starts and ends between two ~20 Hz samples is still honoured.
            AnimatorStateInfo baseState, upperState;
            AnimatorStateInfo nextBaseState = default, nextUpperState = default;
            bool bodyInTransition = false, upperInTransition = false;
            try
            {
                baseState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(0);
                upperState = _vanillaControllerPlayable.GetCurrentAnimatorStateInfo(1);
                bodyInTransition = _vanillaControllerPlayable.IsInTransition(0);
                upperInTransition = _vanillaControllerPlayable.IsInTransition(1);
                if (bodyInTransition) nextBaseState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(0);
                if (upperInTransition) nextUpperState = _vanillaControllerPlayable.GetNextAnimatorStateInfo(1);
            }
            catch
            {
                // A failed state read hands the whole body to vanilla for this tick.
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                return;
            }

            // Compared against the previous tick's base hash, so a new entry into the fire state
            // restarts its clip.
            bool baseChanged = baseState.fullPathHash != _lastObservedBaseStateHash;
            _lastObservedBaseStateHash = baseState.fullPathHash;
            _lastObservedUpperStateHash = upperState.fullPathHash;

            float forward = GetVanillaFloat(ForwardSpeedHash);
            float sideway = GetVanillaFloat(SidewaySpeedHash);
            // Planar speed is the larger of the absolute forward and sideways speeds. For example,
            // forward -2 and sideways 1 gives 2.
            float planarSpeed = Mathf.Max(Mathf.Abs(forward), Mathf.Abs(sideway));
            int statei = GetVanillaInt(StateIHash);

            // Also checks the transition target, so equip and reload are handed to vanilla as soon
            // as they begin blending in.
            if (IsEquipmentUpperState(upperState) || IsReloadUpperState(upperState)
                || (upperInTransition && (IsEquipmentUpperState(nextUpperState) || IsReloadUpperState(nextUpperState))))
            {
                // Vanilla equipment/reload never uses one of this rifle's custom upper roles.
                // Exit straight to the fixed full-body vanilla pass.
                _upperOneShotUntil = 0f;
                _recoverCustomAfterSpecialState = true;
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                return;
            }

            // Jump/Jump Loop/Jump End own the whole body. Treat the entire jump
            // family as Movement-only arms so End cannot re-open the upper pass.
            bool jumpPreBase = IsRifleJumpState(baseState);
            bool jumpNextBase = bodyInTransition && IsRifleJumpState(nextBaseState);
            // A jump uses IdleHold under the arms-only mask, leaving the spine and legs to the
            // native jump.
            if (jumpPreBase || jumpNextBase)
            {
                _upperOneShotUntil = 0f;
                SwitchRoleContinuous(RifleAnimationSystem.RifleClipRole.IdleHold,
                    RifleCustomMaskMode.MovementArmsOnly, false);
                return;
            }

            // Leaving a supported state for an unsupported one (e.g. Dodge): treat the
            // destination as current immediately and hand the body to vanilla.
            bool supportedPreState = IsSupportedRifleBaseState(baseState);
            bool supportedNextState = bodyInTransition && IsSupportedRifleBaseState(nextBaseState);
            // Only a supported-to-unsupported transition lands here. Handing off early keeps the
            // custom layer from posing the start of a dodge or stagger.
            if (bodyInTransition && supportedPreState && !supportedNextState)
            {
                _upperOneShotUntil = 0f;
                _recoverCustomAfterSpecialState = true;
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                return;
            }

            AnimatorStateInfo currentBase = baseState;
            // Between two supported states, the state that dominates the blend is used: transition
            // progress below 0.5 keeps the current state, and 0.5 or more switches to the next
            // one.
            if (supportedPreState && supportedNextState)
            {
                float normalized = 0f;
                try { normalized = Mathf.Clamp01(_vanillaControllerPlayable.GetAnimatorTransitionInfo(0).normalizedTime); }
                catch { }
                if (normalized >= 0.5f) currentBase = nextBaseState;
            }

            // The chosen state is still unsupported, so vanilla keeps the body. The flag makes the
            // later return fade the custom layer in.
            if (!IsSupportedRifleBaseState(currentBase))
            {
                // Stagger/freeze/death or an unknown custom state: native body owns
                // the whole pass until we deliberately fade our masks back in.
                _recoverCustomAfterSpecialState = true;
                SetCustomMaskMode(RifleCustomMaskMode.Off);
                return;
            }

            if (currentBase.IsName("crossbow fire"))
            {
                // Fire crouched while the native crouch flag holds, standing otherwise.
                bool fireCrouched = GetVanillaBool(Animator.StringToHash("crouching"));
                // The crouched shot is used only when its clip is loaded; otherwise the standing
                // shot plays.
                RifleAnimationSystem.RifleClipRole fireRole = fireCrouched
                    && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.ShootCrouch) != null
                    ? RifleAnimationSystem.RifleClipRole.ShootCrouch
                    : RifleAnimationSystem.RifleClipRole.Shoot;
                // The clip restarts when the base state was just entered or the role changes, so
                // each shot plays from its start.
                SwitchRoleContinuous(fireRole, RifleCustomMaskMode.UpperRifle,
                    baseChanged || !_hasCurrentUpperRole || _currentUpperRole != fireRole);
            }
            else
            {
                // Outside the fire state, no one-shot is pending.
                _upperOneShotUntil = 0f;

                if (currentBase.IsName("Crouch"))
                {
                    // In native crouch, the blocking flag selects the crouched aim roles.
                    bool crouchBlocking = GetVanillaBool(Animator.StringToHash("blocking"));
                    RifleAnimationSystem.RifleClipRole role = SelectRoleFromAnimatorParameters(forward, sideway, crouchBlocking, true);
                    SwitchRoleContinuous(role, RifleCustomMaskMode.UpperRifle, false);
                }
                else if (currentBase.IsName("Crossbow Blocking") || (statei == 10 && GetVanillaBool(Animator.StringToHash("blocking"))))
                {
                    // Blocking is selected by the "Crossbow Blocking" state, or by statei equal to
                    // 10 while the blocking flag is set. Crouching then picks the crouched aim
                    // roles.
                    RifleAnimationSystem.RifleClipRole role = SelectRoleFromAnimatorParameters(forward, sideway, true, GetVanillaBool(Animator.StringToHash("crouching")));
                    SwitchRoleContinuous(role, RifleCustomMaskMode.UpperRifle, false);
                }
                else if (currentBase.IsName("Movement"))
            {
                // Idle shows the standing rifle hold; walk/run/sprint use the
                // movement arms-only clips.
                if (planarSpeed < UpperCrossfadeSeconds)
                {
                    // Planar speed below 0.10 counts as standing still and shows the standing hold
                    // under the upper-body mask.
                    SwitchRoleContinuous(RifleAnimationSystem.RifleClipRole.IdleHold,
                        RifleCustomMaskMode.UpperRifle, false);
                }
                else
                {
                    // Moving uses an arms-only clip so the legs and spine follow native
                    // locomotion.
                    RifleAnimationSystem.RifleClipRole role = SelectMovementArmsRole(forward, sideway);
                    SwitchRoleContinuous(role, RifleCustomMaskMode.MovementArmsOnly, false);
                }
            }
                else SetCustomMaskMode(RifleCustomMaskMode.Off);
            }
        }

        /// <summary>
        /// Picks the arms-only movement clip. Forward above 5.5 with sideways under 1.5 gives
        /// sprint; planar speed of 3 or more gives run; otherwise walk, falling back to IdleHold
        /// when the walk clip is missing. For example, forward 6 and sideways 1 gives sprint, and
        /// forward 4 gives run.
        /// </summary>
        private RifleAnimationSystem.RifleClipRole SelectMovementArmsRole(float forward, float sideway)
        {
            float planar = Mathf.Max(Mathf.Abs(forward), Mathf.Abs(sideway));
            if (forward > 5.5f && Mathf.Abs(sideway) < 1.5f
                && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.SprintForward) != null)
            {
                return RifleAnimationSystem.RifleClipRole.SprintForward;
            }
            if (planar >= 3f && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.RunForward) != null)
            {
                return RifleAnimationSystem.RifleClipRole.RunForward;
            }
            return RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.WalkForward) != null
                ? RifleAnimationSystem.RifleClipRole.WalkForward
                : RifleAnimationSystem.RifleClipRole.IdleHold;
        }

        /// <summary>
        /// Binds a role and a mask. A different role is switched in, crossfading from the current
        /// one, and evaluated once. The same role is restarted only when asked. A pending recovery
        /// turns the mask change into a 0.18 s fade; otherwise the mask is set at once.
        /// </summary>
        private void SwitchRoleContinuous(RifleAnimationSystem.RifleClipRole role, RifleCustomMaskMode maskMode, bool restart)
        {
            // When the same custom role is already bound, only its mask/weights are
            // updated and the clip keeps playing.
            bool differentRole = !_hasCurrentUpperRole || _currentUpperRole != role;
            if (differentRole)
            {
                SwitchUpperRole(role, restart);
                PrewarmCurrentCustomPose();
            }
            else if (restart)
            {
                SwitchUpperRole(role, true);
            }

            // The recovery flag is consumed only by a non-Off mask, so it survives ticks where the
            // layer stays off.
            if (_recoverCustomAfterSpecialState && maskMode != RifleCustomMaskMode.Off)
            {
                _recoverCustomAfterSpecialState = false;
                BeginCustomMaskFadeIn(maskMode, SpecialRecoveryFadeSeconds);
            }
            else
            {
                SetCustomMaskMode(maskMode);
            }
        }

        /// <summary>
        /// Converts a world velocity into local forward and sideways speed components, then
        /// delegates to SelectRoleFromAnimatorParameters. For example, speed 4 straight ahead gives
        /// forward 4 and sideways 0.
        /// </summary>
        private RifleAnimationSystem.RifleClipRole SelectUpperLocomotionRole(Vector3 worldVelocity, float speed, bool crouched)
        {
            Vector3 local = speed > 0.001f ? transform.InverseTransformDirection(worldVelocity.normalized) : Vector3.zero;
            return SelectRoleFromAnimatorParameters(local.z * speed, local.x * speed, false, crouched);
        }

        /// <summary>
        /// Chooses a locomotion role from speed, direction, aiming and crouch. Planar speed below
        /// 0.10 gives an idle or aim-idle role. Crouched movement prefers diagonal-back, back, then
        /// forward clips, falling back to CrouchIdle. Standing, non-aiming forward movement prefers
        /// sprint, run, then walk; all other cases map the direction to a walk or run aim role.
        /// </summary>
        private RifleAnimationSystem.RifleClipRole SelectRoleFromAnimatorParameters(float forward, float sideway, bool aiming, bool crouched)
        {
            float planar = Mathf.Max(Mathf.Abs(forward), Mathf.Abs(sideway));
            if (crouched)
            {
                if (planar < UpperCrossfadeSeconds)
                {
                    return aiming && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchAim) != null
                        ? RifleAnimationSystem.RifleClipRole.CrouchAim
                        : RifleAnimationSystem.RifleClipRole.CrouchIdle;
                }
                // Sideways speed is passed as x and forward speed as z, matching
                // ResolveDirection's axes.
                Direction8 crouchDir = ResolveDirection(sideway, forward);
                if (crouchDir == Direction8.BackLeft
                    && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchBackwardLeft) != null)
                    return RifleAnimationSystem.RifleClipRole.CrouchBackwardLeft;
                if (crouchDir == Direction8.BackRight
                    && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchBackwardRight) != null)
                    return RifleAnimationSystem.RifleClipRole.CrouchBackwardRight;
                // When a diagonal-back clip is missing, the plain backward crouch clip covers that
                // direction.
                if ((crouchDir == Direction8.Back || crouchDir == Direction8.BackLeft || crouchDir == Direction8.BackRight)
                    && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchBackward) != null)
                    return RifleAnimationSystem.RifleClipRole.CrouchBackward;
                if (crouchDir == Direction8.Forward || crouchDir == Direction8.ForwardLeft || crouchDir == Direction8.ForwardRight)
                {
                    if (aiming && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchForwardAim) != null)
                        return RifleAnimationSystem.RifleClipRole.CrouchForwardAim;
                    if (RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.CrouchForward) != null)
                        return RifleAnimationSystem.RifleClipRole.CrouchForward;
                }
                return RifleAnimationSystem.RifleClipRole.CrouchIdle;
            }

            if (planar < UpperCrossfadeSeconds)
            {
                return aiming && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.IdleAim) != null
                    ? RifleAnimationSystem.RifleClipRole.IdleAim
                    : RifleAnimationSystem.RifleClipRole.IdleHold;
            }

            Direction8 dir = ResolveDirection(sideway, forward);
            // The same sprint (forward above 5.5, sideways under 1.5) and run (planar 3 or more)
            // thresholds as SelectMovementArmsRole.
            bool sprinting = forward > 5.5f && Mathf.Abs(sideway) < 1.5f;
            bool running = planar >= 3f;
            // Non-aiming movement that is not straight forward, or forward without any of the
            // three clips, falls through to the directional aim roles below.
            if (!aiming && dir == Direction8.Forward)
            {
                if (sprinting && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.SprintForward) != null)
                    return RifleAnimationSystem.RifleClipRole.SprintForward;
                if (running && RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.RunForward) != null)
                    return RifleAnimationSystem.RifleClipRole.RunForward;
                if (RifleAnimationSystem.GetClip(RifleAnimationSystem.RifleClipRole.WalkForward) != null)
                    return RifleAnimationSystem.RifleClipRole.WalkForward;
            }
            return running ? DirectionToRunAimRole(dir) : DirectionToWalkAimRole(dir);
        }

        /// <summary>
        /// Switches to a role with the custom layer turned off during the switch, evaluates the
        /// graph, and then enables the upper-body mask.
        /// </summary>
        private void SwitchObservedRole(RifleAnimationSystem.RifleClipRole role, bool animatorStateChanged)
        {
            bool differentRole = !_hasCurrentUpperRole || _currentUpperRole != role;
            if (differentRole)
            {
                SetCustomUpperMode(false);
                SwitchUpperRole(role, animatorStateChanged);
                PrewarmCurrentCustomPose();
            }
            // Keep the original AOC installed and select the upper mask on the graph path.
            SetCustomUpperMode(true);
        }

        /// <summary>
        /// Reads from the graph's controller playable; any exception returns 0, 0 or false in these
        /// helpers.
        /// </summary>
        private float GetVanillaFloat(int parameterHash)
        {
            try { return _vanillaControllerPlayable.GetFloat(parameterHash); }
            catch { return 0f; }
        }

        private int GetVanillaInt(int parameterHash)
        {
            try { return _vanillaControllerPlayable.GetInteger(parameterHash); }
            catch { return 0; }
        }

        private bool GetVanillaBool(int parameterHash)
        {
            try { return _vanillaControllerPlayable.GetBool(parameterHash); }
            catch { return false; }
        }

        /// <summary>
        /// The jump family, including "Jump OLD", is handled with arms-only clips.
        /// </summary>
        private static bool IsRifleJumpState(AnimatorStateInfo state)
        {
            return state.IsName("Jump") || state.IsName("Jump Loop") || state.IsName("Jump End")
                || state.IsName("Jump OLD");
        }

        /// <summary>
        /// Only these four base states allow custom rifle poses. A dodge is rejected first, by name
        /// or tag.
        /// </summary>
        private static bool IsSupportedRifleBaseState(AnimatorStateInfo state)
        {
            // Movement, native crouch, native block/crouch-block, and crossbow fire only.
            if (state.IsName("Dodge") || state.IsTag("dodge")) return false;
            return state.IsName("Movement") || state.IsName("Crouch")
                || state.IsName("Crossbow Blocking") || state.IsName("crossbow fire");
        }

        /// <summary>
        /// Upper-layer equip states that make the custom layer turn off.
        /// </summary>
        private static bool IsEquipmentUpperState(AnimatorStateInfo state)
        {
            return state.IsName("Changing equipment") || state.IsName("EquipExit") || state.IsName("equip_hip")
                || state.IsName("equip_head");
        }

        /// <summary>
        /// Upper-layer reload states that make the custom layer turn off.
        /// </summary>
        private static bool IsReloadUpperState(AnimatorStateInfo state)
        {
            return state.IsName("Reload crossbow") || state.IsName("reload done");
        }

        /// <summary>
        /// Eight directions mapped to walk-aim roles; any other value maps to forward.
        /// </summary>
        private static RifleAnimationSystem.RifleClipRole DirectionToWalkAimRole(Direction8 direction)
        {
            switch (direction)
            {
                case Direction8.Forward: return RifleAnimationSystem.RifleClipRole.WalkAimForward;
                case Direction8.Back: return RifleAnimationSystem.RifleClipRole.WalkAimBackward;
                case Direction8.Left: return RifleAnimationSystem.RifleClipRole.WalkAimLeft;
                case Direction8.Right: return RifleAnimationSystem.RifleClipRole.WalkAimRight;
                case Direction8.ForwardLeft: return RifleAnimationSystem.RifleClipRole.WalkAimForwardLeft;
                case Direction8.ForwardRight: return RifleAnimationSystem.RifleClipRole.WalkAimForwardRight;
                case Direction8.BackLeft: return RifleAnimationSystem.RifleClipRole.WalkAimBackwardLeft;
                case Direction8.BackRight: return RifleAnimationSystem.RifleClipRole.WalkAimBackwardRight;
                default: return RifleAnimationSystem.RifleClipRole.WalkAimForward;
            }
        }

        /// <summary>
        /// Eight directions mapped to run-aim roles; any other value maps to forward.
        /// </summary>
        private static RifleAnimationSystem.RifleClipRole DirectionToRunAimRole(Direction8 direction)
        {
            switch (direction)
            {
                case Direction8.Forward: return RifleAnimationSystem.RifleClipRole.RunAimForward;
                case Direction8.Back: return RifleAnimationSystem.RifleClipRole.RunAimBackward;
                case Direction8.Left: return RifleAnimationSystem.RifleClipRole.RunAimLeft;
                case Direction8.Right: return RifleAnimationSystem.RifleClipRole.RunAimRight;
                case Direction8.ForwardLeft: return RifleAnimationSystem.RifleClipRole.RunAimForwardLeft;
                case Direction8.ForwardRight: return RifleAnimationSystem.RifleClipRole.RunAimForwardRight;
                case Direction8.BackLeft: return RifleAnimationSystem.RifleClipRole.RunAimBackwardLeft;
                case Direction8.BackRight: return RifleAnimationSystem.RifleClipRole.RunAimBackwardRight;
                default: return RifleAnimationSystem.RifleClipRole.RunAimForward;
            }
        }

        /// <summary>
        /// Forward or back is decided first with a 0.38 threshold, then diagonals when the sideways
        /// value also passes it; otherwise the sign of x picks left or right. For example, x=0.5
        /// and z=0.5 gives ForwardRight, x=0.2 and z=-0.1 gives Right, and x=0 and z=0 gives Right.
        /// </summary>
        private static Direction8 ResolveDirection(float x, float z)
        {
            const float threshold = 0.38f;
            // Forward/backward first, diagonals when the sideways component also
            // passes the threshold; pure sideways otherwise.
            if (z >= threshold)
            {
                if (x <= -threshold) return Direction8.ForwardLeft;
                if (x >= threshold) return Direction8.ForwardRight;
                return Direction8.Forward;
            }
            if (z <= -threshold)
            {
                if (x <= -threshold) return Direction8.BackLeft;
                if (x >= threshold) return Direction8.BackRight;
                return Direction8.Back;
            }

            return x < 0f ? Direction8.Left : Direction8.Right;
        }

        /// <summary>
        /// Evaluates the graph once with zero delta so a newly bound clip or mask shows a real pose
        /// in the same frame.
        /// </summary>
        private void PrewarmCurrentCustomPose()
        {
            if (!_upperGraphValid || !_upperGraph.IsValid()) return;
            try { _upperGraph.Evaluate(0f); }
            catch { }
        }

        /// <summary>
        /// Binds a role's clip to the clip mixer. The first role goes straight into slot 0 at full
        /// weight. Later roles go into the other slot and start a 0.10 s crossfade. A role without
        /// a clip falls back to IdleHold.
        /// </summary>
        private void SwitchUpperRole(RifleAnimationSystem.RifleClipRole role, bool restart)
        {
            if (!_upperGraphValid || !_upperClipMixer.IsValid()) return;

            var next = GetOrCreateUpperPlayable(role);
            // The recursion stops at IdleHold, so a missing IdleHold clip leaves the current
            // binding unchanged.
            if (!next.IsValid())
            {
                if (role != RifleAnimationSystem.RifleClipRole.IdleHold)
                {
                    SwitchUpperRole(RifleAnimationSystem.RifleClipRole.IdleHold, restart);
                }
                return;
            }

            // The same role only rewinds when restart is set; the mixer is left untouched.
            if (_hasCurrentUpperRole && _currentUpperRole == role)
            {
                if (restart) next.SetTime(0d);
                return;
            }

            try
            {
                if (_upperFadeActive)
                {
                    // If a new state arrives before the previous fade finishes, settle out
                    // the old fade and start from the latest state.
                    FinishUpperCrossfade();
                }

                // First custom role for this upper-body graph: do not crossfade from the
                // zero-weight mixer. Put the clip into slot 0 immediately at weight 1.
                if (!_hasCurrentUpperRole)
                {
                    // No earlier role exists to fade from, so slot 0 gets the clip at weight 1 and
                    // slot 1 at weight 0.
                    int bootstrapSlot = 0;
                    if (_upperClipMixer.GetInput(bootstrapSlot).IsValid()) _upperGraph.Disconnect(_upperClipMixer, bootstrapSlot);
                    _upperGraph.Connect(next, 0, _upperClipMixer, bootstrapSlot);
                    _upperClipMixer.SetInputWeight(bootstrapSlot, 1f);
                    _upperClipMixer.SetInputWeight(1 - bootstrapSlot, 0f);
                    if (restart) next.SetTime(0d);
                    next.SetSpeed(1d);
                    try { _upperGraph.Evaluate(0f); } catch { }
                    _upperActiveSlot = bootstrapSlot;
                    _currentUpperRole = role;
                    _hasCurrentUpperRole = true;
                    return;
                }

                // The new clip goes into the inactive slot. For example, with slot 0 active it
                // goes into slot 1, and slot 1 becomes active once the fade is set up.
                int source = _upperActiveSlot;
                int target = 1 - source;
                if (_upperClipMixer.GetInput(target).IsValid()) _upperGraph.Disconnect(_upperClipMixer, target);
                _upperGraph.Connect(next, 0, _upperClipMixer, target);
                if (restart) next.SetTime(0d);
                next.SetSpeed(1d);
                // Evaluate the incoming clip before the weights go live so the
                // crossfade never exposes a zero-time snapshot.
                try { _upperGraph.Evaluate(0f); }
                catch { }
                // The fade starts from the source at 1 and the target at 0; UpdateUpperCrossfade
                // moves these weights each frame.
                _upperClipMixer.SetInputWeight(source, 1f);
                _upperClipMixer.SetInputWeight(target, 0f);
                _upperFadeFromSlot = source;
                _upperFadeToSlot = target;
                _upperFadeStartedAt = Time.time;
                _upperFadeActive = true;
                _upperActiveSlot = target;
                _currentUpperRole = role;
                _hasCurrentUpperRole = true;
            }
            catch (Exception ex)
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogWarning(
                        $"[RifleAnimations] SwitchUpperRole failed ({role}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Advances the slot crossfade with smoothstep over 0.10 s. For example, 0.05 s in gives
        /// raw 0.5, so each slot weighs 0.5; 0.025 s in gives raw 0.25 and the target weighs 0.156.
        /// </summary>
        private void UpdateUpperCrossfade()
        {
            if (!_upperFadeActive || !_upperGraphValid || !_upperClipMixer.IsValid()) return;

            float raw = Mathf.Clamp01((Time.time - _upperFadeStartedAt) / UpperCrossfadeSeconds);
            float smooth = raw * raw * (3f - 2f * raw);
            try
            {
                _upperClipMixer.SetInputWeight(_upperFadeFromSlot, 1f - smooth);
                _upperClipMixer.SetInputWeight(_upperFadeToSlot, smooth);
            }
            catch { _upperFadeActive = false; return; }

            if (raw >= 1f)
            {
                FinishUpperCrossfade();
            }
        }

        /// <summary>
        /// Ends a fade by setting the source to 0 and the target to 1 and disconnecting the source
        /// slot. The source playable stays cached and can be connected again later.
        /// </summary>
        private void FinishUpperCrossfade()
        {
            if (!_upperClipMixer.IsValid())
            {
                _upperFadeActive = false;
                return;
            }

            try
            {
                _upperClipMixer.SetInputWeight(_upperFadeFromSlot, 0f);
                _upperClipMixer.SetInputWeight(_upperFadeToSlot, 1f);
                if (_upperClipMixer.GetInput(_upperFadeFromSlot).IsValid())
                {
                    _upperGraph.Disconnect(_upperClipMixer, _upperFadeFromSlot);
                }
            }
            catch { }

            _upperFadeActive = false;
        }

        /// <summary>
        /// Returns the cached playable for a role, or creates one from the role's clip with foot
        /// and playable IK off, starting at time 0 with speed 1. Returns an invalid default when
        /// the clip is missing or there is no graph.
        /// </summary>
        private AnimationClipPlayable GetOrCreateUpperPlayable(RifleAnimationSystem.RifleClipRole role)
        {
            AnimationClipPlayable playable;
            if (_upperPlayables.TryGetValue(role, out playable) && playable.IsValid()) return playable;

            AnimationClip clip = RifleAnimationSystem.GetClip(role);
            if (clip == null || !_upperGraphValid) return default(AnimationClipPlayable);

            playable = AnimationClipPlayable.Create(_upperGraph, clip);
            // Foot IK is off, so the rifle clips do not adjust the feet.
            playable.SetApplyFootIK(false);
            playable.SetApplyPlayableIK(false);
            playable.SetTime(0d);
            playable.SetSpeed(1d);
            _upperPlayables[role] = playable;
            return playable;
        }

        /// <summary>
        /// Sets the custom layer's weight directly, clamped to the range 0 to 1; it is skipped when
        /// there is no graph.
        /// </summary>
        private void SetUpperLayerWeight(float weight)
        {
            if (!_upperGraphValid) return;
            try { _upperLayerMixer.SetInputWeight(1, Mathf.Clamp01(weight)); }
            catch { }
        }

        /// <summary>
        /// Runs every EnforceInterval while a rifle is active. If other code replaced the
        /// Animator's controller, it destroys the graph, reinstalls _rifleAoc with identity
        /// overrides, and rebuilds the graph. It is skipped during suspension and native dodge,
        /// which restore the base controller on purpose.
        /// </summary>
        private void EnforceAoc()
        {
            if (!_rifleActive || _externalSuspended || _nativeDodgeBypass || _animator == null || _rifleAoc == null) return;
            if (_animator.runtimeAnimatorController == _rifleAoc) return;

            // Something overwrote runtimeAnimatorController while the rifle is active.
            // Destroy the graph, restore the AOC, then rebuild the graph cleanly.
            DestroyUpperBodyGraph(false, "aoc_overwritten");
            _animator.runtimeAnimatorController = _rifleAoc;
            _persistentAocInstalled = true;
            RestoreOriginalOverrides();
            if (_rifleActive && !_externalSuspended) EnsureUpperBodyGraph();
            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    "[RifleAnimations] AOC was overwritten by game; re-applied | player=" + (_player?.name ?? "null"));
            }
        }

        /// <summary>
        /// Maps the override controller back to the base controller it wraps, so callers see the
        /// vanilla controller. Any other controller, and null, pass through unchanged.
        /// </summary>
        internal RuntimeAnimatorController Unwrap(RuntimeAnimatorController current)
        {
            if (current == null) return null;
            if (_rifleAoc != null && current == _rifleAoc && _baseController != null) return _baseController;
            return current;
        }

        /// <summary>
        /// Local attack start. It opens a 2 s window with a new sequence number and records the
        /// shot time.
        /// </summary>
        internal void BeginRifleAttackEventWindow()
        {
            if (!_rifleActive || _player == null || Player.m_localPlayer != _player) return;

            // Ignore repeated start calls within 30 ms; each real attack opens one event window.
            float now = Time.time;
            // Calls within 0.03 s of the previous one are ignored, so one attack raises the
            // sequence once.
            if (now - _lastAttackStartedAt < 0.03f) return;
            _lastAttackStartedAt = now;
            _attackEventSequence++;
            _attackEventWindowUntil = now + 2.0f;
            TriggerUpperShoot("Humanoid.StartAttack");
            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Attack window opened | player={_player.name} | seq={_attackEventSequence}");
            }
        }

        /// <summary>
        /// Returns false only for a second Hit event inside the same attack window on the local
        /// rifle player. Outside a window, before any attack, or for other players it returns true.
        /// </summary>
        internal bool AllowRifleAnimationHit()
        {
            if (!_rifleActive || _player == null || Player.m_localPlayer != _player) return true;
            if (Time.time > _attackEventWindowUntil || _attackEventSequence <= 0) return true;

            if (_consumedAttackEventSequence == _attackEventSequence)
            {
                if (RifleAnimationSystem.DebugLogging)
                {
                    CytanixPlugin.CytanixLogger.LogInfo(
                        $"[RifleAnimations] Duplicate CharacterAnimEvent.Hit SUPPRESSED | player={_player.name} | seq={_attackEventSequence}");
                }
                return false;
            }

            _consumedAttackEventSequence = _attackEventSequence;
            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] CharacterAnimEvent.Hit ALLOWED | player={_player.name} | seq={_attackEventSequence}");
            }
            return true;
        }

        /// <summary>
        /// Suspension hands the body to vanilla: the periodic check stops, the graph is destroyed
        /// and the base controller is restored with the captured pose. Resuming with a rifle active
        /// reinstalls the override controller, rebuilds the graph and restarts the check. Repeating
        /// the current value does nothing.
        /// </summary>
        internal void SetExternalSuspended(bool suspended, string reason)
        {
            if (_externalSuspended == suspended) return;
            _externalSuspended = suspended;

            if (suspended)
            {
                // Melee must own the vanilla controller completely while it attacks.
                // Destroy the rifle graph before the vanilla base state arrives.
                CancelInvoke(nameof(EnforceAoc));
                CapturePlayableStateForNativeHandoff(out AnimatorStateInfo[] states, out float[] weights);
                DestroyUpperBodyGraph(false, reason);
                if (_animator != null && _rifleAoc != null && _animator.runtimeAnimatorController == _rifleAoc && _baseController != null)
                {
                    _animator.runtimeAnimatorController = _baseController;
                }
                // Assigning the controller resets the Animator, so the captured pose is replayed after the swap.
                ReplayStateOnNativeAnimator(states, weights);
            }
            else if (_rifleActive)
            {
                EnsurePersistentAocInstalled();
                RestoreOriginalOverrides();
                EnsureUpperBodyGraph();
                CancelInvoke(nameof(EnforceAoc));
                InvokeRepeating(nameof(EnforceAoc), EnforceInterval, EnforceInterval);
            }

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] External suspend={suspended} | player={_player?.name ?? "null"} | reason={reason}");
            }
        }

        /// <summary>
        /// The owning local player writes the rifle hash to the ZDO only when the value changes.
        /// Non-rifle hashes are written as 0.
        /// </summary>
        private void WriteOwnerRifleStateIfChanged(int hash)
        {
            if (_player == null || _player != Player.m_localPlayer || _nview == null || !_nview.IsValid())
                return;
            if (!_nview.IsOwner()) return;

            int normalized = RifleAnimationSystem.IsRifleHash(hash) ? hash : 0;
            if (normalized == _lastWrittenNetworkHash) return;

            ZDO zdo = _nview.GetZDO();
            if (zdo == null) return;
            zdo.Set(ZdoRifleWeaponHash, normalized);
            _lastWrittenNetworkHash = normalized;

            if (RifleAnimationSystem.DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] ZDO equip snapshot | player={_player.name} | hash={normalized}");
            }
        }

        /// <summary>
        /// Entry point for other code to force the same cleanup that OnDestroy runs.
        /// </summary>
        internal void CleanupFromExternalPatch(string reason)
        {
            CleanupControllerState(reason);
        }

        /// <summary>
        /// Full reset: it cancels every pending Invoke, destroys the graph, resets overrides,
        /// restores the base controller if ours is installed, clears all rifle, remote, sync and
        /// fade state, and destroys the avatar masks. _rifleAoc, _baseController and the clip
        /// clones are kept.
        /// </summary>
        private void CleanupControllerState(string reason)
        {
            if (_cleaningUp) return;
            _cleaningUp = true;

            CancelInvoke();
            DestroyUpperBodyGraph(false, reason);
            RestoreOriginalOverrides();
            if (_animator != null && _rifleAoc != null && _animator.runtimeAnimatorController == _rifleAoc && _baseController != null)
            {
                _animator.runtimeAnimatorController = _baseController;
            }

            _rifleActive = false;
            _externalSuspended = false;
            _nativeDodgeBypass = false;
            _nativeDodgeSawDodge = false;
            _nativeDodgeStableSince = 0f;
            _activeRifleHash = 0;
            _attackEventWindowUntil = 0f;
            _consumedAttackEventSequence = -1;
            _remoteRightHash = 0;
            _remoteLeftHash = 0;
            _upperOneShotUntil = 0f;
            _suppressUpperUntil = 0f;
            _upperFadeActive = false;
            _upperActiveSlot = 0;
            _cachedAnimatorParameters = null;
            _syncableAnimatorParameters = null;
            _lastSyncedFloat.Clear();
            _lastSyncedBool.Clear();
            _lastSyncedInt.Clear();
            if (_lowerBodyMask != null)
            {
                UnityEngine.Object.Destroy(_lowerBodyMask);
                _lowerBodyMask = null;
            }
            if (_fullBodyMask != null)
            {
                UnityEngine.Object.Destroy(_fullBodyMask);
                _fullBodyMask = null;
            }
            if (_upperBodyMask != null)
            {
                UnityEngine.Object.Destroy(_upperBodyMask);
                _upperBodyMask = null;
            }
            if (_movementArmsMask != null)
            {
                UnityEngine.Object.Destroy(_movementArmsMask);
                _movementArmsMask = null;
            }
            _customMaskMode = RifleCustomMaskMode.Off;
            _customUpperMode = false;

            if (RifleAnimationSystem.DebugLogging && _player != null)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Cleanup | player={_player.name} | reason={reason}");
            }

            // The guard is cleared at the end so later cleanups, for example after a
            // re-activation, run again.
            _cleaningUp = false;
        }
    }
}
