/*
 * Sets the pose of Camera.main each LateUpdate from the manager's state, session and stage.
 * Overview pans from an upper framing down to the baseline and then toward the launch shot. Ready
 * holds the launch shot, StageClear follows the ball in slow motion, and other states ease back to
 * the baseline. The baseline is captured once, and every state, session or stage change records
 * the current pose as the starting point of a timed blend. motionIntensity scales each pose
 * between the baseline and the target, and the arena shake is added last. Time scale is owned only
 * during StageClear and is restored only if it still holds the values set here.
 */
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Adds cinematic staging to the existing complete table views. The manager
    /// still owns authority over sessions, serving, simulation and ball loss;
    /// this director only derives a presentation camera from that state.
    /// </summary>
    [DefaultExecutionOrder(50)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballGameManager))]
    public sealed class PinballCinematicDirector : MonoBehaviour
    {
        private const float LaunchRecoverySeconds = 0.28f;
        private const float ReadyArrivalSeconds = 0.65f;
        private const float OverviewPanFraction = 0.6f;
        /// <summary>
        /// World points the launch and upper framings aim at.
        /// </summary>
        private static readonly Vector3 LaunchTarget = new Vector3(0f, -2.4f, 0f);
        private static readonly Vector3 UpperTarget = new Vector3(0f, 5f, 0f);
        private const float LaunchDistance = 10.2f;
        // Camera distance for the stage-clear shot that follows the ball.
        private const float ClearDistance = 9.5f;
        /// <summary>
        /// A pitch of -35° aims the view upward. At LaunchDistance 10.2, the camera sits about (0,
        /// -8.25, -8.36) from LaunchTarget.
        /// </summary>
        private const float ShotTilt = -35f;
        private const float ShotFieldOfView = 48f;
        private const float ClearTimeScale = 0.38f;
        /// <summary>
        /// Each frame the focus moves 1 - exp(-4·dt) of the way toward the ball, about 6.4% at 60
        /// fps, independent of frame rate.
        /// </summary>
        private const float ClearTrackingRate = 4f;
        private const float ClearArrivalSeconds = 1.05f;
        /// <summary>
        /// The followed focus is clamped to x in [-2.2, 2.2] and y in [-3, 7].
        /// </summary>
        private const float MinimumFocusY = -3f;
        private const float MaximumFocusY = 7f;
        private const float MaximumFocusX = 2.2f;
        /// <summary>
        /// Time values within this distance of the values set here still count as this component's
        /// own.
        /// </summary>
        private const float ScaleTolerance = 0.0001f;

        [Header("Cinematic motion")]
        [SerializeField, Range(0f, 1f)] private float motionIntensity = 1f;

        private PinballGameManager manager;
        private PinballArenaDynamics arena;
        private Camera ownedCamera;
        /// <summary>
        /// The baseline is the captured authored pose. The base fields hold the last pose written,
        /// before shake.
        /// </summary>
        private Vector3 baselinePosition;
        private Quaternion baselineRotation;
        private float baselineFieldOfView;
        private Vector3 basePosition;
        private Quaternion baseRotation;
        private float baseFieldOfView;
        /// <summary>
        /// The pose at the last state change, with motionIntensity divided back out.
        /// </summary>
        private Vector3 transitionPosition;
        private Quaternion transitionRotation;
        private float transitionFieldOfView;
        private Vector3 clearFocus;
        private PinballGameState observedState;
        private int observedSession = -1;
        private int observedStage = -1;
        private float stateElapsed;
        private bool initialized;
        private bool ownsTimeScale;
        private float previousTimeScale;
        private float previousFixedDeltaTime;
        private float ownedFixedDeltaTime;

        /// <summary>
        /// True when this component is disabled, or in Ready once the camera has settled for 0.65 s
        /// unscaled, or before the camera has been captured.
        /// </summary>
        public bool ReadyForLaunch => !isActiveAndEnabled || (manager != null && manager.State == PinballGameState.Ready
            && (!initialized || (observedState == PinballGameState.Ready && stateElapsed >= ReadyArrivalSeconds)));

        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();
            arena = GetComponent<PinballArenaDynamics>();
        }

        /// <summary>
        /// Returns false until Camera.main exists, so capture is retried each frame.
        /// </summary>
        private bool InitializeCamera()
        {
            if (initialized) return ownedCamera != null;
            ownedCamera = Camera.main;
            if (ownedCamera == null) return false;

            // Clear any presentation offset first so the captured baseline
            // never includes leftover camera shake.
            arena?.RestoreCameraOffset();

            baselinePosition = basePosition = ownedCamera.transform.position;
            baselineRotation = baseRotation = ownedCamera.transform.rotation;
            baselineFieldOfView = baseFieldOfView = ownedCamera.fieldOfView;
            initialized = true;
            return true;
        }

        private void LateUpdate()
        {
            if (manager == null || !InitializeCamera()) return;

            // Without an encounter, the stage counts as 1.
            int stage = manager.Encounter != null ? manager.Encounter.StageNumber : 1;
            if (observedSession != manager.SessionNumber || observedStage != stage
                || observedState != manager.State)
            {
                // Released on every change, so slow motion lasts only while StageClear is
                // observed.
                ReleaseSlowMotion();
                // The base pose is already scaled toward the baseline; it is unscaled here so the
                // motionIntensity scaling below gives it back on the state's first frame.
                float unscale = motionIntensity > 0f ? 1f / motionIntensity : 0f;
                transitionPosition = Vector3.LerpUnclamped(baselinePosition, basePosition, unscale);
                transitionRotation = Quaternion.SlerpUnclamped(baselineRotation, baseRotation, unscale);
                transitionFieldOfView = Mathf.LerpUnclamped(baselineFieldOfView, baseFieldOfView, unscale);
                stateElapsed = 0f;
                observedSession = manager.SessionNumber;
                observedStage = stage;
                observedState = manager.State;
                if (observedState == PinballGameState.StageClear)
                {
                    // The focus starts at the ball's position so tracking begins on it.
                    clearFocus = BallFocus();
                    AcquireSlowMotion();
                }
            }

            // Unscaled time keeps the blends at their real-time lengths during slow motion.
            stateElapsed += Time.unscaledDeltaTime;
            Vector3 targetPosition = baselinePosition;
            Quaternion targetRotation = baselineRotation;
            float targetFieldOfView = baselineFieldOfView;

            switch (manager.State)
            {
            case PinballGameState.Overview:
                float progress = Mathf.Clamp01(manager.OverviewProgress);
                // The first 60% of progress pans to the baseline and the rest moves toward the
                // launch shot. Progress 0.3 eases Smooth(0.5) = 0.5.
                if (progress < OverviewPanFraction)
                {
                    float eased = Smooth(progress / OverviewPanFraction);
                    Vector3 axis = baselineRotation * Vector3.forward;
                    // The distance along the baseline view axis that brings a point at z = 0 to
                    // the baseline's depth, so the pan starts by framing UpperTarget at the
                    // baseline rotation.
                    float upperDistance = Mathf.Abs(baselinePosition.z / axis.z);
                    targetPosition = Vector3.Lerp(UpperTarget - axis * upperDistance, baselinePosition, eased);
                }
                else
                {
                    Shot(LaunchTarget, LaunchDistance,
                        out Vector3 launchPosition, out Quaternion launchRotation);
                    // Progress 0.8 maps to 0.5 of the way into the launch shot.
                    float eased = Smooth((progress - OverviewPanFraction) / (1f - OverviewPanFraction));
                    targetPosition = Vector3.Lerp(baselinePosition, launchPosition, eased);
                    targetRotation = Quaternion.Slerp(baselineRotation, launchRotation, eased);
                    targetFieldOfView = Mathf.Lerp(baselineFieldOfView, ShotFieldOfView, eased);
                }
                break;

            case PinballGameState.Ready:
                Shot(LaunchTarget, LaunchDistance, out targetPosition, out targetRotation);
                targetFieldOfView = ShotFieldOfView;
                BlendFromTransition(ref targetPosition, ref targetRotation,
                    ref targetFieldOfView, ReadyArrivalSeconds);
                break;

            case PinballGameState.Playing:
                BlendFromTransition(ref targetPosition, ref targetRotation,
                    ref targetFieldOfView, LaunchRecoverySeconds);
                break;

            case PinballGameState.StageClear:
                // Slow motion is acquired here if the game was paused on entry, because
                // AcquireSlowMotion does nothing at a time scale of 0.
                if (!ownsTimeScale && Time.timeScale > 0f) AcquireSlowMotion();
                clearFocus = Vector3.Lerp(clearFocus, BallFocus(),
                    1f - Mathf.Exp(-ClearTrackingRate * Time.unscaledDeltaTime));
                Shot(clearFocus, ClearDistance, out targetPosition, out targetRotation);
                targetFieldOfView = ShotFieldOfView;
                BlendFromTransition(ref targetPosition, ref targetRotation,
                    ref targetFieldOfView, ClearArrivalSeconds);
                break;

            default:
                BlendFromTransition(ref targetPosition, ref targetRotation,
                    ref targetFieldOfView, LaunchRecoverySeconds);
                break;
            }

            // The final pose is pulled toward the baseline by 1 - motionIntensity.
            basePosition = Vector3.Lerp(baselinePosition, targetPosition, motionIntensity);
            baseRotation = Quaternion.Slerp(baselineRotation, targetRotation, motionIntensity);
            baseFieldOfView = Mathf.Lerp(baselineFieldOfView, targetFieldOfView, motionIntensity);

            // Restore the foundation's presentation offset immediately before
            // writing the camera's base pose. Reading now yields a genuinely
            // transient offset; reading it after assignment would feed the
            // dedicated camera's own previous shake back into this frame's base.
            arena?.RestoreCameraOffset();
            // Shake is added only when writing to the camera and never stored in basePosition, so
            // it does not build up from frame to frame.
            Vector3 offset = arena != null && arena.isActiveAndEnabled ? arena.CameraShakeOffset : Vector3.zero;
            ownedCamera.transform.SetPositionAndRotation(basePosition + offset, baseRotation);
            ownedCamera.fieldOfView = baseFieldOfView;
        }

        private Vector3 BallFocus()
        {
            // Without a ball the focus falls back to LaunchTarget.
            Vector2 ballPosition = manager.ball != null ? manager.ball.Body.position : (Vector2)LaunchTarget;
            return new Vector3(Mathf.Clamp(ballPosition.x, -MaximumFocusX, MaximumFocusX),
                Mathf.Clamp(ballPosition.y, MinimumFocusY, MaximumFocusY), 0f);
        }

        private static void Shot(Vector3 target, float distance,
            out Vector3 position, out Quaternion rotation)
        {
            rotation = Quaternion.Euler(ShotTilt, 0f, 0f);
            position = target - rotation * Vector3.forward * distance;
        }

        private static float Smooth(float progress)
            => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress));

        /// <summary>
        /// Eases from the pose recorded at the state change to the target over duration seconds of
        /// unscaled state time.
        /// </summary>
        private void BlendFromTransition(ref Vector3 position, ref Quaternion rotation, ref float fieldOfView, float duration)
        {
            float eased = Smooth(stateElapsed / duration);
            position = Vector3.Lerp(transitionPosition, position, eased);
            rotation = Quaternion.Slerp(transitionRotation, rotation, eased);
            fieldOfView = Mathf.Lerp(transitionFieldOfView, fieldOfView, eased);
        }

        private void AcquireSlowMotion()
        {
            if (ownsTimeScale || Time.timeScale <= 0f) return;
            previousTimeScale = Time.timeScale;
            previousFixedDeltaTime = Time.fixedDeltaTime;
            // From 0.02 s at time scale 1, this gives 0.0076 s, so physics steps per real second
            // stay the same in slow motion.
            ownedFixedDeltaTime = previousFixedDeltaTime * ClearTimeScale / previousTimeScale;
            Time.timeScale = ClearTimeScale;
            Time.fixedDeltaTime = ownedFixedDeltaTime;
            ownsTimeScale = true;
        }

        private void ReleaseSlowMotion()
        {
            if (!ownsTimeScale) return;
            // Each value is restored only if it still matches what was set here, so changes made
            // elsewhere in the meantime are kept.
            if (Mathf.Abs(Time.timeScale - ClearTimeScale) < ScaleTolerance) Time.timeScale = previousTimeScale;
            if (Mathf.Abs(Time.fixedDeltaTime - ownedFixedDeltaTime) < ScaleTolerance) Time.fixedDeltaTime = previousFixedDeltaTime;
            ownsTimeScale = false;
        }

        /// <summary>Explicit teardown used when the foundation must rebuild cleanly.</summary>
        public void RestoreCameraImmediate()
        {
            // Slow motion and shake are dropped first, then the camera returns to the captured
            // baseline.
            ReleaseSlowMotion();
            arena?.RestoreCameraOffset();
            if (initialized && ownedCamera != null)
            {
                ownedCamera.transform.SetPositionAndRotation(baselinePosition, baselineRotation);
                ownedCamera.fieldOfView = baselineFieldOfView;
            }
            // The next LateUpdate recaptures the baseline, and the -1 markers make that frame
            // count as a change so a fresh transition starts.
            initialized = false;
            observedSession = observedStage = -1;
        }

        private void OnDisable()
        {
            // Disabling leaves the camera and time scale as they were before capture.
            RestoreCameraImmediate();
        }

        private void OnDestroy()
        {
            RestoreCameraImmediate();
        }
    }
}
