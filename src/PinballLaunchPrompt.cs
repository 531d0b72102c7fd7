/*
 * Shows a screen-space text label that follows the ball while the game manager's CanLaunch is
 * true, and hides it otherwise. Start configures the authored Canvas, scaler and TMP label once
 * and caches their RectTransforms. LateUpdate then projects the ball through the main camera into
 * canvas-local coordinates, offsets the label from that point and pulses its alpha every frame.
 * The cached rects are set only in ConfigureAuthoredPrompt, so if the Canvas or label is
 * unassigned at Start, LateUpdate never moves the label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    ///     Projects an authored screen-space prompt above the pinball once a
    ///     session is waiting for launch. The Canvas, TMP label, safe-area
    ///     scaler and scene placement all remain authored in Unity. The
    ///     gentle opacity oscillation and the ball-relative projection
    ///     are the only prompt behaviours that belong in code.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PinballLaunchPrompt : MonoBehaviour
    {
        /// <summary>
        /// Lower end of the alpha pulse; LateUpdate maps a 0..1 wave onto 0.64..0.96, so the label
        /// never fully fades out.
        /// </summary>
        private const float DefaultOpacityOscillationSpeed = 0.7f;
        private const float MinimumPromptOpacity = 0.64f;
        private const float MaximumPromptOpacity = 0.96f;

        [Header("Authored UI References")]
        [SerializeField, Tooltip("The authored Screen Space Overlay Canvas for the launch prompt.")]
        private Canvas promptCanvas;

        [SerializeField, Tooltip("The authored TMP label named Launch Prompt beneath the Canvas.")]
        private TMP_Text promptText;

        [SerializeField] private CanvasScaler promptCanvasScaler;

        [Header("Prompt Layout and Style")]
        [SerializeField] private Vector2 promptOffset = new(0f, -178f);
        [SerializeField] private Vector2 promptSize = new(560f, 132f);

        [SerializeField]
        private string promptMessage = "CLICK THE SHINY BALL\nPULL DOWN  •  RELEASE";

        [SerializeField] private Color promptColor = DefaultPromptColor;
        /// <summary>
        /// Starting size only, because auto-sizing is enabled afterwards and TMP then picks a size
        /// between the minimum and maximum below.
        /// </summary>
        [SerializeField] private float promptFontSize = 32f;
        [SerializeField] private float promptMinimumFontSize = 22f;
        [SerializeField] private float promptMaximumFontSize = 32f;
        [SerializeField] private float promptCharacterSpacing = 1.5f;

        [SerializeField, Min(0.1f), Tooltip("Angular speed of the gentle opacity cycle.")]
        private float opacityOscillationSpeed = DefaultOpacityOscillationSpeed;

        private static readonly Color DefaultPromptColor = new(1f, 0.88f, 0.68f, 1f);

        private PinballGameManager manager;
        private Camera worldCamera;
        private RectTransform canvasRect;
        private RectTransform promptRect;

        private void OnEnable()
        {
            // Skipped outside play mode so edit-time enabling does not reach for the singleton.
            if (!Application.isPlaying)
                return;

            manager = PinballGameManager.Instance;
            // Avoid a one-frame appearance when enabling between prompts.
            if (promptText != null)
                promptText.enabled = false;
        }

        private void Start()
        {
            // Runs after OnEnable; if the manager is still null here, the label falls back to the
            // default TMP font.
            manager = PinballGameManager.Instance;
            ConfigureAuthoredPrompt();
        }

        private void LateUpdate()
        {
            // Retried every frame, so a manager that appears after Start is still picked up.
            if (manager == null)
                manager = PinballGameManager.Instance;

            // Any missing reference keeps the label hidden rather than leaving it at a stale
            // position.
            if (manager == null || promptCanvas == null || promptCanvasScaler == null || promptText == null)
            {
                if (promptText != null)
                    promptText.enabled = false;
                return;
            }

            var shouldShow = manager.CanLaunch;
            promptText.enabled = shouldShow;
            if (!shouldShow || manager.ball == null)
                return;

            if (worldCamera == null)
                worldCamera = Camera.main;
            if (worldCamera == null || canvasRect == null || promptRect == null)
                return;

            var screenPoint = worldCamera.WorldToScreenPoint(manager.ball.transform.position);
            // A z at or below the near plane means the ball is behind or too close to the camera,
            // where the projection is meaningless. The null camera argument matches the overlay
            // render mode forced in ConfigureAuthoredPrompt.
            if (screenPoint.z <= worldCamera.nearClipPlane
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    canvasRect, new Vector2(screenPoint.x, screenPoint.y),
                    null, out var localPoint))
            {
                promptText.enabled = false;
                return;
            }

            promptRect.anchoredPosition = localPoint + promptOffset;
            // Scale is forced back to one every frame, so the projected offset is always in
            // unscaled canvas units.
            promptRect.localScale = Vector3.one;

            // Uses unscaled time, so the pulse keeps running when Time.timeScale is zero. At the
            // default 0.7 rad/s, one full cycle takes about 2π/0.7 ≈ 9 seconds.
            var wave = (Mathf.Sin(Time.unscaledTime * opacityOscillationSpeed) + 1f) * 0.5f;
            promptText.alpha = Mathf.Lerp(MinimumPromptOpacity, MaximumPromptOpacity, wave);
        }

        private void ConfigureAuthoredPrompt()
        {
            if (promptCanvas == null || promptText == null)
                return;

            canvasRect = promptCanvas.transform as RectTransform;
            promptRect = promptText.rectTransform;

            // Overlay mode is required because LateUpdate passes a null camera when converting the
            // screen point.
            promptCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            promptCanvas.sortingOrder = 240;
            if (promptCanvasScaler != null)
            {
                promptCanvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Lays out the canvas against a 1920×1080 reference, and 0.5 blends width and
                // height equally when the screen aspect differs.
                promptCanvasScaler.referenceResolution = new Vector2(1920, 1080);
                promptCanvasScaler.matchWidthOrHeight = 0.5f;
            }

            // Centred anchors and pivot make anchoredPosition measure from the parent's centre,
            // which lines up with the canvas-local point when the canvas pivot is also centred.
            promptRect.anchorMin = promptRect.anchorMax = promptRect.pivot = new Vector2(0.5f, 0.5f);
            promptRect.sizeDelta = promptSize;

            // Borrows the score label's font so both texts share a typeface when the manager is
            // available.
            promptText.font = manager != null && manager.scoreText != null
                ? manager.scoreText.font
                : TMP_Settings.defaultFontAsset;
            promptText.text = promptMessage;
            promptText.fontSize = promptFontSize;
            promptText.fontWeight = FontWeight.Bold;
            promptText.characterSpacing = promptCharacterSpacing;
            promptText.alignment = TextAlignmentOptions.Center;
            promptText.color = promptColor;
            promptText.enableAutoSizing = true;
            promptText.fontSizeMin = promptMinimumFontSize;
            promptText.fontSizeMax = promptMaximumFontSize;
            // Keeps the label out of UI raycasts, so it never blocks pointer events on UI beneath
            // it.
            promptText.raycastTarget = false;
            // Starts hidden; only LateUpdate turns the label on, once CanLaunch and the projection
            // succeed.
            promptText.enabled = false;
        }
    }
}
