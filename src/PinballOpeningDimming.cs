using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// Smooth, code-driven dimming for the opening overview pull-back. The
    /// dim runs while the opening is active and ends (restoring original
    /// colors) once play starts.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(300)]
    [RequireComponent(typeof(PinballGameManager))]
    public sealed class PinballOpeningDimming : MonoBehaviour
    {
        [SerializeField, Range(0.15f, 0.75f)]
        [Tooltip("Multiplier applied to art colors during the overview zoom.")]
        private float openingBrightness = 0.38f;

        private PinballGameManager manager;
        private readonly Dictionary<SpriteRenderer, Color> originalSpriteColors =
            new Dictionary<SpriteRenderer, Color>();
        private readonly Dictionary<Graphic, Color> originalGraphicColors =
            new Dictionary<Graphic, Color>();
        private bool openingActive;
        private bool dimmed;
        private bool tutorialActive;
        private Transform tutorialLitHudRoot;

        /// <summary>
        /// Tutorial stage enter/exit synchronization. When the tutorial
        /// stage is active, the board PLUS the loaded in-play HUD are
        /// dimmed even though the state reads as Playing. <paramref
        /// name="litHudRoot"/> is the visible HUD subtree that should
        /// escape the dim and stay lit; everything else still gets dimmed.
        /// </summary>
        public void SetTutorialDim(bool active, Transform litHudRoot = null)
        {
            tutorialActive = active;
            // A lit root is kept only while the tutorial dim is active, so ending it also drops
            // the exemption.
            tutorialLitHudRoot = active ? litHudRoot : null;
        }

        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();

            // Dim from frame one so nothing is seen at full brightness
            // before this script has even ticked.
            openingActive = true;
        }

        private void LateUpdate()
        {
            // With no manager the state reads as Overview, so the scene stays dimmed instead of
            // flashing to full brightness.
            PinballGameState state =
                manager != null ? manager.State : PinballGameState.Overview;

            // States outside both lists leave openingActive unchanged, so the previous dim
            // decision carries over.
            if (state == PinballGameState.Overview || state == PinballGameState.Menu)
            {
                openingActive = true;
            }
            else if (state == PinballGameState.Playing
                    || state == PinballGameState.StageClear
                    || state == PinballGameState.GameOver)
            {
                openingActive = false;
            }

            // The dim is reapplied every frame so objects spawned mid-opening are caught too; this
            // is why the component runs late in the frame.
            if (openingActive || tutorialActive)
            {
                ApplyOpeningDim();
            }
            else if (dimmed)
            {
                RestoreOriginalColors();
            }
        }

        private void ApplyOpeningDim()
        {
            SpriteRenderer[] spriteRenderers =
                Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None);
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];
                // Anything under a PinballBall keeps full brightness so the ball stays visible on
                // the dimmed board.
                if (spriteRenderer == null || spriteRenderer.GetComponentInParent<PinballBall>() != null)
                {
                    continue;
                }

                // The first color seen is recorded once and later frames dim from it, so repeated
                // passes never compound, e.g. 0.38 stays 0.38 rather than 0.38 * 0.38.
                if (!originalSpriteColors.TryGetValue(spriteRenderer, out Color originalColor))
                {
                    originalColor = spriteRenderer.color;
                    originalSpriteColors.Add(spriteRenderer, originalColor);
                }

                spriteRenderer.color = DimColor(originalColor);
            }

            Graphic[] graphics = Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic == null)
                {
                    continue;
                }

                // The cinematic pieces own their own opacity curves
                // (screensaver fade, ball-lost flash/fade) — never clamp them.
                if (graphic.gameObject.name == "Cinematic Black"
                    || graphic.gameObject.name == "Ball Lost Red Flash"
                    || graphic.gameObject.name == "Ball Lost Fade To Black")
                {
                    continue;
                }

                // Tutorial dim leaves the lit HUD subtree bright so it
                // stays legible alongside the dimmed board; one dimmed before gets its color back.
                if (tutorialLitHudRoot != null && graphic.transform.IsChildOf(tutorialLitHudRoot))
                {
                    if (originalGraphicColors.TryGetValue(graphic, out Color litColor))
                    {
                        graphic.color = litColor;
                        originalGraphicColors.Remove(graphic);
                    }
                    continue;
                }

                // Prompt overlays and frenzy projections are never dimmed.
                Canvas ownerCanvas = graphic.GetComponentInParent<Canvas>();
                if (ownerCanvas != null
                    && (ownerCanvas.gameObject.name == "Launch Prompt Overlay"
                        || ownerCanvas.gameObject.name == "Tutorial Prompt Overlay"
                        || ownerCanvas.gameObject.name == "Frenzy Meter Projection"
                        || ownerCanvas.gameObject.name == "Projected Frenzy Loading Bars"))
                {
                    continue;
                }

                if (!originalGraphicColors.TryGetValue(graphic, out Color originalColor))
                {
                    originalColor = graphic.color;
                    originalGraphicColors.Add(graphic, originalColor);
                }

                graphic.color = DimColor(originalColor);
            }

            dimmed = true;
        }

        private Color DimColor(Color originalColor)
        {
            // Multiplying scales RGB, e.g. red 1.0 at 0.38 brightness becomes 0.38, while alpha is
            // put back so transparency is unchanged.
            Color dimmedColor = originalColor * openingBrightness;
            dimmedColor.a = originalColor.a;
            return dimmedColor;
        }

        private void RestoreOriginalColors()
        {
            foreach (KeyValuePair<SpriteRenderer, Color> pair in originalSpriteColors)
            {
                if (pair.Key != null)
                {
                    pair.Key.color = pair.Value;
                }
            }

            foreach (KeyValuePair<Graphic, Color> pair in originalGraphicColors)
            {
                if (pair.Key != null)
                {
                    pair.Key.color = pair.Value;
                }
            }

            // Clearing after restore means the next dim records fresh originals, including any
            // color changes made during play.
            originalSpriteColors.Clear();
            originalGraphicColors.Clear();
            dimmed = false;
        }

        private void OnDisable()
        {
            // Disabling mid-dim restores the colors because LateUpdate would no longer run to undo
            // them.
            if (dimmed)
            {
                RestoreOriginalColors();
            }
        }
    }
}
