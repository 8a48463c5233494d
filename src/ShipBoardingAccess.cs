/*
 * Lets players board and leave a ship by teleporting. On Awake and again on Start it builds or
 * reuses named child objects under the ship: an interaction box carrying a ShipBoardingProxy,
 * optional proxies on existing solid colliders, an optional onboard trigger box, and entry and
 * exit point transforms, all placed from the inspector fields. Proxies call back into
 * CanUseBoardingProxy and TryBoardPlayer, and TryExitPlayer does the reverse through the exit
 * point. Each frame Update keeps three flags about the local player (controlling, inside, exited
 * to the exterior). These flags decide whether the exit key works and whether the Use key asks for
 * flight control again, after a short block following release or boarding.
 */
using System;
using UnityEngine;

namespace Cytanix
{
    public class ShipBoardingAccess : MonoBehaviour
    {
        public bool EnableBoardingAccess = true;
        public string TargetControlsName = "controls";
        public string InteractionZoneName = "boarding_interact_zone";
        public string OnboardVolumeName = "boarding_onboard_volume";
        public string EntryPointName = "boarding_entry_point";
        public string ExitPointName = "boarding_exit_point";
        public string InteractionLayerName = "piece_nonsolid";
        public string OnboardVolumeLayerName = "vehicle";
        public bool UseInteractionZone = true;
        /// <summary>
        /// Split on ';', ',' or '|'. Each name is searched case-insensitively anywhere under the
        /// ship, and only its first match is used.
        /// </summary>
        public string BoardingColliderRootNames = "collider_ground;collider_flight";
        /// <summary>
        /// Copied into each proxy as its use range, measured from the closest point on the proxy's
        /// collider.
        /// </summary>
        public float BoardingColliderUseDistance = 4.5f;
        public bool SuppressBoardingPromptInsideVolume = true;
        public bool UseColliderBoardingProxies;
        public bool UsePhysicalOnboardVolume;
        public Vector3 InteractionZoneCenter = new Vector3(0f, 4f, 0f);
        public Vector3 InteractionZoneSize = new Vector3(14f, 8f, 18f);
        public Vector3 OnboardVolumeCenter = new Vector3(0f, 4f, 0f);
        public Vector3 OnboardVolumeSize = new Vector3(15f, 9f, 19f);
        /// <summary>
        /// Box in ship-local space that hides the boarding prompt. Its default centre equals the
        /// entry point's default position, so a player who has just been placed at the entry point
        /// is inside it.
        /// </summary>
        public Vector3 BoardingPromptSuppressionCenter = new Vector3(0f, 6f, -2.5f);
        public Vector3 BoardingPromptSuppressionSize = new Vector3(5f, 3f, 5f);
        public Vector3 EntryPointLocalPosition = new Vector3(0f, 6f, -2.5f);
        public Vector3 EntryPointLocalEuler = new Vector3(0f, 0f, 0f);
        public Vector3 ExitPointLocalPosition = new Vector3(-4.5f, 1.25f, -5.5f);
        public Vector3 ExitPointLocalEuler = new Vector3(0f, 180f, 0f);
        public string HoverName = "STA SLAVE";
        public string EnterText = "Entrar a la nave";
        public string ExitText = "Salir de la nave";
        public KeyCode ExitShipKey = KeyCode.G;
        public bool EnableExitShipKey = true;
        public bool ShowExitHintOnControlRelease = true;
        public bool RetakeFlightControlWithUseKey = true;
        /// <summary>
        /// Seconds, compared with Time.time.
        /// </summary>
        public float RetakeControlDelayAfterRelease = 0.35f;
        public float RetakeControlRange = 18f;
        public bool RememberLocalPlayerForExit = true;
        /// <summary>
        /// Distance in metres used by IsNearShipForExit. A value of zero or less turns that check
        /// off.
        /// </summary>
        public float ExitShipFallbackRange = 28f;
        public float RetakeControlDelayAfterBoard = 0.75f;

        /// <summary>
        /// Cached by Awake. GetShip fetches it again whenever it is null.
        /// </summary>
        private Ship m_ship;
        /// <summary>
        /// True while the local player controlled this ship on the previous Update. This lets the
        /// first frame after release be detected.
        /// </summary>
        private bool m_wasLocalPlayerControlling;
        /// <summary>
        /// Set by controlling, boarding, requesting control or standing inside the ship boxes.
        /// Cleared by exiting or by moving out of the fallback range.
        /// </summary>
        private bool m_localPlayerWasInsideShip;
        /// <summary>
        /// Set by TryExitPlayer. It blocks the exit key until the player is using the ship again or
        /// has left the fallback range.
        /// </summary>
        private bool m_localPlayerExitedToExterior;
        /// <summary>
        /// Time.time before which the Use key cannot ask for control again.
        /// </summary>
        private float m_retakeControlBlockedUntil;

