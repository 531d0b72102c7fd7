/*
 * Turns a left-mouse pull-and-release near the ball into one launch velocity passed to the game
 * manager, and draws a dashed arrow preview of the aim. Every Update resolves references and
 * cancels any drag when the manager instance or its session number changes. Everything stops
 * unless focus, the ball, the manager, launch permission and the camera all pass their checks. A
 * drag runs from press, through UpdateAim each frame, to release. CancelLaunch resets the drag and
 * sets waitForRelease, so a button already down must be lifted before a new press counts. The
 * preview is built lazily from a copied material, redrawn from aimDirection and power, and
 * destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace PinballPrototype
{
    /// <summary>
    ///     Converts a pull-and-release on the shiny ball into one impulse. The preview is intentionally
    ///     Unity-native: a fixed set of dashed LineRenderers and one chevron, sharing the cream sprite material,
    ///     so the arrows always face the launch direction and require no imported blur, decal or particle asset.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballBall))]
    public sealed class PinballLauncher : MonoBehaviour
    {
        /// <summary>
        /// Launch speed is interpolated by power between these two values; for example, power 0.5
        /// gives 15.5.
        /// </summary>
        public const float MinimumLaunchSpeed = 13f;
        public const float MaximumLaunchSpeed = 18f;
        /// <summary>
        /// Aim is clamped to ±65° either side of straight up.
        /// </summary>
        public const float MaximumAimAngle = 65f;

        /// <summary>
        /// Drag thresholds are fractions of screen height; on a 1080-pixel screen, a pull needs
        /// about 5.9 px to count and reaches full power at about 59 px.
        /// </summary>
        private const float MinimumDragHeightFraction = 0.0055f;
        private const float FullPowerDragHeightFraction = 0.055f;
        /// <summary>
        /// The pull must also move the pointer down by this fraction of the screen height, about
        /// 0.5 px on a 1080-pixel screen.
        /// </summary>
        private const float MinimumDownwardHeightFraction = 0.0005f;
        // Guards monotonic thresholds against broken host metrics.
        private const float MinimumScreenHeight = 1f;
        /// <summary>
        /// A press within 0.42 world units of the ball centre starts a pull even outside the arena
        /// shape.
        /// </summary>
        private const float CradlePressRadius = 0.42f;
        private const float MinimumPreviewLength = 1.10f;
        private const float MaximumPreviewLength = 2.10f;
        private const float PreviewStartOffset = 0.24f;
        // 0 keeps the decal at ball depth; raise this deliberately if later art needs separation.
        private const float PreviewDepthOffset = 0f;
        private const float MinimumLineWidth = 0.035f;
        private const float MaximumLineWidth = 0.065f;
        /// <summary>
        /// Each of the 12 dashes fills 58% of its slot along the preview length, leaving the rest
        /// as a gap.
        /// </summary>
        private const float DashFill = 0.58f;
        private const float ArrowLength = 0.25f;
        private const float ArrowHalfWidth = 0.14f;
        private const float PowerBarWidth = 1.24f;
        private const float PowerBarThickness = 0.1f;
        private const float PowerBarVerticalOffset = -0.72f;
        private const int DashCount = 12;
        private const int SegmentPointCount = 2;
        private const int ArrowPointCount = 3;
        // Draw in front of the selected ball sorting layer but behind score and standard UI Canvases.
        private const int PreviewSortingOffset = 5;
        private const int UnknownSession = -1;
        private const int LeftMouseButton = 0;
        // Bounds checks the bottom region; the shoulder check excludes each upper corner.
        private const float ArenaMinimumX = -3.2f;
        private const float ArenaMinimumY = -3.6f;
        private const float ArenaMaximumY = 8.2f;
        private const float ArenaWidth = 6.4f;
        private const float ArenaHeight = ArenaMaximumY - ArenaMinimumY;
        private const float BottomTaperStartY = -2.65f;
        private const float BottomInputHalfWidth = 1.55f;
        private const float ShoulderInteriorSum = 10.28f;

        /// <summary>
        /// Old default rect values; Awake swaps a component still holding exactly these values for
        /// the current bounds.
        /// </summary>
        private const float LegacyArenaMinimumY = -4.15f;
        private const float LegacyArenaHeight = 8.3f;
        private const float Half = 0.5f;

        private const string PreviewObjectName = "Launch Direction Preview";
        private const string MainTextureProperty = "_MainTex";
        private const string MaterialColorProperty = "_Color";

        private static readonly Color CreamColor = new(1f, 0.94f, 0.76f, 1f);
        private static readonly Color CyanColor = new(0.36f, 0.94f, 1f, 1f);
        private static readonly Color PowerTrackColor = new(0.08f, 0.15f, 0.18f, 0.96f);

        [Header("Optional references (resolved automatically)")]
        [SerializeField] private PinballBall ball;
        [SerializeField] private PinballGameManager manager;
        [SerializeField] private Camera launchCamera;
        [SerializeField] private Material previewMaterial;

        [Header("World-space arena input bounds")]
        [SerializeField] private Rect arenaBounds = ArenaInputBounds;

        private GameObject previewRoot;
        private Material ownedMaterial;
        private readonly LineRenderer[] dashes = new LineRenderer[DashCount];
        private LineRenderer arrow;

        private Vector2 pressPosition;
        private Vector2 pressScreenPosition;
        private Vector2 aimDirection = Vector2.up;
        private float power;
        private bool dragging;
        private bool dragValid;
        private bool waitForRelease = true;
        private bool applicationHasFocus;
        private bool applicationPaused;
        private PinballGameManager observedManager;
        private int observedSession = UnknownSession;
        public bool IsDragging => dragging;

        public static Rect ArenaInputBounds =>
            new(ArenaMinimumX, ArenaMinimumY, ArenaWidth, ArenaHeight);

        /// <summary>
        /// Works only on the built-in bounds, not on the serialized arenaBounds. Update checks
        /// both, so a custom rect can narrow the press area but cannot widen it past this shape.
        /// </summary>
        public static bool IsInsideArenaInput(Vector2 worldPosition)
        {
            if (!ArenaInputBounds.Contains(worldPosition))
                return false;

            var maximumHalfWidth = ArenaWidth * Half;
            if (worldPosition.y < BottomTaperStartY)
            {
                // For example, at y −3.125 (halfway through the taper), InverseLerp gives 0.5, so
                // the half-width is Lerp(1.55, 3.2, 0.5) = 2.375.
                maximumHalfWidth = Mathf.Lerp(
                    BottomInputHalfWidth,
                    maximumHalfWidth,
                    Mathf.InverseLerp(ArenaMinimumY, BottomTaperStartY, worldPosition.y));
            }

            // Near the top, the diagonal wins; at y 8 the limit is 2.28 instead of 3.2.
            var horizontalHalfLimit = Mathf.Min(maximumHalfWidth,
                ShoulderInteriorSum - worldPosition.y);
            return Mathf.Abs(worldPosition.x) <= horizontalHalfLimit;
        }

        private void Awake()
        {
            // Seeds the focus flag because Update treats false as unfocused and does nothing until
            // a focus callback arrives.
            applicationHasFocus = Application.isFocused;
            // Preserve custom scene input bounds, but replace the old smaller
            // default -4.15..TopY*0.5 interior inherited by existing components.
            if (Mathf.Approximately(arenaBounds.x, ArenaMinimumX)
                && Mathf.Approximately(arenaBounds.y, LegacyArenaMinimumY)
                && Mathf.Approximately(arenaBounds.width, ArenaWidth)
                && Mathf.Approximately(arenaBounds.height, LegacyArenaHeight))
            {
                arenaBounds = ArenaInputBounds;
            }

            ResolveReferences();
        }

        private void OnEnable()
        {
            applicationHasFocus = Application.isFocused;
            CancelLaunch();
        }

        private void Update()
        {
            ResolveReferences();
            ReadPointer(out var screenPosition, out var pressed, out var held, out var released);
            // A new manager or session cancels any drag from the previous one. The session number
            // recorded here is compared again at release, so a pull cannot launch into a different
            // session.
            if (manager != observedManager || manager != null && manager.SessionNumber != observedSession)
            {
                CancelLaunch();
                observedManager = manager;
                observedSession = manager != null ? manager.SessionNumber : UnknownSession;
            }

            // Any failed check cancels the drag and hides the preview; the flags reset there also
            // make the player release the button before the next pull.
            if (!applicationHasFocus || applicationPaused || ball == null || !ball.isActiveAndEnabled || manager == null
                || !manager.isActiveAndEnabled || manager.ball != ball || !manager.CanLaunch
                || launchCamera == null || !launchCamera.isActiveAndEnabled)
            {
                CancelLaunch();
                SetPreviewVisible(false);
                return;
            }

            EnsurePreview();
            SetPreviewVisible(true);

            // The preview is still drawn, pointing straight up at zero power, until the first
            // frame the button is not held.
            if (waitForRelease)
            {
                if (!held)
                    waitForRelease = false;
                DrawPreview();
                return;
            }

            if (pressed && TryScreenToWorld(screenPosition, out var world))
            {
                // A press inside the arena input area or on the ball's cradle starts a pull.
                if (arenaBounds.Contains(world) && IsInsideArenaInput(world)
                    || (world - (Vector2)ball.transform.position).sqrMagnitude
                    <= CradlePressRadius * CradlePressRadius)
                {
                    pressPosition = world;
                    pressScreenPosition = screenPosition;
                    dragging = true;
                }
            }

            if (dragging)
            {
                // The pointer leaving the camera's pixel rect mid-drag cancels the pull.
                if (!TryScreenToWorld(screenPosition, out var worldNow))
                {
                    CancelLaunch();
                }
                else
                {
                    UpdateAim(worldNow, screenPosition);

                    if (released)
                    {
                        // Validity and velocity are captured before CancelLaunch resets dragValid,
                        // aimDirection and power to their defaults.
                        var valid = dragValid;
                        var launchVelocity = aimDirection * Mathf.Lerp(
                            MinimumLaunchSpeed, MaximumLaunchSpeed, power);
                        CancelLaunch();
                        // On success, the method returns after hiding the preview. A failed launch
                        // falls through and redraws the preview in its reset upward, zero-power
                        // state.
                        if (valid && manager.SessionNumber == observedSession &&
                            manager.TryLaunch(launchVelocity))
                        {
                            PinballAudio.Play(PinballSound.BallLaunch);
                            SetPreviewVisible(false);
                            return;
                        }
                    }
                    else if (!held)
                    {
                        CancelLaunch();
                    }
                }
            }

            DrawPreview();
        }

        /// <summary>
        /// Public, so other code can abort a pull; it leaves the aim straight up at zero power, the
        /// state the preview draws while idle.
        /// </summary>
        public void CancelLaunch()
        {
            dragging = false;
            dragValid = false;
            waitForRelease = true;
            aimDirection = Vector2.up;
            power = 0f;
        }

        private void UpdateAim(Vector2 worldPointer, Vector2 screenPointer)
        {
            // Pull is press minus current point, so dragging down and left gives an up-and-right
            // launch.
            var worldPull = pressPosition - worldPointer;
            var screenPull = pressScreenPosition - screenPointer;
            // Guards the divisions below against a zero or negative reported screen height.
            var screenHeight = Mathf.Max(MinimumScreenHeight, Screen.height);
            var normalizedPull = screenPull.magnitude / screenHeight;
            // A pull counts only if it is long enough on screen, moves down on screen, and points
            // upward in world space; any failure reverts to the idle aim.
            dragValid = normalizedPull >= MinimumDragHeightFraction
                && screenPull.y / screenHeight >= MinimumDownwardHeightFraction && worldPull.y > 0f;
            if (!dragValid)
            {
                aimDirection = Vector2.up;
                power = 0f;
                return;
            }

            // Atan2(x, y) measures from +y toward +x. A pull of (1, 1) gives 45° and aim (0.71,
            // 0.71); a pull of (1, 0.2) gives about 79°, which clamps to 65°.
            var angle = Mathf.Clamp(Mathf.Atan2(worldPull.x, worldPull.y) * Mathf.Rad2Deg,
                -MaximumAimAngle, MaximumAimAngle) * Mathf.Deg2Rad;
            aimDirection = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
            // InverseLerp clamps to 0..1. On a 1080-pixel screen, a 30 px pull gives 30/1080 ≈
            // 0.0278 and power ≈ (0.0278 − 0.0055)/0.0495 ≈ 0.45.
            power = Mathf.InverseLerp(MinimumDragHeightFraction, FullPowerDragHeightFraction, normalizedPull);
        }

        private bool TryScreenToWorld(Vector2 screenPosition, out Vector2 worldPosition)
        {
            worldPosition = Vector2.zero;
            // Points outside the camera's viewport rect are rejected before casting.
            if (launchCamera == null || !launchCamera.pixelRect.Contains(screenPosition))
                return false;

            var ray = launchCamera.ScreenPointToRay(screenPosition);
            // Intersects the pointer ray with the z plane at the ball's depth, which works for
            // both orthographic and perspective cameras. Raycast fails when the ray is parallel to
            // the plane or the plane lies behind it.
            var plane = new Plane(Vector3.forward, new Vector3(0f, 0f, ball.transform.position.z));
            if (!plane.Raycast(ray, out var distance))
                return false;

            worldPosition = ray.GetPoint(distance);
            return true;
        }

        /// <summary>
        /// Called every Update, so references destroyed or created later are re-resolved; the
        /// manager falls back to a scene search when the singleton is unset.
        /// </summary>
        private void ResolveReferences()
        {
            if (ball == null)
                ball = GetComponent<PinballBall>();
            if (manager == null)
                manager = PinballGameManager.Instance != null
                    ? PinballGameManager.Instance
                    : FindFirstObjectByType<PinballGameManager>();
            if (launchCamera == null)
                launchCamera = Camera.main;
        }

        private void EnsurePreview()
        {
            // Built only once. If no material source is found, it returns early and retries next
            // frame.
            if (previewRoot != null || ball == null)
                return;

            var ballRenderer = ball.GetComponentInChildren<SpriteRenderer>();
            var source = previewMaterial != null
                ? previewMaterial
                : ballRenderer != null ? ballRenderer.sharedMaterial : null;
            if (source == null)
                return;

            // A copy is used so the white texture and colour below do not alter the source
            // material. With a white texture and white tint, each LineRenderer's own colour sets
            // the on-screen colour.
            ownedMaterial = new Material(source)
            {
                name = PreviewObjectName
            };
            if (ownedMaterial.HasProperty(MainTextureProperty))
                ownedMaterial.SetTexture(MainTextureProperty, Texture2D.whiteTexture);
            if (ownedMaterial.HasProperty(MaterialColorProperty))
                ownedMaterial.SetColor(MaterialColorProperty, Color.white);

            // Left unparented at the scene root, since the lines use world-space positions
            // recomputed from the ball each frame.
            previewRoot = new GameObject(PreviewObjectName)
            {
                layer = gameObject.layer
            };
            for (var index = 0; index < DashCount; index++)
                dashes[index] = CreateLine("Dash", SegmentPointCount, ballRenderer);
            arrow = CreateLine("Arrow", ArrowPointCount, ballRenderer);
        }

        private LineRenderer CreateLine(string objectName, int pointCount, SpriteRenderer ballRenderer)
        {
            var lineObject = new GameObject(objectName)
            {
                layer = gameObject.layer
            };
            lineObject.transform.SetParent(previewRoot.transform, false);

            var line = lineObject.AddComponent<LineRenderer>();
            line.sharedMaterial = ownedMaterial;
            line.useWorldSpace = true;
            line.positionCount = pointCount;
            line.startWidth = MinimumLineWidth;
            line.endWidth = MinimumLineWidth;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            if (ballRenderer != null)
            {
                line.sortingLayerID = ballRenderer.sortingLayerID;
                // Sorts five orders above the ball within the ball's sorting layer, so the preview
                // draws over it.
                line.sortingOrder = ballRenderer.sortingOrder + PreviewSortingOffset;
            }

            return line;
        }

        private void DrawPreview()
        {
            if (previewRoot == null)
                return;

            var origin = ball.transform.position + Vector3.forward * PreviewDepthOffset;
            var direction = (Vector3)aimDirection;
            var normal = new Vector3(direction.y, -direction.x, 0f);
            // Length, width and colour all scale with power, from cream, thin and short at 0 to
            // cyan, wider and longer at 1.
            var length = Mathf.Lerp(MinimumPreviewLength, MaximumPreviewLength, power);
            var width = Mathf.Lerp(MinimumLineWidth, MaximumLineWidth, power);
            var color = Color.Lerp(CreamColor, CyanColor, power);

            for (var index = 0; index < DashCount; index++)
            {
                // At power 0, length is 1.10, so each slot is about 0.092 and each dash about
                // 0.053; the first dash runs from 0.24 to about 0.293 along the aim.
                var start = PreviewStartOffset + length * index / DashCount;
                var end = start + length * DashFill / DashCount;
                SetLineStyle(dashes[index], color, width);
                dashes[index].SetPosition(0, origin + direction * start);
                dashes[index].SetPosition(1, origin + direction * end);
            }

            // The chevron tip sits at the far end of the dash run. Its two arms go back 0.25 along
            // the aim and 0.14 to each side along the perpendicular normal.
            var tip = origin + direction * (PreviewStartOffset + length);
            SetLineStyle(arrow, color, width);
            arrow.SetPosition(0, tip - direction * ArrowLength + normal * ArrowHalfWidth);
            arrow.SetPosition(1, tip);
            arrow.SetPosition(2, tip - direction * ArrowLength - normal * ArrowHalfWidth);
        }

        private static void SetLineStyle(LineRenderer line, Color color, float width)
        {
            line.startColor = color;
            line.endColor = color;
            line.startWidth = width;
            line.endWidth = width;
        }

        private void SetPreviewVisible(bool visible)
        {
            if (previewRoot != null)
                previewRoot.SetActive(visible);
        }

        /// <summary>
        /// Only the mouse is read; with no mouse device, every output stays false and the position
        /// stays at zero.
        /// </summary>
        private static void ReadPointer(out Vector2 position, out bool pressed, out bool held, out bool released)
        {
            position = Vector2.zero;
            pressed = false;
            held = false;
            released = false;

            var mouse = Mouse.current;
            if (mouse == null)
                return;

            position = mouse.position.ReadValue();
            pressed = mouse.leftButton.wasPressedThisFrame;
            held = mouse.leftButton.isPressed;
            released = mouse.leftButton.wasReleasedThisFrame;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus mid-drag cancels the pull, so a release that happens while unfocused
            // cannot fire a launch.
            applicationHasFocus = hasFocus;
            if (!hasFocus)
            {
                CancelLaunch();
                SetPreviewVisible(false);
            }
        }

        private void OnApplicationPause(bool paused)
        {
            // Pausing behaves like losing focus, and Update skips all input until the pause ends.
            applicationPaused = paused;
            if (paused)
            {
                CancelLaunch();
                SetPreviewVisible(false);
            }
        }

        private void OnDisable()
        {
            // The preview is only hidden here; its objects live on until OnDestroy.
            CancelLaunch();
            SetPreviewVisible(false);
        }

        private void OnDestroy()
        {
            // Both the preview hierarchy and the copied material were created in EnsurePreview, so
            // they are destroyed here along with the component.
            if (previewRoot != null)
                Destroy(previewRoot);
            if (ownedMaterial != null)
                Destroy(ownedMaterial);
        }
    }
}
