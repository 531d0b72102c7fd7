/*
 * Runs a stage 1 coaching sequence on top of the game manager. Update watches the manager's
 * session number, state, encounter and combat. A new session restarts the sequence, and leaving
 * stage 1 or reaching game over ends it. The steps go from waiting for launch to a timed flipper
 * hint, then a DASH prompt when dash is ready and a FRENZY prompt when frenzy starts; frenzy first
 * skips the dash prompt. Both prompts set Time.timeScale to zero and dim the scene through an
 * optional dimming component, and SPACE resumes. The overlay is built once the score text has a
 * font, and prompts fade on unscaled time so they animate while paused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// First-run coaching for Stage 1: a short flipper hint after launch, then
    /// a paused DASH prompt once dash is ready and a paused FRENZY prompt once
    /// frenzy starts. SPACE dismisses each prompt and resumes play. The
    /// tutorial ends on game over or when the stage changes.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballGameManager))]
    public sealed class PinballTutorial : MonoBehaviour
    {
        public const string OverlayName = "Tutorial Prompt Overlay";

        private const int TutorialStageNumber = 1;
        /// <summary>
        /// Overlay canvases with a higher sorting order draw on top, so 260 places these prompts
        /// above overlays with lower values.
        /// </summary>
        private const int OverlaySortingOrder = 260;
        private const float FlipperHintSeconds = 4.0f;
        private const float FadeSpeed = 4.0f;
        private const float PulseSpeed = 3.0f;
        private const float PulseDepth = 0.18f;

        /// <summary>
        /// CanvasScaler reference size; every prompt position and size below is in this 1920x1080
        /// space, for example the flipper hint sits 300 units below centre.
        /// </summary>
        private static readonly Vector2 ReferenceResolution =
            new Vector2(1920.0f, 1080.0f);
        private static readonly Vector2 FlipperHintPosition =
            new Vector2(0.0f, -300.0f);
        private static readonly Vector2 FrenzyPromptPosition =
            new Vector2(0.0f, 140.0f);
        private static readonly Color PromptColor =
            new Color(1.0f, 0.9f, 0.72f, 1.0f);
        private static readonly Color FrenzyPromptColor =
            new Color(1.0f, 0.55f, 0.2f, 1.0f);
        private static readonly Color OutlineColor =
            new Color(0.05f, 0.01f, 0.02f, 1.0f);

        private const float FlipperHintFontSize = 46f;
        private const float DashPromptFontSize = 50f;
        private const float FrenzyPromptFontSize = 140f;
        private const float DashPromptGap = 28f;
        private const string DashIconName = "Dash Ability Icon";
        private const string FlipperHintText = "PRESS A OR D TO USE FLIPPERS";
        private const string DashPromptText = "PRESS SPACE TO DASH";
        private const string FrenzyPromptText = "SPAM SPACEBAR";

        private enum Step
        {
            WaitingForLaunch,
            WaitingForDash,
            DashPrompt,
            WaitingForFrenzy,
            FrenzyPrompt,
            Done
        }

        private PinballGameManager manager;
        private PinballOpeningDimming dimming;
        private Canvas overlayCanvas;
        private RectTransform overlayRect;
        private CanvasGroup flipperGroup;
        private CanvasGroup dashGroup;
        private CanvasGroup frenzyGroup;
        private RectTransform dashPromptRect;
        private RectTransform dashIconRect;
        /// <summary>
        /// Starting at Done with session -1 means nothing runs until the first Update sees a
        /// different session number and calls BeginSession.
        /// </summary>
        private Step step = Step.Done;
        private int observedSession = -1;
        private float flipperHintRemaining;
        /// <summary>
        /// Set only by Pause, so Resume restores timeScale to 1 only when this component froze it.
        /// </summary>
        private bool pausedByTutorial;

        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();
            // May be null; Pause and Resume check before dimming.
            dimming = GetComponent<PinballOpeningDimming>();
        }

        private void Update()
        {
            // Nothing advances until EnsureOverlay succeeds, which waits for the score text's
            // font.
            if (manager == null || !EnsureOverlay())
            {
                return;
            }

            // A new session resets the step and undoes any tutorial pause left from the previous
            // one.
            if (observedSession != manager.SessionNumber)
            {
                BeginSession();
            }

            // Runs before the switch, so a finished tutorial skips every step this frame and its
            // prompts fade out.
            if (step != Step.Done &&
                (manager.State == PinballGameState.GameOver ||
                 manager.Encounter == null ||
                 manager.Encounter.StageNumber != TutorialStageNumber))
            {
                FinishTutorial();
            }

            PinballCombat combat = manager.Combat;

            switch (step)
            {
                case Step.WaitingForLaunch:
                    // The flipper hint starts when play begins and lasts 4 seconds of unscaled
                    // time.
                    if (manager.State == PinballGameState.Playing)
                    {
                        flipperHintRemaining = FlipperHintSeconds;
                        step = Step.WaitingForDash;
                    }
                    break;

                case Step.WaitingForDash:
                    if (combat != null && manager.EncounterActive)
                    {
                        // Frenzy is checked first; if it is already on, the dash prompt is
                        // skipped, and after the frenzy prompt the step is Done, so the dash
                        // prompt never appears.
                        if (combat.IsFrenzy)
                        {
                            EnterFrenzyPrompt();
                        }
                        else if (combat.CanDash)
                        {
                            EnterDashPrompt();
                        }
                    }
                    break;

                case Step.DashPrompt:
                    // Update still runs while timeScale is 0, so SPACE is polled here to dismiss
                    // the prompt and unpause.
                    if (SpacePressedThisFrame())
                    {
                        Resume();
                        step = Step.WaitingForFrenzy;
                    }
                    break;

                case Step.WaitingForFrenzy:
                    if (combat != null && manager.EncounterActive && combat.IsFrenzy)
                    {
                        EnterFrenzyPrompt();
                    }
                    break;

                case Step.FrenzyPrompt:
                    if (SpacePressedThisFrame())
                    {
                        Resume();
                        step = Step.Done;
                    }
                    break;
            }

            UpdatePrompts();
        }

        private void BeginSession()
        {
            observedSession = manager.SessionNumber;
            Resume();
            flipperHintRemaining = 0f;
            step = Step.WaitingForLaunch;
        }

        private void FinishTutorial()
        {
            Resume();
            flipperHintRemaining = 0f;
            step = Step.Done;
        }

        private void EnterDashPrompt()
        {
            flipperHintRemaining = 0f;
            Pause(FindDashIcon());
            step = Step.DashPrompt;
        }

        private void EnterFrenzyPrompt()
        {
            flipperHintRemaining = 0f;
            // The frenzy prompt lights the dash icon as well.
            Pause(FindDashIcon());
            step = Step.FrenzyPrompt;
        }

        private void Pause(RectTransform litHud)
        {
            pausedByTutorial = true;
            // Freezes everything driven by scaled time until Resume.
            Time.timeScale = 0.0f;

            if (dimming != null)
            {
                dimming.SetTutorialDim(true, litHud);
            }
        }

        private void Resume()
        {
            if (dimming != null)
            {
                dimming.SetTutorialDim(false, null);
            }

            // Leaves timeScale alone when the pause was not made here.
            if (pausedByTutorial)
            {
                pausedByTutorial = false;
                Time.timeScale = 1.0f;
            }
        }

        private void UpdatePrompts()
        {
            // Uses unscaled time so fades work while paused; a rate of 4 per second takes a prompt
            // from 0 to 1 in 0.25 s.
            float fade = Time.unscaledDeltaTime * FadeSpeed;
            // Swings between 0.82 (sine 1) and 1.0 (sine -1), with a period of 2π / 3 ≈ 2.1 s.
            float pulse = 1.0f - PulseDepth * 0.5f *
                (1.0f + Mathf.Sin(Time.unscaledTime * PulseSpeed));

            if (flipperHintRemaining > 0f)
            {
                flipperHintRemaining -= Time.unscaledDeltaTime;
            }

            // Each alpha moves toward its target; when the hint timer runs out or the step moves
            // on, the prompt fades to zero rather than vanishing.
            flipperGroup.alpha = Mathf.MoveTowards(flipperGroup.alpha,
                flipperHintRemaining > 0f ? 1.0f : 0.0f, fade);
            dashGroup.alpha = Mathf.MoveTowards(dashGroup.alpha,
                step == Step.DashPrompt ? pulse : 0.0f, fade);
            frenzyGroup.alpha = Mathf.MoveTowards(frenzyGroup.alpha,
                step == Step.FrenzyPrompt ? pulse : 0.0f, fade);

            // Repositioned on every frame it is even partly visible, so it follows the icon during
            // fade-out too.
            if (dashGroup.alpha > 0.0f)
            {
                PlaceDashPrompt();
            }
        }

        private void PlaceDashPrompt()
        {
            RectTransform icon = FindDashIcon();

            if (icon == null)
            {
                return;
            }

            Canvas iconCanvas = icon.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases convert with a null camera; other render modes use the
            // canvas's worldCamera.
            Camera iconCamera = iconCanvas != null &&
                iconCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? iconCanvas.worldCamera
                    : null;
            // Midpoint of the icon's right edge, in world space.
            Vector3 rightCenter = icon.TransformPoint(
                new Vector3(icon.rect.xMax, icon.rect.center.y, 0f));
            Vector2 screenPoint =
                RectTransformUtility.WorldToScreenPoint(iconCamera, rightCenter);

            // The overlay is ScreenSpaceOverlay, so no camera is passed. With the prompt's
            // left-middle pivot, its left edge lands 28 units right of the icon.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    overlayRect, screenPoint, null, out Vector2 localPoint))
            {
                dashPromptRect.anchoredPosition =
                    localPoint + new Vector2(DashPromptGap, 0f);
            }
        }

        // The ability icon is created at runtime by the HUD, so it is looked
        // up by name and cached once found.
        private RectTransform FindDashIcon()
        {
            // Keeps searching each call until found, and searches again if the cached icon is
            // destroyed, since Unity's null check is true for destroyed objects.
            if (dashIconRect == null)
            {
                GameObject named = GameObject.Find(DashIconName);
                dashIconRect = named != null
                    ? named.transform as RectTransform
                    : null;
            }

            return dashIconRect;
        }

        private bool EnsureOverlay()
        {
            if (overlayCanvas != null)
            {
                return true;
            }

            // Without the score text's font the prompts can't be built, so the caller waits and
            // retries next frame.
            if (manager.scoreText == null || manager.scoreText.font == null)
            {
                return false;
            }

            // Reuse the HUD's font.
            TMP_FontAsset font = manager.scoreText.font;
            GameObject overlayObject = new GameObject(OverlayName);
            overlayCanvas = overlayObject.AddComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            overlayCanvas.sortingOrder = OverlaySortingOrder;

            CanvasScaler scaler = overlayObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = ReferenceResolution;
            // 0.5 blends width-based and height-based scaling equally.
            scaler.matchWidthOrHeight = 0.5f;
            overlayRect = overlayObject.transform as RectTransform;

            flipperGroup = CreatePrompt("Flipper Hint", font, FlipperHintText,
                FlipperHintFontSize, PromptColor,
                TextAlignmentOptions.Center, FlipperHintPosition,
                new Vector2(1400.0f, 120.0f), new Vector2(0.5f, 0.5f),
                out _);
            dashGroup = CreatePrompt("Dash Prompt", font, DashPromptText,
                DashPromptFontSize, PromptColor,
                TextAlignmentOptions.MidlineLeft, Vector2.zero,
                new Vector2(900.0f, 120.0f), new Vector2(0.0f, 0.5f),
                out dashPromptRect);
            frenzyGroup = CreatePrompt("Frenzy Prompt", font, FrenzyPromptText,
                FrenzyPromptFontSize, FrenzyPromptColor,
                TextAlignmentOptions.Center, FrenzyPromptPosition,
                new Vector2(1800.0f, 240.0f), new Vector2(0.5f, 0.5f),
                out _);

            return true;
        }

        private CanvasGroup CreatePrompt(string objectName, TMP_FontAsset font,
            string message, float fontSize, Color color,
            TextAlignmentOptions alignment, Vector2 position, Vector2 size,
            Vector2 pivot, out RectTransform rect)
        {
            GameObject promptObject = new GameObject(objectName);
            // worldPositionStays false keeps the new object's local values, so the layout below is
            // in canvas reference units.
            promptObject.transform.SetParent(overlayRect, false);

            CanvasGroup group = promptObject.AddComponent<CanvasGroup>();
            // Starts invisible and ignores raycasts, so hidden prompts neither show nor block UI
            // clicks.
            group.alpha = 0.0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            TextMeshProUGUI label = promptObject.AddComponent<TextMeshProUGUI>();
            label.font = font;
            label.text = message;
            label.fontSize = fontSize;
            label.fontStyle = FontStyles.Bold;
            label.characterSpacing = 4f;
            label.alignment = alignment;
            label.color = color;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            label.outlineWidth = 0.22f;
            label.outlineColor = OutlineColor;

            rect = label.rectTransform;
            // Anchored at the canvas centre, so anchoredPosition is an offset from the middle of
            // the screen.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            return group;
        }

        private static bool SpacePressedThisFrame()
        {
            return Keyboard.current != null &&
                Keyboard.current.spaceKey.wasPressedThisFrame;
        }

        private void OnDisable()
        {
            // Undoes any tutorial pause and dimming, so disabling the component can't leave the
            // game frozen.
            Resume();
        }

        private void OnDestroy()
        {
            Resume();

            if (overlayCanvas != null)
            {
                // The overlay is a separate root object, not a child of this one, so it is
                // destroyed explicitly.
                Destroy(overlayCanvas.gameObject);
            }
        }
    }
}
