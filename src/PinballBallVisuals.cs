/*
 * Keeps a second SpriteRenderer child one sorting step behind the ball, scaled 1.35 and tinted at
 * 12% of the ball's alpha, and brightens it on impact. OnEnable finds or creates that child and
 * copies sprite, material and sorting from the ball's renderer. PulseImpact sets a pulse that
 * LateUpdate decays and ApplyGlow turns into extra alpha.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Adds a separate non-physical glow behind the ball sprite that pulses on
    /// impact without changing the sprite or physical ball size.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballBall), typeof(SpriteRenderer))]
    public sealed class PinballBallVisuals : MonoBehaviour
    {
        private const float GlowScale = 1.35f;
        private const float GlowAlpha = 0.12f;
        private const float ImpactDecayRate = 8f;
        private const int GlowSortingOffset = -1;
        private SpriteRenderer source;
        private SpriteRenderer glow;
        private float impactPulse;

        private void OnEnable()
        {
            source = GetComponent<SpriteRenderer>();
            source.enabled = true;
            // Destroy is deferred, so the old child is also deactivated to hide it at once.
            var animatedArt = transform.Find("Ball Animated Art");
            if (animatedArt != null)
            {
                animatedArt.gameObject.SetActive(false);
                Destroy(animatedArt.gameObject);
            }
            // Reuses a child with this name, so enabling again does not add duplicates.
            if (glow == null)
            {
                var glowTransform = transform.Find("Ball Soft Glow");
                glow = glowTransform != null ? glowTransform.GetComponent<SpriteRenderer>() : null;
                if (glow == null)
                {
                    var glowObject = new GameObject("Ball Soft Glow");
                    glowObject.transform.SetParent(transform, false);
                    glow = glowObject.AddComponent<SpriteRenderer>();
                }
            }
            glow.gameObject.SetActive(true);
            // Sprite, material and sorting are copied only on enable; later changes to the ball's
            // renderer are not mirrored until the next enable.
            glow.sprite = source.sprite;
            glow.sharedMaterial = source.sharedMaterial;
            glow.sortingLayerID = source.sortingLayerID;
            glow.sortingOrder = source.sortingOrder + GlowSortingOffset;
            ResetVisuals();
        }

        private void LateUpdate()
        {
            // The pulse falls by 8 per second, so a full pulse fades in 0.125 s.
            impactPulse = Mathf.MoveTowards(impactPulse, 0f, Time.deltaTime * ImpactDecayRate);
            ApplyGlow();
        }

        public void ResetVisuals()
        {
            impactPulse = 0f;
            if (source != null) source.enabled = true;
            ApplyGlow();
        }

        public void PulseImpact(Vector2 normal)
        {
            // The glow has no contact direction. Preserve a normal-shaped API.
            impactPulse = 1f;
        }

        private void ApplyGlow()
        {
            if (glow == null || source == null) return;
            glow.transform.localScale = Vector3.one * GlowScale;
            glow.transform.localRotation = Quaternion.identity;
            var color = source.color;
            // The alpha factor is 0.12 at rest and 0.24 at full pulse; a source alpha of 0.5 gives
            // glow alpha 0.06 to 0.12.
            color.a *= GlowAlpha * (1f + impactPulse);
            glow.color = color;
        }

        /// <summary>
        /// Every collision gives a full pulse, whatever its speed.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D collision)
        {
            PulseImpact(Vector2.zero);
        }

        private void OnDisable()
        {
            ResetVisuals();
            if (glow != null) glow.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (source != null) source.enabled = true;
            // The glow child is destroyed with the ball.
            if (glow != null) Destroy(glow.gameObject);
        }
    }
}
