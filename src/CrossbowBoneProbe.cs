/*
 * Adds a diagnostic component to every Player through a Harmony postfix on Awake. On the local
 * player, pressing F10 makes it look up a fixed list of crossbow animation clips among all loaded
 * AnimationClip assets. Each clip found is sampled onto the humanoid rig, and the component
 * records how far each bone moves from its pose in the first sample. It writes a text report to
 * the BepInEx config folder. The rig's transforms are saved before sampling and restored
 * afterwards, so the visible pose is returned to what it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Cytanix;

internal sealed class CrossbowBoneProbe : MonoBehaviour
{
    /// <summary>
    /// Names are matched against clip names without regard to case. The report lists clips in this
    /// order, including those that are missing.
    /// </summary>
    private static readonly string[] WantedClips =
    {
        "Idle Crossbow",
        "Fire Crossbow",
        "Crossbow Idle Block",
        "CrossbowWalk",
        "CrossbowJog",
        "CrossbowRun",
        "Crossbow Crouch Idle",
        "Crossbow Walk Back Block",
        "Crossbow Walk Block",
        "Crossbow Sneak Walk",
        "Crossbow Strafe Block L",
        "Crossbow Strafe Block R",
        "Crossbow Strafe L",
        "Crossbow Strafe R",
        "Reload Crossbow",
        "Crossbow Jump",
        "Crossbow Jump End",
        "Crossbow Jump Loop"
    };

    /// <summary>
    /// LastBone is a count marker, not a real bone, so it is excluded before GetBoneTransform is
    /// called.
    /// </summary>
    private static readonly HumanBodyBones[] Bones =
        Enum.GetValues(typeof(HumanBodyBones))
            .Cast<HumanBodyBones>()
            .Where(b => b != HumanBodyBones.LastBone)
            .ToArray();

    private Player _player;
    private Animator _animator;
    /// <summary>
    /// Blocks re-entry while a report is running and is cleared in the finally block, even if the
    /// analysis throws.
    /// </summary>
    private bool _running;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _animator = _player != null ? _player.m_animator : null;
    }

    private void Update()
    {
        // The component is added to every Player, but only the local player's instance reacts to
        // the key.
        if (_running || _player == null || _player != Player.m_localPlayer) return;
        if (!Input.GetKeyDown(KeyCode.F10)) return;
        // Awake can run before the animator field is set, so the animator is fetched again at
        // key-press time.
        if (_animator == null) _animator = _player.m_animator;
        if (_player.IsDead())
        {
            CytanixPlugin.CytanixLogger.LogWarning("[CrossbowBoneProbe V2] Player is dead/respawning; analysis cancelled.");
            return;
        }

        if (_animator == null || !_animator.isHuman || !_animator.avatar.isValid)
        {
            CytanixPlugin.CytanixLogger.LogWarning("[CrossbowBoneProbe V2] Local Animator is not a valid Humanoid.");
            return;
        }

        _running = true;
        try { AnalyzeAll(); }
        catch (Exception e) { CytanixPlugin.CytanixLogger.LogError("[CrossbowBoneProbe V2] Failed: " + e); }
        finally { _running = false; }
    }

    private void AnalyzeAll()
    {
        Dictionary<string, AnimationClip> found = new Dictionary<string, AnimationClip>(StringComparer.OrdinalIgnoreCase);
        AnimationClip[] clips = Resources.FindObjectsOfTypeAll<AnimationClip>();
        foreach (AnimationClip clip in clips)
        {
            if (clip == null || string.IsNullOrWhiteSpace(clip.name)) continue;
            if (WantedClips.Any(wanted => string.Equals(wanted, clip.name, StringComparison.OrdinalIgnoreCase)))
                found[clip.name] = clip;
        }

        StringBuilder report = new StringBuilder();
        report.AppendLine("VALHEIM CROSSBOW BONE REPORT");
        report.AppendLine("Generated: " + DateTime.Now);
        report.AppendLine("Unity: " + Application.unityVersion);
        report.AppendLine("Valheim player Animator: " + (_animator != null && _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "null"));
        report.AppendLine();
        report.AppendLine("Found " + found.Count + "/" + WantedClips.Length + " requested Crossbow clips.");
        report.AppendLine();

        foreach (string name in WantedClips)
        {
            AnimationClip clip;
            if (!found.TryGetValue(name, out clip))
            {
                report.AppendLine("[" + name + "] NOT FOUND");
                report.AppendLine();
                continue;
            }
            AnalyzeClip(clip, report);
        }

        // The same file name is used on every run, so each press overwrites the previous report.
        string path = System.IO.Path.Combine(Paths.ConfigPath, "VOR_CrossbowBoneReport_V2.txt");
        System.IO.File.WriteAllText(path, report.ToString());
        CytanixPlugin.CytanixLogger.LogInfo("[CrossbowBoneProbe V2] DONE. Report written to: " + path);
    }

    private void AnalyzeClip(AnimationClip clip, StringBuilder report)
    {
        if (_player == null || _animator == null) return;

        Transform root = _animator.transform;
        // The true argument includes inactive children, so every transform that SampleAnimation
        // might move is captured for restoring.
        Transform[] allTransforms = root.GetComponentsInChildren<Transform>(true);
        TransformSnapshot[] snapshots = allTransforms.Select(t => new TransformSnapshot(t)).ToArray();

        Dictionary<HumanBodyBones, BoneMotion> bones = new Dictionary<HumanBodyBones, BoneMotion>();
        foreach (HumanBodyBones hb in Bones)
        {
            Transform bone = null;
            // Bones the avatar does not map return null and are skipped, and any exception is
            // ignored for the same effect.
            try { bone = _animator.GetBoneTransform(hb); } catch { }
            if (bone != null) bones[hb] = new BoneMotion(bone);
        }
        BoneMotion rootMotion = new BoneMotion(_animator.transform);

        // This gives about 30 samples per second, clamped to between 10 and 120. For example, a
        // 1.5 s clip gets 45 samples, a 0.2 s or zero-length clip gets 10, and a 5 s clip gets
        // 120.
        int sampleCount = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(clip.length, 0.1f) * 30f), 10, 120);
        try
        {
            for (int i = 0; i < sampleCount; i++)
            {
                float normalized = sampleCount <= 1 ? 0f : (float)i / (sampleCount - 1);
                // The time is capped just below the clip length, so for a 1.0 s clip the last
                // sample is at 0.9999 s instead of 1.0 s.
                float time = Mathf.Min(clip.length * normalized, Mathf.Max(0f, clip.length - 0.0001f));
                // This poses the animator's whole hierarchy on the live player, which is why the
                // snapshots are restored in the finally block.
                clip.SampleAnimation(_animator.gameObject, time);
                foreach (BoneMotion motion in bones.Values) motion.Sample();
                rootMotion.Sample();
            }
        }
        finally
        {
            foreach (TransformSnapshot snapshot in snapshots) snapshot.Restore();
        }

        // Bones below the motion thresholds are dropped, and the rest are listed with the largest
        // rotation first.
        List<KeyValuePair<HumanBodyBones, BoneMotion>> moving = bones
            .Where(kv => kv.Value.HasMeaningfulMotion)
            .OrderByDescending(kv => kv.Value.MaxRotationDegrees)
            .ToList();

        report.AppendLine("[" + clip.name + "]");
        report.AppendLine("Length=" + clip.length.ToString("0.000") + "s | HumanMotion=" + clip.humanMotion + " | Legacy=" + clip.legacy + " | Samples=" + sampleCount);
        report.AppendLine("Moving humanoid bones: " + moving.Count + "/" + bones.Count);
        if (rootMotion.HasMeaningfulMotion)
        {
            report.AppendLine("ROOT/Animator: rot=" + rootMotion.MaxRotationDegrees.ToString("0.000") + " deg | pos=" + rootMotion.MaxPositionDistance.ToString("0.000000"));
        }
        foreach (KeyValuePair<HumanBodyBones, BoneMotion> kv in moving)
        {
            report.AppendLine("  " + kv.Key.ToString().PadRight(24) + " rot=" + kv.Value.MaxRotationDegrees.ToString("0.000").PadLeft(8) + " deg | pos=" + kv.Value.MaxPositionDistance.ToString("0.000000"));
        }
        report.AppendLine();
    }

    /// <summary>
    /// Measures the largest distance a transform's local pose reaches from its first sample, not
    /// the change between consecutive samples.
    /// </summary>
    private sealed class BoneMotion
    {
        private readonly Transform _transform;
        private bool _hasFirst;
        private Quaternion _firstRotation;
        private Vector3 _firstPosition;
        internal float MaxRotationDegrees { get; private set; }
        internal float MaxPositionDistance { get; private set; }
        /// <summary>
        /// A bone counts as moving if it rotates more than 0.05 degrees or moves more than 0.00005
        /// units from its first pose.
        /// </summary>
        internal bool HasMeaningfulMotion => MaxRotationDegrees > 0.05f || MaxPositionDistance > 0.00005f;

        internal BoneMotion(Transform transform) { _transform = transform; }

        internal void Sample()
        {
            Quaternion rot = _transform.localRotation;
            Vector3 pos = _transform.localPosition;
            if (!_hasFirst)
            {
                _hasFirst = true;
                _firstRotation = rot;
                _firstPosition = pos;
                // The first call only sets the baseline, so the maximums stay 0 until a second
                // sample arrives.
                return;
            }
            MaxRotationDegrees = Mathf.Max(MaxRotationDegrees, Quaternion.Angle(_firstRotation, rot));
            MaxPositionDistance = Mathf.Max(MaxPositionDistance, Vector3.Distance(_firstPosition, pos));
        }
    }

    /// <summary>
    /// Holds the local position, rotation and scale taken before sampling, so they can be written
    /// back afterwards.
    /// </summary>
    private readonly struct TransformSnapshot
    {
        private readonly Transform _transform;
        private readonly Vector3 _localPosition;
        private readonly Quaternion _localRotation;
        private readonly Vector3 _localScale;
        internal TransformSnapshot(Transform transform)
        {
            _transform = transform;
            _localPosition = transform.localPosition;
            _localRotation = transform.localRotation;
            _localScale = transform.localScale;
        }
        internal void Restore()
        {
            // Skips transforms that Unity has destroyed since the snapshot was taken.
            if (_transform == null) return;
            _transform.localPosition = _localPosition;
            _transform.localRotation = _localRotation;
            _transform.localScale = _localScale;
        }
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class CrossbowBoneProbePatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance == null) return;
        // This check keeps a single probe per Player object.
        if (__instance.GetComponent<CrossbowBoneProbe>() == null)
        {
            __instance.gameObject.AddComponent<CrossbowBoneProbe>();
        }
    }
}
