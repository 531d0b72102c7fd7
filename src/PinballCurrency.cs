/*
 * A timed pickup that the active ball collects by trigger overlap and that expires after its
 * lifetime, with the time left drawn as a shrinking ring by a LineRenderer. Both collection and
 * expiry are handed to PinballGameManager, and TryMarkCollected lets a caller claim the pickup
 * only once. Awake, OnEnable and Activate all reset the timer, which counts down only while the
 * manager's state is Playing. Outside play mode in the editor, Update only redraws the ring.
 */
using UnityEngine;

namespace PinballPrototype
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class PinballCurrency : MonoBehaviour
    {
        private const int RingSegmentCount = 64;
        private const float RingRadius = 0.4f;
        private const float RingWidth = 0.035f;
        private const float RingDepth = -0.1f;
        private const float DefaultLifetimeSeconds = 8f;
        /// <summary>
        /// Floor for the lifetime, which keeps the ring's fraction division away from zero.
        /// </summary>
        private const float MinimumLifetimeSeconds = 0.1f;
        private const int DefaultScoreValue = 100;

        [Min(MinimumLifetimeSeconds)]
        public float lifetimeSeconds = DefaultLifetimeSeconds;

        [Min(0)]
        public int value = DefaultScoreValue;

        /// <summary>
        /// One ring material shared by every pickup, made once and flagged HideAndDontSave so it is
        /// not saved with the scene.
        /// </summary>
        private static Material sharedRingMaterial;

        /// <summary>
        /// Reset by OnEnable and Activate, so a reused pickup can be collected again.
        /// </summary>
        private bool collected;
        private float remainingTime;
        private SpriteRenderer gemVisual;
        private LineRenderer countdownRing;

        private void Awake()
        {
            // A trigger collider lets the ball pass through while still firing the trigger
            // callbacks.
            GetComponent<Collider2D>().isTrigger = true;
            gemVisual = GetComponent<SpriteRenderer>();
            EnsureCountdownRing();
            remainingTime = Mathf.Max(MinimumLifetimeSeconds, lifetimeSeconds);
            RefreshCountdownRing();
        }

        private void OnEnable()
        {
            collected = false;
            remainingTime = Mathf.Max(MinimumLifetimeSeconds, lifetimeSeconds);
            RefreshCountdownRing();
        }

        private void OnDisable()
        {
            if (countdownRing != null)
                countdownRing.enabled = false;
        }

        private void Update()
        {
            if (!Application.isPlaying)
            {
                RefreshCountdownRing();
                return;
            }

            PinballGameManager manager = PinballGameManager.Instance;
            // The countdown pauses whenever no manager exists or the game is not in the Playing
            // state.
            if (manager == null || manager.State != PinballGameState.Playing)
                return;

            remainingTime -= Time.deltaTime;
            RefreshCountdownRing();
            if (remainingTime <= 0f)
                manager.ExpireCurrency(this);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryCollect(other);
        }

        private void OnTriggerStay2D(Collider2D other)
        {
            // The stay callback also catches a ball that was already overlapping when the pickup
            // appeared or when collection became possible.
            TryCollect(other);
        }

        public void Activate()
        {
            collected = false;
            remainingTime = Mathf.Max(MinimumLifetimeSeconds, lifetimeSeconds);
            if (!gameObject.activeSelf)
                gameObject.SetActive(true);
            RefreshCountdownRing();
        }

        public bool TryMarkCollected()
        {
            // The first call returns true and later calls return false until the pickup is reset.
            if (collected)
                return false;

            collected = true;
            return true;
        }

        private void TryCollect(Collider2D other)
        {
            // The flag is only checked here; setting it is left to TryMarkCollected, and only the
            // manager's current simulated ball counts.
            if (collected || other.attachedRigidbody == null)
                return;

            PinballBall ball = other.attachedRigidbody.GetComponent<PinballBall>();
            PinballGameManager manager = PinballGameManager.Instance;
            if (ball != null
                && ball.IsSimulated
                && manager != null
                && manager.isActiveAndEnabled
                && manager.ball == ball)
            {
                manager.CollectCurrency(this);
            }
        }

        private void EnsureCountdownRing()
        {
            // An existing LineRenderer is reused, and the ring draws one sorting step above the
            // gem sprite.
            countdownRing = GetComponent<LineRenderer>();
            if (countdownRing == null)
                countdownRing = gameObject.AddComponent<LineRenderer>();

            countdownRing.useWorldSpace = false;
            countdownRing.loop = false;
            countdownRing.alignment = LineAlignment.View;
            countdownRing.numCornerVertices = 2;
            countdownRing.numCapVertices = 2;
            countdownRing.widthCurve = AnimationCurve.Constant(0f, 1f, RingWidth);
            countdownRing.sortingLayerName = gemVisual != null ? gemVisual.sortingLayerName : "Default";
            countdownRing.sortingOrder = gemVisual != null ? gemVisual.sortingOrder + 1 : 11;

            // Colors run along the ring from gold at its start to red at its end, both fully
            // opaque.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.78f, 0.25f), 0f),
                    new GradientColorKey(new Color(1f, 0.24f, 0.18f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            countdownRing.colorGradient = gradient;

            if (sharedRingMaterial == null)
            {
                // Tries the URP unlit sprite shader, then the built-in sprite shader; if neither
                // exists, the ring keeps its default material.
                Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                if (shader == null)
                    shader = Shader.Find("Sprites/Default");

                if (shader != null)
                {
                    sharedRingMaterial = new Material(shader);
                    sharedRingMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
            }

            if (sharedRingMaterial != null)
                countdownRing.sharedMaterial = sharedRingMaterial;

            // The ring stays hidden until RefreshCountdownRing has points to show.
            countdownRing.enabled = false;
        }

        private void RefreshCountdownRing()
        {
            if (countdownRing == null)
                return;

            float lifetime = Mathf.Max(MinimumLifetimeSeconds, lifetimeSeconds);
            // With an 8-second lifetime and 2 seconds left, fraction is 0.25.
            float fraction = Mathf.Clamp01(remainingTime / lifetime);
            if (fraction <= 0f || !gameObject.activeInHierarchy)
            {
                countdownRing.enabled = false;
                return;
            }

            // For 0.25 this gives ceil(64 × 0.25) + 1 = 17 points; the minimum of 2 keeps at least
            // one segment.
            int count = Mathf.Max(2, Mathf.CeilToInt(RingSegmentCount * fraction) + 1);
            countdownRing.positionCount = count;
            for (int index = 0; index < count; index++)
            {
                float completed = count == 1 ? 0f : index / (float)(count - 1);
                // The arc starts at the top (90 degrees) and sweeps clockwise by 360 × fraction,
                // so 0.25 draws a quarter arc from top to right, in local space.
                float angle = (90f - 360f * fraction * completed) * Mathf.Deg2Rad;
                Vector3 position = new Vector3(
                    Mathf.Cos(angle) * RingRadius,
                    Mathf.Sin(angle) * RingRadius,
                    RingDepth);
                countdownRing.SetPosition(index, position);
            }

            countdownRing.enabled = true;
        }
    }
}
