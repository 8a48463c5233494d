/*
 * Decides which held items count as rifles by hashing their prefab names, and loads rifle
 * animation clips from an asset bundle, matching each clip role to a clip by normalized name.
 * Initialize stores three config entries, subscribes to their changes, builds the rifle hash sets
 * and attempts the bundle load. A config change rebuilds the sets and asks every
 * RifleAnimationController found in the scene to refresh. The per-player helpers at the end look
 * up the player's RifleAnimationController and forward unwrap and suspend requests to it, doing
 * nothing when there is none. All state is static, so every controller shares one rifle list and
 * one clip table.
 */
using BepInEx.Configuration;
using ItemManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Static state here is shared by every player's controller and is filled by Initialize and the
    /// first clip load.
    /// </summary>
    public static class RifleAnimationSystem
    {
        internal const string AnimationBundleName = "oldrepublicanimation";
        internal const string AnimationBundleFolder = "assets";

        /// <summary>
        /// Prefab names that count as rifles by default; RebuildRifleHashes hashes them with
        /// GetStableHashCode, and config can add more or exclude any of them.
        /// </summary>
        private static readonly string[] BuiltInRifles =
        {
            "STA_E11BLASTER",
            "STA_DC15BLASTER",
            "STA_A280BLASTER",
            "STA_E5BLASTER",
            "STA_A280C",
            "STA_E11D",
            "Riflemandaloriano",
            "Riflemandaloriano1",
            "STA_EE3",
            "JinxRifle",
            "STA_E22",
            "STA_Relbyv10",
            "STA_M5",
            "STA_DLT19BLASTER",
            "STA_T7IONRIFLE",
            "STA_ImperialRailblaster"
        };

        /// <summary>
        /// Asset names are matched through Normalize on both sides, so case and non-alphanumeric
        /// characters are ignored; for example a clip named "idle_hold_assault_rifle" matches
        /// "IdleHoldAssaultRifle".
        /// </summary>
        private static readonly Dictionary<RifleClipRole, string> ClipAssetNames =
            new Dictionary<RifleClipRole, string>
            {
                [RifleClipRole.IdleHold] = "IdleHoldAssaultRifle",
                [RifleClipRole.IdleAim] = "IdleAimAssaultRifle",
                [RifleClipRole.Draw] = "DrawAssaultRifle",

                [RifleClipRole.WalkForward] = "WalkForwardAssaultRifle",
                [RifleClipRole.RunForward] = "RunForwardAssaultRifle",
                [RifleClipRole.SprintForward] = "SprintForwardAssaultRifle",

                [RifleClipRole.WalkAimForward] = "WalkForwardAimingAssaultRifle",
                [RifleClipRole.WalkAimBackward] = "WalkBackwardsAimingAssaultRifle",
                [RifleClipRole.WalkAimLeft] = "WalkLeftAimingAssaultRifle",
                [RifleClipRole.WalkAimRight] = "WalkRightAimingAssaultRifle",
                [RifleClipRole.WalkAimForwardLeft] = "WalkForwardLeftAimingAssaultRifle",
                [RifleClipRole.WalkAimForwardRight] = "WalkForwardRightAimingAssaultRifle",
                [RifleClipRole.WalkAimBackwardLeft] = "WalkBackwardsLeftAimingAssaultRifle",
                [RifleClipRole.WalkAimBackwardRight] = "WalkBackwardsRightAimingAssaultRifle",

                [RifleClipRole.RunAimForward] = "RunForwardAimingAssaultRifle",
                [RifleClipRole.RunAimBackward] = "RunBackwardsAimingAssaultRifle",
                [RifleClipRole.RunAimLeft] = "RunLeftAimingAssaultRifle",
                [RifleClipRole.RunAimRight] = "RunRightAimingAssaultRifle",
                [RifleClipRole.RunAimForwardLeft] = "RunForwardLeftAimingAssaultRifle",
                [RifleClipRole.RunAimForwardRight] = "RunForwardRightAimingAssaultRifle",
                [RifleClipRole.RunAimBackwardLeft] = "RunBackwardsLeftAimingAssaultRifle",
                [RifleClipRole.RunAimBackwardRight] = "RunBackwardsRightAimingAssaultRifle",

                [RifleClipRole.CrouchIdle] = "CrouchIdleAssaultRifle",
                [RifleClipRole.CrouchAim] = "CrouchAimAssaultRifle",
                [RifleClipRole.CrouchForward] = "CrouchForwardAssaultRifle",
                [RifleClipRole.CrouchForwardAim] = "CrouchForwardAimingAssaultRifle",
                [RifleClipRole.CrouchBackward] = "CrouchBackwardsAssaultRifle",
                [RifleClipRole.CrouchBackwardLeft] = "CrouchBackwardsLeftAimingAssaultRifle",
                [RifleClipRole.CrouchBackwardRight] = "CrouchBackwardsRightAimingAssaultRifle",

                [RifleClipRole.Shoot] = "ShootPrimaryBurstAssaultRifle",
                [RifleClipRole.ShootCrouch] = "ShootPrimaryBurstCrouchingAssaultRifle"
            };

        /// <summary>
        /// Filled once by EnsureAnimationClipsLoaded; a role whose clip was not found stays absent,
        /// so GetClip returns null for it.
        /// </summary>
        private static readonly Dictionary<RifleClipRole, AnimationClip> LoadedClips =
            new Dictionary<RifleClipRole, AnimationClip>();
        /// <summary>
        /// Both sets are rebuilt from scratch on every config change.
        /// </summary>
        private static readonly HashSet<int> ActiveRifleHashes = new HashSet<int>();
        private static readonly HashSet<int> ExcludedHashes = new HashSet<int>();

        private static ConfigEntry<CytanixPlugin.Toggle> _enabled;
        private static ConfigEntry<string> _additionalRifles;
        private static ConfigEntry<string> _excludedRifles;
        /// <summary>
        /// _initialized makes Initialize run once; _bundleLoadAttempted makes the bundle load run
        /// at most once, even when it fails.
        /// </summary>
        private static bool _initialized;
        private static bool _bundleLoadAttempted;

        /// <summary>
        /// When _enabled has not been set yet, the null-conditional yields null, which differs from
        /// Off, so Enabled reads true before Initialize.
        /// </summary>
        internal static bool Enabled => _enabled?.Value != CytanixPlugin.Toggle.Off;

        internal static bool DebugLogging => false;

        internal static void Initialize(
            ConfigEntry<CytanixPlugin.Toggle> enabled,
            ConfigEntry<string> additionalRifles,
            ConfigEntry<string> excludedRifles)
        {
            // Later calls are ignored, which also keeps the change handlers from being subscribed
            // twice.
            if (_initialized)
                return;
            _initialized = true;
            _enabled = enabled;
            _additionalRifles = additionalRifles;
            _excludedRifles = excludedRifles;
            _enabled.SettingChanged += OnConfigChanged;
            _additionalRifles.SettingChanged += OnConfigChanged;
            _excludedRifles.SettingChanged += OnConfigChanged;
            // The hash sets must exist before IsRifleHash is used; the clip load is attempted here
            // so a missing bundle is logged at startup.
            RebuildRifleHashes();
            EnsureAnimationClipsLoaded();
        }

        private static void OnConfigChanged(object sender, EventArgs e)
        {
            RebuildRifleHashes();
            // Each live controller re-checks its current weapon against the rebuilt list.
            foreach (var controller in UnityEngine.Object
                .FindObjectsOfType<RifleAnimationController>())
            {
                controller.RefreshAfterConfigChange();
            }
        }

        private static void RebuildRifleHashes()
        {
            // Clearing first makes names removed from the config stop counting as rifles.
            ActiveRifleHashes.Clear();
            ExcludedHashes.Clear();
            foreach (string rifle in BuiltInRifles)
                ActiveRifleHashes.Add(rifle.GetStableHashCode());
            foreach (string rifle in ParsePrefabList(_additionalRifles?.Value))
                ActiveRifleHashes.Add(rifle.GetStableHashCode());
            // Exclusions run last, so they win over both built-in and added names; listing
            // "STA_E11BLASTER" here removes that built-in rifle.
            foreach (string rifle in ParsePrefabList(_excludedRifles?.Value))
            {
                int hash = rifle.GetStableHashCode();
                ExcludedHashes.Add(hash);
                ActiveRifleHashes.Remove(hash);
            }

            if (DebugLogging)
            {
                CytanixPlugin.CytanixLogger.LogInfo(
                    $"[RifleAnimations] Rifle list rebuilt | active={ActiveRifleHashes.Count}");
            }
        }

        /// <summary>
        /// Splits on comma, semicolon, newline, carriage return and tab and trims each entry; for
        /// example "A, B;;C" yields "A", "B", "C". A null or blank string yields nothing.
        /// </summary>
        private static IEnumerable<string> ParsePrefabList(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                yield break;
            char[] separators = { ',', ';', '\n', '\r', '\t' };
            foreach (string entry in raw.Split(separators,
                StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = entry.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    yield return trimmed;
            }
        }

        internal static bool IsRifleHash(int hash)
        {
            // Hash 0 is rejected because IsRifleItem leaves it at 0 on its early-return path.
            return Enabled && hash != 0 && ActiveRifleHashes.Contains(hash) &&
                !ExcludedHashes.Contains(hash);
        }

        /// <summary>
        /// On a false result before hashing, hash is 0 and prefabName is empty; otherwise both hold
        /// the normalized name and its hash even when the item is not a rifle.
        /// </summary>
        internal static bool IsRifleItem(ItemDrop.ItemData item, out int hash,
            out string prefabName)
        {
            hash = 0;
            prefabName = "";
            if (!Enabled || item == null || item.m_dropPrefab == null)
                return false;

            // Falls back to the object's own name if Utils.GetPrefabName throws or returns a blank
            // name.
            try
            {
                prefabName = Utils.GetPrefabName(item.m_dropPrefab);
            }
            catch
            {
                prefabName = item.m_dropPrefab.name;
            }

            if (string.IsNullOrWhiteSpace(prefabName))
                prefabName = item.m_dropPrefab.name;
            // Stripping "(Clone)" lets an instantiated copy hash the same as its prefab name.
            prefabName = NormalizePrefabName(prefabName);
            hash = prefabName.GetStableHashCode();
            return IsRifleHash(hash);
        }

        /// <summary>
        /// Example: " STA_E11 (Clone) " is trimmed, loses the case-insensitive "(Clone)" suffix and
        /// is trimmed again, giving "STA_E11".
        /// </summary>
        internal static string NormalizePrefabName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            string normalized = value.Trim();
            if (normalized.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(0, normalized.Length - "(Clone)".Length).Trim();
            return normalized;
        }

        /// <summary>
        /// Returns null whenever the essential clips are not all present, even if this role's own
        /// clip was loaded.
        /// </summary>
        internal static AnimationClip GetClip(RifleClipRole role)
        {
            if (!EnsureAnimationClipsLoaded())
                return null;
            return LoadedClips.TryGetValue(role, out AnimationClip clip) ? clip : null;
        }

        /// <summary>
        /// Returns true only when the five essential roles (IdleHold, Shoot, WalkForward,
        /// RunForward, CrouchIdle) have clips; other roles may be missing.
        /// </summary>
        internal static bool EnsureAnimationClipsLoaded()
        {
            // After a load that found any clip, later calls only re-check the essentials instead
            // of loading again.
            if (LoadedClips.Count > 0)
            {
                return LoadedClips.ContainsKey(RifleClipRole.IdleHold) &&
                    LoadedClips.ContainsKey(RifleClipRole.Shoot) &&
                    LoadedClips.ContainsKey(RifleClipRole.WalkForward) &&
                    LoadedClips.ContainsKey(RifleClipRole.RunForward) &&
                    LoadedClips.ContainsKey(RifleClipRole.CrouchIdle);
            }

            // A load that found no clips is never retried, so every later call returns false.
            if (_bundleLoadAttempted)
                return false;
            _bundleLoadAttempted = true;

            AssetBundle bundle;
            try
            {
                // Registration failures are logged and return false; because the attempt flag is
                // already set, the bundle is not tried again.
                bundle = PrefabManager.RegisterAssetBundle(AnimationBundleName,
                    AnimationBundleFolder);
            }
            catch (Exception ex)
            {
                CytanixPlugin.CytanixLogger.LogError(
                    $"[RifleAnimations] Could not register AssetBundle " +
                    $"'{AnimationBundleName}': {ex.Message}");
                return false;
            }

            if (bundle == null)
            {
                CytanixPlugin.CytanixLogger.LogError(
                    $"[RifleAnimations] AssetBundle '{AnimationBundleName}' was not found.");
                return false;
            }

            AnimationClip[] allClips;
            try
            {
                // IsUsableClip drops null clips, unnamed clips and clips whose names start with
                // "__preview__".
                allClips = bundle.LoadAllAssets<AnimationClip>()
                    .Where(IsUsableClip)
                    .ToArray();
            }
            catch (Exception ex)
            {
                CytanixPlugin.CytanixLogger.LogError(
                    $"[RifleAnimations] Could not enumerate AnimationClips: {ex.Message}");
                return false;
            }

            // For each role, the first usable clip in bundle order whose normalized name equals
            // the normalized asset name is taken; a role with no match is only warned about.
            foreach (var pair in ClipAssetNames)
            {
                string wanted = Normalize(pair.Value);
                AnimationClip clip = allClips.FirstOrDefault(
                    c => Normalize(c.name) == wanted);
                if (clip != null)
                {
                    LoadedClips[pair.Key] = clip;
                }
                else
                {
                    CytanixPlugin.CytanixLogger.LogWarning(
                        $"[RifleAnimations] Missing direct clip '{pair.Value}'.");
                }
            }

            // The same five essential roles as the check above decide readiness.
            bool ready = LoadedClips.ContainsKey(RifleClipRole.IdleHold) &&
                LoadedClips.ContainsKey(RifleClipRole.Shoot) &&
                LoadedClips.ContainsKey(RifleClipRole.WalkForward) &&
                LoadedClips.ContainsKey(RifleClipRole.RunForward) &&
                LoadedClips.ContainsKey(RifleClipRole.CrouchIdle);
            if (!ready)
            {
                CytanixPlugin.CytanixLogger.LogError(
                    "[RifleAnimations] Essential rifle animation clips are missing; " +
                    "rifle animations remain disabled.");
            }
            return ready;
        }

        private static bool IsUsableClip(AnimationClip clip)
        {
            return clip != null && !string.IsNullOrWhiteSpace(clip.name) &&
                !clip.name.StartsWith("__preview__", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased with invariant culture; for example
        /// "Run_Forward-Aiming 2" becomes "runforwardaiming2". Null or empty input returns an empty
        /// string.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            char[] chars = new char[value.Length];
            int count = 0;
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    chars[count++] = char.ToLowerInvariant(c);
            }
            return new string(chars, 0, count);
        }

        internal static RifleClipRole? ResolveCrossbowRole(string sourceClipName)
        {
            return null;
        }

        /// <summary>
        /// Matches by substring on the normalized name, so "Crossbow_Reload" becomes
        /// "crossbowreload" and matches "crossbow"; a null name normalizes to empty and returns
        /// false.
        /// </summary>
        internal static bool IsInterestingAnimatorClip(string name)
        {
            string normalized = Normalize(name);
            return normalized.Contains("crossbow") || normalized.Contains("shoot") ||
                normalized.Contains("fire") || normalized.Contains("attack") ||
                normalized.Contains("reload") || normalized.Contains("block");
        }

        /// <summary>
        /// Returns current unchanged when the player, the controller or current itself is missing;
        /// otherwise the controller's Unwrap decides.
        /// </summary>
        internal static RuntimeAnimatorController UnwrapRifleOverride(Player player,
            RuntimeAnimatorController current)
        {
            if (player == null || current == null)
                return current;
            RifleAnimationController controller =
                player.GetComponent<RifleAnimationController>();
            return controller != null ? controller.Unwrap(current) : current;
        }

        /// <summary>
        /// Does nothing when the player is null or has no RifleAnimationController; the string is
        /// passed to the controller as the suspend reason.
        /// </summary>
        internal static void SuspendForExternalAnimation(Player player)
        {
            RifleAnimationController controller =
                player != null ? player.GetComponent<RifleAnimationController>() : null;
            controller?.SetExternalSuspended(true, "external_animation");
        }

        /// <summary>
        /// Mirrors SuspendForExternalAnimation, clearing the external suspension with its own
        /// reason string.
        /// </summary>
        internal static void ResumeAfterExternalAnimation(Player player)
        {
            RifleAnimationController controller =
                player != null ? player.GetComponent<RifleAnimationController>() : null;
            controller?.SetExternalSuspended(false, "external_animation_end");
        }

        /// <summary>
        /// Every role from 0 to 30 has exactly one entry in ClipAssetNames.
        /// </summary>
        internal enum RifleClipRole
        {
            IdleHold = 0,
            IdleAim = 1,
            Draw = 2,
            WalkForward = 3,
            RunForward = 4,
            SprintForward = 5,
            WalkAimForward = 6,
            WalkAimBackward = 7,
            WalkAimLeft = 8,
            WalkAimRight = 9,
            WalkAimForwardLeft = 10,
            WalkAimForwardRight = 11,
            WalkAimBackwardLeft = 12,
            WalkAimBackwardRight = 13,
            RunAimForward = 14,
            RunAimBackward = 15,
            RunAimLeft = 16,
            RunAimRight = 17,
            RunAimForwardLeft = 18,
            RunAimForwardRight = 19,
            RunAimBackwardLeft = 20,
            RunAimBackwardRight = 21,
            CrouchIdle = 22,
            CrouchAim = 23,
            CrouchForward = 24,
            CrouchForwardAim = 25,
            CrouchBackward = 26,
            CrouchBackwardLeft = 27,
            CrouchBackwardRight = 28,
            Shoot = 29,
            ShootCrouch = 30
        }
    }
}
