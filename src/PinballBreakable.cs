/*
 * Counts ball hits on a wall target, shows damage through a white flash and a warm tint, and on
 * the last hit turns off its solid colliders, raises Broken, reports score and fades the art out
 * before deactivating the object. EnsureInitialized runs once and records the authored collider
 * enable flags, renderer colours, renderer enable flags and art scale. ResetTarget, SetVisualTint
 * and ApplyArtColors all work from those records. TryRegisterBallHit changes state only while the
 * game manager is Playing with that same ball, and Update then runs the flash timer and the break
 * fade. PrepareForLootSpawn rebuilds the target as a solid, kinematic, freshly tinted hit point.
 */
using System;
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// A breakable, damage-tracked wall target. It owns only its runtime visual
    /// state and score delivery.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider2D))]
    public sealed class PinballBreakable : MonoBehaviour
    {
        /// <summary>
        /// Values below 1 are raised to 1 wherever RemainingHits is set from this, so a target
        /// always needs at least one hit.
        /// </summary>
        [Min(1)] public int hitsToBreak = DefaultHitsToBreak;
        [Min(0)] public int hitScore = DefaultHitScore;
        [Min(0)] public int breakScore = DefaultBreakScore;
        public SpriteRenderer visual;
        public GameObject cracks;

        private const int DefaultHitsToBreak = 2;
        private const int DefaultHitScore = 25;
        private const int DefaultBreakScore = 100;
        /// <summary>
        /// Each colour is multiplied by this and then blended 30% of the way toward the product.
        /// White becomes about (0.895, 0.838, 0.79), and its alpha is replaced later anyway.
        /// </summary>
        private static readonly Color DamagedTint = new Color(0.65f, 0.46f, 0.3f, 1f);
        /// <summary>
        /// Once a hit counts, any further hit reports within 0.18 s are ignored, so a single
        /// contact that reports repeatedly removes only one hit.
        /// </summary>
        private const float HitCooldownSeconds = 0.18f;
        private const float FlashSeconds = 0.1f;
        private const float BreakAnimationSeconds = 0.18f;
        private const float DamagedTintStrength = 0.3f;

        private BoxCollider2D targetCollider;
        /// <summary>
        /// These six arrays and the art scale are filled once by EnsureInitialized. The collider
        /// and renderer arrays include inactive children, and each flag or colour array lines up
        /// index for index with its component array.
        /// </summary>
        private Collider2D[] ownedColliders;
        private bool[] authoredColliderEnabled;
        private SpriteRenderer[] renderers;
        /// <summary>
        /// This is the colour baseline that resets, tints and fades are computed from.
        /// SetVisualTint rewrites the entry for the main visual.
        /// </summary>
        private Color[] authoredColors;
        private bool[] authoredRendererEnabled;
        private Transform artTransform;
        private Vector3 authoredArtScale;
        /// <summary>
        /// True only when the art can be scaled without also scaling any collider.
        /// </summary>
        private bool canShrinkArt;
        /// <summary>
        /// Keeps the records from being taken again, which would otherwise capture faded or tinted
        /// runtime values as the authored state.
        /// </summary>
        private bool initialized;
        private float nextHitTime;
        private float flashRemaining;
        private float breakElapsed;
        /// <summary>
        /// Stays set after the first hit until ResetTarget, so later frames keep the damaged tint
        /// once the flash ends.
        /// </summary>
        private bool damaged;

        /// <summary>Fires exactly once when the target transitions from breakable to broken.</summary>
        public event Action<PinballBreakable> Broken;
        public bool IsBroken { get; private set; }
        public int RemainingHits { get; private set; }

        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Called lazily from every public entry point as well as from Awake, so a call that comes
        /// before Awake still finds the arrays filled.
        /// </summary>
        private void EnsureInitialized()
        {
            if (initialized) return;

            targetCollider = GetComponent<BoxCollider2D>();
            if (targetCollider == null)
            {
                // The prefab intentionally reuses an invisible wall collider. A bare older
                // instance must still become triggerable without depending on authored asset repair.
                targetCollider = gameObject.AddComponent<BoxCollider2D>();
            }

            // Enable flags are recorded so ResetTarget restores the authored mix instead of
            // turning on every child collider.
            ownedColliders = GetComponentsInChildren<Collider2D>(true);
            authoredColliderEnabled = new bool[ownedColliders.Length];
            for (int index = 0; index < ownedColliders.Length; index++)
                authoredColliderEnabled[index] = ownedColliders[index].enabled;

            // Falls back to the first SpriteRenderer found on this object or its children,
            // inactive ones included.
            if (visual == null)
                visual = GetComponentInChildren<SpriteRenderer>(true);

            renderers = GetComponentsInChildren<SpriteRenderer>(true);
            authoredColors = new Color[renderers.Length];
            authoredRendererEnabled = new bool[renderers.Length];
            for (int index = 0; index < renderers.Length; index++)
            {
                authoredColors[index] = renderers[index].color;
                authoredRendererEnabled[index] = renderers[index].enabled;
            }

            if (visual != null)
            {
                artTransform = visual.transform;
                authoredArtScale = artTransform.localScale;
                // Scaling is allowed only when the art is a separate child with no colliders under
                // it. Scaling this transform or a collider holder would also resize the physics
                // shapes.
                canShrinkArt = artTransform != transform
                    && artTransform.IsChildOf(transform)
                    && artTransform.GetComponentInChildren<Collider2D>(true) == null;
            }

            RemainingHits = Mathf.Max(1, hitsToBreak);
            initialized = true;
        }

        /// <summary>
        /// Searches the recorded renderers for the main visual and changes both the stored and the
        /// live colour, so the tint survives resets and fades. If the visual is not in the array,
        /// nothing changes.
        /// </summary>
        public void SetVisualTint(Color tint)
        {
            EnsureInitialized();
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] == visual)
                {
                    authoredColors[index] = tint;
                    renderers[index].color = tint;
                    return;
                }
            }
        }

        /// <summary>
        /// Presents this target as a cleanly reachable hit point. It must continue resolving
        /// sprite-based ball hits rather than behaving like a score collectible trigger.
        /// </summary>
        public void PrepareForLootSpawn(int hitCount, Color tint)
        {
            // The collider is made solid and enabled before EnsureInitialized, so a first
            // initialization here records it as enabled.
            if (targetCollider == null) targetCollider = GetComponent<BoxCollider2D>();
            if (targetCollider == null) targetCollider = gameObject.AddComponent<BoxCollider2D>();
            targetCollider.isTrigger = false;
            targetCollider.enabled = true;
            // Set before ResetTarget so RemainingHits takes the new count. A hitCount of 0 or less
            // becomes 1.
            hitsToBreak = Mathf.Max(1, hitCount);

            EnsureInitialized();
            ResetTarget();
            ConfigureContactBody();
            // Applied again after the reset and body setup so the target ends up solid and enabled
            // whatever those steps restored.
            targetCollider.isTrigger = false;
            targetCollider.enabled = true;
            // Marks the target collider as authored-enabled so later ResetTarget calls keep it on.
            for (int index = 0; index < ownedColliders.Length; index++)
                if (ownedColliders[index] == targetCollider) authoredColliderEnabled[index] = true;
            SetVisualTint(tint);
        }

        /// <summary>
        /// A kinematic body with no gravity stays in place when the ball strikes it but is still
        /// simulated, so contacts are still reported.
        /// </summary>
        private void ConfigureContactBody()
        {
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (body == null) body = gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Kinematic;
            body.gravityScale = 0f;
            body.simulated = true;
            body.useFullKinematicContacts = true;
        }

        /// <summary>
        /// Undoes a break or damage using the recorded values, and turns the object back on after
        /// Update deactivated it at the end of the break fade.
        /// </summary>
        public void ResetTarget()
        {
            EnsureInitialized();

            IsBroken = false;
            RemainingHits = Mathf.Max(1, hitsToBreak);
            damaged = false;
            nextHitTime = 0f;
            flashRemaining = 0f;
            breakElapsed = 0f;

            if (canShrinkArt && artTransform != null) artTransform.localScale = authoredArtScale;
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] == null) continue;
                renderers[index].color = authoredColors[index];
                renderers[index].enabled = authoredRendererEnabled[index];
            }

            // Cracks are toggled only when they are a separate descendant, the same guard the hit
            // path uses.
            if (cracks != null && cracks != gameObject && cracks.transform.IsChildOf(transform))
                cracks.SetActive(false);

            for (int index = 0; index < ownedColliders.Length; index++)
                if (ownedColliders[index] != null)
                    ownedColliders[index].enabled = authoredColliderEnabled[index];

            targetCollider.enabled = true;
            gameObject.SetActive(true);
        }

        internal void TryRegisterBallHit(PinballBall contactingBall)
        {
            // Because broken targets return here, the branch below that raises Broken can run only
            // on the hit that breaks the target.
            if (!isActiveAndEnabled || IsBroken || Time.time < nextHitTime
                || contactingBall == null || !contactingBall.IsSimulated)
            {
                return;
            }

            PinballGameManager manager = PinballGameManager.Instance;
            if (manager == null || !manager.isActiveAndEnabled || manager.State != PinballGameState.Playing
                || manager.ball != contactingBall)
            {
                return;
            }

            nextHitTime = Time.time + HitCooldownSeconds;
            // With hitsToBreak 2, the first hit leaves 1 and scores 25. The second leaves 0,
            // breaks the target and scores 25 + 100 = 125.
            RemainingHits = Mathf.Max(0, RemainingHits - 1);
            damaged = true;
            flashRemaining = FlashSeconds;
            if (cracks != null && cracks != gameObject && cracks.transform.IsChildOf(transform))
                cracks.SetActive(true);

            // The sum is kept as a long so two large ints cannot overflow, and it is clamped to
            // int.MaxValue when reported.
            long score = Mathf.Max(0, hitScore);
            if (RemainingHits <= 0)
            {
                IsBroken = true;

                // Only active, non-trigger colliders are switched off, so the ball passes through
                // while trigger colliders stay live.
                foreach (var collider in GetComponentsInChildren<Collider2D>())
                {
                    if (!collider.isTrigger)
                        collider.enabled = false;
                }

                breakElapsed = 0f;
                score += Mathf.Max(0, breakScore);
            }

            // flashRemaining was just set, so this shows white at once instead of waiting for the
            // next Update.
            ApplyArtColors(1f);
            PinballAudio.Play(IsBroken ? PinballSound.CrateBreak : PinballSound.CrateHit, 1f, 1f);

            if (IsBroken)
                Broken?.Invoke(this);
            manager.RegisterBreakableHit((int)Math.Min(int.MaxValue, score));
        }

        /// <summary>
        /// Does nothing when idle. While broken, opacity is 1 minus the elapsed share of 0.18 s: at
        /// 0.09 s the alpha is halved and the art is at half scale, and at 0.18 s the object
        /// deactivates.
        /// </summary>
        private void Update()
        {
            if (!initialized || (!IsBroken && flashRemaining <= 0f)) return;

            flashRemaining = Mathf.Max(0f, flashRemaining - Time.deltaTime);
            float opacity = 1f;
            if (IsBroken)
            {
                breakElapsed += Time.deltaTime;
                float amount = Mathf.Clamp01(breakElapsed / BreakAnimationSeconds);
                opacity = 1f - amount;
                if (canShrinkArt && artTransform != null)
                    artTransform.localScale = authoredArtScale * opacity;

                if (amount >= 1f)
                {
                    ApplyArtColors(0f);
                    gameObject.SetActive(false);
                    return;
                }
            }

            ApplyArtColors(opacity);
        }

        /// <summary>
        /// White during a flash takes precedence, then the damaged tint, then the authored colour.
        /// The alpha always comes from the authored alpha times the opacity, so a flash keeps the
        /// sprite's transparency.
        /// </summary>
        private void ApplyArtColors(float opacity)
        {
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] == null) continue;
                Color color = authoredColors[index];
                Color flashColor = flashRemaining > 0f ? Color.white
                    : damaged ? Color.Lerp(color, color * DamagedTint, DamagedTintStrength) : color;
                flashColor.a = color.a * opacity;
                renderers[index].color = flashColor;
            }
        }
    }
}
