/*
 * Maps a meter track, stored as normalized points and width fractions of its sprite, into the
 * object's local space. GetLocalEndpoints scales the two points by the sprite bounds and mirrors
 * them when the renderer flips the image. GetLocalWidths scales both widths by the sprite's bounds
 * width. OnDrawGizmosSelected repeats the same mapping to draw the track in the editor. The
 * SpriteRenderer is cached in Awake and fetched again on demand if the cache is empty.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Describes where the frenzy-meter track lies on its sprite.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class PinballFrenzyMeterLayout : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Drag the two Scene-view handles along the recessed channel.")]
        private Vector2 startOnSprite = new Vector2(0.239f, 0.318f);

        [SerializeField]
        [Tooltip("Drag the two Scene-view handles along the recessed channel.")]
        private Vector2 endOnSprite = new Vector2(0.867f, 0.946f);

        [SerializeField]
        [Range(0.005f, 0.12f)]
        [Tooltip("Empty-track width as a fraction of sprite width.")]
        private float trackWidth = 0.045f;

        [SerializeField]
        [Range(0.003f, 0.1f)]
        [Tooltip("Filled-bar width as a fraction of sprite width.")]
        private float fillWidth = 0.033f;

        private SpriteRenderer spriteRenderer;

        public Vector2 StartOnSprite => startOnSprite;
        public Vector2 EndOnSprite => endOnSprite;
        public float TrackWidth => trackWidth;
        public float FillWidth => fillWidth;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        public void GetLocalWidths(out float localTrackWidth, out float localFillWidth)
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            // Without a sprite the width falls back to 1, so the fractions come back unchanged as
            // local widths.
            var width = spriteRenderer != null && spriteRenderer.sprite != null
                ? spriteRenderer.sprite.bounds.size.x
                : 1f;
            localTrackWidth = trackWidth * width;
            localFillWidth = fillWidth * width;
        }

        public void GetLocalEndpoints(out Vector2 start, out Vector2 end)
        {
            if (spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            if (spriteRenderer == null || spriteRenderer.sprite == null)
            {
                // The fallback is a unit-long vertical track at the origin, so callers still get a
                // non-degenerate line.
                start = Vector2.zero;
                end = Vector2.up;
                return;
            }

            Bounds bounds = spriteRenderer.sprite.bounds;
            start = SpriteNormalizedToLocal(startOnSprite, bounds);
            end = SpriteNormalizedToLocal(endOnSprite, bounds);
            // Flipping is applied after the sprite-space mapping by mirroring about the pivot, as
            // the renderer flips the image, so the track follows a flipped image.
            ApplySpriteFlip(ref start, bounds);
            ApplySpriteFlip(ref end, bounds);
        }

        private static Vector2 SpriteNormalizedToLocal(Vector2 normalized, Bounds bounds)
        {
            // Example: bounds with min (-1, -1) and size (2, 2) map (0.239, 0.318) to (-0.522,
            // -0.364).
            return new Vector2(
                bounds.min.x + normalized.x * bounds.size.x,
                bounds.min.y + normalized.y * bounds.size.y);
        }

        private void ApplySpriteFlip(ref Vector2 point, Bounds bounds)
        {
            // Mirrors x across the pivot, the local origin: a point at 0.4 moves to -0.4.
            if (spriteRenderer.flipX)
                point.x = -point.x;
            // Y is mirrored across the pivot the same way when the image is flipped vertically.
            if (spriteRenderer.flipY)
                point.y = -point.y;
        }

        private void OnDrawGizmosSelected()
        {
            // Fetched directly instead of using the cache, because gizmos are drawn in the editor
            // where Awake may not have run.
            SpriteRenderer editorSprite = GetComponent<SpriteRenderer>();
            if (editorSprite == null || editorSprite.sprite == null)
                return;

            Bounds bounds = editorSprite.sprite.bounds;
            Vector2 start = SpriteNormalizedToLocal(startOnSprite, bounds);
            Vector2 end = SpriteNormalizedToLocal(endOnSprite, bounds);
            if (editorSprite.flipX)
            {
                start.x = -start.x;
                end.x = -end.x;
            }
            if (editorSprite.flipY)
            {
                start.y = -start.y;
                end.y = -end.y;
            }

            Vector2 direction = end - start;
            // Guards the normalization below, which has no direction to use when the two endpoints
            // coincide.
            if (direction.sqrMagnitude < 0.000001f)
                return;

            // Unit normal to the track. The second line drawn is a crossbar of the track width
            // through the midpoint, showing the width setting.
            Vector2 perpendicular = new Vector2(-direction.normalized.y, direction.normalized.x);
            Vector2 center = (start + end) * 0.5f;
            float width = trackWidth * bounds.size.x;
            Vector3 worldStart = transform.TransformPoint(new Vector3(start.x, start.y, 0f));
            Vector3 worldEnd = transform.TransformPoint(new Vector3(end.x, end.y, 0f));
            Vector3 worldLeft = transform.TransformPoint(new Vector3(
                center.x + perpendicular.x * width * 0.5f,
                center.y + perpendicular.y * width * 0.5f,
                0f));
            Vector3 worldRight = transform.TransformPoint(new Vector3(
                center.x - perpendicular.x * width * 0.5f,
                center.y - perpendicular.y * width * 0.5f,
                0f));

            Gizmos.color = new Color(0.15f, 0.9f, 1f, 0.9f);
            Gizmos.DrawLine(worldStart, worldEnd);
            Gizmos.DrawLine(worldLeft, worldRight);
        }
    }
}
