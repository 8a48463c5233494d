/*
 * Exercises the rifle animation system through the shared game host. Each test equips items on the
 * fixture's local player or on spawned remote players, then advances frames with HostLoop. It
 * reads the per-player RifleAnimationController's private fields and the rifle system's statics by
 * reflection. Body sets the base animator state and locomotion parameters, Tap presses keys for
 * one frame, and Logged searches log lines written after a mark. Dispose puts config, calibration
 * mode, avatar, equipment and animator layers back and destroys remote players, so every test in
 * the "Game" collection starts from the same state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Xunit;
using Object = UnityEngine.Object;
using Role = Cytanix.RifleAnimationSystem.RifleClipRole;
using Toggle = Cytanix.CytanixPlugin.Toggle;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Cytanix.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel. These tests need that because each one
/// changes the same local player, the same config and the rifle system's static state.
/// </summary>
[Collection("Game")]
public class RifleTests : IDisposable
{
    private readonly GameFixture _game;
    /// <summary>
    /// Holds the players made by Remote, so Dispose can destroy each one and later tests see no
    /// leftover remote controllers.
    /// </summary>
    private readonly List<Player> _remotes = new List<Player>();
    /// <summary>
    /// Captured at construction so Dispose can put it back, since the bone-report test sets the
    /// local animator's avatar to null.
    /// </summary>
    private readonly Avatar _avatar;
    public RifleTests(GameFixture game) { _game = game; _avatar = Local.m_animator.avatar; }

    private Player Local => _game.LocalPlayer;
    /// <summary>
    /// Read from the player prefab rather than the live player, so it stays the plain controller
    /// even while a rifle override is installed. Tests assert Same against it to show that the
    /// override was removed.
    /// </summary>
    private static RuntimeAnimatorController BaseController => Game.instance.m_playerPrefab.GetComponent<Player>().m_animator.runtimeAnimatorController;
    /// <summary>
    /// Every prefab name is compared through this stable hash. IsRifleHash takes the same number,
    /// and the controller writes it to the ZDO.
    /// </summary>
    private static int Hash(string name) => name.GetStableHashCode();
    /// <summary>
    /// Given a Type, it reads a static field with a null target. Otherwise it reads an instance
    /// field declared on the object's runtime type.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)AccessTools.Field(o as Type ?? o.GetType(), name).GetValue(o is Type ? null : o);
    private static RifleAnimationController Ctl(Player p) => p.GetComponent<RifleAnimationController>();
    private static bool Active(Player p) => Field<bool>(Ctl(p), "_rifleActive");
    private static bool Graph(Player p) => Field<bool>(Ctl(p), "_upperGraphValid");
    /// <summary>
    /// Joins the controller's current upper role and mask mode with a slash, for example
    /// "IdleHold/UpperRifle", so one string compare checks both.
    /// </summary>
    private static string RoleAndMask(Player p) => Field<Role>(Ctl(p), "_currentUpperRole") + "/" + Field<object>(Ctl(p), "_customMaskMode");
    /// <summary>
    /// The tests expect this key to hold the equipped rifle's hash, and 0 once no rifle is active.
    /// </summary>
    private static int Zdo(Player p) => p.m_nview.GetZDO().GetInt("VOR_RifleAnimWeaponHash_AOC_V1");
    /// <summary>
    /// A tolerance of 1e-4 absorbs float rounding in the calibrated transforms.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-4f;
    /// <summary>
    /// Looks in section "2 - Rifle Animations" and throws with the key name when the entry is
    /// absent, so a renamed setting fails at lookup rather than later.
    /// </summary>
    private ConfigEntry<T> Entry<T>(string key) => _game.Plugin.Config.TryGetEntry("2 - Rifle Animations", key, out ConfigEntry<T> e) ? e : throw new KeyNotFoundException(key);
    /// <summary>
    /// True when any log line written after the mark begins with the level word and contains the
    /// text.
    /// </summary>
    private bool Logged(int mark, string level, string text) => _game.LogSince(mark).Any(l => l.StartsWith(level) && l.Contains(text));

    /// <summary>A weapon item whose prefab (with an "attach" visual, as art holds it) is in the object database.</summary>
    private static ItemDrop.ItemData Item(string prefab, ItemType type = ItemType.TwoHandedWeapon)
    {
        // An existing prefab is reused, so calls with the same name share one prefab and only the
        // first call registers it.
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        if (go == null)
        {
            // The "attach" child sits at (0.1, 0.2, 0.3) with unit scale. The unknown-rifle check
            // and the Delete-reset check expect exactly this pose on the held visual.
            go = new GameObject(prefab);
            go.AddComponent<ItemDrop>();
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            attach.transform.localPosition = new Vector3(0.1f, 0.2f, 0.3f);
            ObjectDB.instance.m_items.Add(HostLoop.MakePrefab(go));
            // Refreshes the database lookups so the new prefab can be found by name and by hash
            // straight away.
            ObjectDB.instance.UpdateRegisters();
        }
        // Each call returns a fresh ItemData with only its drop prefab and item type set.
        return new ItemDrop.ItemData { m_dropPrefab = go, m_shared = { m_itemType = type } };
    }

    private Player Remote()
    {
        Player remote = Object.Instantiate(Game.instance.m_playerPrefab).GetComponent<Player>();
        _remotes.Add(remote);
        return remote;
    }

    /// <summary>
    /// Asserts that the equip succeeded, then steps four frames so the controller reacts before the
    /// test reads it.
    /// </summary>
    private void EquipLocal(string prefab = "STA_E11BLASTER")
    {
        Assert.True(Local.EquipItem(Item(prefab)));
        HostLoop.Steps(4);
    }

    /// <summary>
    /// All keys go down in the same frame, so a modifier such as LeftShift combines with the arrow.
    /// Releasing and stepping once more lets the next Tap register as a new press.
    /// </summary>
    private static void Tap(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) HostLoop.Press(key);
        HostLoop.Step();
        HostLoop.ReleaseAll();
        HostLoop.Step();
    }

    /// <summary>The game's animation data: the local player's base state and locomotion parameters.</summary>
    private void Body(string state, float forward = 0f, float sideway = 0f, bool crouching = false, bool blocking = false, int statei = 0)
    {
        Animator animator = Local.m_animator;
        // Plays the state on layer 0 and writes the locomotion parameters. The four frames that
        // follow let the controller pick a role from them.
        animator.Play(state, 0);
        animator.SetFloat("forward_speed", forward);
        animator.SetFloat("sideway_speed", sideway);
        animator.SetBool("crouching", crouching);
        animator.SetBool("blocking", blocking);
        animator.SetInteger("statei", statei);
        HostLoop.Steps(4);
    }

    /// <summary>
    /// Order matters here. Keys are released first, and calibration mode and config return to
    /// defaults. The player is revived and its avatar restored before Resume, and only then are
    /// both hands unequipped. Layer 1 "None" clears a reload left by the role tests, and the last
    /// step lets Unity finish the deferred Object.Destroy calls.
    /// </summary>
    public void Dispose()
    {
        HostLoop.ReleaseAll();
        AccessTools.Field(typeof(RifleAnimationController), "_rifleCalibrationMode").SetValue(null, false);
        Entry<Toggle>("Enable Rifle Animations").Value = Toggle.On;
        Entry<string>("Additional Rifle Prefabs").Value = Entry<string>("Excluded Rifle Prefabs").Value = "";
        Local.m_dead = false;
        Local.m_animator.avatar = _avatar;
        RifleAnimationSystem.ResumeAfterExternalAnimation(Local);
        Local.UnequipItem(Local.m_rightItem);
        Local.UnequipItem(Local.m_leftItem);
        Local.m_animator.Play("None", 1);
        Body("Movement");
        foreach (Player remote in _remotes) Object.Destroy(remote.gameObject);
        HostLoop.Step();
    }

    [Fact]
    public void RifleList_FollowsConfig_AndAChangeAppliesToLiveControllers()
    {
        // Reads the private static list of built-in names. Sixteen of them must count as rifles
        // under the default config.
        string[] builtIn = Field<string[]>(typeof(RifleAnimationSystem), "BuiltInRifles");
        Assert.Equal(16, builtIn.Count(n => RifleAnimationSystem.IsRifleHash(Hash(n))));
        // The name has surrounding spaces and a mixed-case "(cLoNe)" suffix. IsRifleItem is
        // expected to report the trimmed base name "STA_DC15BLASTER" and its hash.
        GameObject clone = new GameObject(" STA_DC15BLASTER(cLoNe) ");
        Assert.True(RifleAnimationSystem.IsRifleItem(new ItemDrop.ItemData { m_dropPrefab = clone }, out int hash, out string name));
        Assert.Equal(("STA_DC15BLASTER", Hash("STA_DC15BLASTER")), (name, hash));
        Object.Destroy(clone);

        // Entries are split on semicolons, tabs and newlines, with the blanks around each name
        // ignored. This value yields MyBlaster and OtherGun.
        Entry<string>("Additional Rifle Prefabs").Value = " MyBlaster ;\tOtherGun\n\n";
        Assert.True(RifleAnimationSystem.IsRifleHash(Hash("MyBlaster")) && RifleAnimationSystem.IsRifleHash(Hash("OtherGun")));
        ConfigEntry<string> excluded = Entry<string>("Excluded Rifle Prefabs");
        // The exclusion list takes a comma-separated value and outranks both the built-in list and
        // the additional list.
        excluded.Value = "STA_E11BLASTER,MyBlaster";
        Assert.False(RifleAnimationSystem.IsRifleHash(Hash("STA_E11BLASTER")) || RifleAnimationSystem.IsRifleHash(Hash("MyBlaster")));

        excluded.Value = "";
        EquipLocal();
        // Changing the setting while a rifle is equipped updates the live controller at once, with
        // no frame stepped. The override is removed and the ZDO hash cleared, and both come back
        // when the exclusion is emptied.
        excluded.Value = "STA_E11BLASTER";
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
        Assert.Equal(0, Zdo(Local));
        excluded.Value = "";
        Assert.True(Active(Local));
        Assert.Equal(Hash("STA_E11BLASTER"), Zdo(Local));

        // Turning the feature off makes every name a non-rifle and deactivates the equipped
        // controller.
        Entry<Toggle>("Enable Rifle Animations").Value = Toggle.Off;
        Assert.False(RifleAnimationSystem.IsRifleHash(Hash("STA_A280C")) || Active(Local));
    }

    /// <summary>
    /// Clears the loaded-clip cache and the load-attempted flag, so the next
    /// EnsureAnimationClipsLoaded searches the bundle again, as in a fresh session.
    /// </summary>
    private static void NewClipSession()
    {
        ((IDictionary)Field<object>(typeof(RifleAnimationSystem), "LoadedClips")).Clear();
        AccessTools.Field(typeof(RifleAnimationSystem), "_bundleLoadAttempted").SetValue(null, false);
    }

    [Fact]
    public void Clips_EssentialFiveMakeItReady_AMissingOneKeepsItOff_TriedOncePerSession()
    {
        // Baseline: with the bundle intact, the essential clips load.
        Assert.True(RifleAnimationSystem.EnsureAnimationClipsLoaded());
        AnimationClip shoot = PrefabManager.RegisterAssetBundle("oldrepublicanimation").LoadAsset<AnimationClip>("ShootPrimaryBurstAssaultRifle");
        try
        {
            // Renaming the shoot clip to an unrelated name hides one essential clip. Loading then
            // fails, no role gets a clip (not even IdleHold), and a warning names the missing
            // clip.
            shoot.name = "SomethingElse";
            NewClipSession();
            int mark = _game.LogMark();
            Assert.False(RifleAnimationSystem.EnsureAnimationClipsLoaded());
            Assert.Null(RifleAnimationSystem.GetClip(Role.IdleHold));
            Assert.True(Logged(mark, "Warning", "Missing direct clip 'ShootPrimaryBurstAssaultRifle'"));

            // The name now differs only in case, spaces and hyphens. Without NewClipSession the
            // failed attempt stays cached, so loading still reports false.
            shoot.name = "shoot Primary-Burst ASSAULT rifle";
            Assert.False(RifleAnimationSystem.EnsureAnimationClipsLoaded());
            Assert.True(Local.EquipItem(Item("STA_E11BLASTER")));
            Assert.False(Active(Local));
            // Exactly one error line appears since the mark, even though loading was requested
            // twice and an equip followed. The error is therefore logged once per session.
            Assert.Single(_game.LogSince(mark), l => l.StartsWith("Error") && l.Contains("Essential rifle animation clips are missing"));

            NewClipSession();
            // After a new session, the loose name match resolves Shoot to the very same clip
            // object.
            Assert.Same(shoot, RifleAnimationSystem.GetClip(Role.Shoot));
        }
        finally
        {
            // Restores the real name and reloads, so later tests find the clips.
            shoot.name = "ShootPrimaryBurstAssaultRifle";
            NewClipSession();
            RifleAnimationSystem.EnsureAnimationClipsLoaded();
        }
    }

    [Fact]
    public void LocalRifle_InstallsOverrideAndGraph_RoleFollowsBaseState_UnequipRestores()
    {
        ItemDrop.ItemData rifle = Item("STA_E11BLASTER");
        Assert.True(Local.EquipItem(rifle));
        Assert.IsType<AnimatorOverrideController>(Local.m_animator.runtimeAnimatorController);
        Assert.True(Graph(Local));
        Assert.Equal(Hash("STA_E11BLASTER"), Zdo(Local));
        // Each row sets the base state, forward and sideway speed and crouching, and names the
        // role and mask the controller must choose. Standing forward speeds 2, 4 and 6 map to
        // walk, run and sprint with the arms-only mask, while standing still uses the full
        // upper-rifle mask. Negative forward means backward and positive sideway means right, as
        // in CrouchBackwardRight for (-1, 1).
        foreach ((string state, float forward, float sideway, bool crouching, string expected) in new[]
        {
            ("Movement", 0f, 0f, false, "IdleHold/UpperRifle"),
            ("Movement", 2f, 0f, false, "WalkForward/MovementArmsOnly"),
            ("Movement", 4f, 0f, false, "RunForward/MovementArmsOnly"),
            ("Movement", 6f, 0f, false, "SprintForward/MovementArmsOnly"),
            ("Crouch", 0f, 0f, false, "CrouchIdle/UpperRifle"),
            ("Crouch", 1f, 0f, false, "CrouchForward/UpperRifle"),
            ("Crouch", -1f, 1f, false, "CrouchBackwardRight/UpperRifle"),
            ("Crossbow Blocking", 0f, 0f, false, "IdleAim/UpperRifle"),
            ("Crossbow Blocking", 1f, -1f, false, "WalkAimForwardLeft/UpperRifle"),
            ("Crossbow Blocking", -4f, 0f, false, "RunAimBackward/UpperRifle"),
            ("Crossbow Blocking", 1f, 0f, true, "CrouchForwardAim/UpperRifle"),
            ("crossbow fire", 0f, 0f, false, "Shoot/UpperRifle"),
            ("crossbow fire", 0f, 0f, true, "ShootCrouch/UpperRifle"),
        })
        {
            Body(state, forward, sideway, crouching);
            Assert.Equal(expected, RoleAndMask(Local));
        }

        // Unequipping removes the override, tears down the graph and zeroes the ZDO hash.
        Local.UnequipItem(rifle);
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
        Assert.False(Graph(Local));
        Assert.Equal(0, Zdo(Local));
    }

    [Fact]
    public void RoleRules_SpecialStatesHandTheBodyToTheGame_TransitionsSwitchHalfway()
    {
        EquipLocal();
        // With statei 10 and blocking set, plain Movement counts as aiming.
        Body("Movement", statei: 10, blocking: true);
        Assert.Equal("IdleAim/UpperRifle", RoleAndMask(Local));
        // While jumping at forward speed 4, the role stays IdleHold but the mask switches to
        // arms-only.
        Body("Jump Loop", 4f);
        Assert.Equal("IdleHold/MovementArmsOnly", RoleAndMask(Local));
        // Swimming, and a reload on layer 1, both turn the custom pose off. Only the mask part of
        // the string is checked.
        Body("In Water");
        Assert.EndsWith("/Off", RoleAndMask(Local));
        Local.m_animator.Play("Reload crossbow", 1);
        Body("Movement");
        Assert.EndsWith("/Off", RoleAndMask(Local));
        // Resets layer 1 so the reload does not leak into the transition cases.
        Local.m_animator.Play("None", 1);

        // Each case starts from Movement and writes a pending transition into layer 0. At 0.3,
        // below halfway, the current state's role is kept. At 0.6, past halfway, the next state's
        // role takes over. A transition into Dodge switches off at once, even at 0.1.
        foreach ((string next, float progress, string expected) in new[] { ("Crouch", 0.3f, "IdleHold/UpperRifle"), ("Crouch", 0.6f, "CrouchIdle/UpperRifle"), ("Dodge", 0.1f, "/Off") })
        {
            Body("Movement");
            Animator.LayerState layer = Local.m_animator.m_layerStates[0];
            (layer.m_nextState, layer.m_transitionTime, layer.m_transitionDuration) = (next, progress, 100f);
            HostLoop.Steps(4);
            Assert.EndsWith(expected, RoleAndMask(Local));
        }
    }

    [Fact]
    public void RemotePlayer_RifleInHandOrZdoActivates_RightBeforeLeft_NoRifleDeactivates()
    {
        // Registers both prefabs so their hashes resolve for the remote visuals.
        Item("STA_E11BLASTER");
        Item("STA_A280C");
        Player remote = Remote(), late = Remote();
        VisEquipment vis = remote.m_visEquipment;
        // A rifle hash in the left hand alone activates a remote player, installs the override and
        // builds the graph, with no frame stepped.
        vis.SetLeftHandEquipped(Hash("STA_A280C"));
        Assert.True(Active(remote) && Graph(remote));
        Assert.IsType<AnimatorOverrideController>(remote.m_animator.runtimeAnimatorController);

        // This player gets no visual item, only the ZDO hash. The test gives it 55 frames to pick
        // the hash up and become active.
        late.m_nview.GetZDO().Set("VOR_RifleAnimWeaponHash_AOC_V1", Hash("STA_E11BLASTER"));
        HostLoop.Steps(55);
        Assert.True(Active(late) && Active(remote));

        // A rifle in the right hand takes precedence over the one in the left.
        vis.SetRightHandEquipped(Hash("STA_E11BLASTER"));
        Assert.Equal(Hash("STA_E11BLASTER"), Field<int>(Ctl(remote), "_activeRifleHash"));
        // A non-rifle item in the right hand falls back to the left rifle's hash.
        vis.SetRightHandEquipped(Hash("Wood"));
        Assert.Equal(Hash("STA_A280C"), Field<int>(Ctl(remote), "_activeRifleHash"));
        // With no rifle in either hand, the remote player deactivates and gets the base controller
        // back.
        vis.SetLeftHandEquipped(0);
        Assert.False(Active(remote) || Graph(remote));
        Assert.Same(BaseController, remote.m_animator.runtimeAnimatorController);
    }

    [Fact]
    public void WeaponOffset_HeldVisualTakesItsCalibrationOverItsOwnPose_NeverStacking()
    {
        EquipLocal();
        Player remote = Remote();
        remote.m_visEquipment.SetRightHandEquipped(Hash("STA_E11BLASTER"));
        // The second pass, 15 frames later, must find the same values. The calibration is
        // therefore applied over the visual's own pose each time, never added onto the previous
        // result.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (Transform visual in new[] { Local.m_visEquipment.m_rightItemInstance.transform, remote.m_visEquipment.m_rightItemInstance.transform })
            {
                Assert.NotNull(visual.GetComponent<RifleVisualCalibrationAnchor>());
                // For STA_E11BLASTER the held visual ends at position (0.12, 0.205, 0.38), uniform
                // scale 0.33 and rotation Euler(35, -14, -24), on the local and the remote player
                // alike.
                Assert.True(Near(new Vector3(0.12f, 0.205f, 0.38f), visual.localPosition) && Near(Vector3.one * 0.33f, visual.localScale));
                Assert.True(Quaternion.Angle(Quaternion.Euler(35f, -14f, -24f), visual.localRotation) < 0.01f);
            }
            HostLoop.Steps(15);
        }
    }

    [Fact]
    public void WeaponOffset_UnknownRifleKeepsItsPose_LeftHandVisualIsFound()
    {
        // LeftyRifle counts as a rifle only through this setting and has no calibration entry.
        Entry<string>("Additional Rifle Prefabs").Value = "LeftyRifle";
        // Wood fills the right hand, so the Bow-type rifle lands in the left hand, and its visual
        // must still get the anchor.
        Assert.True(Local.EquipItem(Item("Wood", ItemType.OneHandedWeapon)));
        Assert.True(Local.EquipItem(Item("LeftyRifle", ItemType.Bow)));
        Transform visual = Local.m_visEquipment.m_leftItemInstance.transform;
        Assert.NotNull(visual.GetComponent<RifleVisualCalibrationAnchor>());
        // Without calibration, the visual keeps the pose of the "attach" child that Item built,
        // with a scale of one.
        Assert.True(Near(new Vector3(0.1f, 0.2f, 0.3f), visual.localPosition) && Near(Vector3.one, visual.localScale));
    }

    [Fact]
    public void CalibrationKeys_F7Mode_MoveScaleResetAndPrint()
    {
        EquipLocal("STA_M5");
        Transform visual = Local.m_visEquipment.m_rightItemInstance.transform;
        Vector3 start = visual.localPosition;
        // Outside calibration mode the arrow key does nothing.
        Tap(KeyCode.RightArrow);
        Assert.Equal(start, visual.localPosition);

        int mark = _game.LogMark();
        // F7 enters calibration mode and logs the control help.
        Tap(KeyCode.F7);
        Assert.True(Logged(mark, "Info", "[RifleCalibration] CONTROLES V7"));
        Tap(KeyCode.RightArrow);
        Tap(KeyCode.LeftShift, KeyCode.RightArrow);
        Tap(KeyCode.LeftControl, KeyCode.RightArrow);
        Tap(KeyCode.Period);
        // The three right-arrow taps (plain, with Shift and with Control) together move the visual
        // 0.031 along x. After Period the scale is 0.71.
        Assert.True(Near(start + new Vector3(0.031f, 0f, 0f), visual.localPosition) && Near(Vector3.one * 0.71f, visual.localScale));

        mark = _game.LogMark();
        // Insert logs the current calibration, the actual transform and a ready-made
        // SetRifleVisualCalibration line for STA_M5.
        Tap(KeyCode.Insert);
        Assert.True(Logged(mark, "Info", "[RifleCalibration] STA_M5 | Position="));
        Assert.True(Logged(mark, "Info", "[RifleCalibration ACTUAL] localPosition="));
        Assert.True(Logged(mark, "Info", "SetRifleVisualCalibration(\"STA_M5\", new Vector3(0.116f, 0.13f, 0.285f)"));

        // Delete returns the visual to the "attach" pose with scale one.
        Tap(KeyCode.Delete);
        Assert.True(Near(new Vector3(0.1f, 0.2f, 0.3f), visual.localPosition) && Near(Vector3.one, visual.localScale));
        // Twenty-five Shift+Comma taps leave the scale at 0.1.
        for (int i = 0; i < 25; i++) Tap(KeyCode.LeftShift, KeyCode.Comma);
        Assert.True(Near(Vector3.one * 0.1f, visual.localScale));

        // A second F7 leaves calibration mode, after which the arrow no longer moves the visual.
        Tap(KeyCode.F7);
        Vector3 off = visual.localPosition;
        Tap(KeyCode.RightArrow);
        Assert.Equal(off, visual.localPosition);
    }

    [Fact]
    public void Diagnostics_F9BoneLogInLateUpdate_F8AnimatorStateOnlyWithRifle()
    {
        int mark = _game.LogMark();
        // F9 starts bone diagnostics. The hand is turned 30 degrees about z for four frames and
        // put back before the asserts, and the log must report that turn as "RHand dR=30.0deg".
        Tap(KeyCode.F9);
        Transform hand = Local.m_animator.GetBoneTransform(HumanBodyBones.RightHand);
        hand.localRotation = Quaternion.Euler(0f, 0f, 30f);
        HostLoop.Steps(4);
        hand.localRotation = Quaternion.identity;
        Assert.True(Logged(mark, "Warning", "[RifleBoneDiag START]"));
        Assert.True(Logged(mark, "Warning", "[RifleBoneDiag STATE] s="));
        Assert.Contains(_game.LogSince(mark), l => l.Contains("[RifleBoneDiag POSE]") && l.Contains("base=Movement") && l.Contains("RHand=("));
        Assert.True(Logged(mark, "Warning", "RHand dR=30.0deg"));

        // A second F9 stops the diagnostics. Without a rifle, F8 logs nothing.
        Tap(KeyCode.F9);
        mark = _game.LogMark();
        Tap(KeyCode.F8);
        HostLoop.Steps(4);
        Assert.DoesNotContain(_game.LogSince(mark), l => l.Contains("[RifleBoneDiag POSE]") || l.Contains("[RifleAnimator F8]"));

        // The mark is not reset here, so the F8 line must appear after equipping and name the base
        // state and the custom role IdleHold.
        EquipLocal();
        Tap(KeyCode.F8);
        Assert.Contains(_game.LogSince(mark), l => l.Contains("[RifleAnimator F8] Base=Movement") && l.Contains("custom=IdleHold"));
    }

    [Fact]
    public void Dodge_GivesTheBodyToTheBaseController_RifleGraphReturnsAfterIt()
    {
        EquipLocal();
        // Dodge hands the body straight back to the base controller and drops the graph in the
        // same call.
        Local.Dodge(Vector3.forward);
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
        Assert.False(Graph(Local));
        // The graph stays off while the base state is Dodge and returns within six frames of
        // Movement.
        Body("Dodge");
        HostLoop.Steps(10);
        Assert.False(Graph(Local));
        Body("Movement");
        HostLoop.Steps(6);
        Assert.IsType<AnimatorOverrideController>(Local.m_animator.runtimeAnimatorController);
        Assert.True(Graph(Local));
    }

    [Fact]
    public void Dodge_FailsafeAfterThreeSeconds_UnsupportedRecoveryWaits_NoRifleNoBypass()
    {
        // Without a rifle, a dodge sets no bypass.
        Local.Dodge(Vector3.forward);
        Assert.False(Field<bool>(Ctl(Local), "_nativeDodgeBypass"));
        EquipLocal();
        // With null, the body stays in whatever state the dodge left. With "In Water", the base
        // moves on to a state the rifle does not handle, and the two Body calls add eight frames.
        // In both cases the graph is still off after 130 frames and back within 25 more.
        foreach (string afterDodge in new[] { null, "In Water" })
        {
            Local.Dodge(Vector3.back);
            if (afterDodge != null) { Body("Dodge"); Body(afterDodge); }
            HostLoop.Steps(130);
            Assert.False(Graph(Local));
            HostLoop.Steps(25);
            Assert.True(Graph(Local));
            Body("Movement");
        }
    }

    [Fact]
    public void AttackWindow_FirstHitPassesSecondIsSkipped_OutsideAWindowAllPass()
    {
        // The animation event component delivers the hits that m_attackHits counts.
        CharacterAnimEvent animEvent = Local.m_animator.GetComponent<CharacterAnimEvent>();
        EquipLocal();
        int hits = Local.m_attackHits;
        // Inside one attack window the first hit counts and the repeat is dropped.
        Assert.True(Local.StartAttack(null, false));
        animEvent.Hit();
        animEvent.Hit();
        Assert.Equal(hits + 1, Local.m_attackHits);
        // After 105 frames the window has closed and both hits count, for three in total.
        HostLoop.Steps(105);
        animEvent.Hit();
        animEvent.Hit();
        Assert.Equal(hits + 3, Local.m_attackHits);
    }

    [Fact]
    public void AttackWindow_RepeatWithin30msIsTheSameAttack_RemoteAndUnarmedHitsAllPass()
    {
        CharacterAnimEvent animEvent = Local.m_animator.GetComponent<CharacterAnimEvent>();
        int hits = Local.m_attackHits;
        // Unarmed hits are not filtered, so both count.
        animEvent.Hit();
        animEvent.Hit();
        EquipLocal();
        Local.StartAttack(null, false);
        animEvent.Hit();
        // A second StartAttack in the same frame is treated as the same attack, so its hit is
        // dropped. After two frames a new attack's hit counts. The total is 2 unarmed + 1 + 0 + 1
        // = 4.
        Local.StartAttack(null, false);
        animEvent.Hit();
        HostLoop.Steps(2);
        Local.StartAttack(null, false);
        animEvent.Hit();
        Assert.Equal(hits + 4, Local.m_attackHits);

        Player remote = Remote();
        remote.m_visEquipment.SetRightHandEquipped(Hash("STA_E11BLASTER"));
        // Giving the remote player a right item lets StartAttack begin. Both of its hits count,
        // since the window applies only to the local player.
        remote.m_rightItem = Item("STA_E11BLASTER");
        Assert.True(remote.StartAttack(null, false));
        remote.m_animator.GetComponent<CharacterAnimEvent>().Hit();
        remote.m_animator.GetComponent<CharacterAnimEvent>().Hit();
        Assert.Equal(2, remote.m_attackHits);
    }

    [Fact]
    public void ReplicatedTriggers_ForwardedToTheGraph_ReloadTurnsTheCustomPoseOff()
    {
        EquipLocal();
        Assert.Equal("IdleHold/UpperRifle", RoleAndMask(Local));
        // A trigger set through the synced animator is passed on to the controller playable inside
        // the rifle graph.
        Local.m_zanim.SetTrigger("crossbow_fire");
        AnimatorControllerPlayable playable = Field<AnimatorControllerPlayable>(Ctl(Local), "_vanillaControllerPlayable");
        Assert.True(playable.GetBool(Animator.StringToHash("crossbow_fire")));
        // A reload trigger keeps the role but turns the mask off.
        Local.m_zanim.SetTrigger("reload_crossbow");
        Assert.Equal("IdleHold/Off", RoleAndMask(Local));
    }

    [Fact]
    public void ExternalAnimation_SuspendRemovesTheGraph_ResumeRebuilds_UnwrapGivesTheBase()
    {
        // Suspending with a null player must not throw.
        RifleAnimationSystem.SuspendForExternalAnimation(null);
        EquipLocal();
        RuntimeAnimatorController aoc = Local.m_animator.runtimeAnimatorController;
        // Unwrap returns the base for the player's own override, returns the controller unchanged
        // for a null player, and returns the base as given.
        Assert.Same(BaseController, RifleAnimationSystem.UnwrapRifleOverride(Local, aoc));
        Assert.Same(aoc, RifleAnimationSystem.UnwrapRifleOverride(null, aoc));
        Assert.Same(BaseController, RifleAnimationSystem.UnwrapRifleOverride(Local, BaseController));

        // Suspending during a jump swaps in the base controller without leaving the current base
        // state. The override is not reinstalled on its own over the next 60 frames.
        Body("Jump Loop", 4f);
        RifleAnimationSystem.SuspendForExternalAnimation(Local);
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
        Assert.False(Graph(Local));
        Assert.True(Local.m_animator.GetCurrentAnimatorStateInfo(0).IsName("Jump Loop"));
        HostLoop.Steps(60);
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);

        // Resume puts back the very same override object and rebuilds the graph.
        RifleAnimationSystem.ResumeAfterExternalAnimation(Local);
        Assert.Same(aoc, Local.m_animator.runtimeAnimatorController);
        Assert.True(Graph(Local));
        // When the base controller is assigned from outside while not suspended, the override is
        // reinstated within 55 frames.
        Local.m_animator.runtimeAnimatorController = BaseController;
        HostLoop.Steps(55);
        Assert.Same(aoc, Local.m_animator.runtimeAnimatorController);
        Assert.True(Graph(Local));

        // With no rifle equipped, suspend and resume leave the base controller in place.
        Local.UnequipItem(Local.m_rightItem);
        RifleAnimationSystem.SuspendForExternalAnimation(Local);
        RifleAnimationSystem.ResumeAfterExternalAnimation(Local);
        Assert.False(Graph(Local));
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
    }

    [Fact]
    public void Cleanup_OnDeathAndOnDestroy_RemovesGraphMasksAndInvokes()
    {
        EquipLocal();
        RifleAnimationController controller = Ctl(Local);
        AvatarMask mask = Field<AvatarMask>(controller, "_upperBodyMask");
        PlayableGraph graph = Field<PlayableGraph>(controller, "_upperGraph");
        // Death clears everything within one frame: the base controller is back, the graph is
        // destroyed, no Invoke is pending, and the mask is destroyed with its field nulled.
        // Unity's overloaded == makes the destroyed mask compare equal to null.
        Local.OnDeath();
        HostLoop.Step();
        Assert.Same(BaseController, Local.m_animator.runtimeAnimatorController);
        Assert.False(graph.IsValid() || controller.IsInvoking());
        Assert.True(mask == null && Field<AvatarMask>(controller, "_upperBodyMask") == null);

        Player remote = Remote();
        remote.m_visEquipment.SetRightHandEquipped(Hash("STA_E11BLASTER"));
        (graph, mask) = (Field<PlayableGraph>(Ctl(remote), "_upperGraph"), Field<AvatarMask>(Ctl(remote), "_upperBodyMask"));
        Assert.True(graph.IsValid() && mask != null);
        // Destroying the remote player's object tears down its graph and mask within two frames.
        Object.Destroy(remote.gameObject);
        HostLoop.Steps(2);
        Assert.False(graph.IsValid() || mask != null);
    }

    [Fact]
    public void CrossbowBoneReport_F10RanksTheMovingBones_RefusedWhenDeadOrNotHumanoid()
    {
        // F10 writes its report to this file in the config folder.
        string path = Path.Combine(_game.ConfigFolder, "VOR_CrossbowBoneReport_V2.txt");
        // Builds a "crossbow jump" clip with pose keys at 0 and 0.5 s. The right hand turns 90
        // degrees about z, the left upper arm turns 20 degrees about x, and the hips move one unit
        // up.
        AnimationClip clip = new AnimationClip { name = "crossbow jump", m_length = 0.5f };
        foreach ((HumanBodyBones bone, Vector3 move, Vector3 turn) in new[]
        {
            (HumanBodyBones.RightHand, Vector3.zero, new Vector3(0f, 0f, 90f)), (HumanBodyBones.LeftUpperArm, Vector3.zero, new Vector3(20f, 0f, 0f)), (HumanBodyBones.Hips, Vector3.up, Vector3.zero),
        })
        {
            Transform t = Local.m_animator.GetBoneTransform(bone);
            clip.m_poseKeys.Add(new AnimationClip.PoseKey { m_path = t.name, m_localPosition = t.localPosition });
            clip.m_poseKeys.Add(new AnimationClip.PoseKey { m_path = t.name, m_time = 0.5f, m_localPosition = t.localPosition + move, m_localRotation = Quaternion.Euler(turn) });
        }
        Transform hips = Local.m_animator.GetBoneTransform(HumanBodyBones.Hips);
        Vector3 hipsBefore = hips.localPosition;
        try
        {
            File.Delete(path);
            Tap(KeyCode.F10);
            string[] report = File.ReadAllLines(path);
            // The report must show 4 of 18 requested clips found and CrossbowWalk as missing. For
            // the test clip it must list 3 of 20 bones moving, in the order right hand, left upper
            // arm, hips.
            Assert.Contains("Found 4/18 requested Crossbow clips.", report);
            Assert.Contains("[CrossbowWalk] NOT FOUND", report);
            int at = Array.IndexOf(report, "[crossbow jump]");
            Assert.Equal("Moving humanoid bones: 3/20", report[at + 2]);
            Assert.StartsWith("  RightHand ", report[at + 3]);
            Assert.StartsWith("  LeftUpperArm ", report[at + 4]);
            Assert.StartsWith("  Hips ", report[at + 5]);
            // Sampling clips for the report leaves the hips where they were.
            Assert.Equal(hipsBefore, hips.localPosition);

            File.Delete(path);
            int mark = _game.LogMark();
            // A dead player, and then an animator with a null avatar, are each refused with a
            // warning, and no file is written. Dispose restores the avatar.
            Local.m_dead = true;
            Tap(KeyCode.F10);
            Local.m_dead = false;
            Local.m_animator.avatar = null;
            Tap(KeyCode.F10);
            Assert.False(File.Exists(path));
            Assert.True(Logged(mark, "Warning", "Player is dead/respawning"));
            Assert.True(Logged(mark, "Warning", "Local Animator is not a valid Humanoid"));
        }
        finally { Object.Destroy(clip); }
    }
}
