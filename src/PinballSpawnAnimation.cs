/*
 * Plays a one-shot spawn effect on the object it sits on. Play snapshots the local position and
 * scale, plus the colours of every child sprite and line renderer, including inactive ones.
 * LateUpdate then runs a half-second animation: the object drops from 0.48 units above its rest
 * spot, stretches tall and thin, squashes wide at impact and eases back to normal size. Meanwhile
 * the cached renderers fade from white back to their own colours. On the last frame it restores
 * the snapshot with any extra scale applied and destroys only this component.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Quick drop-squash-settle-flash. Sprites and line renderers are cached in
    /// Play, so the per-frame work allocates nothing.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(1000)]
    public sealed class PinballSpawnAnimation : MonoBehaviour
    {
        private const float Duration = 0.5f;
        private const float DropHeight = 0.48f;
        private const float ImpactProgress = 0.64f;
        private const float FlashFraction = 0.25f;
        private const float InitialScaleX = 0.78f;
        private const float InitialScaleY = 1.3f;
        private const float ImpactScaleX = 1.16f;
        private const float ImpactScaleY = 0.78f;
        private const string GroundShadowObjectName = "Ground Shadow";
        private const string AttackWindupObjectName = "Attack Windup";
        private static readonly Color FlashColor = Color.white;

        private SpriteRenderer[] spriteRenderers;
        private Color[] originalSpriteColors;
        private LineRenderer[] lineRenderers;
        private Color[] originalLineStartColors;
        private Color[] originalLineEndColors;
        private Vector3 originalLocalPosition;
        private Vector3 originalLocalScale;
        /// <summary>
        /// Defaults to one, so without a call to SetAdditionalScale the animated and final scale
        /// are just the snapshot scale.
        /// </summary>
        private Vector3 additionalScale = Vector3.one;
        private float elapsed;
        private bool isAnimating;

        public void Play()
        {
            originalLocalPosition = transform.localPosition;
            originalLocalScale = transform.localScale;
            spriteRenderers = GetComponentsInChildren<SpriteRenderer>(true);
            originalSpriteColors = new Color[spriteRenderers.Length];

            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                originalSpriteColors[i] = spriteRenderers[i].color;
            }

            lineRenderers = GetComponentsInChildren<LineRenderer>(true);
            originalLineStartColors = new Color[lineRenderers.Length];
            originalLineEndColors = new Color[lineRenderers.Length];

            for (int i = 0; i < lineRenderers.Length; i++)
            {
                originalLineStartColors[i] = lineRenderers[i].startColor;
                originalLineEndColors[i] = lineRenderers[i].endColor;
            }

            elapsed = 0.0f;
            isAnimating = true;
        }

        public void SetAdditionalScale(Vector3 scale)
        {
            additionalScale = scale;
        }

        /// <summary>
        /// Overwrites localPosition and localScale every frame while animating, so other writes to
        /// them are lost until it ends; before Play it returns at once, which also keeps ApplyFlash
        /// off the unset arrays.
        /// </summary>
        private void LateUpdate()
        {
            if (isAnimating == false)
            {
                return;
            }

            elapsed += Time.deltaTime;
            // Progress is clamped to 0..1; for example 0.25 s elapsed gives progress 0.5 and
            // impactPhase 0.5 / 0.64 ≈ 0.78.
            float progress = Mathf.Clamp01(elapsed / Duration);
            float impactPhase = Mathf.Clamp01(progress / ImpactProgress);
            // Stays 0 until progress passes 0.64, then ramps to 1 at the end; progress 0.82 gives
            // (0.82 - 0.64) / 0.36 = 0.5.
            float reboundPhase = Mathf.Clamp01((progress - ImpactProgress) / (1.0f - ImpactProgress));
            float impactCurve = Mathf.SmoothStep(0.0f, 1.0f, impactPhase);
            float reboundCurve = Mathf.SmoothStep(0.0f, 1.0f, reboundPhase);
            // Before impact the scale moves from tall (0.78 x 1.3) to squashed (1.16 x 0.78);
            // after impact it eases from squashed back to 1 x 1.
            float scaleX = progress < ImpactProgress
                ? Mathf.Lerp(InitialScaleX, ImpactScaleX, impactCurve)
                : Mathf.Lerp(ImpactScaleX, 1.0f, reboundCurve);
            float scaleY = progress < ImpactProgress
                ? Mathf.Lerp(InitialScaleY, ImpactScaleY, impactCurve)
                : Mathf.Lerp(ImpactScaleY, 1.0f, reboundCurve);
            // Height reaches zero at impact (0.32 s) and stays there through the rebound, because
            // impactCurve is then 1.
            float drop = DropHeight * (1.0f - impactCurve);

            transform.localPosition = originalLocalPosition + Vector3.up * drop;
            transform.localScale = Vector3.Scale(originalLocalScale, Vector3.Scale(new Vector3(scaleX, scaleY, 1.0f), additionalScale));

            // Full white at the start, half at progress 0.125, none from progress 0.25 (0.125 s)
            // onward.
            float flashAmount = Mathf.Clamp01(1.0f - progress / FlashFraction);
            ApplyFlash(flashAmount);

            // Snaps to exact rest values and clears the flash, so no rounding is left behind when
            // the component is destroyed.
            if (progress >= 1.0f)
            {
                transform.localPosition = originalLocalPosition;
                transform.localScale = Vector3.Scale(originalLocalScale, additionalScale);
                ApplyFlash(0.0f);
                isAnimating = false;
                Destroy(this);
            }
        }

        /// <summary>
        /// Lerps each cached colour toward white by amount, and amount 0 puts back the colours
        /// snapshotted in Play. Renderers destroyed since then test equal to null and are skipped.
        /// Sprites named Ground Shadow or Attack Windup keep their colours.
        /// </summary>
        private void ApplyFlash(float amount)
        {
            for (int i = 0; i < spriteRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = spriteRenderers[i];

                if (spriteRenderer == null ||
                    spriteRenderer.gameObject.name == GroundShadowObjectName ||
                    spriteRenderer.gameObject.name == AttackWindupObjectName)
                {
                    continue;
                }

                spriteRenderer.color = Color.Lerp(originalSpriteColors[i], FlashColor, amount);
            }

            for (int i = 0; i < lineRenderers.Length; i++)
            {
                LineRenderer lineRenderer = lineRenderers[i];

                if (lineRenderer == null)
                {
                    continue;
                }

                lineRenderer.startColor = Color.Lerp(originalLineStartColors[i], FlashColor, amount);
                lineRenderer.endColor = Color.Lerp(originalLineEndColors[i], FlashColor, amount);
            }
        }
    }
}
