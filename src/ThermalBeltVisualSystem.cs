/*
 * Holds the prefab names and stable hashes shared by the belt controller and the detonator hider,
 * the ZDO keys they exchange, and the registered belt prefab.
 */
using UnityEngine;

namespace Cytanix
{
    internal static class ThermalBeltVisualSystem
    {
        internal const string BombPrefabName = "STA_ThermalDetonator";
        internal const string BeltVisualPrefabName = "STA_ThermalBeltVisual";

        /// <summary>
        /// Null until RegisterVisualPrefab runs; until then EnsureVisualInstance logs a warning
        /// once and keeps failing.
        /// </summary>
        internal static GameObject BeltVisualPrefab { get; private set; }

        /// <summary>
        /// Compared with back-item hashes in the hider, while the belt hash is compared with the
        /// utility item hash.
        /// </summary>
        internal static readonly int BombPrefabHash = StringExtensionMethods.GetStableHashCode(BombPrefabName);
        internal static readonly int BeltVisualPrefabHash = StringExtensionMethods.GetStableHashCode(BeltVisualPrefabName);

        // Internal/private metadata. Do not add these to any vanilla serializer.
        internal static readonly int BombCountHash = StringExtensionMethods.GetStableHashCode("VSR_ThermalDetonatorCount");
        internal static readonly int BeltVisibleHash = StringExtensionMethods.GetStableHashCode("VSR_ThermalBeltVisible");

        internal static void RegisterVisualPrefab(GameObject prefab)
        {
            BeltVisualPrefab = prefab;
            MissingScriptReporter.Report(prefab, BeltVisualPrefabName);
        }
    }
}
