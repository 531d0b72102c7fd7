/*
 * Sways a foliage sprite around the local pose it had at Awake, so the motion never accumulates.
 * Each frame a blend of two sine waves drives a sideways offset and a small rotation about Z, and
 * a slower wave adds a slight vertical bob. Unscaled time keeps plants moving while the game is
 * paused.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>Small deterministic wind motion for ground foliage.</summary>
    [DisallowMultipleComponent]
    public sealed class FoliageSwayMotion : MonoBehaviour
    {
        [SerializeField, Min(0f), Tooltip("Wind oscillations per second.")]
        private float swaySpeed = 0.9f;
        [SerializeField, Range(0f, 3f), Tooltip("Maximum in-plane sprite rotation in degrees.")]
        private float swayAngle = 1.2f;
        [SerializeField, Range(0f, 0.08f), Tooltip("Maximum local sideways drift in Unity units.")]
        private float swayOffset = 0.04f;
        [SerializeField, Tooltip("Offsets each sprite's movement so nearby plants do not sway in sync.")]
        private float phaseOffset;

        private Vector3 startingLocalPosition;
        private Quaternion startingLocalRotation;

        private void Awake()
        {
            startingLocalPosition = transform.localPosition;
            startingLocalRotation = transform.localRotation;

            // With no phase set in the inspector, one comes from the instance ID: ID -100 gives
            // 100 % 31 = 7, times 0.37 = 2.59.
            if (Mathf.Approximately(phaseOffset, 0f))
            {
                // Stable per-object variation.
                phaseOffset = Mathf.Abs(GetInstanceID()) % 31 * 0.37f;
            }
        }

        private void Update()
        {
            float time = Time.unscaledTime * swaySpeed + phaseOffset;
            // The weights 0.78 and 0.22 sum to 1, so primaryWave stays within -1 to 1 and
            // swayOffset and swayAngle are true maxima.
            float primaryWave = Mathf.Sin(time) * 0.78f + Mathf.Sin(time * 0.53f + 1.2f) * 0.22f;
            transform.localPosition = startingLocalPosition + new Vector3(
                primaryWave * swayOffset,
                Mathf.Sin(time * 0.71f) * swayOffset * 0.12f);
            transform.localRotation = startingLocalRotation * Quaternion.AngleAxis(
                primaryWave * swayAngle,
                Vector3.forward);
        }
    }
}
