/*
 * Drives the run's overlay from the game manager's state every frame, and provides a static helper
 * that fades to black and loads a scene. Update reads the manager's state, session, stage,
 * overview progress and stage-clear countdown, and derives alphas, scales and text for the HUD,
 * the results modal, the stage title, the GUARDED card and a full-screen cinematic fade. A shared
 * black image carries both the scene fade-in and the ball-loss transition. Nothing is drawn until
 * TryInitializePresentation succeeds, which needs every required reference and the manager's score
 * font. PinballSceneFade's static pending flag carries a fade-in request across a scene load until
 * ConsumeFadeIn reads it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballGameManager))]
    public sealed class PinballRunPresentation : MonoBehaviour
    {
        /// <summary>
        /// Alpha units per unscaled second for HUD and modal fades, so a full 0 to 1 change takes
        /// 0.125 s.
        /// </summary>
        private const float FadeSpeed = 8f;
        /// <summary>
        /// Layout values are offsets and sizes measured from the parent's centre, because they are
        /// applied through SetCentered.
        /// </summary>
        private static readonly Vector2 VictoryDetailPosition = new Vector2(0f, -140f);
        private static readonly Vector2 VictoryDetailSize = new Vector2(1500f, 90f);
        private static readonly Vector2 PopupSize = new Vector2(1040f, 700f);
        private static readonly Vector2 TitlePosition = new Vector2(0f, 248f);
        private static readonly Vector2 TitleSize = new Vector2(900f, 90f);
        private static readonly Vector2 InstructionsPosition = new Vector2(0f, -24f);
        private static readonly Vector2 InstructionsSize = new Vector2(900f, 430f);
        private static readonly Vector2 PopupButtonPosition = new Vector2(0f, -432f);
        private static readonly Vector2 PopupButtonSize = new Vector2(430f, 144f);
        private static readonly Vector2 PopupButtonLabelSize = new Vector2(350f, 76f);
        private static readonly Vector2 DefeatTitlePosition = new Vector2(0f, 40f);
        private static readonly Vector2 DefeatTitleSize = new Vector2(1200f, 240f);
        private static readonly Vector2 DefeatButtonPosition = new Vector2(0f, -430f);
        private static readonly Vector2 DefeatButtonSize = new Vector2(430f, 144f);
        private static readonly Vector2 DefeatButtonLabelSize = new Vector2(350f, 80f);
        private static readonly Color PopupBackdropColor = new Color(0.015f, 0.008f, 0.020f, 0.98f);
        private static readonly Color TitleCardBackdropColor = new Color(0f, 0f, 0f, 0.78f);
        private static readonly Color PanelColor = new Color(0.055f, 0.025f, 0.045f, 0.97f);
        private static readonly Color Cream = new Color(0.96f, 0.88f, 0.77f);
        private static readonly Color Crimson = new Color(0.72f, 0.20f, 0.27f);
        private static readonly Color Amber = new Color(0.91f, 0.63f, 0.30f);
        private static readonly Color ModalBackdropColor = new Color(0f, 0f, 0f, 0.58f);
        private static readonly Color ButtonHighlightColor = new Color(1f, 0.78f, 0.76f);
        private static readonly Color ButtonPressedColor = new Color(0.76f, 0.32f, 0.36f);

        [Header("Authored presentation hierarchy")]
        [SerializeField, Tooltip("Existing overlay Canvas containing this presentation's authored hierarchy.")]
        private Canvas presentationCanvas;
        [SerializeField, Tooltip("CanvasGroup on the gameplay HUD Canvas, separate from the presentation Canvas.")]
        private CanvasGroup gameplayHud;
        /// <summary>
        /// Every reference from here to retryButtonLabel is checked by HasRequiredReferences, and
        /// initialization waits until all of them are assigned.
        /// </summary>
        [SerializeField] private CanvasGroup modal;
        [SerializeField] private RectTransform panel;
        [SerializeField] private TMP_Text heading;
        [SerializeField] private TMP_Text detail;
        [SerializeField] private TMP_Text footer;
        [SerializeField] private CanvasGroup intro;
        [SerializeField] private Image introBackdrop;
        [SerializeField] private TMP_Text introText;
        [SerializeField] private CanvasGroup guarded;
        [SerializeField] private TMP_Text guardedTitle;
        [SerializeField] private TMP_Text guardedDetail;
        [SerializeField] private Image cinematicFade;
        [SerializeField] private Image modalBackdrop;
        [SerializeField] private Image panelImage;
        [SerializeField] private Image accentImage;
        [SerializeField] private Image ballLossFlash;
        [SerializeField] private Image ballLossFade;
        [SerializeField] private Button retryButton;
        [SerializeField] private RectTransform retryButtonRect;
        [SerializeField] private Image retryButtonImage;
        [SerializeField] private TMP_Text retryButtonLabel;
        /// <summary>
        /// When null, the results button keeps whatever sprite its Image already has.
        /// </summary>
        [SerializeField, Tooltip("Optional gothic nine-slice frame for the results button.")]
        private Sprite gothicButtonSprite;

        [Header("Results pop-up (copied from the main menu Controls popup)")]
        [SerializeField, Tooltip("PopUpBox sprite used by the main menu Controls panel.")]
        private Sprite popupBoxSprite;
        /// <summary>
        /// When null, the popup falls back to the manager's score text font.
        /// </summary>
        [SerializeField, Tooltip("Font used by the main menu Controls panel (MedievalSharp SDF).")]
        private TMP_FontAsset popupFont;

        private PinballGameManager manager;
        /// <summary>
        /// Starts at -1 so the first initialized Update always writes the stage title.
        /// </summary>
        private int observedSession = -1;
        private int observedStage = -1;
        /// <summary>
        /// Captured once at initialization and restored when the component is disabled or
        /// destroyed, so the HUD is not left faded out.
        /// </summary>
        private float originalHudAlpha = 1f;
        /// <summary>
        /// True only when a scene fade-in was pending at initialization. It is cleared once the
        /// fade has finished.
        /// </summary>
        private bool startFadeActive;
        private float startFadeElapsed;
        private bool presentationInitialized;
        /// <summary>
        /// Blocks a second menu load from repeated clicks after a victory.
        /// </summary>
        private bool leavingToMenu;
        private const float DefeatTitleFontSize = 150f;
        private const float DefeatButtonFontSize = 34f;
        private const string DefeatButtonText = "RETRY";
        private const string DefeatTitle = "YOU LOSE";
        private const string VictoryTitle = "YOU WON";
        private const string VictoryDetailText = "YOU SUCCESSFULLY DEFENDED THE GATE";
        private const string VictoryButtonText = "MAIN MENU";
        private const string MainMenuSceneName = "MainMenu";
        private const float VictoryDetailFontSize = 44f;
        private const float PopupTitleFontSize = 52f;
        private const float PopupInstructionsFontSize = 28f;
        private const float PopupButtonFontSize = 34f;
        private const float PopupPanelAlpha = 0.98f;
        /// <summary>
        /// Ball-loss timeline in seconds: the flash decays over 0 to 0.20, black fades in over 0.12
        /// to 0.42, holds, then fades out over 0.60 to 1.22.
        /// </summary>
        private const float BallLossFlashDuration = 0.20f;
        private const float BallLossFadeInDelay = 0.12f;
        private const float BallLossFadeInDuration = 0.30f;
        private const float BallLossFadeOutDelay = 0.60f;
        private const float BallLossFadeOutDuration = 0.62f;
        private const float BallLossTransitionDuration = BallLossFadeOutDelay + BallLossFadeOutDuration;
        private static readonly Color BallLossFlashColor = new Color(0.75f, 0.015f, 0.025f, 1f);
        private const float BallLossFlashAlpha = 0.28f;
        /// <summary>
        /// Converts the manager's 0 to 1 overview progress into seconds, so the opening black
        /// clears by progress 0.4 / 4.8, about 0.083.
        /// </summary>
        private const float OverviewDuration = 4.8f;
        /// <summary>
        /// Treated as the starting value of manager.StageClearSeconds, which counts down. Elapsed
        /// time is this minus the remaining seconds.
        /// </summary>
        private const float StageTransitionDuration = 5.6f;
        private const float OverviewFadeSeconds = 0.4f;
        private const float ClearFadeSeconds = 0.8f;
        /// <summary>
        /// The GUARDED card arrives over 0.35 s, is fully visible until 3.6 s, and is gone at 4.4 s
        /// into the clear.
        /// </summary>
        private const float GuardedHoldSeconds = 3.6f;
        private const float GuardedFadeSeconds = 0.8f;
        private const float GuardedArrivalSeconds = 0.35f;
        /// <summary>
        /// Overview progress fractions between which the stage title fades out.
        /// </summary>
        private const float TitleFadeStart = 0.60f;
        private const float TitleFadeEnd = 0.80f;
        private const float ButtonSpriteAlpha = 0.85f;
        private const float ButtonFallbackAlpha = 0.16f;
        private const float ButtonFeedbackFadeSeconds = 0.08f;
        private const float IntroFontSize = 112f;
        private const float GuardedTitleFontSize = 126f;
        private const float GuardedDetailFontSize = 32f;

        /// <summary>
        /// RequireComponent makes sure the manager is on this same GameObject.
        /// </summary>
        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();
        }

        /// <summary>
        /// Calling again during a transition restarts it from the flash, because elapsed time is
        /// reset to zero.
        /// </summary>
        public void PlayBallLostTransition()
        {
            ballLossTransitionElapsed = 0f;
            ballLossTransitionActive = true;
        }

        private bool ballLossTransitionActive;
        private float ballLossTransitionElapsed;

        private void Start()
        {
            TryInitializePresentation();
        }

        /// <summary>
        /// Initialization is retried every frame until it succeeds. After that, each visual is
        /// recomputed from the manager's state and nothing is cached between frames except alphas
        /// that fade with MoveTowards.
        /// </summary>
        private void Update()
        {
            if (manager == null) return;
            if (!presentationInitialized)
            {
                TryInitializePresentation();
                if (!presentationInitialized) return;
            }

            // Stage 1 is assumed when there is no encounter.
            int stage = manager.Encounter != null ? manager.Encounter.StageNumber : 1;
            // The title text is rewritten only when the session or stage number changes.
            if (observedSession != manager.SessionNumber || observedStage != stage)
            {
                observedSession = manager.SessionNumber;
                observedStage = stage;
                introText.text = manager.Encounter != null ? $"STAGE {stage}" : string.Empty;
            }

            bool clear = manager.State == PinballGameState.StageClear;
            bool gameOver = manager.State == PinballGameState.GameOver;
            // The HUD hides during stage clear, overview and menu, and returns to its captured
            // alpha in any other state.
            float targetHudAlpha = clear || manager.State == PinballGameState.Overview || manager.State == PinballGameState.Menu
                ? 0f
                : originalHudAlpha;
            // Unscaled time keeps the fades moving while Time.timeScale is zero.
            gameplayHud.alpha = Mathf.MoveTowards(gameplayHud.alpha, targetHudAlpha, Time.unscaledDeltaTime * FadeSpeed);
            modal.alpha = Mathf.MoveTowards(modal.alpha, gameOver ? 1f : 0f, Time.unscaledDeltaTime * FadeSpeed);
            // Input is enabled as soon as the game is over, even while the modal alpha is still
            // rising.
            modal.blocksRaycasts = gameOver;
            modal.interactable = gameOver;
            // The panel grows from 96% to full size as the modal appears. For example, alpha 0.5
            // gives SmoothStep 0.5 and a scale of 0.98.
            panel.localScale = Vector3.one * Mathf.Lerp(0.96f, 1f, Mathf.SmoothStep(0f, 1f, modal.alpha));
            retryButton.gameObject.SetActive(gameOver);
            footer.gameObject.SetActive(false);
            // Text and layout are reapplied every frame of game over, so they follow
            // manager.Victory if it changes.
            if (gameOver)
            {
                heading.text = manager.Victory ? VictoryTitle : DefeatTitle;
                detail.text = manager.Victory ? VictoryDetailText : string.Empty;
                detail.gameObject.SetActive(manager.Victory);
                ApplyResultsLayout(manager.Victory);
            }

            bool overview = manager.State == PinballGameState.Overview;
            float progress = overview ? Mathf.Clamp01(manager.OverviewProgress) : 1f;
            // The title stays fully visible until progress 0.6. For example, progress 0.7 gives
            // InverseLerp 0.5, SmoothStep 0.5 and alpha 0.5. It is zero outside the overview.
            float titleAlpha = overview
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TitleFadeStart, TitleFadeEnd, progress))
                : 0f;
            intro.alpha = titleAlpha;

            // Example: 1.6 s remaining gives 5.6 - 1.6 = 4.0 s elapsed. The clamp keeps values
            // outside 0 to 5.6 from overshooting.
            float stageElapsed = Mathf.Clamp(StageTransitionDuration - manager.StageClearSeconds, 0f, StageTransitionDuration);
            float guardedArrival = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(stageElapsed / GuardedArrivalSeconds));
            // Example: 4.0 s elapsed gives (4.0 - 3.6) / 0.8 = 0.5, which SmoothStep maps to 0.5
            // visibility.
            float guardedVisibility = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((stageElapsed - GuardedHoldSeconds) / GuardedFadeSeconds));
            guarded.alpha = clear ? guardedArrival * guardedVisibility : 0f;
            // The title grows from 0.92 to 1.04 over the hold period. Its scale is updated even
            // when the card is hidden.
            guardedTitle.rectTransform.localScale = Vector3.one *
                Mathf.Lerp(0.92f, 1.04f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(stageElapsed / GuardedHoldSeconds)));
            guardedDetail.text = string.IsNullOrEmpty(manager.NextStageTitle)
                ? "THE GATE HOLDS"
                : $"NEXT: {manager.NextStageTitle}";

            // During a clear, the screen stays clear until the last 0.8 s of the countdown and
            // reaches black at zero, for example 0.4 s left gives alpha 0.5. In an overview it
            // starts black and clears within 0.4 s, for example progress 0.0417 gives 0.0417 × 4.8
            // / 0.4 = 0.5, so alpha 0.5.
            float cinematicAlpha = clear
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ClearFadeSeconds - manager.StageClearSeconds) / ClearFadeSeconds))
                : overview
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress * OverviewDuration / OverviewFadeSeconds))
                    : 0f;
            cinematicFade.color = new Color(0f, 0f, 0f, cinematicAlpha);
            // Runs after the other visuals. It also drives the scene fade-in, so it must run even
            // when no ball was lost.
            UpdateBallLostTransition();
        }

        private bool HasRequiredReferences()
        {
            return presentationCanvas != null
                && gameplayHud != null
                && modal != null
                && panel != null
                && heading != null
                && detail != null
                && footer != null
                && intro != null
                && introBackdrop != null
                && introText != null
                && guarded != null
                && guardedTitle != null
                && guardedDetail != null
                && cinematicFade != null
                && modalBackdrop != null
                && panelImage != null
                && accentImage != null
                && ballLossFlash != null
                && ballLossFade != null
                && retryButton != null
                && retryButtonRect != null
                && retryButtonImage != null
                && retryButtonLabel != null;
        }

        /// <summary>
        /// Needs the score font because the intro and GUARDED labels reuse it. The early return
        /// makes this a no-op after the first success, so the click listener is added only once.
        /// </summary>
        private void TryInitializePresentation()
        {
            if (presentationInitialized || manager == null || !HasRequiredReferences() || manager.scoreText == null || manager.scoreText.font == null)
            {
                return;
            }

            var font = manager.scoreText.font;
            ConfigureLabel(introText, font, IntroFontSize, Cream);
            introText.fontStyle = FontStyles.Bold;
            introText.characterSpacing = 6f;
            ConfigureLabel(guardedTitle, font, GuardedTitleFontSize, Amber);
            guardedTitle.text = "GUARDED";
            guardedTitle.fontStyle = FontStyles.Bold;
            guardedTitle.characterSpacing = 6f;
            ConfigureLabel(guardedDetail, font, GuardedDetailFontSize, Cream);
            ConfigurePopup(popupFont != null ? popupFont : font);
            // The GUARDED card is moved last so it draws above the intro, and both draw above
            // their other siblings.
            intro.transform.SetAsLastSibling();
            guarded.transform.SetAsLastSibling();
            // The backdrops are made transparent and ignore raycasts, so these overlays never
            // catch clicks.
            introBackdrop.color = Color.clear;
            introBackdrop.raycastTarget = false;
            var guardedImage = guarded.GetComponent<Image>();
            if (guardedImage != null)
            {
                guardedImage.color = Color.clear;
                guardedImage.raycastTarget = false;
            }

            modal.alpha = 0f;
            modal.blocksRaycasts = false;
            modal.interactable = false;
            // Read-and-clear, so only the first presentation to initialize after a FadeOutAndLoad
            // plays the fade-in.
            startFadeActive = PinballSceneFade.ConsumeFadeIn();
            startFadeElapsed = 0f;
            cinematicFade.color = Color.clear;
            cinematicFade.raycastTarget = false;
            ballLossFlash.color = Color.clear;
            ballLossFlash.raycastTarget = false;
            ballLossFade.color = Color.clear;
            ballLossFade.raycastTarget = false;
            intro.alpha = 0f;
            intro.blocksRaycasts = false;
            intro.interactable = false;
            guarded.alpha = 0f;
            guarded.blocksRaycasts = false;
            guarded.interactable = false;
            retryButton.onClick.AddListener(OnResultsButtonPressed);
            // Captured here, before Update starts changing the HUD alpha.
            originalHudAlpha = gameplayHud.alpha;
            presentationInitialized = true;
        }

        /// <summary>
        /// On defeat this restarts immediately on every click. On victory it starts a single
        /// fade-out coroutine on this component that loads the main menu.
        /// </summary>
        private void OnResultsButtonPressed()
        {
            if (!manager.Victory)
            {
                manager.RestartGame();
                return;
            }

            if (leavingToMenu) return;
            leavingToMenu = true;
            StartCoroutine(PinballSceneFade.FadeOutAndLoad(MainMenuSceneName));
        }

        /// <summary>
        /// Labels are set to ignore raycasts so they never block clicks meant for the button
        /// underneath.
        /// </summary>
        private static void ConfigureLabel(TMP_Text label, TMP_FontAsset font, float fontSize, Color color)
        {
            label.font = font;
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = color;
            label.raycastTarget = false;
        }

        /// <summary>
        /// Anchors and pivot are both placed at the centre, so position is an offset from the
        /// parent's centre and size is the absolute size.
        /// </summary>
        private static void SetCentered(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Resets style, spacing and auto-sizing so settings from earlier configuration do not
        /// carry over, and forces the Cream colour.
        /// </summary>
        private static void StyleText(TMP_Text label, TMP_FontAsset font, float size)
        {
            label.font = font;
            label.fontSize = size;
            label.fontStyle = FontStyles.Normal;
            label.characterSpacing = 0f;
            label.enableAutoSizing = false;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Cream;
            label.raycastTarget = false;
        }

        /// <summary>
        /// Runs every frame of game over and overrides the popup layout from ConfigurePopup. Both
        /// outcomes use the Defeat* heading and button placement, and only the detail line gets a
        /// victory-specific layout. The panel Image is turned off.
        /// </summary>
        private void ApplyResultsLayout(bool victory)
        {
            panelImage.enabled = false;
            retryButtonLabel.text = victory ? VictoryButtonText : DefeatButtonText;
            if (victory)
            {
                SetCentered(detail.rectTransform, VictoryDetailPosition, VictoryDetailSize);
                detail.fontSize = VictoryDetailFontSize;
            }
            SetCentered(heading.rectTransform, DefeatTitlePosition, DefeatTitleSize);
            heading.fontSize = DefeatTitleFontSize;
            SetCentered(retryButtonRect, DefeatButtonPosition, DefeatButtonSize);
            SetCentered(retryButtonLabel.rectTransform, Vector2.zero, DefeatButtonLabelSize);
            retryButtonLabel.fontSize = DefeatButtonFontSize;
        }

        /// <summary>
        /// Called once from initialization. It sets the results modal's base look;
        /// ApplyResultsLayout later moves the heading and button and replaces the label text.
        /// </summary>
        private void ConfigurePopup(TMP_FontAsset font)
        {
            modalBackdrop.color = PopupBackdropColor;
            // A raycast-catching backdrop stops clicks from reaching the game behind the modal
            // once modal.blocksRaycasts is true.
            modalBackdrop.raycastTarget = true;

            panelImage.sprite = popupBoxSprite;
            panelImage.type = Image.Type.Simple;
            panelImage.preserveAspect = false;
            panelImage.color = new Color(1f, 1f, 1f, popupBoxSprite != null ? PopupPanelAlpha : 0f);
            panelImage.raycastTarget = false;
            SetCentered(panel, Vector2.zero, PopupSize);

            accentImage.gameObject.SetActive(false);
            footer.gameObject.SetActive(false);

            SetCentered(heading.rectTransform, TitlePosition, TitleSize);
            StyleText(heading, font, PopupTitleFontSize);
            SetCentered(detail.rectTransform, InstructionsPosition, InstructionsSize);
            StyleText(detail, font, PopupInstructionsFontSize);

            SetCentered(retryButtonRect, PopupButtonPosition, PopupButtonSize);
            // Only replaces the button's sprite when one is assigned.
            if (gothicButtonSprite != null)
            {
                retryButtonImage.sprite = gothicButtonSprite;
            }
            retryButtonImage.color = Color.white;
            retryButtonImage.preserveAspect = true;
            retryButtonImage.raycastTarget = true;
            retryButton.targetGraphic = retryButtonImage;
            retryButton.transition = Selectable.Transition.ColorTint;
            // ColorBlock is a struct, so it is copied, edited and assigned back for the button to
            // take the change.
            var colors = retryButton.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = ButtonHighlightColor;
            colors.selectedColor = ButtonHighlightColor;
            colors.pressedColor = ButtonPressedColor;
            colors.fadeDuration = ButtonFeedbackFadeSeconds;
            retryButton.colors = colors;
            SetCentered(retryButtonLabel.rectTransform, Vector2.zero, PopupButtonLabelSize);
            StyleText(retryButtonLabel, font, PopupButtonFontSize);
            retryButtonLabel.text = "PLAY AGAIN";
        }

        /// <summary>
        /// One black image, ballLossFade, is shared by the scene fade-in and the ball-loss
        /// transition. Each frame the scene fade-in alpha is computed first and is never lowered by
        /// the ball-loss fade.
        /// </summary>
        private void UpdateBallLostTransition()
        {
            float startAlpha = 0f;
            if (startFadeActive)
            {
                startFadeElapsed += Time.unscaledDeltaTime;
                // The screen holds black for 0.4 s and then clears over 2.6 s. For example, 1.7 s
                // elapsed gives (1.7 - 0.4) / 2.6 = 0.5, so alpha 0.5.
                startAlpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((startFadeElapsed - PinballSceneFade.FadeInHoldSeconds) / PinballSceneFade.FadeInSeconds));
                if (startAlpha <= 0f)
                {
                    startFadeActive = false;
                }
            }

            // With no ball-loss transition running, only the scene fade-in is shown.
            if (!ballLossTransitionActive)
            {
                ballLossFlash.color = Color.clear;
                ballLossFade.color = new Color(0f, 0f, 0f, startAlpha);
                return;
            }

            ballLossTransitionElapsed += Time.unscaledDeltaTime;
            // The flash falls linearly from 0.28 to zero. For example, at 0.1 s it is 0.28 × 0.5 =
            // 0.14.
            float flashIntensity = BallLossFlashAlpha *
                (1f - Mathf.Clamp01(ballLossTransitionElapsed / BallLossFlashDuration));
            float fadeInAlpha = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.Clamp01((ballLossTransitionElapsed - BallLossFadeInDelay) / BallLossFadeInDuration));
            float fadeOutAlpha = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.Clamp01((ballLossTransitionElapsed - BallLossFadeOutDelay) / BallLossFadeOutDuration));
            // For example, at 0.6 s fade-in is 1 and fade-out 0, so the screen is black. At 0.91 s
            // fade-out is SmoothStep(0.5) = 0.5, so alpha 0.5. Max keeps the scene fade-in from
            // being lightened.
            float fadeAlpha = Mathf.Max(fadeInAlpha * (1f - fadeOutAlpha), startAlpha);

            ballLossFlash.color = new Color(
                BallLossFlashColor.r,
                BallLossFlashColor.g,
                BallLossFlashColor.b,
                flashIntensity);
            ballLossFade.color = new Color(0f, 0f, 0f, fadeAlpha);

            // Ends at 1.22 s and hands the shared image back to the scene fade-in alone.
            if (ballLossTransitionElapsed >= BallLossTransitionDuration)
            {
                ballLossTransitionActive = false;
                ballLossFlash.color = Color.clear;
                ballLossFade.color = new Color(0f, 0f, 0f, startAlpha);
            }
        }

        /// <summary>
        /// Reactivates the canvas that OnDisable hid.
        /// </summary>
        private void OnEnable()
        {
            if (presentationCanvas != null && !presentationCanvas.gameObject.activeSelf)
            {
                presentationCanvas.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Hides the presentation canvas and restores the HUD alpha that Update may have faded. The
        /// restore only happens after initialization, because originalHudAlpha is valid only from
        /// then on.
        /// </summary>
        private void OnDisable()
        {
            if (presentationInitialized && gameplayHud != null) gameplayHud.alpha = originalHudAlpha;
            if (presentationCanvas != null)
            {
                presentationCanvas.gameObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if (presentationInitialized && gameplayHud != null) gameplayHud.alpha = originalHudAlpha;
            if (presentationCanvas != null)
            {
                presentationCanvas.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Fades the screen to black before loading a scene and leaves a pending flag so the
    /// destination scene can fade in once.
    /// </summary>
    public static class PinballSceneFade
    {
        /// <summary>
        /// Fade-out length used by FadeOutAndLoad. The two fade-in values below are read by
        /// PinballRunPresentation for the destination scene's fade-in.
        /// </summary>
        public const float FadeOutSeconds = 1.1f;
        public const float FadeInHoldSeconds = 0.40f;
        public const float FadeInSeconds = 2.60f;
        /// <summary>
        /// A high sorting order places the overlay above screen-space canvases that have lower
        /// sorting orders.
        /// </summary>
        private const int OverlaySortingOrder = 5000;

        /// <summary>
        /// Static, so the flag survives the scene load that FadeOutAndLoad starts.
        /// </summary>
        public static bool FadeInPending { get; private set; }

        /// <summary>
        /// Returns true at most once for each time the flag is set.
        /// </summary>
        public static bool ConsumeFadeIn()
        {
            bool pending = FadeInPending;
            FadeInPending = false;
            return pending;
        }

        /// <summary>
        /// Must run as a coroutine. It builds a full-screen black overlay, fades it in on unscaled
        /// time, sets the pending flag and then loads the scene.
        /// </summary>
        public static System.Collections.IEnumerator FadeOutAndLoad(string sceneName)
        {
            var overlayObject = new GameObject("Scene Fade Overlay");
            var canvas = overlayObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = OverlaySortingOrder;
            var blackObject = new GameObject("Black");
            blackObject.transform.SetParent(overlayObject.transform, false);
            var black = blackObject.AddComponent<UnityEngine.UI.Image>();
            black.color = Color.clear;
            var rect = black.rectTransform;
            // Anchors stretched to the corners with zero offsets make the image cover the whole
            // screen.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            float elapsed = 0f;
            // On the final pass elapsed reaches 1.1 s, so the clamp gives alpha 1 and the screen
            // is fully black before the load.
            while (elapsed < FadeOutSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / FadeOutSeconds));
                black.color = new Color(0f, 0f, 0f, alpha);
                yield return null;
            }

            // The flag is set before the load so it is already in place when the loaded scene
            // reads it.
            FadeInPending = true;
            SceneManager.LoadScene(sceneName);
        }
    }
}
