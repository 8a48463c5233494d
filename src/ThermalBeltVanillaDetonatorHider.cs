/*
 * Hides the vanilla detonator objects a player carries in the left and right back-item slots while
 * the custom belt is shown, and turns them back on otherwise. Refresh decides once per call
 * whether hiding applies, from the equipped utility hash or the belt-visible flag that
 * ThermalBeltVisualController writes to the ZDO. It then updates both slots and re-checks every
 * object it hid earlier. Hidden objects stay in a list so they can be re-enabled even after their
 * slot has moved on to another item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Some existing belt visuals parent STA_ThermalDetonator in a back hand socket.
    /// This component hides only those instances while the custom thermal belt visual
    /// is equipped / stored. When the custom visual disappears, the vanilla one returns.
    /// </summary>
    internal sealed class ThermalBeltVanillaDetonatorHider : MonoBehaviour
    {
        /// <summary>
        /// Objects this component has deactivated, kept so they can be turned back on later.
        /// </summary>
        private readonly List<GameObject> m_hiddenInstances = new List<GameObject>();

        internal void Refresh(VisEquipment vis)
        {
            // Null or non-player equipment gets back everything that was hidden.
            if (vis == null || !vis.m_isPlayer)
            {
                RestoreHiddenInstances();
                return;
            }

            var shouldHide = ShouldHideStoredDetonator(vis);

            RefreshStoredInstance(vis.m_leftBackItemInstance, vis.m_currentLeftBackItemHash, shouldHide);
            RefreshStoredInstance(vis.m_rightBackItemInstance, vis.m_currentRightBackItemHash, shouldHide);
            RestoreNoLongerTracked(vis);
        }

        private void RefreshStoredInstance(GameObject instance, int itemHash, bool shouldHide)
        {
            // Only back items whose hash is the detonator prefab's are touched.
            if (instance == null || itemHash != ThermalBeltVisualSystem.BombPrefabHash)
            {
                return;
            }

            if (shouldHide)
            {
                if (instance.activeSelf)
                {
                    instance.SetActive(false);
                }

                if (!m_hiddenInstances.Contains(instance))
                {
                    m_hiddenInstances.Add(instance);
                }
            }
            else
            {
                RestoreInstance(instance);
            }
        }

        private void RestoreNoLongerTracked(VisEquipment vis)
        {
            // Runs backwards because RestoreInstance and RemoveAt shrink the list inside the loop.
            for (var i = m_hiddenInstances.Count - 1; i >= 0; i--)
            {
                var instance = m_hiddenInstances[i];
                // Unity-null entries are destroyed objects; they are dropped without being
                // restored.
                if (instance == null)
                {
                    m_hiddenInstances.RemoveAt(i);
                    continue;
                }

                var stillTracked =
                    (instance == vis.m_leftBackItemInstance && vis.m_currentLeftBackItemHash == ThermalBeltVisualSystem.BombPrefabHash) ||
                    (instance == vis.m_rightBackItemInstance && vis.m_currentRightBackItemHash == ThermalBeltVisualSystem.BombPrefabHash);

                // An object that left its slot, or for which hiding no longer applies, is turned
                // back on.
                if (!stillTracked || !ShouldHideStoredDetonator(vis))
                {
                    RestoreInstance(instance);
                }
            }
        }

        private void RestoreHiddenInstances()
        {
            for (var i = m_hiddenInstances.Count - 1; i >= 0; i--)
            {
                RestoreInstance(m_hiddenInstances[i]);
            }
        }

        private void RestoreInstance(GameObject instance)
        {
            if (instance != null && !instance.activeSelf)
            {
                instance.SetActive(true);
            }

            // Removal also runs for destroyed objects, so stale entries drop out of the list.
            m_hiddenInstances.Remove(instance);
        }

        private static bool ShouldHideStoredDetonator(VisEquipment vis)
        {
            // A belt in the utility slot decides at once; otherwise the replicated ZDO flag
            // decides, which also covers players this client does not own.
            if (vis.m_currentUtilityItemHash == ThermalBeltVisualSystem.BeltVisualPrefabHash)
            {
                return true;
            }

            // m_nViewOverride is used when set, m_nview otherwise.
            var nview = vis.m_nViewOverride != null ? vis.m_nViewOverride : vis.m_nview;
            var zdo = nview != null ? nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(ThermalBeltVisualSystem.BeltVisibleHash, 0) == 1;
        }
    }
}
