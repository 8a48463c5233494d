/*
 * Draws a small flight panel for the ship the local player is piloting. While that player is
 * piloting, it also switches off the game's own ship HUD elements and turns them back on
 * afterwards. LateUpdate runs two independent paths each frame. UpdateCustomHud creates a
 * FlightHudWidget lazily, shows or hides it, and rewrites its bars and text from ShipFlight speed
 * and boost at most every 0.1 s. ShouldHideVanillaHUD decides whether vanilla elements are hidden.
 * Candidates are found once per Hud instance, by reflection on named fields, by child names and by
 * image or sprite names, and the hide is then reapplied every 0.35 s. The objects this component
 * actually deactivated are recorded, so restoring touches only those.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Cytanix
{
    public class ShipFlightHUD : MonoBehaviour
    {
        [Header("Custom HUD")]
        public bool ShowCustomHUD = true;
        /// <summary>
        /// When true, the panel is hidden, not destroyed, while ShipFlight reports not flying. When
        /// false, it also shows in the STANDBY state.
        /// </summary>
        public bool ShowOnlyWhileFlying = false;
        public string HudTitle = "FLIGHT SYSTEM";

        [Header("Hide Vanilla Ship HUD")]
        public bool HideVanillaShipHUD = true;
        /// <summary>
        /// When true, vanilla elements stay visible until ShipFlight reports flying, even while
        /// this player is at the controls.
        /// </summary>
        public bool HideOnlyWhileFlying = false;

        [Header("Position")]
        public bool AnchorBottomCenter = true;
        public float X = 30f;
        public float Y = 220f;
        public float BottomOffset = 170f;
        /// <summary>
        /// Width and Height are passed to the widget only at creation, so later changes have no
        /// effect until it is destroyed and recreated.
        /// </summary>
        public float Width = 240f;
        public float Height = 92f;

        private Ship m_ship;
        private ShipFlight m_flight;
        private FlightHudWidget m_customHud;

        /// <summary>
        /// Unscaled time before which the panel content is not rewritten, although visibility is
        /// still set every frame.
        /// </summary>
        private float m_nextCustomHudUpdate;
        /// <summary>
        /// True while in the hiding state. LateUpdate uses it to restore exactly once on the way
        /// out, and OnDestroy uses it to restore if hiding is still in force.
        /// </summary>
        private bool m_wasHidingVanilla;
        /// <summary>
        /// Marks that the candidate list belongs to m_cachedHud. A different Hud.instance triggers
        /// a rebuild.
        /// </summary>
        private bool m_vanillaHudCacheReady;
        private float m_nextVanillaHudRefresh;
        private Hud m_cachedHud;
        /// <summary>
        /// Every object ever matched as vanilla ship HUD, whatever its active state, so later hides
        /// need no new search.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> m_cachedVanillaObjects = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// The subset that was active and was switched off here. Only these are reactivated on
        /// restore.
        /// </summary>
        private readonly System.Collections.Generic.List<GameObject> m_hiddenVanillaObjects = new System.Collections.Generic.List<GameObject>();
        /// <summary>
        /// While hiding, the hide is reapplied at this interval, so an object switched back on
        /// meanwhile is off again within 0.35 s.
        /// </summary>
        private const float VanillaHudRefreshInterval = 0.35f;
        private const float CustomHudRefreshInterval = 0.1f;

        /// <summary>
        /// Either lookup may return null. The checks in UpdateCustomHud, ShouldHideVanillaHUD and
        /// IsLocalPlayerControllingThisShip handle that.
        /// </summary>
        private void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_flight = GetComponent<ShipFlight>();
        }

        private void LateUpdate()
        {
            UpdateCustomHud();

            bool shouldHideVanilla = ShouldHideVanillaHUD();

            if (shouldHideVanilla)
            {
                // The first frame of hiding applies immediately; after that it runs at most once
                // per interval. Unscaled time keeps the refresh going when the time scale is 0.
                if (!m_wasHidingVanilla || Time.unscaledTime >= m_nextVanillaHudRefresh)
                {
                    SetVanillaShipHUDActive(false);
                    m_nextVanillaHudRefresh = Time.unscaledTime + VanillaHudRefreshInterval;
                }

                m_wasHidingVanilla = true;
            }
            else if (m_wasHidingVanilla)
            {
                SetVanillaShipHUDActive(true);
                m_wasHidingVanilla = false;
            }
        }

        /// <summary>
        /// Removes the widget and brings back any vanilla objects still switched off, so destroying
        /// the ship does not leave the player's HUD missing parts.
        /// </summary>
        private void OnDestroy()
        {
            DestroyCustomHud();

            if (m_wasHidingVanilla)
            {
                SetVanillaShipHUDActive(true);
                m_wasHidingVanilla = false;
            }
        }

        /// <summary>
        /// The order of checks matters. A disabled panel, a missing ShipFlight or standby with
        /// ShowOnlyWhileFlying only hide the widget. Losing control destroys it, so taking control
        /// again builds a fresh one.
        /// </summary>
        private void UpdateCustomHud()
        {
            if (!ShowCustomHUD)
            {
                HideCustomHud();
                return;
            }

            if (!IsLocalPlayerControllingThisShip())
            {
                DestroyCustomHud();
                return;
            }

            if (m_flight == null)
            {
                HideCustomHud();
                return;
            }

            if (ShowOnlyWhileFlying && !m_flight.IsFlying())
            {
                HideCustomHud();
                return;
            }

            EnsureCustomHud();

            if (m_customHud == null)
            {
                return;
            }

            m_customHud.SetVisible(true);

            if (Time.unscaledTime < m_nextCustomHudUpdate)
            {
                return;
            }

            m_nextCustomHudUpdate = Time.unscaledTime + CustomHudRefreshInterval;

            // Example: speed01 0.634 becomes 63.4 and rounds to "SPEED 63%". Values are not
            // clamped here, so the text follows whatever range ShipFlight returns.
            string status = m_flight.IsFlying() ? "FLIGHT" : "STANDBY";
            float speed01 = m_flight.GetSpeed01();
            float boost01 = m_flight.GetBoost01();

            m_customHud.SetContent(
                HudTitle + " | " + status,
                speed01,
                "SPEED " + Mathf.RoundToInt(speed01 * 100f) + "%",
                boost01,
                "BOOST " + Mathf.RoundToInt(boost01 * 100f) + "%",
                "F vuelo | Shift+W boost | R subir | Ctrl bajar"
            );
        }

        /// <summary>
        /// Creates the widget once, fixing position, size, colours and sprites at that moment. If
        /// Create returns null, UpdateCustomHud stops for that frame and tries again on the next
        /// one.
        /// </summary>
        private void EnsureCustomHud()
        {
            if (m_customHud != null)
            {
                return;
            }

            Vector2 widgetPos = AnchorBottomCenter
                ? new Vector2(0f, BottomOffset + (Height * 0.5f))
                : new Vector2(X, Y);

            Color blue = new Color(0.05f, 0.72f, 1f, 0.92f);
            Color orange = new Color(1f, 0.48f, 0.06f, 0.92f);

            m_customHud = FlightHudWidget.Create(
                "VOR_ShipFlightHUD",
                "ShipFlight",
                LightweightHudArt.LoadPanelSprite("ship_flight_hud_panel.png"),
                new Vector2(Width, Height),
                widgetPos,
                blue,
                orange,
                LightweightHudArt.LoadBarSprite("ship_speed_bar_fill.png"),
                LightweightHudArt.LoadBarSprite("ship_boost_bar_fill.png")
            );
        }

        /// <summary>
        /// Keeps the widget alive, so showing it again needs no recreation.
        /// </summary>
        private void HideCustomHud()
        {
            if (m_customHud != null)
            {
                m_customHud.SetVisible(false);
            }
        }

        private void DestroyCustomHud()
        {
            if (m_customHud == null)
            {
                return;
            }

            Destroy(m_customHud.gameObject);
            m_customHud = null;
            // Resetting the timer lets a recreated widget be filled on its first visible frame.
            m_nextCustomHudUpdate = 0f;
        }

        /// <summary>
        /// True only when a local player exists and its controlled ship is this Ship. Another
        /// player piloting this ship does not count.
        /// </summary>
        private bool IsLocalPlayerControllingThisShip()
        {
            Player localPlayer = Player.m_localPlayer;

            if (localPlayer == null || m_ship == null)
            {
                return false;
            }

            return localPlayer.GetControlledShip() == m_ship;
        }

        /// <summary>
        /// Hiding needs the option on and the local player piloting this ship. With
        /// HideOnlyWhileFlying it also needs ShipFlight present and flying.
        /// </summary>
        private bool ShouldHideVanillaHUD()
        {
            if (!HideVanillaShipHUD)
            {
                return false;
            }

            if (!IsLocalPlayerControllingThisShip())
            {
                return false;
            }

            if (HideOnlyWhileFlying)
            {
                return m_flight != null && m_flight.IsFlying();
            }

            return true;
        }

        /// <summary>
        /// Showing needs no cache: it only reactivates the recorded objects. Hiding builds the
        /// cache if needed, then re-hides every cached object. With no Hud.instance both directions
        /// do nothing.
        /// </summary>
        private void SetVanillaShipHUDActive(bool active)
        {
            Hud hud = Hud.instance;

            if (hud == null)
            {
                return;
            }

            if (active)
            {
                RestoreHiddenVanillaObjects();
                return;
            }

            EnsureVanillaHudCache(hud);
            HideCachedVanillaObjects();
        }

        /// <summary>
        /// The three searches run once per Hud instance. While searching, they already hide what
        /// they match through HideObject, which fills both lists. The lists are cleared first, so
        /// entries tied to a previous Hud are dropped.
        /// </summary>
        private void EnsureVanillaHudCache(Hud hud)
        {
            if (m_vanillaHudCacheReady && m_cachedHud == hud)
            {
                return;
            }

            m_cachedHud = hud;
            m_vanillaHudCacheReady = true;
            m_cachedVanillaObjects.Clear();
            m_hiddenVanillaObjects.Clear();

            HideVanillaHudByFields(hud);
            HideVanillaHudByNames(hud);
            HideVanillaHudBySprites(hud);
        }

        /// <summary>
        /// Each name is looked up as a public or private instance field of Hud, and names that do
        /// not exist are skipped. A value that is a GameObject, a Transform or any other Component
        /// leads to its GameObject being hidden; any other value is ignored.
        /// </summary>
        private void HideVanillaHudByFields(Hud hud)
        {
            string[] names =
            {
                "m_shipHudRoot",
                "m_shipControlsRoot",
                "m_shipRudderRoot",
                "m_shipWindRoot",
                "m_shipHud",
                "m_rudder",
                "m_windIndicator",
                "m_shipWindIndicator",
                "m_shipSpeedIndicator",
                "m_shipSail",
                "m_sail",
                "m_sailIcon"
            };

            System.Type hudType = typeof(Hud);

            foreach (string name in names)
            {
                System.Reflection.FieldInfo field = hudType.GetField(
                    name,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic
                );

                if (field == null)
                {
                    continue;
                }

                object value = field.GetValue(hud);

                GameObject go = value as GameObject;
                if (go != null)
                {
                    HideObject(go);
                    continue;
                }

                Transform t = value as Transform;
                if (t != null)
                {
                    HideObject(t.gameObject);
                    continue;
                }

                Component c = value as Component;
                if (c != null)
                {
                    HideObject(c.gameObject);
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match over every descendant. The rules are broad: any name
        /// containing "sail" or "rudder" matches, and so does "ship" together with "hud" anywhere.
        /// For example, "ShipHud_Root" lowercases to "shiphud_root" and matches.
        /// </summary>
        private void HideVanillaHudByNames(Hud hud)
        {
            // The true argument includes inactive children, so elements that are off right now are
            // still cached and kept off if the game enables them later.
            Transform[] transforms = hud.GetComponentsInChildren<Transform>(true);

            foreach (Transform t in transforms)
            {
                if (t == null)
                {
                    continue;
                }

                string n = t.name.ToLowerInvariant();

                bool match =
                    n.Contains("shiphud") ||
                    n.Contains("ship_hud") ||
                    (n.Contains("ship") && n.Contains("hud")) ||
                    n.Contains("rudder") ||
                    n.Contains("windindicator") ||
                    n.Contains("wind_indicator") ||
                    n.Contains("shipwind") ||
                    n.Contains("shipcontrols") ||
                    n.Contains("ship_controls") ||
                    n.Contains("sail") ||
                    n.Contains("speedindicator") ||
                    n.Contains("speed_indicator") ||
                    n.Contains("shipspeed") ||
                    n.Contains("ship_speed");

                if (match)
                {
                    HideObject(t.gameObject);
                }
            }
        }

        /// <summary>
        /// Tests both the image's object name and its sprite name against even broader single words
        /// such as "ship" or "wind". An image without a sprite can match only by its object name.
        /// </summary>
        private void HideVanillaHudBySprites(Hud hud)
        {
            Image[] images = hud.GetComponentsInChildren<Image>(true);

            foreach (Image img in images)
            {
                if (img == null)
                {
                    continue;
                }

                string objectName = img.gameObject.name.ToLowerInvariant();
                string spriteName = img.sprite != null ? img.sprite.name.ToLowerInvariant() : "";

                bool match =
                    objectName.Contains("sail") ||
                    objectName.Contains("ship") ||
                    objectName.Contains("rudder") ||
                    objectName.Contains("wind") ||
                    spriteName.Contains("sail") ||
                    spriteName.Contains("ship") ||
                    spriteName.Contains("rudder") ||
                    spriteName.Contains("wind");

                if (match)
                {
                    HideObject(img.gameObject);
                }
            }
        }

        /// <summary>
        /// Objects inside a FlightHudWidget are excluded, so the broad name rules cannot switch off
        /// this component's own panel. Every other object is cached even if inactive now.
        /// </summary>
        private void HideObject(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            if (IsCustomFlightHudObject(go))
            {
                return;
            }

            if (!m_cachedVanillaObjects.Contains(go))
            {
                m_cachedVanillaObjects.Add(go);
            }

            if (go.activeSelf && !m_hiddenVanillaObjects.Contains(go))
            {
                m_hiddenVanillaObjects.Add(go);
            }

            // Only objects active at the time are switched off and recorded, so restore sets
            // active again only what this component hid.
            if (go.activeSelf)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. Destroyed objects are dropped. Objects
        /// found under a FlightHudWidget leave both lists, so they are never hidden or restored.
        /// </summary>
        private void HideCachedVanillaObjects()
        {
            for (int i = m_cachedVanillaObjects.Count - 1; i >= 0; i--)
            {
                GameObject go = m_cachedVanillaObjects[i];

                if (go == null)
                {
                    m_cachedVanillaObjects.RemoveAt(i);
                    continue;
                }

                if (IsCustomFlightHudObject(go))
                {
                    m_cachedVanillaObjects.RemoveAt(i);
                    m_hiddenVanillaObjects.Remove(go);
                    continue;
                }

                if (go.activeSelf && !m_hiddenVanillaObjects.Contains(go))
                {
                    m_hiddenVanillaObjects.Add(go);
                }

                if (go.activeSelf)
                {
                    go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Destroyed entries are skipped, and the list is emptied afterwards, so a second restore
        /// does nothing until something is hidden again.
        /// </summary>
        private void RestoreHiddenVanillaObjects()
        {
            foreach (GameObject go in m_hiddenVanillaObjects)
            {
                if (go != null)
                {
                    go.SetActive(true);
                }
            }

            m_hiddenVanillaObjects.Clear();
        }

        /// <summary>
        /// The true argument searches inactive parents too, so a hidden panel is still recognised
        /// as the custom one.
        /// </summary>
        private static bool IsCustomFlightHudObject(GameObject go)
        {
            return go.GetComponentInParent<FlightHudWidget>(true) != null;
        }
    }
}
