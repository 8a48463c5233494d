/*
 * Moves chosen child transforms of the ship between ground and flight anchor poses when the
 * sibling ShipFlight's flying state changes, and keeps the local player seated at the control
 * attach point while flying. Awake builds up to four PoseBinding objects by name search and caches
 * the pilot anchor and the collider root. Start forces the first pose; LateUpdate applies poses on
 * a change and then runs KeepPilotOnAnchor. ApplyPose fills the ShipControlls attach point from
 * the attach-point binding when that field is empty. Every state change also clears the flag that
 * lets RefreshPilotAttachment re-attach the pilot once.
 */
using System;
using UnityEngine;

namespace Cytanix
{
    /// <summary>
    /// Moves arbitrary child transforms when Vanguard enters or leaves flight mode.
    /// Put this on shipFlight, then assign child object names and _ground/_flight
    /// anchor transforms in each ship prefab.
    /// </summary>
    public class ShipFlightControlPoseSwap : MonoBehaviour
    {
        [Header("General")]
        public bool EnablePoseSwap = true;
        public bool WarnWhenMissingAnchors = true;

        [Header("Control GUI")]
        public bool MoveControlGui = true;
        public string ControlGuiObjectName = "ControlGui";
        public string ControlGuiGroundAnchorName = "ControlGui_ground";
        public string ControlGuiFlightAnchorName = "ControlGui_flight";

        [Header("Interaction")]
        public bool MoveInteractive = true;
        public string InteractiveObjectName = "interactive";
        public string InteractiveGroundAnchorName = "interactive_ground";
        public string InteractiveFlightAnchorName = "interactive_flight";

        [Header("Ship Controls")]
        public bool MoveShipControls = true;
        public string ShipControlsObjectName = "controls";
        public string ShipControlsGroundAnchorName = "controls_ground";
        public string ShipControlsFlightAnchorName = "controls_flight";

        [Header("Attach Point")]
        public bool MoveAttachPoint = true;
        public string AttachPointObjectName = "control_attach";
        public string AttachPointGroundAnchorName = "control_attach_ground";
        public string AttachPointFlightAnchorName = "control_attach_flight";

        [Header("Local Pilot")]
        public bool RefreshLocalPilotAttachment = true;
        /// <summary>
        /// When true, a local pilot who is not attached to the active anchor is snapped to its
        /// world pose every LateUpdate while flying.
        /// </summary>
        public bool KeepLocalPilotOnFlightAnchor = true;
        public string PilotFlightAnchorName = "pilot_flight";

        [Header("Pilot Collision")]
        public bool IgnoreFlightCollidersWhileAttached = true;
        /// <summary>
        /// This root is activated and handed to AttachStart by GetPilotAttachColliderRoot.
        /// </summary>
        public string PilotColliderRootName = "collider_flight";

        private ShipFlight m_flight;
        private Ship m_ship;
        /// <summary>
        /// Searched in children including inactive ones; it serves both as a fallback pose target
        /// and as the attach point source.
        /// </summary>
        private ShipControlls m_shipControls;

        private PoseBinding m_controlGuiBinding;
        private PoseBinding m_interactiveBinding;
        private PoseBinding m_shipControlsBinding;
        private PoseBinding m_attachPointBinding;

        /// <summary>
        /// Last fallback in GetActivePilotAnchor.
        /// </summary>
        private Transform m_pilotFlightAnchor;
        private GameObject m_pilotColliderRoot;

        private bool m_hasApplied;
        private bool m_lastFlying;
        /// <summary>
        /// Cleared on each flying change and set after a re-attach, so a pilot already on the
        /// anchor is re-attached once with the collider root passed in.
        /// </summary>
        private bool m_pilotAttachmentRefreshedForFlight;

