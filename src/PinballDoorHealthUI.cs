/*
 * Keeps an authored overlay canvas configured and laid out every frame, in edit mode too. In play
 * mode it maps the manager's defense health onto the fill's width. OnEnable and Update first check
 * the required references and warn once if any is missing. Otherwise ConfigurePanelCanvas
 * reasserts the canvas settings and ApplyLayoutAndColors reapplies positions, sizes, colours and
 * draw order from the serialized fields, so inspector edits show at once. During play, Update
 * eases the fade and the displayed health using unscaled time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// Drives a screen-space panel for the destination gate's tracked durability:
    /// a health fill over a dark track, under an optional frame artwork. The panel
    /// fades in while playing (and optionally in Ready for layout checks), and shows
    /// a full preview while editing.
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class PinballDoorHealthUI : MonoBehaviour
    {
        [Header("Authored UI References")]
        [SerializeField, Tooltip("Canvas on the authored Persistent Door Health Panel root.")]
        Canvas panelCanvas;

        [SerializeField, Tooltip("CanvasScaler on the authored Persistent Door Health Panel root.")]
        CanvasScaler panelCanvasScaler;

        [SerializeField, Tooltip("RectTransform on Door Health Panel Content.")]
        RectTransform panelRect;

        [SerializeField, Tooltip("CanvasGroup on Door Health Panel Content.")]
        CanvasGroup panelGroup;

        [SerializeField, Tooltip("Image on Door Health Empty Track.")]
        Image trackImage;

        [SerializeField, Tooltip("Image on Door Health Fill.")]
        Image fillImage;

        [SerializeField, Tooltip("Image on Door Health Gothic Frame. Optional if no frame artwork is used.")]
        Image frameImage;

        [SerializeField, Tooltip("TextMeshProUGUI on Door Health Label.")]
        TMP_Text healthLabel;

        [SerializeField, Tooltip("Temporarily show the panel in Ready state for layout checks.")]
        bool previewInReadyState;

        static readonly Vector2 DefaultPanelSize = new Vector2(440f, 134f);
        static readonly Vector2 DefaultHealthBarSize = new Vector2(346f, 16f);
        static readonly Color DefaultTrackColor = new Color(0.015f, 0.015f, 0.018f, 1f);
        static readonly Color DefaultHealthColor = Color.white;
        static readonly Color DefaultTextColor = Color.black;

        /// <summary>
        /// Measured from the bottom-centre anchor set in ApplyLayoutAndColors to the panel's
        /// centre. The default puts that centre 16 units above the bottom edge.
        /// </summary>
        [SerializeField, Tooltip("Bottom-center anchored offset in Canvas units. Increase X/Y to move right/up.")]
        Vector2 panelPosition = new Vector2(0f, 16f);
        const float DefaultFrameBottomOffset = 16f;
        const float DefaultLabelOffsetY = 0f;
        const float DefaultFillFlashDuration = 0.24f;
        const float DefaultFillSpeed = 2.5f;
        const float DefaultFadeSpeed = 9f;

        [SerializeField, Tooltip("Overall panel size in Canvas units.")]
        Vector2 panelSize = DefaultPanelSize;

        [Header("Health bar")]
        [SerializeField, Tooltip("Width and height of the health track and fill, in Canvas units.")]
        Vector2 healthBarSize = DefaultHealthBarSize;

        [SerializeField, Tooltip("Center of the health track relative to the panel center.")]
        Vector2 healthBarCenter = Vector2.zero;

        [SerializeField]
        Color trackColor = DefaultTrackColor;

        [SerializeField]
        Color healthColor = DefaultHealthColor;

        [SerializeField, Tooltip("Label center offset relative to the panel center.")]
        Vector2 labelOffset = new Vector2(0f, DefaultLabelOffsetY);

        [SerializeField, Tooltip("Text RectTransform size in Canvas units.")]
        Vector2 labelSize = new Vector2(DefaultHealthBarSize.x, DefaultHealthBarSize.y + 4f);

        [SerializeField]
        float labelFontSize = 24f;

        [SerializeField]
        Color labelColor = DefaultTextColor;

        [Header("Frame and placement")]
        [SerializeField, Tooltip("The imported metallic DoorHealthbar artwork.")]
        Sprite doorFrameSprite;
        /// <summary>
        /// ConfigurePanelCanvas forces this sorting order, so the panel draws above overlay
        /// canvases with lower orders.
        /// </summary>
        const int PreviewCanvasSortingOrder = 165;

        PinballGameManager manager;
        /// <summary>
        /// displayedHealth eases toward the real fraction. previousHealth holds last frame's
        /// fraction so that a drop can be detected.
        /// </summary>
        float displayedHealth = 1f;
        float previousHealth = 1f;
        float damageFlashRemaining;
        /// <summary>
        /// Never reset, so the warning is logged at most once per component instance.
        /// </summary>
        bool warnedAboutMissingReferences;

        void OnEnable()
        {
            // In edit mode no manager is looked up, and the panel shows a full preview instead.
            if (Application.isPlaying)
                manager = PinballGameManager.Instance;
            if (!HasRequiredReferences()) { WarnAboutMissingReferences(); return; }
            ConfigurePanelCanvas();
            if (!Application.isPlaying)
                ApplyEditModePreview();
        }

        void Start()
        {
            // Reads the singleton again after OnEnable. Update also retries for as long as it is
            // still null.
            manager = PinballGameManager.Instance;
        }

        void Update()
        {
            if (!HasRequiredReferences()) { WarnAboutMissingReferences(); return; }
            ConfigurePanelCanvas();
            if (!Application.isPlaying)
            {
                ApplyEditModePreview();
                return;
            }
            if (manager == null)
                manager = PinballGameManager.Instance;
            // With no manager, the panel keeps whatever alpha and layout it last had.
            if (manager == null) return;

            bool shouldShow = manager.State == PinballGameState.Playing
                || (previewInReadyState && manager.State == PinballGameState.Ready);
            // At a fade speed of 9 per second, a full fade between 0 and 1 takes about 0.11 s.
            // Unscaled time keeps it moving when the time scale is 0.
            panelGroup.alpha = Mathf.MoveTowards(panelGroup.alpha, shouldShow ? 1f : 0f,
                Time.unscaledDeltaTime * DefaultFadeSpeed);
            // Reset every frame so the panel never blocks or takes input.
            panelGroup.blocksRaycasts = false;
            panelGroup.interactable = false;

            // DefenseHealth is read on a 0–100 scale: 75 gives 0.75, and values outside that range
            // are clamped. Any fall below last frame's value restarts the 0.24 s flash timer.
            float actualHealth = Mathf.Clamp01(manager.DefenseHealth / 100f);
            if (actualHealth < previousHealth) damageFlashRemaining = DefaultFillFlashDuration;
            previousHealth = actualHealth;
            // At 2.5 per second, a drop from 1 to 0.75 is shown over 0.1 s.
            displayedHealth = Mathf.MoveTowards(displayedHealth, actualHealth,
                Time.unscaledDeltaTime * DefaultFillSpeed);
            damageFlashRemaining = Mathf.Max(0f, damageFlashRemaining - Time.unscaledDeltaTime);
            ApplyLayoutAndColors(displayedHealth);
            // Track, fill and label stay on until the group alpha reaches zero, so they fade with
            // the frame, which is not hidden here.
            trackImage.enabled = panelGroup.alpha > 0f;
            fillImage.enabled = panelGroup.alpha > 0f;
            healthLabel.enabled = panelGroup.alpha > 0f;
            healthLabel.text = "GATE";
        }

        /// <summary>
        /// frameImage is left out because the frame artwork is optional. Every later step relies on
        /// the other references being non-null.
        /// </summary>
        bool HasRequiredReferences()
        {
            return panelCanvas != null
                && panelCanvasScaler != null
                && panelRect != null
                && panelGroup != null
                && trackImage != null
                && fillImage != null
                && healthLabel != null;
        }

        void WarnAboutMissingReferences()
        {
            if (warnedAboutMissingReferences) return;
            warnedAboutMissingReferences = true;
            Debug.LogWarning("PinballDoorHealthUI needs its authored Canvas, CanvasScaler, content, track, fill, and label references assigned.", this);
        }

        /// <summary>
        /// Forces full visibility and a full bar so the layout can be judged in the editor whatever
        /// the game state.
        /// </summary>
        void ApplyEditModePreview()
        {
            panelGroup.alpha = 1f;
            panelGroup.blocksRaycasts = false;
            panelGroup.interactable = false;
            displayedHealth = 1f;
            trackImage.enabled = true;
            fillImage.enabled = true;
            if (frameImage != null) frameImage.enabled = true;
            healthLabel.enabled = true;
            healthLabel.text = "GATE";
            ApplyLayoutAndColors(displayedHealth);
        }

        void ApplyLayoutAndColors(float healthFraction)
        {
            // Bottom-centre anchors with a centred pivot make panelPosition the offset from the
            // middle of the canvas's bottom edge to the panel's centre.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = panelPosition;
            panelRect.sizeDelta = panelSize;
            // Makes the panel's alpha independent of any CanvasGroup above it.
            panelGroup.ignoreParentGroups = true;

            healthLabel.rectTransform.anchoredPosition = labelOffset;
            healthLabel.rectTransform.sizeDelta = labelSize;
            healthLabel.fontSize = labelFontSize;
            healthLabel.color = labelColor;
            healthLabel.text = "GATE";
            healthLabel.raycastTarget = false;

            trackImage.color = trackColor;
            trackImage.raycastTarget = false;
            // Shifted left by half its width from healthBarCenter. With the default 346-wide bar
            // and a zero centre, the track sits at (-173, 0).
            trackImage.rectTransform.anchoredPosition = new Vector2(
                healthBarCenter.x - healthBarSize.x * 0.5f, healthBarCenter.y);
            trackImage.rectTransform.sizeDelta = healthBarSize;
            trackImage.transform.SetSiblingIndex(0);

            // The fill shares the track's position and height and differs only in width: at health
            // 0.5 it is 173 of 346 units wide, and at 0 it has zero width.
            fillImage.rectTransform.anchoredPosition = trackImage.rectTransform.anchoredPosition;
            fillImage.rectTransform.sizeDelta = new Vector2(healthBarSize.x * healthFraction, healthBarSize.y);
            fillImage.color = healthColor;
            fillImage.raycastTarget = false;
            fillImage.transform.SetSiblingIndex(1);

            if (frameImage != null)
            {
                RectTransform frameRect = frameImage.rectTransform;
                // Stretched over the whole panel with zero offsets, ignoring the sprite's aspect
                // ratio.
                frameRect.anchorMin = Vector2.zero;
                frameRect.anchorMax = Vector2.one;
                frameRect.offsetMin = frameRect.offsetMax = Vector2.zero;
                frameRect.anchoredPosition = Vector2.zero;
                frameRect.localScale = Vector3.one;
                frameImage.preserveAspect = false;
                frameImage.raycastTarget = false;
                if (doorFrameSprite != null) frameImage.sprite = doorFrameSprite;
                // Sibling order sets the UI draw order: track, then fill, then frame, with the
                // label last so it draws above all of them.
                frameImage.transform.SetSiblingIndex(2);
            }

            healthLabel.transform.SetAsLastSibling();
        }

        void ConfigurePanelCanvas()
        {
            // Reapplied every frame, overriding any inspector changes. The canvas RectTransform is
            // stretched to fill its parent.
            panelCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            panelCanvas.overrideSorting = true;
            panelCanvas.sortingOrder = PreviewCanvasSortingOrder;
            if (panelCanvas.transform is RectTransform canvasRect)
            {
                canvasRect.anchorMin = Vector2.zero;
                canvasRect.anchorMax = Vector2.one;
                canvasRect.pivot = Vector2.one * 0.5f;
                canvasRect.anchoredPosition = Vector2.zero;
                canvasRect.sizeDelta = Vector2.zero;
                canvasRect.localScale = Vector3.one;
                canvasRect.offsetMin = canvasRect.offsetMax = Vector2.zero;
            }
            panelCanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales from a 1920×1080 reference matched fully on height, so at 2160 pixels high
            // each canvas unit is two pixels whatever the width.
            panelCanvasScaler.referenceResolution = new Vector2(1920f, 1080f);
            panelCanvasScaler.matchWidthOrHeight = 1f;
        }
    }
}
