/*
 * Turns a solid collision with the manager's current simulated ball during Playing into a per-ball
 * rate-limited hit. A hit flashes the main and accent sprites white, squashes and rebounds the
 * visual's scale, can push the ball away from the centre, and reports score. Awake records the
 * resting colours and scale. Update counts down the flash and moves the pulse forward.
 * RestoreVisual returns to the resting look; it runs on disable and whenever the manager's session
 * number changes, and each session change also clears the cooldown table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// A solid circular obstacle that deterministically redirects the existing
    /// ball and awards points. It owns no presentation beyond a temporary flash.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class PinballBumper : MonoBehaviour
    {
        /// <summary>
        /// When false, hits still flash and score but neither pulse nor push the ball.
        /// </summary>
        public bool poweredBumper = true;
        /// <summary>
        /// Zero or less means no impulse, even on a powered bumper.
        /// </summary>
        public float kickStrength;
        public int scoreValue = 10;
        public SpriteRenderer visual;
        [Tooltip("Extra renderers (inset, glow layers) that flash neon white together with the main visual.")]
        public SpriteRenderer[] accentVisuals;
        /// <summary>
        /// A resting accent alpha of 0.4 flashes at 0.72, while 0.6 would give 1.08 and is capped
        /// at 1.
        /// </summary>
        private const float GlowFlashAlphaMultiplier = 1.8f;
        /// <summary>
        /// Lines up with accentVisuals. Slots for null accents keep default values and are skipped
        /// when used.
        /// </summary>
        private Color[] accentRestingColors;

        /// <summary>
        /// Keyed per ball, so one ball's cooldown never blocks another ball.
        /// </summary>
        private readonly Dictionary<PinballBall, float> nextHitTimes = new Dictionary<PinballBall, float>();
        private Collider2D bumperCollider;
        private Color restingColor;
        private Vector3 restingVisualScale;
        private bool canPulseVisual;
        /// <summary>
        /// Starts at -1 so the first session seen always counts as a change.
        /// </summary>
        private int observedSessionNumber = -1;
        private const float PerBallHitCooldown = 0.16f;
        /// <summary>
        /// Direction vectors shorter than 0.01 units are treated as having no direction.
        /// </summary>
        private const float MinimumDirectionMagnitudeSquared = 0.0001f;
        private const float FlashDuration = 0.10f;
        private const float SquashDuration = 0.18f;
        private const float RecoveryDuration = 0.15f;
        private const float SquashedScale = 0.8f;
        /// <summary>
        /// The usual back-easing overshoot constant.
        /// </summary>
        private const float RecoveryOvershoot = 1.70158f;
        private bool pulseActive;
        private float pulseElapsed;
        private float flashRemaining;
        /// <summary>
        /// Does nothing when Awake found no accents, because there are then no resting colours to
        /// return to.
        /// </summary>
        private void SetAccentFlash(bool flashing)
        {
            if (accentVisuals == null || accentRestingColors == null) return;
            for (int index = 0; index < accentVisuals.Length; index++)
            {
                var accent = accentVisuals[index];
                if (accent == null) continue;
                Color rest = accentRestingColors[index];
                accent.color = flashing
                    ? new Color(1f, 1f, 1f, Mathf.Min(1f, rest.a * GlowFlashAlphaMultiplier))
                    : rest;
            }
        }
        /// <summary>
        /// If the visual falls back to this object's own renderer, canPulseVisual stays false
        /// because the visual shares this transform.
        /// </summary>
        private void Awake()
        {
            bumperCollider = GetComponent<Collider2D>();
            if (accentVisuals != null)
            {
                accentRestingColors = new Color[accentVisuals.Length];
                for (int index = 0; index < accentVisuals.Length; index++)
                    if (accentVisuals[index] != null) accentRestingColors[index] = accentVisuals[index].color;
            }
            if (visual == null) visual = GetComponent<SpriteRenderer>();
            if (visual != null)
            {
                restingColor = visual.color;
                restingVisualScale = visual.transform.localScale;
                // Pulsing is allowed only for a separate child with no colliders under it, so
                // scaling never resizes the physics shape.
                canPulseVisual = visual.transform != transform
                    && visual.transform.IsChildOf(transform)
                    && visual.transform.GetComponentInChildren<Collider2D>(true) == null;
            }
        }

        private void OnEnable()
        {
            nextHitTimes.Clear();
        }

        private void OnDisable()
        {
            RestoreVisual();
        }

        /// <summary>
        /// Session changes are checked here as well as on collision so a flash or pulse left over
        /// from a finished session is cleared even without new hits.
        /// </summary>
        private void Update()
        {
            PinballGameManager manager = PinballGameManager.Instance;
            if (manager != null && observedSessionNumber != manager.SessionNumber)
            {
                nextHitTimes.Clear();
                observedSessionNumber = manager.SessionNumber;
                RestoreVisual();
            }

            // Restoring the perceived color here keeps timing independent of
            // coroutine wait precision and prevents an in-flight flash from
            // surviving session teardown as a borrowed color or scale.
            if (flashRemaining > 0f)
            {
                flashRemaining -= Time.deltaTime;
                if (flashRemaining <= 0f)
                {
                    if (visual != null) visual.color = restingColor;
                    SetAccentFlash(false);
                }
            }

            UpdatePulse();
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            Rigidbody2D body = collision.rigidbody;
            if (body == null) return;
            PinballBall ball = body.GetComponent<PinballBall>();
            PinballGameManager manager = PinballGameManager.Instance;
            if (ball == null || !ball.IsSimulated || manager == null || !manager.isActiveAndEnabled
                || manager.State != PinballGameState.Playing || manager.ball != ball)
            {
                return;
            }
            // A collision can arrive before this frame's Update, so stale cooldowns from the
            // previous session are cleared here first.
            if (observedSessionNumber != manager.SessionNumber)
            {
                nextHitTimes.Clear();
                observedSessionNumber = manager.SessionNumber;
                RestoreVisual();
            }

            // A hit at t = 2.00 sets the next allowed time to 2.16, and earlier contacts from that
            // ball are ignored.
            if (nextHitTimes.TryGetValue(ball, out float nextAllowedHitTime) && Time.time < nextAllowedHitTime) return;
            nextHitTimes[ball] = Time.time + PerBallHitCooldown;

            flashRemaining = FlashDuration;
            if (visual != null) visual.color = Color.white;
            SetAccentFlash(true);
            if (poweredBumper && canPulseVisual)
            {
                pulseElapsed = 0f;
                pulseActive = true;
                // The scale is reset so a pulse restarted mid-animation starts from the resting
                // scale.
                visual.transform.localScale = restingVisualScale;
            }
            if (poweredBumper && kickStrength > 0f)
            {
                // Points from the collider bounds centre to the ball's centre of mass. A ball
                // directly to the right receives (1, 0) times kickStrength.
                Vector2 outward = body.worldCenterOfMass - (Vector2)bumperCollider.bounds.center;
                if (outward.sqrMagnitude <= MinimumDirectionMagnitudeSquared)
                {
                    // When the centres coincide, the negated first contact normal is used, and
                    // straight up is used if there is no contact.
                    outward = collision.contactCount > 0 ? -collision.GetContact(0).normal : Vector2.up;
                }
                if (outward.sqrMagnitude <= MinimumDirectionMagnitudeSquared) outward = Vector2.up;
                ball.ApplyImpulse(outward.normalized * kickStrength);
            }
            manager.RegisterBumperHit(scoreValue);
        }

        /// <summary>
        /// The squash runs for 0 to 0.18 s and the recovery for 0.18 to 0.33 s. At 0.09 s,
        /// SmoothStep gives 0.5, so the scale is 0.9.
        /// </summary>
        private void UpdatePulse()
        {
            if (!pulseActive || visual == null) return;

            // A bumper switched off mid-pulse snaps straight back to rest.
            if (!poweredBumper)
            {
                pulseActive = false;
                visual.transform.localScale = restingVisualScale;
                return;
            }

            pulseElapsed += Time.deltaTime;
            if (pulseElapsed >= SquashDuration + RecoveryDuration)
            {
                pulseActive = false;
                visual.transform.localScale = restingVisualScale;
                return;
            }

            float scaleFactor;
            if (pulseElapsed < SquashDuration)
            {
                // Smooth squash into the minimum scale, then an ease-out-back
                // recovery overshoots and settles at 1.0.
                float squashTime = pulseElapsed / SquashDuration;
                scaleFactor = Mathf.Lerp(1f, SquashedScale, Mathf.SmoothStep(0f, 1f, squashTime));
            }
            else
            {
                // The recovery value runs from -1 to 0. At -1 the curve is 0, giving scale 0.8. At
                // -0.5 it is about 1.088, giving about 1.018. At 0 it is 1.
                float recoveryProgress = (pulseElapsed - SquashDuration) / RecoveryDuration - 1f;
                float overshootCurve = 1f + (RecoveryOvershoot + 1f) * recoveryProgress
                    * recoveryProgress * recoveryProgress
                    + RecoveryOvershoot * recoveryProgress * recoveryProgress;
                // The unclamped lerp lets the curve carry the scale past 1 for the overshoot.
                scaleFactor = Mathf.LerpUnclamped(SquashedScale, 1f, overshootCurve);
            }

            visual.transform.localScale = restingVisualScale * scaleFactor;
        }

        /// <summary>
        /// The scale is restored only when pulsing was possible, since it is never changed
        /// otherwise.
        /// </summary>
        private void RestoreVisual()
        {
            flashRemaining = 0f;
            pulseElapsed = 0f;
            pulseActive = false;
            SetAccentFlash(false);
            if (visual == null) return;
            visual.color = restingColor;

            if (canPulseVisual) visual.transform.localScale = restingVisualScale;
        }
    }
}