        private void Awake()
        {
            m_flight = GetComponent<ShipFlight>();
            m_ship = GetComponent<Ship>();
            m_shipControls = GetComponentInChildren<ShipControlls>(true);

            m_controlGuiBinding = CreateBinding(MoveControlGui, ControlGuiObjectName, ControlGuiGroundAnchorName, ControlGuiFlightAnchorName);
            m_interactiveBinding = CreateBinding(MoveInteractive, InteractiveObjectName, InteractiveGroundAnchorName, InteractiveFlightAnchorName);
            // If no child is named like the controls object, the ShipControlls component's own
            // transform is moved instead.
            m_shipControlsBinding = CreateBinding(MoveShipControls, ShipControlsObjectName, ShipControlsGroundAnchorName, ShipControlsFlightAnchorName, m_shipControls != null ? m_shipControls.transform : null);
            m_attachPointBinding = CreateBinding(MoveAttachPoint, AttachPointObjectName, AttachPointGroundAnchorName, AttachPointFlightAnchorName);

            m_pilotFlightAnchor = FindChildRecursive(transform, PilotFlightAnchorName);

            Transform pilotColliderRoot = FindChildRecursive(transform, PilotColliderRootName);
            m_pilotColliderRoot = pilotColliderRoot != null ? pilotColliderRoot.gameObject : null;

            // A missing pilot anchor is only reported when keeping the pilot on it is enabled.
            if (WarnWhenMissingAnchors && KeepLocalPilotOnFlightAnchor && m_pilotFlightAnchor == null)
            {
                Debug.LogWarning("[ShipFlightControlPoseSwap] No encontre '" + PilotFlightAnchorName + "' en " + gameObject.name);
            }
        }

        private void Start()
        {
            ApplyPose(true);
        }

        private void LateUpdate()
        {
            ApplyPose(false);
            KeepPilotOnAnchor();
        }

        private void ApplyPose(bool force)
        {
            if (!EnablePoseSwap)
                return;

            bool flying = m_flight != null && m_flight.IsFlying();
            // Computed before m_lastFlying is updated; on the forced Start call it is true because
            // nothing has been applied yet.
            bool stateChanged = !m_hasApplied || flying != m_lastFlying;
            if (!force && m_hasApplied && flying == m_lastFlying)
                return;

            // Bindings are null when their option is off or their target was not found, so those
            // objects are left where they are.
            if (m_controlGuiBinding != null) m_controlGuiBinding.Apply(flying);
            if (m_interactiveBinding != null) m_interactiveBinding.Apply(flying);
            if (m_shipControlsBinding != null) m_shipControlsBinding.Apply(flying);
            if (m_attachPointBinding != null) m_attachPointBinding.Apply(flying);

            m_lastFlying = flying;
            m_hasApplied = true;

            if (stateChanged)
                m_pilotAttachmentRefreshedForFlight = false;

            // Runs on every application, including the forced first one.
            SyncShipControlAttachPoint();
        }

        private void KeepPilotOnAnchor()
        {
            if (!EnablePoseSwap)
                return;

            // Only while flying, and only on the client whose local player controls this ship.
            if (m_flight == null || !m_flight.IsFlying())
                return;

            Player player = Player.m_localPlayer;
            if (player == null || m_ship == null || player.GetControlledShip() != m_ship)
                return;

            // The attachment is refreshed before the anchor check, so a fresh AttachStart makes
            // the check below return early.
            RefreshPilotAttachment(player);

            if (!KeepLocalPilotOnFlightAnchor)
                return;

            Transform anchor = GetActivePilotAnchor();
            if (anchor == null)
                return;

            // An attached player follows the anchor through the attachment itself; otherwise the
            // world position and rotation are copied every frame.
            if (player.IsAttached() && player.GetAttachPoint() == anchor)
                return;

            player.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
        }

        /// <summary>
        /// Returns null when the option is off, the name is empty, or neither a named child nor the
        /// fallback exists; missing anchors still yield a binding.
        /// </summary>
        private PoseBinding CreateBinding(bool enabled, string objectName, string groundAnchorName, string flightAnchorName, Transform fallbackTarget = null)
        {
            if (!enabled || string.IsNullOrEmpty(objectName))
                return null;

            Transform target = FindChildRecursive(transform, objectName);
            if (target == null)
                target = fallbackTarget;

            if (target == null)
            {
                if (WarnWhenMissingAnchors)
                {
                    Debug.LogWarning("[ShipFlightControlPoseSwap] No encontre objeto '" + objectName + "' en " + gameObject.name);
                }

                return null;
            }

            Transform groundAnchor = FindChildRecursive(transform, groundAnchorName);
            Transform flightAnchor = FindChildRecursive(transform, flightAnchorName);

            if (WarnWhenMissingAnchors && groundAnchor == null && !string.IsNullOrEmpty(groundAnchorName))
            {
                Debug.LogWarning("[ShipFlightControlPoseSwap] No encontre '" + groundAnchorName + "' en " + gameObject.name + "; usare la pose original para tierra");
            }

            if (WarnWhenMissingAnchors && flightAnchor == null && !string.IsNullOrEmpty(flightAnchorName))
            {
                Debug.LogWarning("[ShipFlightControlPoseSwap] No encontre '" + flightAnchorName + "' en " + gameObject.name);
            }

            return new PoseBinding(target, groundAnchor, flightAnchor);
        }

