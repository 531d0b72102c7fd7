/*
 * Each frame after all updates, writes unscaled time into the sprite's _FogTime shader property
 * through a MaterialPropertyBlock, so the fog animates per renderer and keeps moving while
 * Time.timeScale is zero.
 */
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class AnimatedFogMotion : MonoBehaviour
    {
        private static readonly int FogTimeId = Shader.PropertyToID("_FogTime");
        private SpriteRenderer spriteRenderer;
        private MaterialPropertyBlock properties;

        private void Awake()
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            properties = new MaterialPropertyBlock();
        }

        private void LateUpdate()
        {
            if (spriteRenderer == null || !spriteRenderer.enabled) return;
            // The existing block is read first so other per-renderer properties are kept rather
            // than cleared.
            spriteRenderer.GetPropertyBlock(properties);
            properties.SetFloat(FogTimeId, Time.unscaledTime);
            spriteRenderer.SetPropertyBlock(properties);
        }
    }
}
