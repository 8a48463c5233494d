/*
 * Draws a belt model carrying up to three detonators on a player and keeps it in step over the
 * network. On the owning local player, Update counts the detonators in the inventory every 0.25 s,
 * subtracts those in the hands, and writes that count and a belt flag to the player's ZDO. Every
 * instance, owner or not, reads the two values back every 0.2 s and changes the visual only when
 * they differ from what it last applied. The visual is either a belt already attached under the
 * player's visual root, which is borrowed, or a stripped instance of the registered prefab, which
 * this component owns and destroys.
 */
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Shows STA_ThermalBeltVisual locally and replicates a tiny visual-only state:
    /// visible belt + count 0..3 of Thermal Detonators carried in the inventory,
    /// minus those held in the hands.
    /// </summary>
    internal sealed class ThermalBeltVisualController : MonoBehaviour
    {
        private const int MaxVisibleDetonators = 3;
        private const float OwnerSyncInterval = 0.25f;
        private const float RemoteRefreshInterval = 0.20f;

        private Player m_player;
        private ZNetView m_nview;
        private GameObject m_visualInstance;
        private GameObject m_beltBase;
        /// <summary>
        /// True only for an instance created here; OnDestroy leaves borrowed visuals in place.
        /// </summary>
        private bool m_ownsVisualInstance;
        private float m_nextOwnerSync;
        private float m_nextRemoteRefresh;
        /// <summary>
        /// -1 is never a clamped count, so the first unforced refresh after Start always applies.
        /// </summary>
        private int m_lastAppliedCount = -1;
        private bool m_lastAppliedVisible;
        /// <summary>
        /// Each flag lets its warning be logged once per component.
        /// </summary>
        private bool m_reportedMissingPrefab;
        private bool m_reportedMissingChildren;
        /// <summary>
        /// Slot i holds ThermalDetonator(i+1); a slot stays null when that child is missing.
        /// </summary>
        private readonly GameObject[] m_detonators = new GameObject[MaxVisibleDetonators];

        private void Awake()
        {
            TryCacheComponents();
        }

        private void Start()
        {
            // Repeated here and in every Update, so a Player or ZNetView found later is still
            // picked up.
            TryCacheComponents();
            // Forced so the initial state is applied even when it equals the cached defaults.
            RefreshFromZDO(force: true);
        }

        private void Update()
        {
            if (!TryCacheComponents())
            {
                return;
            }

            // Only the owner of the local player's ZDO writes; every other instance just reads the
            // replicated values.
            if (Player.m_localPlayer == m_player && m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner())
            {
                SyncLocalInventoryToZDO();
            }

            RefreshFromZDO(force: false);
        }

        private void OnDestroy()
        {
            if (m_visualInstance != null && m_ownsVisualInstance)
            {
                Destroy(m_visualInstance);
            }

            m_visualInstance = null;
            m_ownsVisualInstance = false;
        }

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

            return m_player != null && m_nview != null;
        }

        private void SyncLocalInventoryToZDO()
        {
            if (Time.time < m_nextOwnerSync || m_player == null || m_nview == null)
            {
                return;
            }

            // The next sync time is set before the ZDO check, so a missing ZDO still waits a full
            // interval.
            m_nextOwnerSync = Time.time + OwnerSyncInterval;

            var zdo = m_nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            var belt = IsThermalBeltEquipped();
            var total = CountThermalDetonators();
            var held = CountHeldThermalDetonators();
            // Example: belt on, 5 detonators in the inventory and 1 in a hand gives 4, clamped to
            // 3; 2 with 1 in hand gives 1; without the belt the count is 0.
            var visibleCount = belt
                ? Mathf.Clamp(total - held, 0, MaxVisibleDetonators)
                : 0;

            // The default -1 means a ZDO without the key is written even when the count is 0.
            if (zdo.GetInt(ThermalBeltVisualSystem.BombCountHash, -1) != visibleCount)
            {
                zdo.Set(ThermalBeltVisualSystem.BombCountHash, visibleCount);
            }

            var visibleInt = belt ? 1 : 0;
            // Here the default is 0, so a missing key with the belt off causes no write.
            if (zdo.GetInt(ThermalBeltVisualSystem.BeltVisibleHash, 0) != visibleInt)
            {
                zdo.Set(ThermalBeltVisualSystem.BeltVisibleHash, visibleInt);
            }
        }

        private int CountThermalDetonators()
        {
            if (m_player == null)
            {
                return 0;
            }

            var total = 0;
            var inventory = m_player.GetInventory();
            if (inventory == null)
            {
                return 0;
            }

            foreach (var item in inventory.GetAllItems())
            {
                if (IsThermalDetonator(item))
                {
                    // Each stack adds its size, at least 1, so an item whose stack reads 0 still
                    // counts once.
                    total += Mathf.Max(1, item.m_stack);
                }
            }

            return total;
        }

        private int CountHeldThermalDetonators()
        {
            if (m_player == null)
            {
                return 0;
            }

            var total = 0;

            // Each hand adds one, whatever the stack size of the held item.
            if (IsThermalDetonator(m_player.GetRightItem()))
            {
                total++;
            }

            if (IsThermalDetonator(m_player.GetLeftItem()))
            {
                total++;
            }

            return total;
        }

        private bool IsThermalBeltEquipped()
        {
            if (m_player == null)
            {
                return false;
            }

            var inventory = m_player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            foreach (var item in inventory.GetAllItems())
            {
                // The belt must be equipped; a belt that is only carried does not count.
                if (item.m_equipped && IsThermalBelt(item))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsThermalDetonator(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            // Matched by drop prefab name first, then by the shared item name.
            if (item.m_dropPrefab != null
                && Utils.GetPrefabName(item.m_dropPrefab) == ThermalBeltVisualSystem.BombPrefabName)
            {
                return true;
            }

            return item.m_shared != null
                   && (item.m_shared.m_name == "$item_STA_ThermalDetonator");
        }

        private static bool IsThermalBelt(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null
                && Utils.GetPrefabName(item.m_dropPrefab) == ThermalBeltVisualSystem.BeltVisualPrefabName)
            {
                return true;
            }

            return item.m_shared != null
                   && (item.m_shared.m_name == "$item_STA_ThermalBeltVisual");
        }

        private void RefreshFromZDO(bool force)
        {
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            // Unforced calls are throttled to one ZDO read per interval.
            if (!force && Time.time < m_nextRemoteRefresh)
            {
                return;
            }

            m_nextRemoteRefresh = Time.time + RemoteRefreshInterval;

            var zdo = m_nview.GetZDO();
            // Clamped so any stored value ends in 0..3; a missing key reads as 0.
            var visibleCount = Mathf.Clamp(zdo.GetInt(ThermalBeltVisualSystem.BombCountHash, 0), 0, MaxVisibleDetonators);
            var visible = zdo.GetInt(ThermalBeltVisualSystem.BeltVisibleHash, 0) == 1;

            if (!force && visibleCount == m_lastAppliedCount && visible == m_lastAppliedVisible)
            {
                return;
            }

            ApplyVisualState(visible, visibleCount);
        }

        private void ApplyVisualState(bool visible, int count)
        {
            // Hiding deactivates the root but keeps it for reuse; the count is still recorded so
            // the change check stays consistent.
            if (!visible)
            {
                if (m_visualInstance != null)
                {
                    m_visualInstance.SetActive(false);
                }

                m_lastAppliedVisible = false;
                m_lastAppliedCount = count;
                return;
            }

            // On failure the last-applied state is not updated, so the next refresh differs from
            // it and tries again.
            if (!EnsureVisualInstance())
            {
                return;
            }

            m_visualInstance.SetActive(true);

            if (m_beltBase != null)
            {
                m_beltBase.SetActive(true);
            }

            for (var i = 0; i < m_detonators.Length; i++)
            {
                if (m_detonators[i] != null)
                {
                    // Detonator i shows only when i < count: count 2 shows the first two and hides
                    // the third.
                    m_detonators[i].SetActive(i < count);
                }
            }

            m_lastAppliedVisible = true;
            m_lastAppliedCount = count;
        }

        private bool EnsureVisualInstance()
        {
            if (m_visualInstance != null)
            {
                EnsureParent();
                return true;
            }

            var parent = GetVisualParent();
            // A belt already attached under the visual root is borrowed rather than duplicated and
            // marked as not owned, so OnDestroy will not destroy it.
            var existing = FindExistingAttachedVisual(parent);
            if (existing != null)
            {
                m_visualInstance = existing;
                m_ownsVisualInstance = false;
                CacheVisualChildren();
                return true;
            }

            var prefab = ThermalBeltVisualSystem.BeltVisualPrefab;
            if (prefab == null)
            {
                if (!m_reportedMissingPrefab)
                {
                    m_reportedMissingPrefab = true;
                    CytanixPlugin.CytanixLogger.LogWarning(
                        $"[ThermalBelt] No encontre el prefab visual '{ThermalBeltVisualSystem.BeltVisualPrefabName}'.");
                }

                return false;
            }

            // The static flag is set only around this Instantiate and cleared right after it.
            ZNetView.m_forceDisableInit = true;
            m_visualInstance = Instantiate(prefab, parent, false);
            ZNetView.m_forceDisableInit = false;
            m_ownsVisualInstance = true;
            m_visualInstance.name = $"{ThermalBeltVisualSystem.BeltVisualPrefabName}_runtime";
            m_visualInstance.transform.localPosition = Vector3.zero;
            m_visualInstance.transform.localRotation = Quaternion.identity;
            m_visualInstance.transform.localScale = Vector3.one;
            // Leaves a copy that is purely visual, without physics, networking or pickup
            // behaviour.
            StripInteractiveComponents(m_visualInstance);
            CacheVisualChildren();
            return true;
        }

        private void EnsureParent()
        {
            if (m_visualInstance == null)
            {
                return;
            }

            var parent = GetVisualParent();
            // A reused belt stays on the bone the equipment system attached it to.
            if (!m_ownsVisualInstance || m_visualInstance.transform.parent == parent)
            {
                return;
            }

            m_visualInstance.transform.SetParent(parent, false);
            m_visualInstance.transform.localPosition = Vector3.zero;
            m_visualInstance.transform.localRotation = Quaternion.identity;
            m_visualInstance.transform.localScale = Vector3.one;
        }

        private Transform GetVisualParent()
        {
            if (m_player != null && m_player.m_visual != null)
            {
                return m_player.m_visual.transform;
            }

            // Without a visual child the belt hangs from this object's own transform.
            return transform;
        }

        private void CacheVisualChildren()
        {
            if (m_visualInstance == null)
            {
                return;
            }

            // Names are searched anywhere below the root; a missing child leaves its slot null and
            // ApplyVisualState skips it.
            m_beltBase = FindChild(m_visualInstance.transform, "belt_base")?.gameObject;
            m_detonators[0] = FindChild(m_visualInstance.transform, "ThermalDetonator1")?.gameObject;
            m_detonators[1] = FindChild(m_visualInstance.transform, "ThermalDetonator2")?.gameObject;
            m_detonators[2] = FindChild(m_visualInstance.transform, "ThermalDetonator3")?.gameObject;

            if (!m_reportedMissingChildren
                && (m_beltBase == null || m_detonators[0] == null || m_detonators[1] == null || m_detonators[2] == null))
            {
                m_reportedMissingChildren = true;
                CytanixPlugin.CytanixLogger.LogWarning(
                    "[ThermalBelt] Revisa STA_ThermalBeltVisual: necesito hijos llamados belt_base, ThermalDetonator1, ThermalDetonator2 y ThermalDetonator3.");
            }
        }

        private GameObject FindExistingAttachedVisual(Transform parent)
        {
            var belt = FindChild(parent, "belt_base");
            if (belt == null)
            {
                return null;
            }

            var root = belt;
            // Walks up from belt_base to the first transform that also holds a detonator, so the
            // belt visual is taken and not the bone or armature it is attached under.
            while (root.parent != null && root.parent != parent && FindChild(root, "ThermalDetonator1") == null)
            {
                root = root.parent;
            }

            // The root must hold all three detonators; otherwise nothing is borrowed and a new
            // instance is created from the prefab.
            return FindChild(root, "ThermalDetonator1") != null
                   && FindChild(root, "ThermalDetonator2") != null
                   && FindChild(root, "ThermalDetonator3") != null
                ? root.gameObject
                : null;
        }

        private static Transform FindChild(Transform root, string name)
        {
            // Depth-first search with the root included; the first match in child order wins.
            if (root.name == name)
            {
                return root;
            }

            foreach (Transform child in root)
            {
                var found = FindChild(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void StripInteractiveComponents(GameObject instance)
        {
            // Colliders are disabled so the copy cannot be hit, and rigidbodies made kinematic
            // without gravity so physics does not move it.
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (var rigidbody in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                rigidbody.isKinematic = true;
                rigidbody.useGravity = false;
            }

            foreach (var nview in instance.GetComponentsInChildren<ZNetView>(true))
            {
                // Removing ZNetView and ItemDrop keeps the copy from acting as a networked,
                // pickable item.
                Destroy(nview);
            }

            foreach (var itemDrop in instance.GetComponentsInChildren<ItemDrop>(true))
            {
                Destroy(itemDrop);
            }
        }
    }
}