        private void SyncShipControlAttachPoint()
        {
            // Only an empty attach point is filled, so one assigned on the ShipControlls component
            // is kept.
            if (m_shipControls == null || m_shipControls.m_attachPoint != null || m_attachPointBinding == null)
                return;

            m_shipControls.m_attachPoint = m_attachPointBinding.Target;
        }

        /// <summary>
        /// Priority: the ShipControlls attach point, then the attach-point binding's target, then
        /// the pilot flight anchor.
        /// </summary>
        private Transform GetActivePilotAnchor()
        {
            if (m_shipControls != null && m_shipControls.m_attachPoint != null)
            {
                return m_shipControls.m_attachPoint;
            }

            if (m_attachPointBinding != null && m_attachPointBinding.Target != null)
            {
                return m_attachPointBinding.Target;
            }

            return m_pilotFlightAnchor;
        }

        /// <summary>
        /// Re-attaches the local player to the ShipControlls attach point, reusing that component's
        /// animation and detach offset.
        /// </summary>
        private void RefreshPilotAttachment(Player player)
        {
            if (!RefreshLocalPilotAttachment || player == null || m_shipControls == null)
                return;

            Transform attachPoint = m_shipControls.m_attachPoint;
            if (attachPoint == null)
                return;

            GameObject attachCollider = GetPilotAttachColliderRoot();
            bool alreadyAttachedToAnchor = player.IsAttached() && player.GetAttachPoint() == attachPoint;
            // Example: pilot already on the attach point with no collider root returns early; with
            // a root and the flag cleared, the attach is restarted once.
            bool needsRefreshForFlightAnchor = attachCollider != null && !m_pilotAttachmentRefreshedForFlight;

            if (alreadyAttachedToAnchor && !needsRefreshForFlightAnchor)
                return;

            // An existing attachment is stopped before starting the new one.
            if (player.IsAttached())
            {
                player.AttachStop();
            }

            player.AttachStart(
                attachPoint,
                attachCollider,
                false,
                false,
                true,
                m_shipControls.m_attachAnimation,
                m_shipControls.m_detachOffset,
                null
            );

            m_pilotAttachmentRefreshedForFlight = true;
        }

        /// <summary>
        /// Returns null when the option is off or no root was found; otherwise the root is
        /// activated first if it is inactive.
        /// </summary>
        private GameObject GetPilotAttachColliderRoot()
        {
            if (!IgnoreFlightCollidersWhileAttached || m_pilotColliderRoot == null)
                return null;

            if (!m_pilotColliderRoot.activeSelf)
            {
                m_pilotColliderRoot.SetActive(true);
            }

            return m_pilotColliderRoot;
        }

        /// <summary>
        /// Same depth-first, case-insensitive search as in the other ship components.
        /// </summary>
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

        /// <summary>
        /// Pairs one target with optional ground and flight anchors and remembers the target's
        /// starting local pose.
        /// </summary>
        private class PoseBinding
        {
            private readonly Transform m_target;
            private readonly Transform m_groundAnchor;
            private readonly Transform m_flightAnchor;
            /// <summary>
            /// The local pose is captured at Awake time; the ground fallback restores it relative
            /// to the target's parent, so it holds wherever the ship has moved since.
            /// </summary>
            private readonly Vector3 m_originalPosition;
            private readonly Quaternion m_originalRotation;

            public PoseBinding(Transform target, Transform groundAnchor, Transform flightAnchor)
            {
                m_target = target;
                m_groundAnchor = groundAnchor;
                m_flightAnchor = flightAnchor;
                m_originalPosition = target.localPosition;
                m_originalRotation = target.localRotation;
            }

            public Transform Target => m_target;

            /// <summary>
            /// Copies the chosen anchor's world pose; flying with no flight anchor leaves the
            /// target where it is, while ground with no ground anchor restores the saved local
            /// pose.
            /// </summary>
            public void Apply(bool flying)
            {
                if (m_target == null)
                    return;

                Transform anchor = flying ? m_flightAnchor : m_groundAnchor;
                if (anchor != null)
                {
                    m_target.SetPositionAndRotation(anchor.position, anchor.rotation);
                }
                else if (!flying)
                {
                    m_target.localPosition = m_originalPosition;
                    m_target.localRotation = m_originalRotation;
                }
            }
        }
    }
}
