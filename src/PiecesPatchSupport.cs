/*
 * Lets a building piece count as supported when the game's support check fails but the piece sits
 * on or near an STA_Razor prefab. A Harmony postfix on WearNTear.HaveSupport only ever turns a
 * false result into true. It looks straight down and then in a sphere around the piece for a
 * collider whose object or an ancestor is that prefab. Each piece's answer is cached by instance
 * ID for half a second to limit physics queries.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    public static class PiecesPatchSupport
    {
        private sealed class SupportCacheEntry
        {
            public float Time;
            public bool Supported;
        }

        /// <summary>
        /// World-unit distances: the downward ray is 10 long and the sphere has radius 5. Cache
        /// entries older than 0.5 s of scaled game time are recomputed.
        /// </summary>
        private const float VerticalCheckDistance = 10f;
        private const float LateralCheckRadius = 5f;
        private const float CacheLifetime = 0.5f;

        private static readonly HashSet<string> BuildableShipPrefabs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "STA_Razor"
        };

        private static readonly Dictionary<int, SupportCacheEntry> SupportCache = new Dictionary<int, SupportCacheEntry>();
        /// <summary>
        /// Shared buffer for the non-allocating overlap query, so at most 96 colliders are examined
        /// per check.
        /// </summary>
        private static readonly Collider[] NearbyColliders = new Collider[96];

        static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Only failing checks on piece objects are examined; a true result from the game is
            // kept as it is.
            if (__instance == null || __result || __instance.m_piece == null) return;

            int instanceId = __instance.GetInstanceID();
            float now = Time.time;
            if (SupportCache.TryGetValue(instanceId, out SupportCacheEntry cacheEntry) &&
                now - cacheEntry.Time <= CacheLifetime)
            {
                __result = cacheEntry.Supported;
                return;
            }

            Vector3 piecePosition = __instance.transform.position;
            bool supportedByShip = false;

            // The ray starts half a meter above the piece and reports only the nearest non-trigger
            // hit on all layers. If something else is nearer, the ship is missed here and the
            // sphere test decides.
            if (Physics.Raycast(
                piecePosition + Vector3.up * 0.5f,
                Vector3.down,
                out RaycastHit hit,
                VerticalCheckDistance,
                ~0,
                QueryTriggerInteraction.Ignore) &&
                IsBuildableShipCollider(hit.collider))
            {
                supportedByShip = true;
            }

            if (!supportedByShip)
            {
                int count = Physics.OverlapSphereNonAlloc(
                    piecePosition,
                    LateralCheckRadius,
                    NearbyColliders,
                    ~0,
                    QueryTriggerInteraction.Ignore);

                for (int i = 0; i < count; i++)
                {
                    Collider collider = NearbyColliders[i];
                    // Clears each slot as it is read so the shared buffer doesn't keep old
                    // colliders referenced.
                    NearbyColliders[i] = null;
                    if (collider == null) continue;
                    if (!IsBuildableShipCollider(collider)) continue;
                    supportedByShip = true;
                    break;
                }
            }

            // Negative results are cached too, so a piece with no ship nearby stays unsupported
            // for up to 0.5 s.
            SupportCache[instanceId] = new SupportCacheEntry
            {
                Time = now,
                Supported = supportedByShip
            };

            if (!supportedByShip) return;

            __result = true;
        }

        private static bool IsBuildableShipCollider(Collider collider)
        {
            if (collider == null) return false;

            // Walks from the collider's object up through its parents, so a collider on any child
            // of the ship counts.
            Transform current = collider.transform;
            while (current != null)
            {
                string prefabName = Utils.GetPrefabName(current.gameObject);
                if (BuildableShipPrefabs.Contains(prefabName)) return true;
                current = current.parent;
            }
            return false;
        }
    }
}
