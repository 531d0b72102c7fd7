using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Letterboxes or pillarboxes the camera viewport so the table always
    /// renders at a fixed 16:9 aspect, whatever the display's shape.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class PinballCameraAspect : MonoBehaviour
    {
        private const float TargetAspectWidth = 16f;
        private const float TargetAspectHeight = 9f;

        private static readonly float TargetAspect = TargetAspectWidth / TargetAspectHeight;

        private Camera targetCamera;

        private void Awake()
        {
            targetCamera = GetComponent<Camera>();
            ApplyTargetAspect();
        }

        private void OnEnable()
        {
            ApplyTargetAspect();
        }

        // Layout/platform settings can change after this component was loaded
        // or enabled. Recomputing once per camera frame keeps every display and
        // orientation change covered without allocating.
        private void LateUpdate()
        {
            ApplyTargetAspect();
        }

        /// <summary>
        /// Viewport rect is in normalized units. On a 21:9 display (about 2.33) width is 1.78/2.33,
        /// about 0.76, centered with about 0.12 bars each side; on a 4:3 display height is
        /// 1.33/1.78 = 0.75 with 0.125 bars top and bottom.
        /// </summary>
        private void ApplyTargetAspect()
        {
            if (targetCamera == null) targetCamera = GetComponent<Camera>();
            // A zero screen size, possible in the editor, would divide by zero.
            if (targetCamera == null || Screen.width <= 0 || Screen.height <= 0) return;

            float displayAspect = (float)Screen.width / Screen.height;
            if (displayAspect >= TargetAspect)
            {
                float width = TargetAspect / displayAspect;
                targetCamera.rect = new Rect((1f - width) * 0.5f, 0f, width, 1f);
            }
            else
            {
                float height = displayAspect / TargetAspect;
                targetCamera.rect = new Rect(0f, (1f - height) * 0.5f, 1f, height);
            }
        }
    }
}