        /// <summary>
        /// Start calls EnsureBoardingAccess a second time. Each helper finds existing children by
        /// name and reapplies values, so the repeat updates objects rather than duplicating them.
        /// </summary>
        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            EnsureBoardingAccess();
        }

        /// <summary>
        /// The order of the steps matters: first the control state, then refreshing the remembered
        /// flags, then the release hint, then retaking control, and last the exit key.
        /// </summary>
        private void Update()
        {
            if (!EnableBoardingAccess || !EnableExitShipKey || ExitShipKey == KeyCode.None)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            Ship ship = GetShip();
            if (player == null || ship == null)
            {
                // Clearing this here stops a stale value from showing the exit hint once a player
                // and ship exist again.
                m_wasLocalPlayerControlling = false;
                return;
            }

            bool isControllingThisShip = player.GetControlledShip() == ship;
            // While controlling, the method marks the player inside and returns before any key
            // handling.
            if (isControllingThisShip)
            {
                m_wasLocalPlayerControlling = true;
                m_localPlayerWasInsideShip = true;
                m_localPlayerExitedToExterior = false;
                return;
            }

            RefreshRememberedExitState(player);

            // Runs only on the first frame after control ends. Example: released at Time.time 10.0
            // with the 0.35 default, Use cannot retake control before 10.35.
            if (m_wasLocalPlayerControlling)
            {
                if (ShowExitHintOnControlRelease) player.Message(MessageHud.MessageType.Center, GetExitHintText());
                m_retakeControlBlockedUntil = Time.time + RetakeControlDelayAfterRelease;
            }

            m_wasLocalPlayerControlling = false;

            // Retaking control is checked before the exit key and returns, so a single frame never
            // does both.
            if (RetakeFlightControlWithUseKey && Time.time >= m_retakeControlBlockedUntil && IsUsePressed() && CanRetakeFlightControl(player))
            {
                TryRequestControl(player);
                return;
            }

            if (!CanUseExitKey(player))
            {
                return;
            }

            if (Input.GetKeyDown(ExitShipKey))
            {
                TryExitPlayer(player);
            }
        }

        private void Start()
        {
            EnsureBoardingAccess();
        }

        /// <summary>
        /// All helpers look children up by name. Disabled features have their objects deactivated
        /// rather than destroyed.
        /// </summary>
        private void EnsureBoardingAccess()
        {
            if (!EnableBoardingAccess)
            {
                return;
            }

            if (UseInteractionZone)
            {
                // Layer resolution tries the configured name, then "piece_nonsolid", and falls
                // back to layer 0. The zone is a non-trigger collider.
                BoxCollider zone = EnsureBoxCollider(InteractionZoneName, InteractionZoneCenter, InteractionZoneSize, false, ResolveLayer(InteractionLayerName, "piece_nonsolid"));
                ShipBoardingProxy proxy = zone.GetComponent<ShipBoardingProxy>();
                if (proxy == null)
                {
                    proxy = zone.gameObject.AddComponent<ShipBoardingProxy>();
                }

                ConfigureProxy(proxy);
            }
            else
            {
                DisableExistingInteractionZone();
            }

            if (UseColliderBoardingProxies)
            {
                EnsureColliderBoardingProxies();
            }

            if (UsePhysicalOnboardVolume)
            {
                // The onboard volume is a trigger, and its layer falls back to the ship's own
                // layer when neither name resolves.
                EnsureBoxCollider(OnboardVolumeName, OnboardVolumeCenter, OnboardVolumeSize, true, ResolveLayer(OnboardVolumeLayerName, "vehicle", gameObject.layer));
            }
            else
            {
                DisableExistingOnboardVolume();
            }

            EnsureExitPoint();
            EnsureEntryPoint();
        }

        /// <summary>
        /// The BoardingAccess back-reference makes each proxy defer its prompt and boarding to this
        /// component instead of requesting control directly.
        /// </summary>
        private void ConfigureProxy(ShipBoardingProxy proxy)
        {
            if (proxy == null)
            {
                return;
            }

            proxy.TargetControlsName = TargetControlsName;
            proxy.HoverName = HoverName;
            proxy.EnterText = EnterText;
            proxy.BoardingAccess = this;
            proxy.MaxUseDistanceFromZone = BoardingColliderUseDistance;
        }

