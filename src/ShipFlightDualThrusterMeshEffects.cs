/*
 * Shows one of two thruster mesh groups, idle or boost, while the ship flies and hides both
 * otherwise, scrolling the visible group's main texture offset over time. Awake finds both roots
 * by name, records each renderer with its material instances, and hides everything. Update picks
 * the group each frame from a boost value: the larger of ShipFlight's boost reading and a
 * speed-based fraction, tested against BoostThreshold. OnDestroy destroys the material instances
 * gathered in Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Controls two mesh thruster groups for Vanguard ships:
    ///
    /// vfx_razor_fire_idle
    /// vfx_razor_fire_boost
    ///
    /// Put this script on the ships object "shipFlight".
    /// </summary>
    public class ShipFlightDualThrusterMeshEffects : MonoBehaviour
    {
        [Header("Roots")]
        public string IdleThrusterRootName = "vfx_razor_fire_idle";
        public string BoostThrusterRootName = "vfx_razor_fire_boost";

        [Header("General")]
        public bool EnableEffects = true;
        /// <summary>
        /// When false, only the client whose local player controls this ship shows the effects.
        /// </summary>
        public bool PlayForEveryone = true;

        [Header("Boost Detection")]
        public float BoostThreshold = 0.05f;
        /// <summary>
        /// Margin above ForwardSpeed at which the speed-based boost fraction starts rising from
        /// zero.
        /// </summary>
        public float BoostSpeedExtra = 3f;

        [Header("UV Scroll")]
        public bool ScrollTexture = true;

        /// <summary>
        /// Added to the texture offset per second while the matching group is visible.
        /// </summary>
        public Vector2 IdleScrollSpeed = new Vector2(0f, -1f);
        public Vector2 BoostScrollSpeed = new Vector2(0f, -3f);

        private readonly List<RendererData> m_idleRenderers = new List<RendererData>();
        private readonly List<RendererData> m_boostRenderers = new List<RendererData>();

        private Ship m_ship;
        private ShipFlight m_flight;
        private Rigidbody m_body;

        private GameObject m_idleRoot;
        private GameObject m_boostRoot;

        /// <summary>
        /// Each offset advances only while its group is visible, so switching groups resumes that
        /// group's scroll where it stopped.
        /// </summary>
        private Vector2 m_idleUvOffset;
        private Vector2 m_boostUvOffset;

        private class RendererData
        {
            public Renderer Renderer;
            public Material[] Materials;
        }

        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_flight = GetComponent<ShipFlight>();

            if (m_ship != null)
            {
                m_body = m_ship.m_body;
            }

            CacheRoot(IdleThrusterRootName, out m_idleRoot, m_idleRenderers);
            CacheRoot(BoostThrusterRootName, out m_boostRoot, m_boostRenderers);

            HideAll();
        }

        /// <summary>
        /// Checks run in order: effects enabled and ShipFlight present, then local control when
        /// PlayForEveryone is off, then flying; any failure hides both groups.
        /// </summary>
        private void Update()
        {
            if (!EnableEffects || m_flight == null)
            {
                HideAll();
                return;
            }

            if (!PlayForEveryone && !IsLocalPlayerControllingThisShip())
            {
                HideAll();
                return;
            }

            if (!m_flight.IsFlying())
            {
                HideAll();
                return;
            }

            float boost01 = GetBoost01ForEffects();
            // Example: a boost value of 0.05 stays idle with the default threshold, while 0.06
            // switches to the boost group.
            bool boosting = boost01 > BoostThreshold;

            if (boosting)
            {
                SetGroupVisible(m_idleRoot, m_idleRenderers, false);
                SetGroupVisible(m_boostRoot, m_boostRenderers, true);

                UpdateUV(m_boostRenderers, ref m_boostUvOffset, BoostScrollSpeed);
            }
            else
            {
                SetGroupVisible(m_idleRoot, m_idleRenderers, true);
                SetGroupVisible(m_boostRoot, m_boostRenderers, false);

                UpdateUV(m_idleRenderers, ref m_idleUvOffset, IdleScrollSpeed);
            }
        }

        private void OnDestroy()
        {
            // The per-renderer material copies made in CacheRoot belong to this ship alone.
            foreach (List<RendererData> group in new[] { m_idleRenderers, m_boostRenderers })
            {
                foreach (RendererData data in group)
                {
                    if (data?.Materials == null)
                        continue;

                    foreach (Material material in data.Materials)
                    {
                        if (material != null)
                            Destroy(material);
                    }
                }
            }
        }

        private void CacheRoot(string rootName, out GameObject root, List<RendererData> targetList)
        {
            root = null;

            Transform rootTransform = FindChildRecursive(transform, rootName);

            // The warning is always logged here; the root stays null and the list stays empty, so
            // that group's show and hide calls do nothing.
            if (rootTransform == null)
            {
                Debug.LogWarning(
                    "[ShipFlightDualThrusterMeshEffects] No encontré '" + rootName +
                    "' en " + gameObject.name
                );

                return;
            }

            root = rootTransform.gameObject;

            // Inactive children are included because the groups are hidden and shown by
            // deactivating their roots.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                RendererData data = new RendererData();
                data.Renderer = renderer;
                // Reading materials gives this renderer its own material instances; caching them
                // lets UpdateUV edit the same instances every frame.
                data.Materials = renderer.materials;

                targetList.Add(data);
            }
        }

        private void UpdateUV(List<RendererData> group, ref Vector2 uvOffset, Vector2 scrollSpeed)
        {
            if (!ScrollTexture)
                return;

            // Example: BoostScrollSpeed (0, -3) over a 0.5 s frame adds (0, -1.5) to the boost
            // offset.
            uvOffset += scrollSpeed * Time.deltaTime;

            foreach (RendererData data in group)
            {
                if (data == null || data.Materials == null)
                    continue;

                foreach (Material material in data.Materials)
                {
                    if (material == null)
                        continue;

                    // Materials without a _MainTex property are skipped.
                    if (material.HasProperty("_MainTex"))
                    {
                        material.SetTextureOffset("_MainTex", uvOffset);
                    }
                }
            }
        }

        /// <summary>
        /// Sets both the root's active state and each renderer's enabled flag to the same value.
        /// </summary>
        private void SetGroupVisible(GameObject root, List<RendererData> group, bool visible)
        {
            if (root != null && root.activeSelf != visible)
            {
                root.SetActive(visible);
            }

            foreach (RendererData data in group)
            {
                if (data?.Renderer != null)
                {
                    data.Renderer.enabled = visible;
                }
            }
        }

        private void HideAll()
        {
            SetGroupVisible(m_idleRoot, m_idleRenderers, false);
            SetGroupVisible(m_boostRoot, m_boostRenderers, false);
        }

        /// <summary>
        /// Example: ForwardSpeed 10, BoostSpeedExtra 3 and ForwardBoostSpeed 25 give
        /// InverseLerp(13, 25, 19) = 0.5 at speed 19, then the larger of that and GetBoost01 is
        /// taken.
        /// </summary>
        private float GetBoost01ForEffects()
        {
            float boost = 0f;

            if (m_flight != null)
            {
                boost = Mathf.Max(boost, m_flight.GetBoost01());
            }

            // The speed test only runs when boost speed is above cruise speed plus BoostSpeedExtra,
            // because otherwise the InverseLerp range would be inverted or empty.
            if (
                m_body != null &&
                m_flight != null &&
                m_flight.ForwardBoostSpeed > m_flight.ForwardSpeed + BoostSpeedExtra
            )
            {
                // Uses the magnitude of the whole velocity, so sideways and vertical motion also
                // count.
                float realSpeed = m_body.linearVelocity.magnitude;

                float speedBoost = Mathf.InverseLerp(
                    m_flight.ForwardSpeed + BoostSpeedExtra,
                    m_flight.ForwardBoostSpeed,
                    realSpeed
                );

                boost = Mathf.Max(boost, speedBoost);
            }

            return Mathf.Clamp01(boost);
        }

        private bool IsLocalPlayerControllingThisShip()
        {
            Player player = Player.m_localPlayer;

            if (player == null || m_ship == null)
                return false;

            return player.GetControlledShip() == m_ship;
        }

        private Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
                return null;

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
                return parent;

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);

                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
