/*
 * Builds a movable HUD panel under Hud.instance with a title, two horizontal fill bars with
 * labels, and a footer, and lets the player drag it to a new place while the inventory screen is
 * open. Create makes the GameObject and calls Build, which adds the child graphics and restores a
 * saved position from PlayerPrefs. Callers then push values through SetContent and toggle the
 * panel with SetVisible. Update watches for edit mode (inventory visible) turning on or off and
 * switches the panel's raycast target, the move hint and the title. The drag handlers act only
 * after OnBeginDrag sets m_dragging in edit mode. The new position is kept inside the parent rect
 * and saved when a drag ends, when edit mode closes, or when the widget is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cytanix
{
    internal sealed class FlightHudWidget : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Each key is this prefix plus positionId plus "_X" or "_Y", so every positionId keeps its
        /// own saved position.
        /// </summary>
        private const string PlayerPrefsPrefix = "VOR_FlightHud_";
        private RectTransform m_rect;
        private Image m_panel;
        private Image m_primaryFill;
        private Image m_secondaryFill;
        private Text m_title;
        private Text m_primaryLabel;
        private Text m_secondaryLabel;
        private Text m_footer;
        private Text m_editHint;
        private Canvas m_canvas;
        /// <summary>
        /// Both keys stay empty until Build fills them, so LoadPosition and SavePosition must not
        /// run before Build.
        /// </summary>
        private string m_positionKeyX = "";
        private string m_positionKeyY = "";
        private bool m_dragging;
        /// <summary>
        /// Starts false, so the first Update with the inventory open applies the edit-mode state;
        /// while edit mode is off Update changes nothing, because Build already set up the normal
        /// state.
        /// </summary>
        private bool m_lastEditMode;
        /// <summary>
        /// A sentinel of -1 lies outside the clamped 0..1 range, so the first SetContent always
        /// writes both fill amounts.
        /// </summary>
        private float m_lastPrimary = -1f;
        private float m_lastSecondary = -1f;

        internal static FlightHudWidget Create(string objectName, string positionId, Sprite panelSprite, Vector2 size, Vector2 defaultPosition, Color primaryColor, Color secondaryColor, Sprite primaryFillSprite = null, Sprite secondaryFillSprite = null)
        {
            // Returns null when there is no HUD, so callers must check the result.
            if (Hud.instance == null)
            {
                return null;
            }

            GameObject go = new GameObject(objectName, typeof(RectTransform));
            // Passing false keeps local values, so the anchors set in Build are relative to the
            // HUD's rect.
            go.transform.SetParent(Hud.instance.transform, false);
            FlightHudWidget widget = go.AddComponent<FlightHudWidget>();
            widget.Build(positionId, panelSprite, size, defaultPosition, primaryColor, secondaryColor, primaryFillSprite, secondaryFillSprite);
            return widget;
        }

        internal void SetVisible(bool visible)
        {
            // Activation changes only when the state differs; deactivating the panel fires
            // OnDisable, which saves a drag still in progress.
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        internal void SetContent(string title, float primaryValue, string primaryLabel, float secondaryValue, string secondaryLabel, string footer)
        {
            // Unchanged strings are skipped, so calling this every frame does not rebuild the text
            // graphics each time.
            SetTextIfChanged(m_title, title);
            SetTextIfChanged(m_primaryLabel, primaryLabel);
            SetTextIfChanged(m_secondaryLabel, secondaryLabel);
            SetTextIfChanged(m_footer, footer);

            // Values are clamped to 0..1, and a fill is rewritten only when it moves more than
            // 0.001 from the last written value; for example, 0.5004 after 0.5 is skipped.
            primaryValue = Mathf.Clamp01(primaryValue);
            secondaryValue = Mathf.Clamp01(secondaryValue);
            if (m_primaryFill != null && Mathf.Abs(m_lastPrimary - primaryValue) > 0.001f)
            {
                m_lastPrimary = primaryValue;
                m_primaryFill.fillAmount = primaryValue;
            }
            if (m_secondaryFill != null && Mathf.Abs(m_lastSecondary - secondaryValue) > 0.001f)
            {
                m_lastSecondary = secondaryValue;
                m_secondaryFill.fillAmount = secondaryValue;
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Drags outside edit mode are ignored; m_dragging stays false, so OnDrag and OnEndDrag
            // ignore the rest of that gesture too.
            if (!IsEditMode())
            {
                return;
            }

            m_dragging = true;
            // Moving the panel to the end of its siblings draws it above the other HUD elements
            // while it is dragged.
            transform.SetAsLastSibling();
            eventData.Use();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!m_dragging || m_rect == null)
            {
                return;
            }

            // The pointer delta is in screen pixels, so dividing by the canvas scale factor gives
            // canvas units; a 20 px move at scale 2 shifts the panel 10 units. A scale of 0.001 or
            // less falls back to 1 so the code never divides by zero.
            float scale = m_canvas != null && m_canvas.scaleFactor > 0.001f ? m_canvas.scaleFactor : 1f;
            m_rect.anchoredPosition += eventData.delta / scale;
            ClampToHudBounds();
            eventData.Use();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!m_dragging)
            {
                return;
            }

            m_dragging = false;
            SavePosition();
            eventData.Use();
        }

        private void Update()
        {
            bool editMode = IsEditMode();
            // The rest runs only on the frame when edit mode turns on or off.
            if (editMode == m_lastEditMode)
            {
                return;
            }

            m_lastEditMode = editMode;
            if (m_panel != null)
            {
                // The panel takes pointer events only in edit mode, which is what lets the drag
                // handlers fire; at other times clicks pass through it.
                m_panel.raycastTarget = editMode;
            }
            if (m_editHint != null)
            {
                m_editHint.enabled = editMode;
            }
            if (m_title != null)
            {
                // The title hides in edit mode because the hint's rect (0.68–0.9 in height)
                // overlaps the title's (0.72–0.94).
                m_title.enabled = !editMode;
            }
            if (editMode)
            {
                transform.SetAsLastSibling();
            }
            else if (m_dragging)
            {
                // If the inventory closes in the middle of a drag, the drag ends and the current
                // position is saved.
                m_dragging = false;
                SavePosition();
            }
        }

        private void OnDisable()
        {
            // Being disabled in the middle of a drag would otherwise end it without saving the
            // position.
            if (!m_dragging)
            {
                return;
            }

            m_dragging = false;
            SavePosition();
        }

        private void Build(string positionId, Sprite panelSprite, Vector2 size, Vector2 defaultPosition, Color primaryColor, Color secondaryColor, Sprite primaryFillSprite, Sprite secondaryFillSprite)
        {
            m_positionKeyX = PlayerPrefsPrefix + positionId + "_X";
            m_positionKeyY = PlayerPrefsPrefix + positionId + "_Y";
            m_rect = GetComponent<RectTransform>();
            m_canvas = GetComponentInParent<Canvas>();
            // The anchor sits at the bottom centre of the parent and the pivot at the panel
            // centre, so anchoredPosition.x is measured from the horizontal middle and .y is the
            // height of the panel centre above the bottom edge; ClampToHudBounds depends on this
            // layout.
            m_rect.anchorMin = new Vector2(0.5f, 0f);
            m_rect.anchorMax = new Vector2(0.5f, 0f);
            m_rect.pivot = new Vector2(0.5f, 0.5f);
            m_rect.sizeDelta = size;
            // The loaded position is clamped at the end of Build, so a position saved on a larger
            // screen is pulled back inside the HUD.
            m_rect.anchoredPosition = LoadPosition(defaultPosition);

            m_panel = gameObject.AddComponent<Image>();
            m_panel.sprite = panelSprite;
            // With a sprite, a white tint shows it in its own colours; without one, the panel is a
            // dark, mostly opaque plain colour.
            m_panel.color = panelSprite != null ? Color.white : new Color(0.02f, 0.04f, 0.06f, 0.9f);
            m_panel.preserveAspect = false;
            // Stays off until Update enters edit mode.
            m_panel.raycastTarget = false;

            m_title = CreateText("Title", new Vector2(0.16f, 0.72f), new Vector2(0.84f, 0.94f), 13, FontStyle.Bold);
            CreateBar("Primary", new Vector2(0.19f, 0.45f), new Vector2(0.81f, 0.63f), primaryColor, primaryFillSprite, out m_primaryFill, out m_primaryLabel);
            CreateBar("Secondary", new Vector2(0.19f, 0.22f), new Vector2(0.81f, 0.40f), secondaryColor, secondaryFillSprite, out m_secondaryFill, out m_secondaryLabel);
            m_footer = CreateText("Footer", new Vector2(0.1f, 0.025f), new Vector2(0.9f, 0.20f), 9, FontStyle.Normal);
            m_editHint = CreateText("MoveHint", new Vector2(0.2f, 0.68f), new Vector2(0.8f, 0.9f), 11, FontStyle.Bold);
            m_editHint.text = "ARRASTRAR PARA MOVER";
            m_editHint.color = new Color(1f, 0.85f, 0.25f, 1f);
            m_editHint.enabled = false;
            ClampToHudBounds();
        }

        private void CreateBar(string name, Vector2 anchorMin, Vector2 anchorMax, Color fillColor, Sprite fillSprite, out Image fill, out Text label)
        {
            GameObject back = CreateChild(name + "Back", anchorMin, anchorMax);
            Image backImage = back.AddComponent<Image>();
            backImage.sprite = LightweightHudArt.WhiteSprite;
            backImage.color = new Color(0.005f, 0.010f, 0.015f, 0.7f);
            backImage.raycastTarget = false;

            // The fill is inset 2 units on each side of the dark backing, so a thin border shows
            // around it.
            GameObject fillObject = CreateChild(name + "Fill", anchorMin, anchorMax, new Vector2(2f, 2f), new Vector2(-2f, -2f));
            fill = fillObject.AddComponent<Image>();
            fill.sprite = fillSprite != null ? fillSprite : LightweightHudArt.WhiteSprite;
            // A custom fill sprite keeps its own colours; the shared white sprite instead takes
            // the bar colour as a tint.
            fill.color = fillSprite != null ? Color.white : fillColor;
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            // A horizontal fill with origin 0 grows from the left edge as fillAmount rises.
            fill.fillOrigin = 0;
            fill.fillAmount = 0f;
            fill.raycastTarget = false;

            // The label uses the bar's anchors, so its text is centred over the bar.
            label = CreateText(name + "Label", anchorMin, anchorMax, 10, FontStyle.Bold);
        }

        private Text CreateText(string name, Vector2 anchorMin, Vector2 anchorMax, int maximumFontSize, FontStyle fontStyle)
        {
            GameObject go = CreateChild(name, anchorMin, anchorMax);
            Text text = go.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = maximumFontSize;
            text.fontStyle = fontStyle;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            // Best fit shrinks the text anywhere from the maximum size down to 7 so it fits the
            // rect; text that still does not fit is cut off vertically.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 7;
            text.resizeTextMaxSize = maximumFontSize;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            Outline outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
            return text;
        }

        private GameObject CreateChild(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2? offsetMin = null, Vector2? offsetMax = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin ?? Vector2.zero;
            rt.offsetMax = offsetMax ?? Vector2.zero;
            return go;
        }

        private bool IsEditMode()
        {
            // Edit mode means the inventory is visible; the instance is checked first.
            return InventoryGui.instance != null && InventoryGui.IsVisible();
        }

        private Vector2 LoadPosition(Vector2 fallback)
        {
            // Both keys must exist, or the default position is used.
            if (!PlayerPrefs.HasKey(m_positionKeyX) || !PlayerPrefs.HasKey(m_positionKeyY))
            {
                return fallback;
            }

            return new Vector2(PlayerPrefs.GetFloat(m_positionKeyX, fallback.x), PlayerPrefs.GetFloat(m_positionKeyY, fallback.y));
        }

        private void SavePosition()
        {
            if (m_rect == null)
            {
                return;
            }

            PlayerPrefs.SetFloat(m_positionKeyX, m_rect.anchoredPosition.x);
            PlayerPrefs.SetFloat(m_positionKeyY, m_rect.anchoredPosition.y);
            // Save writes the values to disk right away instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }

        private void ClampToHudBounds()
        {
            if (m_rect == null || !(m_rect.parent is RectTransform parent))
            {
                return;
            }

            Rect bounds = parent.rect;
            Vector2 size = m_rect.rect.size;
            // If the panel is as wide or as tall as the parent, the clamp range would be empty or
            // reversed, so the position is left as it is.
            if (bounds.width <= size.x || bounds.height <= size.y)
            {
                return;
            }

            Vector2 position = m_rect.anchoredPosition;
            float halfWidth = size.x * 0.5f;
            float halfHeight = size.y * 0.5f;
            // With a 1920x1080 parent and a 200x100 panel, x is kept in [-860, 860] and y in [50,
            // 1030].
            position.x = Mathf.Clamp(position.x, -bounds.width * 0.5f + halfWidth, bounds.width * 0.5f - halfWidth);
            position.y = Mathf.Clamp(position.y, halfHeight, bounds.height - halfHeight);
            m_rect.anchoredPosition = position;
        }

        private static void SetTextIfChanged(Text text, string value)
        {
            if (text != null && text.text != value)
            {
                text.text = value;
            }
        }
    }
}