        /// <summary>
        /// Only deactivates the object, which stays a direct child of the ship.
        /// </summary>
        private void DisableExistingInteractionZone()
        {
            Transform zone = transform.Find(InteractionZoneName);
            if (zone != null)
            {
                zone.gameObject.SetActive(false);
            }
        }

        private void DisableExistingOnboardVolume()
        {
            Transform volume = transform.Find(OnboardVolumeName);
            if (volume == null)
            {
                return;
            }

            // The true argument includes inactive children, so every collider is disabled before
            // the object itself is deactivated.
            Collider[] colliders = volume.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = false;
                }
            }

            volume.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds or reuses a proxy on every solid collider under each named root. Trigger colliders
        /// are skipped, and names that match nothing are ignored.
        /// </summary>
        private void EnsureColliderBoardingProxies()
        {
            string[] targetNames = SplitNames(BoardingColliderRootNames);
            for (int i = 0; i < targetNames.Length; i++)
            {
                Transform target = FindChildRecursive(transform, targetNames[i]);
                if (target == null)
                {
                    continue;
                }

                Collider[] colliders = target.GetComponentsInChildren<Collider>(true);
                for (int j = 0; j < colliders.Length; j++)
                {
                    Collider collider = colliders[j];
                    if (collider == null || collider.isTrigger)
                    {
                        continue;
                    }

                    ShipBoardingProxy proxy = collider.GetComponent<ShipBoardingProxy>();
                    if (proxy == null)
                    {
                        proxy = collider.gameObject.AddComponent<ShipBoardingProxy>();
                    }

                    ConfigureProxy(proxy);
                }
            }
        }

        /// <summary>
        /// A player who controls this ship is released and may exit without the CanUseExitKey
        /// check. Anyone else must pass that check.
        /// </summary>
        public bool TryExitPlayer(Player player)
        {
            if (player == null)
            {
                return false;
            }

            Ship ship = GetShip();
            if (ship == null)
            {
                return false;
            }

            if (player.GetControlledShip() == ship)
            {
                player.StopDoodadControl();
            }
            else if (!CanUseExitKey(player))
            {
                return false;
            }

            // EnsureExitPoint also reapplies the configured local pose, so changes to the
            // inspector values take effect on the next exit.
            Transform exitPoint = EnsureExitPoint();
            if (exitPoint == null)
            {
                return false;
            }

            // The attachment is ended before the teleport so the player is not left attached to
            // the ship.
            if (player.IsAttached())
            {
                player.AttachStop();
            }

            player.ResetAttachCameraPoint();
            // When TeleportTo returns false, the transform is moved directly instead.
            if (!player.TeleportTo(exitPoint.position, exitPoint.rotation, false))
            {
                player.transform.SetPositionAndRotation(exitPoint.position, exitPoint.rotation);
            }

            // Removing the player from the ship's lists and setting the exited flag keeps the exit
            // key blocked right after leaving.
            ForgetPlayerKnownToShip(player);

            if (player == Player.m_localPlayer)
            {
                m_localPlayerWasInsideShip = false;
                m_wasLocalPlayerControlling = false;
                m_localPlayerExitedToExterior = true;
            }

            return true;
        }

        /// <summary>
        /// Encumbered players are refused. A player already controlling this ship is released
        /// first, then placed at the entry point and registered with the ship.
        /// </summary>
        public bool TryBoardPlayer(Player player)
        {
            if (player == null || player.IsEncumbered())
            {
                return false;
            }

            Ship ship = GetShip();
            if (ship == null)
            {
                return false;
            }

            if (player.GetControlledShip() == ship)
            {
                player.StopDoodadControl();
            }

            Transform entryPoint = EnsureEntryPoint();
            if (entryPoint == null)
            {
                return false;
            }

            if (player.IsAttached())
            {
                player.AttachStop();
            }

            player.ResetAttachCameraPoint();
            if (!player.TeleportTo(entryPoint.position, entryPoint.rotation, false))
            {
                player.transform.SetPositionAndRotation(entryPoint.position, entryPoint.rotation);
            }

            EnsurePlayerKnownToShip(player);

            if (player == Player.m_localPlayer)
            {
                m_localPlayerWasInsideShip = true;
                m_localPlayerExitedToExterior = false;
                // Blocks Use from retaking control for RetakeControlDelayAfterBoard seconds, 0.75
                // by default, after boarding.
                m_retakeControlBlockedUntil = Time.time + RetakeControlDelayAfterBoard;
            }

            return true;
        }

        /// <summary>
        /// The prompt is hidden inside the suppression box and for any player already known to be
        /// aboard.
        /// </summary>
        public bool CanUseBoardingProxy(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (SuppressBoardingPromptInsideVolume && IsInsideLocalBox(player.transform.position, BoardingPromptSuppressionCenter, BoardingPromptSuppressionSize))
            {
                return false;
            }

            return !IsPlayerKnownInsideForBoardingPrompt(player);
        }

        /// <summary>
        /// A player counts as known inside when controlling this ship, when attached to something
        /// under this ship, or when they are the local player, remembered inside and still within
        /// the fallback range.
        /// </summary>
        private bool IsPlayerKnownInsideForBoardingPrompt(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null)
            {
                return false;
            }

            if (player.GetControlledShip() == ship)
            {
                return true;
            }

            Transform attachPoint = player.GetAttachPoint();
            if (attachPoint != null && attachPoint.GetComponentInParent<Ship>() == ship)
            {
                return true;
            }

            return player == Player.m_localPlayer && m_localPlayerWasInsideShip && IsNearShipForExit(player);
        }

        /// <summary>
        /// Called each frame the local player is not controlling. With RememberLocalPlayerForExit
        /// off, the inside flag is cleared every such frame, so CanUseExitKey then lets the local
        /// player exit only while attached to the ship.
        /// </summary>
        private void RefreshRememberedExitState(Player player)
        {
            if (!RememberLocalPlayerForExit || player == null)
            {
                m_localPlayerWasInsideShip = false;
                return;
            }

            // After an exit, attaching to the ship again restores the inside state. Otherwise the
            // exited flag holds until the player goes beyond the fallback range, and normal
            // tracking resumes on the next frame.
            if (player == Player.m_localPlayer && m_localPlayerExitedToExterior)
            {
                if (IsPlayerActivelyUsingShip(player))
                {
                    m_localPlayerExitedToExterior = false;
                    m_localPlayerWasInsideShip = true;
                }
                else
                {
                    if (!IsNearShipForExit(player))
                    {
                        m_localPlayerExitedToExterior = false;
                    }

                    m_localPlayerWasInsideShip = false;
                }

                return;
            }

            if (IsPlayerOnOrInShip(player))
            {
                m_localPlayerWasInsideShip = true;
            }
            else if (m_localPlayerWasInsideShip && !IsNearShipForExit(player))
            {
                m_localPlayerWasInsideShip = false;
            }
        }

        /// <summary>
        /// The checks run in order. A recent exit blocks the key unless the player is using the
        /// ship, using the ship allows it, a local player not remembered inside is refused,
        /// standing in the ship or its boxes allows it, and being remembered inside within range is
        /// the last case.
        /// </summary>
        private bool CanUseExitKey(Player player)
        {
            if (player == Player.m_localPlayer && m_localPlayerExitedToExterior && !IsPlayerActivelyUsingShip(player))
            {
                return false;
            }

            if (IsPlayerActivelyUsingShip(player))
            {
                return true;
            }

            if (player == Player.m_localPlayer && !m_localPlayerWasInsideShip)
            {
                return false;
            }

            if (IsPlayerOnOrInShip(player))
            {
                return true;
            }

            return RememberLocalPlayerForExit && m_localPlayerWasInsideShip && IsNearShipForExit(player);
        }

        /// <summary>
        /// Any one of three reference points within range is enough: the exit point, then the
        /// controls attach point, then the ship origin. Example with 28: a player 30 m from the
        /// exit point but 20 m from the attach point counts as near.
        /// </summary>
        private bool IsNearShipForExit(Player player)
        {
            if (player == null || ExitShipFallbackRange <= 0f)
            {
                return false;
            }

            Vector3 playerPosition = player.transform.position;
            Transform exitPoint = transform.Find(ExitPointName);
            if (exitPoint != null && Vector3.Distance(playerPosition, exitPoint.position) <= ExitShipFallbackRange)
            {
                return true;
            }

            ShipControlls controls = GetControls();
            if (controls != null && controls.m_attachPoint != null && Vector3.Distance(playerPosition, controls.m_attachPoint.position) <= ExitShipFallbackRange)
            {
                return true;
            }

            Ship ship = GetShip();
            return ship != null && Vector3.Distance(playerPosition, ship.transform.position) <= ExitShipFallbackRange;
        }

        private bool IsPlayerActivelyUsingShip(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null)
            {
                return false;
            }

            if (player.GetControlledShip() == ship)
            {
                return true;
            }

            Transform attachPoint = player.GetAttachPoint();
            return attachPoint != null && attachPoint.GetComponentInParent<Ship>() == ship;
        }

        /// <summary>
        /// The boxes are tested with the field values in ship space, so they count even when their
        /// colliders are disabled or were never created.
        /// </summary>
        public bool IsPlayerOnOrInShip(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null)
            {
                return false;
            }

            bool onVehicle = player.GetStandingOnShip() == ship || ship.IsPlayerInBoat(player) || ship.IsPlayerInBoat(player.GetPlayerID());
            bool insideVolume = IsInsideLocalBox(player.transform.position, OnboardVolumeCenter, OnboardVolumeSize);
            bool insideInteractZone = IsInsideLocalBox(player.transform.position, InteractionZoneCenter, InteractionZoneSize);
            return onVehicle || insideVolume || insideInteractZone;
        }

        /// <summary>
        /// Adds the player without duplicates. The ship joins the static current-ships list only
        /// for the local player.
        /// </summary>
        public void EnsurePlayerKnownToShip(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null || ship.m_players == null)
            {
                return;
            }

            if (!ship.m_players.Contains(player))
            {
                ship.m_players.Add(player);
            }

            if (player == Player.m_localPlayer && Ship.s_currentShips != null && !Ship.s_currentShips.Contains(ship))
            {
                Ship.s_currentShips.Add(ship);
            }
        }

        private void ForgetPlayerKnownToShip(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null)
            {
                return;
            }

            if (ship.m_players != null)
            {
                ship.m_players.Remove(player);
            }

            if (player == Player.m_localPlayer && Ship.s_currentShips != null && Ship.s_currentShips.Contains(ship))
            {
                Ship.s_currentShips.Remove(ship);
            }
        }

        /// <summary>
        /// Returning true means the RequestControl RPC was sent through the controls' network view,
        /// not that control was granted. The local player is marked inside beforehand.
        /// </summary>
        public bool TryRequestControl(Player player)
        {
            if (player == null || player.IsEncumbered())
            {
                return false;
            }

            Ship ship = GetShip();
            ShipControlls controls = GetControls();
            if (ship == null || controls == null || controls.m_nview == null || !controls.m_nview.IsValid())
            {
                return false;
            }

            EnsurePlayerKnownToShip(player);

            if (player == Player.m_localPlayer)
            {
                m_localPlayerWasInsideShip = true;
                m_localPlayerExitedToExterior = false;
            }

            controls.m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
            return true;
        }

        /// <summary>
        /// Applies only while the ship's ShipFlight reports that it is flying, and never to a
        /// player already controlling it.
        /// </summary>
        public bool CanRetakeFlightControl(Player player)
        {
            Ship ship = GetShip();
            if (ship == null || player == null || player.GetControlledShip() == ship)
            {
                return false;
            }

            ShipFlight flight = ship.GetComponent<ShipFlight>();
            if (flight == null || !flight.IsFlying())
            {
                return false;
            }

            return IsPlayerOnOrInShip(player) || IsNearRetakeControlPoint(player);
        }

        public string GetExitHintText()
        {
            // The KeyCode prints as its enum name, for example "G".
            return string.Format("Presiona {0} para salir de la nave", ExitShipKey);
        }

        private Ship GetShip()
        {
            if (m_ship == null)
            {
                m_ship = GetComponent<Ship>();
            }

            return m_ship;
        }

        /// <summary>
        /// Prefers the ship's own controls reference and falls back to a case-insensitive search by
        /// name under this object.
        /// </summary>
        private ShipControlls GetControls()
        {
            Ship ship = GetShip();
            if (ship != null && ship.m_shipControlls != null)
            {
                return ship.m_shipControlls;
            }

            Transform target = FindChildRecursive(transform, TargetControlsName);
            return target != null ? target.GetComponent<ShipControlls>() : null;
        }

        /// <summary>
        /// Uses the controls attach point, or the controls transform if there is none. Failing
        /// that, or when out of range, it checks distance to the ship origin.
        /// </summary>
        private bool IsNearRetakeControlPoint(Player player)
        {
            if (player == null || RetakeControlRange <= 0f)
            {
                return false;
            }

            ShipControlls controls = GetControls();
            Transform referencePoint = null;
            if (controls != null && controls.m_attachPoint != null)
            {
                referencePoint = controls.m_attachPoint;
            }
            else if (controls != null)
            {
                referencePoint = controls.transform;
            }

            if (referencePoint != null && Vector3.Distance(player.transform.position, referencePoint.position) <= RetakeControlRange)
            {
                return true;
            }

            Ship ship = GetShip();
            return ship != null && Vector3.Distance(player.transform.position, ship.transform.position) <= RetakeControlRange;
        }

        /// <summary>
        /// The test is axis-aligned in ship space and includes the edges. Example: centre (0,4,0)
        /// and size (14,8,18) give half extents (7,4,9); local (6,7,-8) gives offset (6,3,-8),
        /// which is inside.
        /// </summary>
        private bool IsInsideLocalBox(Vector3 worldPosition, Vector3 localCenter, Vector3 size)
        {
            Vector3 localPosition = transform.InverseTransformPoint(worldPosition) - localCenter;
            Vector3 half = size * 0.5f;
            return Mathf.Abs(localPosition.x) <= half.x && Mathf.Abs(localPosition.y) <= half.y && Mathf.Abs(localPosition.z) <= half.z;
        }

        private static bool IsUsePressed()
        {
            return ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        }

        /// <summary>
        /// Depth-first and case-insensitive, and it includes the parent itself. A null or empty
        /// name returns null.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string childName)
        {
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            if (parent.name.Equals(childName, StringComparison.OrdinalIgnoreCase))
            {
                return parent;
            }

            foreach (Transform child in parent)
            {
                Transform found = FindChildRecursive(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// "collider_ground;collider_flight" gives two names. Empty entries are dropped, but spaces
        /// around names are not trimmed.
        /// </summary>
        private static string[] SplitNames(string names)
        {
            return string.IsNullOrWhiteSpace(names)
                ? Array.Empty<string>()
                : names.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// transform.Find with a plain name only matches direct children. The pose is reapplied on
        /// every call.
        /// </summary>
        private Transform EnsureExitPoint()
        {
            Transform exitPoint = transform.Find(ExitPointName);
            if (exitPoint == null)
            {
                GameObject go = new GameObject(ExitPointName);
                exitPoint = go.transform;
                exitPoint.SetParent(transform, false);
            }

            exitPoint.localPosition = ExitPointLocalPosition;
            exitPoint.localRotation = Quaternion.Euler(ExitPointLocalEuler);
            exitPoint.localScale = Vector3.one;
            return exitPoint;
        }

        private Transform EnsureEntryPoint()
        {
            Transform entryPoint = transform.Find(EntryPointName);
            if (entryPoint == null)
            {
                GameObject go = new GameObject(EntryPointName);
                entryPoint = go.transform;
                entryPoint.SetParent(transform, false);
            }

            entryPoint.localPosition = EntryPointLocalPosition;
            entryPoint.localRotation = Quaternion.Euler(EntryPointLocalEuler);
            entryPoint.localScale = Vector3.one;
            return entryPoint;
        }

        /// <summary>
        /// The child sits at the box centre with the collider centred on it and identity rotation,
        /// so the collider matches the box that IsInsideLocalBox tests.
        /// </summary>
        private BoxCollider EnsureBoxCollider(string childName, Vector3 localCenter, Vector3 size, bool isTrigger, int layer)
        {
            Transform child = transform.Find(childName);
            if (child == null)
            {
                GameObject go = new GameObject(childName);
                child = go.transform;
                child.SetParent(transform, false);
            }

            child.localPosition = localCenter;
            child.localRotation = Quaternion.identity;
            child.localScale = Vector3.one;
            child.gameObject.layer = layer;

            BoxCollider collider = child.GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = child.gameObject.AddComponent<BoxCollider>();
            }

            collider.center = Vector3.zero;
            collider.size = size;
            collider.isTrigger = isTrigger;
            return collider;
        }

        /// <summary>
        /// The first usable option wins: a non-negative int, or a name that NameToLayer resolves.
        /// If none works the result is layer 0.
        /// </summary>
        private static int ResolveLayer(params object[] layerOptions)
        {
            for (int i = 0; i < layerOptions.Length; i++)
            {
                if (layerOptions[i] is int && (int)layerOptions[i] >= 0)
                {
                    return (int)layerOptions[i];
                }

                string layerName = layerOptions[i] as string;
                if (!string.IsNullOrEmpty(layerName))
                {
                    int layer = LayerMask.NameToLayer(layerName);
                    if (layer >= 0)
                    {
                        return layer;
                    }
                }
            }

            return 0;
        }
    }
}
