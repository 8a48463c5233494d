using System.Collections.Generic;
using System.Linq;
using ItemManager;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// The jetpack's flight animations: which clips of the player's base controller flight replaces,
    /// the override controller built on that base, and the flight clips of the add-on's animation
    /// bundle.
    /// </summary>
    public static class JetpackFlight
    {
        /// <summary>
        /// Base clip name to the flight clip that first stands in for it; Jetpack swaps every mapped
        /// clip to the current pose afterwards.
        /// </summary>
        public static readonly Dictionary<string, string> JetAnimMap = new Dictionary<string, string>
        {
            ["Idle"] = "Anim_Jetpack_Flight_idle",
            ["Walk"] = "Anim_Jetpack_Flight_Forward",
            ["Run"] = "Anim_Jetpack_Flight_Forward",
            ["Jump"] = "Anim_Jetpack_Flight_Up_01",
            ["Falling"] = "Anim_Jetpack_Flight_Down_02"
        };

        private static Dictionary<string, AnimationClip> s_flightClips;

        /// <summary>
        /// A new override controller on original on every call, since Jetpack destroys the one it
        /// replaces. Clips whose flight clip is not loaded keep the base clip.
        /// </summary>
        public static RuntimeAnimatorController MakeAoc(Dictionary<string, string> replacementMap, RuntimeAnimatorController original)
        {
            AnimatorOverrideController aoc = new AnimatorOverrideController(original);
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            aoc.GetOverrides(overrides);
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip clip = overrides[i].Key;
                if (clip != null && replacementMap.TryGetValue(clip.name, out string flightName) && TryGetFlightClip(flightName, out AnimationClip flightClip))
                    overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(clip, flightClip);
            }
            aoc.ApplyOverrides(overrides);
            return aoc;
        }

        /// <summary>
        /// The bundle is read on the first call; false when the clip is not in it or the bundle is
        /// missing.
        /// </summary>
        public static bool TryGetFlightClip(string name, out AnimationClip clip)
        {
            if (s_flightClips == null)
            {
                AssetBundle bundle = PrefabManager.RegisterAssetBundle(RifleAnimationSystem.AnimationBundleName, RifleAnimationSystem.AnimationBundleFolder);
                s_flightClips = bundle == null
                    ? new Dictionary<string, AnimationClip>()
                    : bundle.LoadAllAssets<AnimationClip>().Where(c => c.name.StartsWith("Anim_Jetpack_Flight_")).ToDictionary(c => c.name);
            }

            return s_flightClips.TryGetValue(name, out clip);
        }
    }
}
