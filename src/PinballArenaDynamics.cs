/*
 * Adds an extra gameplay layer on top of the pinball game manager. It provides two trigger lanes
 * that overwrite the ball's velocity, up to two linked portal pairs that relaunch the ball from a
 * cleared exit point, pooled impact rings, a camera shake offset, a damage edge vignette and two
 * projected frenzy meters built from authored UI Images. Start creates every runtime object once
 * under a single owned root. SynchronizeSession then applies a stage's lane and portal data, but
 * only at a prepared or overview boundary while the ball is not simulated. HandleSensor ignores
 * all input until that applied layout matches the manager's current stage and session. Update
 * decays timers and animates visuals, FixedUpdate counts down the shared assist cooldown, and
 * LateUpdate first undoes the previous shake before adding a new one to the main camera when no
 * active director is present.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// Self-contained lower gameplay room behind execution: free lane start, authored paddle returns, one linked portal,
    /// and frenzy meter. All hazards, goals and projection remain in the original collider/mesh lanes. No public root
    /// deletion or primitive source collider is required.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PinballGameManager))]
    public sealed partial class PinballArenaDynamics : MonoBehaviour
    {
        /// <summary>
        /// World-space bounds used only by TryFindExit. A candidate is rejected when its clearance
        /// circle would touch a side wall (|x| + r &gt;= 3.45), the floor or the ceiling.
        /// </summary>
        private const float ArenaHalfWidth = 3.45f, ArenaBottom = -4.25f, ArenaTop = 8.4f;
        /// <summary>
        /// PortalRadius sizes the trigger collider. PortalDiameter scales the ring and core
        /// sprites, which are one world unit wide before scaling. PortalExitStep is the spacing
        /// between successive exit candidates along the launch direction.
        /// </summary>
        private const float PortalRadius = .27f, PortalDiameter = .8f, PortalExitStep = .22f;
        /// <summary>
        /// Four attempts place candidates 0, .22, .44 and .66 units from the exit origin. The ball
        /// radius used for clearance is at least .12 before the .06 clearance is added.
        /// ExitLookAhead is the length of the circle cast ahead of each candidate.
        /// </summary>
        private const int ExitAttempts = 4; private const float ExitClearance = .06f, ExitLookAhead = .45f, MinimumBallRadius = .12f;
        /// <summary>
        /// QueryCapacity sizes both non-allocating physics buffers; a result count that fills the
        /// buffer is treated as possibly truncated, so that candidate is rejected. ImpactPoolSize
        /// is the number of rings reused round-robin.
        /// </summary>
        private const int QueryCapacity = 32, ImpactPoolSize = 12;
        /// <summary>
        /// An impact ring grows from .2 toward at most 1.1 over .34 seconds. PulseImpact spawns at
        /// most one ring per .025 seconds of scaled time.
        /// </summary>
        private const float ImpactDuration = .34f, ImpactInitialDiameter = .2f, ImpactFinalDiameter = 1.1f, MinimumImpactSpacing = .025f;
        /// <summary>
        /// Each flash duration divides the remaining time to give a 0..1 flash fraction.
        /// VignetteWidth is the fraction of the overlay each edge strip covers in anchor space.
        /// </summary>
        private const float GateFlashDuration = .3f, LaneFlashDuration = .24f, PortalFlashDuration = .32f, MaximumOverlayAlpha = .15f, VignetteWidth = .055f;
        /// <summary>
        /// Shake amplitude is raised to .22, or to .24 * sqrt(strength), and then falls linearly at
        /// 1.2 per second, so a .22 shake fades in about .18 s. The two frequencies differ so the X
        /// and Y motion does not repeat in lockstep.
        /// </summary>
        private const float MaximumShakeOffset = .22f, ImpactShakeAmount = .24f, ShakeDecay = 1.2f, ShakeFrequencyX = 91f, ShakeFrequencyY = 113f;
        /// <summary>
        /// Generated textures are 64x64 and created at 64 pixels per unit, so each sprite measures
        /// exactly one world unit.
        /// </summary>
        private const int SpriteResolution = 64;
        /// <summary>
        /// Ring sprites are transparent inside 82% of the radius, and every edge fades out over
        /// about two texels.
        /// </summary>
        private const float RingInnerRadius = .82f, AntialiasPixels = 2f;
        private const int LaneChevronCount = 12;
        /// <summary>
        /// Chevron wing geometry in lane-local units. The pulse phase shifts .8 radians per
        /// segment, so the brightness wave travels along the lane.
        /// </summary>
        private const float ChevronHalfWidth = .105f, ChevronRise = .12f, ChevronThickness = .032f, ChevronPulseRate = 7f, ChevronPhaseStep = .8f;
        /// <summary>
        /// GameObject.Find looks up these scene objects by name to reach each meter's layout
        /// component.
        /// </summary>
        private const string LeftBarObjectName = "BARLEFT", RightBarObjectName = "BARRIGHT";
        /// <summary>
        /// Number of segments per meter side; each serialized track and fill array must hold
        /// exactly this many Images.
        /// </summary>
        private const int MeterSegmentCount = 48;
        /// <summary>
        /// During overview the sweep glow moves from y 7.6 down to y -3.8 as progress goes from 0
        /// to 1.
        /// </summary>
        private const float OverviewSweepAlpha = .08f, OverviewSweepWidth = 6.4f, OverviewSweepHeight = 1.6f, OverviewSweepTop = 7.6f, OverviewSweepBottom = -3.8f;
        private const float FrenzyPulseRate = 12f, PortalRotationRate = 35f, PortalPulseRate = 3f, PortalPulseSize = .025f;
        /// <summary>
        /// Every runtime visual sits at z -.12. GateCenterY is where GateHit spawns its damage
        /// ring.
        /// </summary>
        private const float WorldVisualZ = -.12f, GateCenterY = -4.4f;
        /// <summary>
        /// These shaders are tried in order only when the ball has no sprite material that can be
        /// shared.
        /// </summary>
        private const string SpriteShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default", FallbackShaderName = "Sprites/Default";
        /// <summary>
        /// AssistCooldown is a single lockout shared by boosts and portal travel: while it is
        /// positive, TryBoost and TryTravel both do nothing.
        /// </summary>
        private const float AssistCooldown = .18f, TravelLabelSize = 1.8f, TravelLabelOffset = .58f, RouteStripeAlpha = .1f, RouteStripeWidth = .022f;
        /// <summary>
        /// Stripes per side; ApplyStage keeps at least twice this many children under returnRoutes.
        /// </summary>
        private const int ReturnStripeCount = 5;

        // Authored scene objects. No public root GameObject is deleted by this component.
        [Header("Authored stage obstacles")]
        [Tooltip("Existing /Bumpers root. Original child poses and active states are restored on disable.")]
        [SerializeField] private Transform obstacleRoot;
        /// <summary>
        /// Applies the authored obstacle arrangement for each stage in ApplyStage, and is restored
        /// on disable and on destroy.
        /// </summary>
        private readonly PinballStageLayout stageLayout = new PinballStageLayout();

        // References the object encloses and never destroys.
        private PinballGameManager manager;
        /// <summary>
        /// Lane index 0 is the UP lane and index 1 is the DOWN lane. Portal endpoints pair as (0,1)
        /// and (2,3); ApplyStage places each even endpoint at its portal's Inlet and each odd
        /// endpoint at its Outlet.
        /// </summary>
        private readonly GameObject[] laneObjects = new GameObject[2], portalObjects = new GameObject[4];
        private readonly TextMeshPro[] laneLabels = new TextMeshPro[2];
        /// <summary>
        /// These start empty so that every lane and portal index is ignored until the first
        /// ApplyStage.
        /// </summary>
        private PinballStageLayout.Lane[] activeLanes = System.Array.Empty<PinballStageLayout.Lane>();
        private PinballStageLayout.Portal[] activePortals = System.Array.Empty<PinballStageLayout.Portal>();
        /// <summary>
        /// Together with sessionNumber at -1, this value guarantees the first successful
        /// SynchronizeSession applies a stage.
        /// </summary>
        private int stageNumber = -1;

        // Object-owned runtime state.
        private float assistRemaining;
        /// <summary>
        /// nextImpactTime is compared against scaled Time.time, while the other timers here advance
        /// on unscaled time.
        /// </summary>
        private float gateFlashRemaining, shakeAmplitude, visualClock, nextImpactTime;
        /// <summary>
        /// Set on every enable, so the next sync boundary reapplies the layout even when stage and
        /// session are unchanged. While it is set, HandleSensor ignores all sensors.
        /// </summary>
        private bool layoutNeedsApply;
        private readonly List<Object> ownedResources = new();
        /// <summary>
        /// Preallocated buffers shared by both exit queries in TryFindExit, so physics checks
        /// allocate nothing per call.
        /// </summary>
        private readonly Collider2D[] clearanceOverlaps = new Collider2D[QueryCapacity];
        private readonly RaycastHit2D[] clearanceHits = new RaycastHit2D[QueryCapacity];
        /// <summary>
        /// runtimeRoot parents every generated object and follows this component's enabled state.
        /// returnRoutes holds the visual-only return stripes.
        /// </summary>
        private GameObject runtimeRoot, returnRoutes;
        private SpriteRenderer overviewSweep;
        /// <summary>
        /// Each chevron uses two renderers: [lane, 2*segment] is its left wing and [lane,
        /// 2*segment+1] is its right wing.
        /// </summary>
        private readonly SpriteRenderer[,] chevrons = new SpriteRenderer[2, 2 * LaneChevronCount];
        private readonly SpriteRenderer[] portalRings = new SpriteRenderer[4], portalCores = new SpriteRenderer[4];

        // Stable authored hierarchy outside the disposable controller. These are optional by sibling index,
        // but if either exists it must have a complete per-segment Track/Fill pair.
        [Header("Authored frenzy meter UI")]
        [Tooltip("Full-stretch RectTransform under the Screen Space Overlay HUD Canvas. The 192 meter Images must be direct children so projected local positions share this coordinate space.")]
        [SerializeField] private RectTransform frenzyMeterProjectionRect;
        /// <summary>
        /// These arrays default to 48 null entries. InitializeFrenzyMeterReferences skips a whole
        /// side unless both of its arrays hold 48 non-null Images.
        /// </summary>
        [Tooltip("Assign 48 authored track Images for BARLEFT, in projection segment order.")]
        [SerializeField] private Image[] leftFrenzyTrackImages = new Image[MeterSegmentCount];
        [Tooltip("Assign 48 authored fill Images for BARLEFT, in projection segment order.")]
        [SerializeField] private Image[] leftFrenzyFillImages = new Image[MeterSegmentCount];
        [Tooltip("Assign 48 authored track Images for BARRIGHT, in projection segment order.")]
        [SerializeField] private Image[] rightFrenzyTrackImages = new Image[MeterSegmentCount];
        [Tooltip("Assign 48 authored fill Images for BARRIGHT, in projection segment order.")]
        [SerializeField] private Image[] rightFrenzyFillImages = new Image[MeterSegmentCount];
        /// <summary>
        /// A null anchor marks a side as not installed, and both the projection and the coloring
        /// pass skip such a side.
        /// </summary>
        private readonly Transform[] meterAnchors = new Transform[2];
        private readonly PinballFrenzyMeterLayout[] meterLayouts = new PinballFrenzyMeterLayout[2];
        /// <summary>
        /// Hold the most recent layout endpoints per side; they are written only by
        /// UpdateFrenzyMeterProjection.
        /// </summary>
        private readonly Vector2[] meterStarts = new Vector2[2], meterEnds = new Vector2[2];
        /// <summary>
        /// Cached per [side, segment] from the serialized arrays, so the per-frame projection
        /// avoids repeated property lookups.
        /// </summary>
        private readonly RectTransform[,] meterTrackRects = new RectTransform[2, MeterSegmentCount];
        private readonly RectTransform[,] meterFillRects = new RectTransform[2, MeterSegmentCount];
        private readonly Image[,] meterTrackImages = new Image[2, MeterSegmentCount];
        private readonly Image[,] meterFillImages = new Image[2, MeterSegmentCount];
        private static readonly Color MeterTrackColor = new Color(.24f, .12f, .17f, .96f);
        /// <summary>
        /// Triggers are excluded so that the lane and portal sensors, and any other trigger, never
        /// count as exit blockers.
        /// </summary>
        private ContactFilter2D clearanceFilter;
        private Sprite glowSprite;
        private Material spriteMaterial;
        /// <summary>
        /// Copied from the ball's sprite renderer so that each runtime visual sorts relative to the
        /// ball by adding its own order offset.
        /// </summary>
        private int sortingLayerId, sortingOrder;
        /// <summary>
        /// An age equal to ImpactDuration means the slot is idle; UpdateImpactPool skips such
        /// slots.
        /// </summary>
        private SpriteRenderer[] impactRings = new SpriteRenderer[ImpactPoolSize];
        private float[] impactAges = new float[ImpactPoolSize], impactStrengths = new float[ImpactPoolSize];
        /// <summary>
        /// Remaining flash seconds per lane and per portal endpoint, counted down in Update.
        /// </summary>
        private float[] laneFlashes = new float[2], portalFlashes = new float[4];
        private Sprite squareSprite, discSprite, ringSprite;
        /// <summary>
        /// Next pool slot. It wraps modulo 12, so a thirteenth live impact reuses the oldest ring.
        /// </summary>
        private int nextImpact;
        /// <summary>
        /// Stays false until BuildArena completes. If no sprite shader is found, it remains false
        /// and the component is disabled.
        /// </summary>
        private bool built;

        // Vignette state lives here so the director never holds optional references or destroys these UI objects.
        [Header("Authored damage edge UI")]
        [Tooltip("Assign authored Images ordered bottom, top, left, right under a full-stretch HUD overlay RectTransform.")]
        [SerializeField] private Image[] vignetteEdges = new Image[4];
        [Header("Arena feedback")]
        [SerializeField, Range(0f, 1f)] private float feedbackIntensity = .7f;

        private static readonly Color Charcoal = new(.055f, .065f, .08f, 1f);
        private static readonly Color Cyan = new(.13f, .87f, 1f, 1f);
        private static readonly Color Amber = new(1f, .67f, .15f, 1f);
        private static readonly Color DamageColor = new(1f, .08f, .12f, 1f);
        private int sessionNumber = -1;

        /// <summary>
        /// The manager is guaranteed to exist by RequireComponent and is cached here before any
        /// other callback uses it.
        /// </summary>
        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();
            // Non-trigger filter used by both queries in TryFindExit.
            clearanceFilter = new ContactFilter2D { useTriggers = false };
        }

        /// <summary>
        /// The order matters. SynchronizeSession does nothing until built is true, and ApplyStage
        /// relies on the objects BuildArena creates.
        /// </summary>
        private void Start()
        {
            BuildArena();
            SynchronizeSession();
            RefreshMetersAndGate();
        }

        /// <summary>
        /// On the first enable, Unity runs OnEnable before Start, so runtimeRoot is still null
        /// here. On later enables the root is shown again and the layout is marked for
        /// reapplication.
        /// </summary>
        private void OnEnable()
        {
            layoutNeedsApply = true;
            if (runtimeRoot != null)
                runtimeRoot.SetActive(true);
        }

        /// <summary>
        /// Removes the camera offset, puts authored obstacles back, clears every flash, ring and
        /// vignette, and then hides the owned root.
        /// </summary>
        private void OnDisable()
        {
            RestoreCamera();
            stageLayout.Restore();
            ResetFeedback();
            if (runtimeRoot != null)
                runtimeRoot.SetActive(false);
        }

        /// <summary>
        /// Destroys only what this component created. Authored UI Images and the obstacle root are
        /// restored or left in place rather than destroyed.
        /// </summary>
        private void OnDestroy()
        {
            RestoreCamera();
            stageLayout.Restore();
            if (runtimeRoot != null)
            {
                runtimeRoot.SetActive(false);
                Destroy(runtimeRoot);
            }
            // The list holds the generated sprites and textures, plus the fallback material when
            // one had to be made.
            foreach (Object resource in ownedResources)
                if (resource != null) Destroy(resource);
            ownedResources.Clear();
        }

        private void Update()
        {
            // Default execution is earlier than the director, so always remove the previous frame's shake here.
            // This also guarantees the camera is neutral throughout overview, inside fixed-ball, and at stage clear.
            RestoreCamera();
            // Camera restoration still runs even when the build failed or the manager is missing.
            if (!built || manager == null)
                return;
            SynchronizeSession();
            // Unscaled delta keeps timers and animations moving while Time.timeScale is zero.
            float delta = Time.unscaledDeltaTime;
            // GameOver pins the shared visual clock to a finite frame; do not advance it after lethal feedback.
            if (manager.State != PinballGameState.GameOver)
                visualClock += delta;
            gateFlashRemaining = Mathf.Max(0f, gateFlashRemaining - delta);
            // MoveTowards makes the decay linear rather than exponential, so a shake ends
            // completely instead of trailing off.
            shakeAmplitude = Mathf.MoveTowards(shakeAmplitude, 0f, ShakeDecay * delta);
            for (int i = 0; i < laneFlashes.Length; i++) laneFlashes[i] = Mathf.Max(0f, laneFlashes[i] - delta);
            for (int i = 0; i < portalFlashes.Length; i++) portalFlashes[i] = Mathf.Max(0f, portalFlashes[i] - delta);

            AnimateTravelVisuals();
            UpdateImpactPool(delta);
            RefreshMetersAndGate();
        }

        /// <summary>
        /// The cooldown counts down only during an active encounter, so any leftover lockout
        /// survives the gap until play resumes.
        /// </summary>
        private void FixedUpdate()
        {
            if (manager == null)
                return;
            // Fixed-step scoring/impacts still use the same handler even if Update was skipped late this frame.
            SynchronizeSession();
            if (!manager.EncounterActive) return;
            // Fixed-step countdown: with a .02 s step, the .18 s cooldown clears after nine
            // physics steps.
            assistRemaining = Mathf.Max(0f, assistRemaining - Time.fixedDeltaTime);
        }

        /// <summary>Exact world offset to add after the director's camera write.</summary>
        public Vector3 CameraShakeOffset
        {
            // At amplitude .22 and intensity .7, each axis swings up to .154. The raw vector can
            // reach about .218 diagonally, and ClampMagnitude cuts it to .154. The offset is zero
            // while paused, when there is no manager, or when intensity is zero.
            get
            {
                if (manager == null || Time.timeScale <= 0f || feedbackIntensity <= 0f) return Vector3.zero;
                // Deterministic non-random sinusoids: the same frame always produces the same offset without RNG
                // work or mutation of camera position. The final clamp guarantees the public 0.22 maximum.
                Vector3 offset = new Vector3(Mathf.Sin(visualClock * ShakeFrequencyX), Mathf.Sin(visualClock * ShakeFrequencyY), 0f) * shakeAmplitude * feedbackIntensity;
                return Vector3.ClampMagnitude(offset, MaximumShakeOffset * feedbackIntensity);
            }
        }

        /// <summary>
        /// Record of the last shake written, so that RestoreCamera can undo exactly that offset and
        /// nothing else.
        /// </summary>
        private Camera shakenCamera;
        private Transform shakenParent;
        private Vector3 lastAppliedCameraPosition, lastCameraOffset;

        private void LateUpdate()
        {
            // Restore every frame/disposal path before the next director write. This prevents residual drift even
            // if gameplay codepaths change while this optional presentation component remains disabled.
            RestoreCamera();

            // Preserve the director's "cinematic mode" contract: a disabled/absent director leaves Main Camera alone.
            PinballCinematicDirector director = GetComponent<PinballCinematicDirector>();
            // When an active director is present this component never moves the camera; it only
            // reprojects the meters.
            if (director != null && director.isActiveAndEnabled)
            {
                UpdateFrenzyMeterProjection();
                return;
            }

            Vector3 offset = CameraShakeOffset;
            Camera camera = Camera.main;
            // The world offset is converted into parent space so that writing localPosition moves
            // the camera by the intended world vector under a rotated or scaled parent. The
            // resulting position is stored so RestoreCamera can tell whether anything else has
            // moved the camera since.
            if (offset != Vector3.zero && camera != null && camera.isActiveAndEnabled)
            {
                shakenCamera = camera;
                shakenParent = camera.transform.parent;
                lastCameraOffset = shakenParent != null ? shakenParent.InverseTransformVector(offset) : offset;
                lastAppliedCameraPosition = camera.transform.localPosition + lastCameraOffset;
                camera.transform.localPosition = lastAppliedCameraPosition;
            }

            // Meters are projected after the shake, so they track the camera position that renders
            // this frame.
            UpdateFrenzyMeterProjection();
        }

        // Shared manager stage settings may be edited by Inspector scalar edits while play mode is active. Re-read the
        // already authored webs before every collision-relevant solve instead of polling hierarchy from Update().
        public void RefreshStageLayout()
        {
            // Passing true treats the call as a prepared boundary, so a pending layout can apply
            // outside EncounterPrepared or Overview. It still waits while the ball is simulated.
            if (built && manager != null) SynchronizeSession(true);
        }

        /// <summary>
        /// Public entry point that removes any shake offset this component applied.
        /// </summary>
        public void RestoreCameraOffset() { RestoreCamera(); }

        /// <summary>
        /// A gate hit produces a full shake, a full-length flash that drives the vignette, and a
        /// full-strength damage ring at the gate's center. All of this is ignored while time is
        /// paused.
        /// </summary>
        public void GateHit()
        {
            if (!isActiveAndEnabled || !built || manager == null || Time.timeScale <= 0f) return;
            SynchronizeSession();
            gateFlashRemaining = GateFlashDuration;
            shakeAmplitude = Mathf.Max(shakeAmplitude, MaximumShakeOffset);
            SpawnImpact(new Vector2(0f, GateCenterY), 1f, DamageColor);
        }

        /// <summary>
        /// Unlike GateHit, this does not resynchronize or start the vignette flash; it only adds
        /// shake and a damage ring at the given position.
        /// </summary>
        public void BallLost(Vector2 impactPosition)
        {
            if (!isActiveAndEnabled || !built || manager == null || Time.timeScale <= 0f) return;
            // Keep failure feedback purely visual/spatial. Do not change physics, scoring, lives or encounter state.
            shakeAmplitude = Mathf.Max(shakeAmplitude, MaximumShakeOffset);
            SpawnImpact(impactPosition, 1f, DamageColor);
        }

        /// <summary>
        /// Runs only during an active encounter or at stage clear, and only with finite inputs.
        /// </summary>
        public void PulseImpact(Vector2 position, float strength)
        {
            // Strictly crash-proof world-space pulse: a local-position root ring and children only.
            // No UI camera raycast/projection or Time.time arithmetic participates without valid finite data.
            if (!isActiveAndEnabled || !built || manager == null ||
                (!manager.EncounterActive && manager.State != PinballGameState.StageClear) ||
                Time.timeScale <= 0f || !IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(strength)) return;
            SynchronizeSession();
            // Strength is clamped, so 1.4 behaves as 1. A strength of .25 gives a shake of .24 *
            // .5 = .12, and a tinted ring .25 of the way from cyan to white.
            strength = Mathf.Clamp01(strength);
            if (strength <= 0f || Time.time < nextImpactTime) return;
            // Spacing uses scaled time, so back-to-back calls within .025 s produce a single ring.
            nextImpactTime = Time.time + MinimumImpactSpacing;
            SpawnImpact(position, strength, Color.Lerp(Cyan, Color.white, strength));
            // No shake/flash outside active play and no numeric score/scalar mutation as a side effect.
            shakeAmplitude = Mathf.Max(shakeAmplitude, ImpactShakeAmount * Mathf.Sqrt(strength));
        }

        /// <summary>
        /// The index and portal flag are the values each PinballArenaTrigger received when it was
        /// created in CreateBoostLanes or CreateTravelPortals.
        /// </summary>
        internal void HandleSensor(Collider2D other, int index, bool portal)
        {
            if (!built || manager == null || !manager.EncounterActive || Time.timeScale <= 0f ||
                manager.ball == null || !manager.ball.IsSimulated || other.attachedRigidbody != manager.ball.Body) return;
            SynchronizeSession();
            // Computed exactly as in SynchronizeSession (clamped to 1..StageCount, or 1 without an
            // encounter), so the two comparisons agree.
            int expectedStage = manager.Encounter != null ? Mathf.Clamp(manager.Encounter.StageNumber, 1, PinballEncounter.StageCount) : 1;
            // Never score a stale authored stage while a new CONFIRMED plan is waiting for Prepared.
            if (stageNumber != expectedStage || sessionNumber != manager.SessionNumber || layoutNeedsApply) return;
            if (portal) TryTravel(index);
            else TryBoost(index);
        }

        /// <summary>
        /// The boost sets velocity outright, discarding the ball's incoming speed and direction.
        /// Each boost or travel also starts the shared cooldown.
        /// </summary>
        private void TryBoost(int lane)
        {
            if (assistRemaining > 0f || lane < 0 || lane >= activeLanes.Length) return;
            PinballStageLayout.Lane boost = activeLanes[lane];
            assistRemaining = AssistCooldown;
            // Example: a lane with Direction (0,1) and Speed 9 sends the ball straight up at 9
            // units/s, whatever its previous motion.
            manager.ball.Body.linearVelocity = boost.Direction * boost.Speed;
            manager.ball.Body.WakeUp();
            laneFlashes[lane] = LaneFlashDuration;
            SpawnImpact(manager.ball.Body.position, .45f, lane == 0 ? Cyan : Amber);
        }

        /// <summary>
        /// Worked cases: endpoint 0 gives pair 0 with the portal's Direction, searched from its
        /// Outlet. Endpoint 3 gives pair 1 with the Direction negated, searched from its Inlet, and
        /// peer 2.
        /// </summary>
        private void TryTravel(int endpoint)
        {
            int pair = endpoint / 2;
            // Integer division maps -1 to pair 0, which is why a negative endpoint is rejected
            // separately.
            if (assistRemaining > 0f || endpoint < 0 || pair >= activePortals.Length) return;
            PinballStageLayout.Portal portal = activePortals[pair];
            Vector2 direction = endpoint % 2 == 0 ? portal.Direction : -portal.Direction;
            // When no clear exit is found, nothing changes: no cooldown starts, no flash plays and
            // the ball is not moved.
            if (!TryFindExit(endpoint, direction, out Vector2 exit)) return;
            int peer = endpoint % 2 == 0 ? endpoint + 1 : endpoint - 1;
            Vector2 entryPosition = manager.ball.Body.position;
            assistRemaining = AssistCooldown;
            // Every portal exit leaves at a fixed speed of 7 along the chosen direction.
            manager.ball.Launch(exit, direction * 7f);
            // Both endpoints of the pair flash together.
            portalFlashes[endpoint] = portalFlashes[peer] = PortalFlashDuration;
            Color color = pair == 0 ? Cyan : Amber;
            SpawnImpact(entryPosition, .7f, color);
            SpawnImpact(exit, .7f, color);
        }

        /// <summary>
        /// Steps outward from the opposite endpoint and accepts the first candidate that lies
        /// inside the arena, overlaps no solid non-ball collider, and has no such collider within
        /// .45 units ahead.
        /// </summary>
        private bool TryFindExit(int endpoint, Vector2 direction, out Vector2 exit)
        {
            exit = Vector2.zero;
            PinballStageLayout.Portal travel = activePortals[endpoint / 2];
            Vector2 origin = endpoint % 2 == 0 ? travel.Outlet : travel.Inlet;
            Collider2D ballCollider = manager.ball.GetComponent<Collider2D>();
            // The larger bounds extent is used, with a minimum of .12. For example, a .15 extent
            // becomes .21 after clearance, and a missing collider gives .18.
            float radius = ballCollider != null ? Mathf.Max(Mathf.Max(ballCollider.bounds.extents.x, ballCollider.bounds.extents.y), MinimumBallRadius) : MinimumBallRadius;
            radius += ExitClearance;
            for (int attempt = 0; attempt < ExitAttempts; attempt++)
            {
                Vector2 candidate = origin + direction * (PortalExitStep * attempt);
                // Example: a candidate at x 3.3 with r .21 gives 3.51 >= 3.45, so it is skipped
                // without any physics query.
                if (Mathf.Abs(candidate.x) + radius >= ArenaHalfWidth || candidate.y - radius <= ArenaBottom || candidate.y + radius >= ArenaTop) continue;
                int overlapCount = Physics2D.OverlapCircle(candidate, radius, clearanceFilter, clearanceOverlaps);
                if (overlapCount >= QueryCapacity) continue; // Dense scene: no hidden capture, reject safely.
                bool blocked = false;
                for (int i = 0; i < overlapCount && !blocked; i++) blocked = IsExitBlocker(clearanceOverlaps[i]);
                if (blocked) continue;
                // The cast starts at the candidate and sweeps .45 along the exit direction, so a
                // wall just ahead also rejects the point.
                int castCount = Physics2D.CircleCast(candidate, radius, direction, clearanceFilter, clearanceHits, ExitLookAhead);
                if (castCount >= QueryCapacity) continue; // Depth may exceed the buffer; reject instead of missing one.
                for (int i = 0; i < castCount && !blocked; i++) blocked = IsExitBlocker(clearanceHits[i].collider);
                if (!blocked) { exit = candidate; return true; }
            }
            return false;
        }

        /// <summary>
        /// A blocker is any solid collider not attached to the ball's own body; null entries never
        /// block.
        /// </summary>
        private bool IsExitBlocker(Collider2D collider) => collider != null && !collider.isTrigger && collider.attachedRigidbody != manager.ball.Body;

        private void BuildArena()
        {
            runtimeRoot = new GameObject("Arena Dynamics (Owned Runtime)");
            // The root moves into this component's scene rather than the active scene.
            SceneManager.MoveGameObjectToScene(runtimeRoot, gameObject.scene);
            SpriteRenderer ballVisual = manager.ball != null ? manager.ball.GetComponentInChildren<SpriteRenderer>() : null;
            sortingLayerId = ballVisual != null ? ballVisual.sortingLayerID : 0;
            // Without a ball sprite, visuals fall back to sorting layer 0 and a base order of 10.
            sortingOrder = ballVisual != null ? ballVisual.sortingOrder : 10;
            spriteMaterial = ballVisual != null ? ballVisual.sharedMaterial : null;
            if (spriteMaterial == null)
            {
                Shader shader = Shader.Find(SpriteShaderName) ?? Shader.Find(FallbackShaderName);
                // Disabling here runs OnDisable, and because built stays false, Update and every
                // feedback entry point remain inert.
                if (shader == null) { Debug.LogError("Arena dynamics requires a sprite shader.", this); enabled = false; return; }
                spriteMaterial = new Material(shader) { name = "Arena Dynamics Sprite Material" };
                ownedResources.Add(spriteMaterial);
            }
            // Arguments are (ring, square, softGlow): a solid square, an antialiased disc, a
            // hollow ring and a quadratic soft glow.
            squareSprite = CreateSprite("Arena Pixel", false, true);
            discSprite = CreateSprite("Arena Disc", false, false);
            ringSprite = CreateSprite("Arena Ring", true, false);
            glowSprite = CreateSprite("Arena Soft Glow", false, false, true);
            // Active-play frame of director's parked stage-select light, reset at the owned dynamic stage boundary.
            overviewSweep = Visual(runtimeRoot.transform, "Stage Arrival Light Sweep", glowSprite, new Vector2(0f, OverviewSweepTop), new Vector2(OverviewSweepWidth, OverviewSweepHeight), Color.clear, -9);
            CreateBoostLanes();
            CreateTravelPortals();
            InitializeFrenzyMeterReferences();
            InitializeVignetteReferences();
            // Rings are created once and reused; they start hidden with their age set to the full
            // duration so the pool treats them as idle.
            for (int i = 0; i < impactRings.Length; i++)
            {
                impactRings[i] = Visual(runtimeRoot.transform, "Pooled Impact Ring", ringSprite, Vector2.zero, Vector2.one, Color.clear, 8);
                impactRings[i].enabled = false;
                impactAges[i] = ImpactDuration;
            }
            built = true;
        }

        /// <summary>
        /// Lanes are created inactive with a default collider size. ApplyStage later positions,
        /// sizes and activates them per stage.
        /// </summary>
        private void CreateBoostLanes()
        {
            for (int index = 0; index < laneObjects.Length; index++)
            {
                Color color = index == 0 ? Cyan : Amber;
                GameObject lane = Child(index == 0 ? "UP Attack Lane" : "DOWN Paddle Return Lane");
                laneObjects[index] = lane;
                lane.AddComponent<BoxCollider2D>().isTrigger = true;
                lane.AddComponent<PinballArenaTrigger>().Initialize(this, index, false);
                // Twelve opposite-ended blue/amber chevrons per authored lane. Fixed 0.8 amplitude keeps direction readable.
                for (int segment = 0; segment < LaneChevronCount; segment++)
                {
                    // Pair 0 is always the ▲ blue boost-in half and pair 1 is always the ▼ amber paddle-out half.
                    // Vertical flips change position/tip only; the two strokes never exchange colors or meanings.
                    chevrons[index, segment * 2] = Visual(lane.transform, "Directional Arrow Left", squareSprite, Vector2.zero, Vector2.one, color, -4);
                    chevrons[index, segment * 2 + 1] = Visual(lane.transform, "Directional Arrow Right", squareSprite, Vector2.zero, Vector2.one, color, -4);
                }
                // The label may be null when the score text has no font; ApplyStage checks for
                // that.
                laneLabels[index] = CreateTravelLabel(lane.transform, index == 0 ? "UP" : "DOWN", color);
                lane.SetActive(false);
            }
        }

        /// <summary>
        /// Endpoints 0 and 1 are cyan and 2 and 3 are amber, matching the pair colors TryTravel
        /// uses for its impact rings.
        /// </summary>
        private void CreateTravelPortals()
        {
            for (int endpoint = 0; endpoint < portalObjects.Length; endpoint++)
            {
                Color color = endpoint < 2 ? Cyan : Amber;
                GameObject portal = Child("Linked Ball Portal");
                portalObjects[endpoint] = portal;
                CircleCollider2D trigger = portal.AddComponent<CircleCollider2D>();
                trigger.radius = PortalRadius;
                trigger.isTrigger = true;
                portal.AddComponent<PinballArenaTrigger>().Initialize(this, endpoint, true);
                portalCores[endpoint] = Visual(portal.transform, "Portal Aperture", discSprite, Vector2.zero, Vector2.one * PortalDiameter, Charcoal, -3);
                portalRings[endpoint] = Visual(portal.transform, "Portal Ring", ringSprite, Vector2.zero, Vector2.one * PortalDiameter, WithAlpha(color, 1f), -2);
                portal.SetActive(false);
            }
            returnRoutes = Child("Subtle Visual-Only Paddle Return Stripes");
            returnRoutes.SetActive(false);
        }

        /// <summary>
        /// Borrows the score text's font and returns null when it is unavailable. The label sorts
        /// at +4, above the chevrons at -4.
        /// </summary>
        private TextMeshPro CreateTravelLabel(Transform parent, string text, Color color)
        {
            if (manager.scoreText == null || manager.scoreText.font == null) return null;
            GameObject label = new GameObject(text + " Label");
            label.transform.SetParent(parent, false);
            TextMeshPro renderer = label.AddComponent<TextMeshPro>();
            renderer.font = manager.scoreText.font;
            renderer.text = text;
            renderer.fontSize = TravelLabelSize;
            renderer.alignment = TextAlignmentOptions.Center;
            renderer.color = color;
            renderer.raycastTarget = false;
            // Label rect in world units, sized for a short word in a font size of 1.8.
            renderer.rectTransform.sizeDelta = new Vector2(.95f, .25f);
            renderer.transform.localPosition = new Vector3(0, -TravelLabelOffset, WorldVisualZ);
            Renderer labelRenderer = renderer.GetComponent<Renderer>();
            labelRenderer.sortingLayerID = sortingLayerId;
            labelRenderer.sortingOrder = sortingOrder + 4;
            return renderer;
        }

        /// <summary>
        /// A one-unit square is stretched along x to the span length, laid on the midpoint and
        /// rotated to the span's angle. For example, (0,0) to (.1,.1) gives a length of about .141
        /// at 45 degrees.
        /// </summary>
        private static void PlaceArrowSegment(SpriteRenderer renderer, Vector2 start, Vector2 end)
        {
            Vector2 span = end - start;
            renderer.transform.localPosition = new Vector3((start.x + end.x) * .5f, (start.y + end.y) * .5f, WorldVisualZ);
            renderer.transform.localScale = new Vector3(span.magnitude, ChevronThickness, 1f);
            renderer.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Sets the stage's lane and portal data, moves authored obstacles, and places every sensor
        /// and cue for that stage.
        /// </summary>
        private void ApplyStage(int stage)
        {
            activeLanes = PinballStageLayout.Lanes(stage);
            activePortals = PinballStageLayout.Portals(stage);
            stageLayout.Apply(obstacleRoot, stage, this);
            for (int index = 0; index < laneObjects.Length; index++)
            {
                GameObject lane = laneObjects[index];
                // Lanes beyond the stage's lane count stay inactive, so their sensors cannot fire.
                lane.SetActive(index < activeLanes.Length);
                if (index >= activeLanes.Length) continue;
                PinballStageLayout.Lane data = activeLanes[index];
                lane.transform.position = data.Position;
                lane.GetComponent<BoxCollider2D>().size = data.Size;
                // Visual-only, inner inset so the opposite-facing wings read as one ▲/▼ pair per lane.
                Vector2 normal = new Vector2(-data.Direction.y, data.Direction.x);
                for (int segment = 0; segment < LaneChevronCount; segment++)
                {
                    // Tips are spread evenly along lane-local y. With a size.y of 2.4, segment 0
                    // sits at -1.1 and segment 11 at 1.1, 0.2 apart.
                    Vector2 tip = new Vector2(0f, ((segment + .5f) / LaneChevronCount - .5f) * data.Size.y);
                    // Each wing runs from its tip back .12 along Direction and out .105 along the
                    // normal on one side, forming a chevron that points along Direction.
                    PlaceArrowSegment(chevrons[index, segment * 2], tip - data.Direction * ChevronRise + normal * ChevronHalfWidth, tip);
                    PlaceArrowSegment(chevrons[index, segment * 2 + 1], tip, tip - data.Direction * ChevronRise - normal * ChevronHalfWidth);
                }
                if (laneLabels[index] != null)
                    laneLabels[index].transform.localPosition = new Vector3(0f, data.Size.y * .5f + .25f, WorldVisualZ);
            }
            for (int endpoint = 0; endpoint < portalObjects.Length; endpoint++)
            {
                // A pair's two endpoints are active only when the stage defines that pair.
                bool active = endpoint / 2 < activePortals.Length;
                portalObjects[endpoint].SetActive(active);
                if (active) portalObjects[endpoint].transform.position = endpoint % 2 == 0 ? activePortals[endpoint / 2].Inlet : activePortals[endpoint / 2].Outlet;
            }
            // The ten stripes are created once, on the first apply, and reused at every later
            // stage.
            while (returnRoutes.transform.childCount < 10)
                Visual(returnRoutes.transform, "Paddle Return Stripe", squareSprite, Vector2.zero, Vector2.one, WithAlpha(Amber, RouteStripeAlpha), -8);
            // Return stripes are shown only from stage 3 onward.
            returnRoutes.SetActive(stage >= 3);
            for (int side = 0; side < 2; side++)
            {
                // The left route runs from (-1.45,-1.35) to (-1.55,-3.35) and the right route from
                // (1.5,-1.35) to (1.55,-3.35).
                Vector2 start = new Vector2(side == 0 ? -1.45f : 1.5f, -1.35f), end = new Vector2(side == 0 ? -1.55f : 1.55f, -3.35f);
                for (int stripe = 0; stripe < ReturnStripeCount; stripe++)
                {
                    // These five direction cues stay behind play; structural returns are authored physical walls.
                    SpriteRenderer render = returnRoutes.transform.GetChild(side * ReturnStripeCount + stripe).GetComponent<SpriteRenderer>();
                    // Stripe centers fall at t = .1, .3, .5, .7 and .9. For example, the first
                    // left stripe sits at (-1.46,-1.55).
                    Vector2 point = Vector2.Lerp(start, end, (stripe + .5f) / ReturnStripeCount);
                    render.transform.localPosition = new Vector3(point.x, point.y, WorldVisualZ);
                    render.transform.localScale = new Vector3(RouteStripeWidth, .14f, 1f);
                }
            }
        }

        /// <summary>
        /// Installs each meter side only when its bar object, its layout component and all 96
        /// Images for that side are present.
        /// </summary>
        private void InitializeFrenzyMeterReferences()
        {
            if (frenzyMeterProjectionRect == null) return;
            for (int side = 0; side < meterAnchors.Length; side++)
            {
                GameObject bar = GameObject.Find(side == 0 ? LeftBarObjectName : RightBarObjectName);
                PinballFrenzyMeterLayout layout = bar != null ? bar.GetComponent<PinballFrenzyMeterLayout>() : null;
                Image[] tracks = side == 0 ? leftFrenzyTrackImages : rightFrenzyTrackImages;
                Image[] fills = side == 0 ? leftFrenzyFillImages : rightFrenzyFillImages;
                bool complete = layout != null && tracks != null && fills != null
                    && tracks.Length == MeterSegmentCount && fills.Length == MeterSegmentCount;
                for (int segment = 0; complete && segment < MeterSegmentCount; segment++)
                    complete = tracks[segment] != null && fills[segment] != null;
                // A side is installed whole or not at all, so the projection never meets a missing segment.
                if (!complete)
                {
                    Debug.LogWarning($"Frenzy meter {(side == 0 ? LeftBarObjectName : RightBarObjectName)} needs its bar object, PinballFrenzyMeterLayout and {MeterSegmentCount} track and fill Images.", this);
                    continue;
                }
                meterAnchors[side] = bar.transform;
                meterLayouts[side] = layout;
                for (int segment = 0; segment < MeterSegmentCount; segment++)
                {
                    meterTrackImages[side, segment] = tracks[segment];
                    meterFillImages[side, segment] = fills[segment];
                    // Images are restyled here and hidden until the projection has placed them.
                    ConfigureMeterImage(tracks[segment], MeterTrackColor, out meterTrackRects[side, segment]);
                    ConfigureMeterImage(fills[segment], Cyan, out meterFillRects[side, segment]);
                    tracks[segment].enabled = fills[segment].enabled = false;
                }
            }
        }

        /// <summary>
        /// Centered anchors and pivot make anchoredPosition the segment's center in the projection
        /// rect's local space, which is the space TryProjectMeterPoint returns.
        /// </summary>
        private void ConfigureMeterImage(Image image, Color color, out RectTransform imageRect)
        {
            image.sprite = squareSprite; image.color = color; image.raycastTarget = false;
            imageRect = image.rectTransform;
            imageRect.anchorMin = imageRect.anchorMax = new Vector2(.5f, .5f); imageRect.pivot = new Vector2(.5f, .5f); imageRect.localScale = Vector3.one;
        }

        /// <summary>
        /// Recomputes every segment each frame from the authored layout's local endpoints. Each
        /// segment is mapped through the main camera into the overlay rect.
        /// </summary>
        private void UpdateFrenzyMeterProjection()
        {
            if (frenzyMeterProjectionRect == null) return;
            Camera camera = Camera.main;
            if (camera == null || !camera.isActiveAndEnabled) return;
            RectTransform canvasRect = frenzyMeterProjectionRect;
            // Gameplay state remains live; this never overwrites numeric charge or FrenzyDurationTimer pauses.
            float target = manager != null && manager.Combat != null ? Mathf.Clamp01(manager.Combat.FrenzyFraction) : 0f;
            for (int side = 0; side < meterAnchors.Length; side++)
            {
                Transform anchor = meterAnchors[side];
                PinballFrenzyMeterLayout layout = meterLayouts[side];
                if (anchor == null || layout == null) continue;
                layout.GetLocalEndpoints(out Vector2 start, out Vector2 end);
                layout.GetLocalWidths(out float trackWidth, out float fillWidth);
                // Progress is deliberately the authored lane's diagonal coordinate, not a screen-space bend.
                meterStarts[side] = start; meterEnds[side] = end;
                Vector2 laneDirection = (end - start).normalized;
                Vector2 laneNormal = new Vector2(-laneDirection.y, laneDirection.x);
                for (int segment = 0; segment < MeterSegmentCount; segment++)
                {
                    // Example: segment 10 covers progress 10/48 to 11/48, about .208 to .229.
                    float startProgress = segment / (float)MeterSegmentCount, endProgress = (segment + 1) / (float)MeterSegmentCount;
                    Vector2 localA = Vector2.Lerp(start, end, startProgress), localB = Vector2.Lerp(start, end, endProgress);
                    Vector2 localCenter = (localA + localB) * .5f;
                    // Progress is inherently piecewise in the authored lane's endpoints; each stable adjacent Image pair
                    // joins flatly for the white track and colored charge. No camera/view/world vertex affects this.
                    Vector2 trackA, trackB, trackC0, trackC1, trackD0, trackD1;
                    // Six points are projected: the segment's two ends, plus two across-lane pairs
                    // at the track and fill widths. Widths are therefore measured on screen and
                    // follow perspective narrowing.
                    if (!TryProjectMeterPoint(anchor, localA, camera, canvasRect, out trackA) ||
                        !TryProjectMeterPoint(anchor, localB, camera, canvasRect, out trackB) ||
                        !TryProjectMeterPoint(anchor, localCenter + laneNormal * (trackWidth * .5f), camera, canvasRect, out trackC0) ||
                        !TryProjectMeterPoint(anchor, localCenter - laneNormal * (trackWidth * .5f), camera, canvasRect, out trackC1) ||
                        !TryProjectMeterPoint(anchor, localCenter + laneNormal * (fillWidth * .5f), camera, canvasRect, out trackD0) ||
                        !TryProjectMeterPoint(anchor, localCenter - laneNormal * (fillWidth * .5f), camera, canvasRect, out trackD1))
                    {
                        meterTrackImages[side, segment].enabled = meterFillImages[side, segment].enabled = false;
                        continue;
                    }
                    Vector2 diagonal = trackB - trackA;
                    float sampleLength = diagonal.magnitude;
                    // A zero-length projected segment hides both its track and its fill.
                    if (sampleLength <= Mathf.Epsilon) { meterTrackImages[side, segment].enabled = meterFillImages[side, segment].enabled = false; continue; }
                    Vector2 unit = diagonal / sampleLength;
                    Vector2 center = (trackA + trackB) * .5f;
                    // No overlap whitens light-theme translucency; the width perpendicular to the lane supplies continuity.
                    SetMeterSegmentRect(meterTrackRects[side, segment], center, unit, Vector2.Distance(trackC0, trackC1), sampleLength + .75f);
                    meterTrackImages[side, segment].enabled = true;

                    // The charged prefix is an exact progress intersection along the projected segment.
                    float localFill = Mathf.Clamp01((target - startProgress) / (endProgress - startProgress));
                    meterFillImages[side, segment].enabled = localFill > 0f;
                    if (localFill <= 0f) continue;
                    // The fill starts at trackA, so charge grows outward from the layout's start
                    // endpoint.
                    Vector2 fillB = Vector2.Lerp(trackA, trackB, localFill);
                    Vector2 fillDiagonal = fillB - trackA;
                    float fillLength = fillDiagonal.magnitude;
                    if (fillLength <= Mathf.Epsilon) { meterFillImages[side, segment].enabled = false; continue; }
                    Vector2 fillUnit = fillDiagonal / fillLength;
                    // Same adjacent-segment joint; the touching white track remains the low-charge background.
                    SetMeterSegmentRect(meterFillRects[side, segment], (trackA + fillB) * .5f, fillUnit, Vector2.Distance(trackD0, trackD1), fillLength + .75f);
                }
            }
        }

        /// <summary>
        /// Points at or behind the camera's near plane fail. The null camera argument is the form
        /// used for a Screen Space Overlay canvas.
        /// </summary>
        private static bool TryProjectMeterPoint(Transform anchor, Vector2 localPoint, Camera camera, RectTransform canvasRect, out Vector2 canvasPoint)
        {
            Vector3 worldPoint = anchor.TransformPoint(new Vector3(localPoint.x, localPoint.y, 0f));
            Vector3 screen = camera.WorldToScreenPoint(worldPoint);
            if (screen.z <= camera.nearClipPlane ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, new Vector2(screen.x, screen.y), null, out canvasPoint))
            { canvasPoint = Vector2.zero; return false; }
            return true;
        }

        /// <summary>
        /// Example: a direction of (1,0) gives atan2(-1, 0) = -90 degrees, which turns the Image's
        /// up axis to point right along the segment.
        /// </summary>
        private static void SetMeterSegmentRect(RectTransform rect, Vector2 center, Vector2 direction, float width, float length)
        {
            rect.anchoredPosition = center;
            rect.sizeDelta = new Vector2(width, length);
            // Image's vertical local axis is rotated onto the smooth progress direction; only 48 static segments exist.
            rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(-direction.x, direction.y) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Requires exactly four slots. A null slot is skipped with a warning while the others are
        /// still configured.
        /// </summary>
        private void InitializeVignetteReferences()
        {
            if (vignetteEdges == null || vignetteEdges.Length != 4)
            {
                Debug.LogWarning("Damage edge vignette requires exactly four authored Image references: bottom, top, left, right.", this);
                return;
            }
            for (int index = 0; index < vignetteEdges.Length; index++)
            {
                Image image = vignetteEdges[index];
                if (image == null) { Debug.LogWarning($"Damage edge vignette Image reference {index} is unassigned.", this); continue; }
                // Authored arrays are ordered bottom, top, left, right. Runtime only owns anchors and alpha.
                image.raycastTarget = false; image.color = Color.clear; RectTransform rect = image.rectTransform;
                // The bottom and top strips span the full width, and the side strips fit between
                // them so the corners are never covered twice.
                switch (index)
                {
                    case 0: rect.anchorMin = Vector2.zero; rect.anchorMax = new Vector2(1f, VignetteWidth); break;
                    case 1: rect.anchorMin = new Vector2(0f, 1f - VignetteWidth); rect.anchorMax = Vector2.one; break;
                    case 2: rect.anchorMin = new Vector2(0f, VignetteWidth); rect.anchorMax = new Vector2(VignetteWidth, 1f - VignetteWidth); break;
                    default: rect.anchorMin = new Vector2(1f - VignetteWidth, VignetteWidth); rect.anchorMax = new Vector2(1f, 1f - VignetteWidth); break;
                }
                rect.offsetMin = rect.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Example: pulse 1 with a fresh flash gives white at alpha .8 + .2 = 1. With no flash,
        /// alpha swings between .2 and .8.
        /// </summary>
        private void AnimateTravelVisuals()
        {
            for (int index = 0; index < 2; index++)
            {
                Color baseColor = index == 0 ? Cyan : Amber;
                float flash = laneFlashes[index] / LaneFlashDuration;
                for (int segment = 0; segment < LaneChevronCount; segment++)
                {
                    float pulse = (Mathf.Sin(visualClock * ChevronPulseRate - segment * ChevronPhaseStep) + 1f) * .5f;
                    Color flashedColor = Color.Lerp(baseColor, Color.white, flash);
                    // Chevron alpha pulses between .2 and .8, and a fresh flash adds up to .2
                    // more.
                    Color color = WithAlpha(flashedColor, Mathf.Lerp(.2f, .8f, pulse) + flash * .2f);
                    chevrons[index, segment * 2].color = chevrons[index, segment * 2 + 1].color = color;
                }
            }
            for (int endpoint = 0; endpoint < portalRings.Length; endpoint++)
            {
                Color color = endpoint < 2 ? Cyan : Amber;
                float flash = portalFlashes[endpoint] / PortalFlashDuration;
                bool inlet = endpoint % 2 == 0;
                // Outlet rings draw at .55 alpha and 70% size, and the two ends of a pair rotate
                // in opposite directions.
                portalRings[endpoint].color = WithAlpha(Color.Lerp(color, Color.white, flash), inlet ? 1f : .55f);
                portalRings[endpoint].transform.localRotation = Quaternion.Euler(0f, 0f, visualClock * PortalRotationRate * (endpoint % 2 == 0 ? 1f : -1f));
                portalRings[endpoint].transform.localScale = Vector3.one * (PortalDiameter * (inlet ? 1f : .7f) + Mathf.Sin(visualClock * PortalPulseRate + endpoint) * PortalPulseSize + flash * .1f);
                // Cores stay charcoal and tint toward the portal color at .28 alpha only while
                // flashing.
                portalCores[endpoint].color = Color.Lerp(Charcoal, WithAlpha(color, .28f), flash);
            }
        }

        /// <summary>
        /// Sets fill color for installed meters, moves the overview sweep, and drives the vignette
        /// from the gate flash.
        /// </summary>
        private void RefreshMetersAndGate()
        {
            if (!built) return;
            // Weapon meter is mirrored per paddle using the authored asymmetric geometry in each BattleUI clone.
            Color frenzyColor = manager.Combat != null && manager.Combat.IsFrenzy ? Color.Lerp(Amber, Color.white, (Mathf.Sin(visualClock * FrenzyPulseRate) + 1f) * .35f) : Cyan;
            for (int side = 0; side < meterAnchors.Length; side++)
            {
                if (meterAnchors[side] == null) continue;
                for (int segment = 0; segment < MeterSegmentCount; segment++)
                    // Only mutate color after its stable adjacent projected guide is installed/lit.
                    if (meterFillImages[side, segment] != null) meterFillImages[side, segment].color = frenzyColor;
            }
            bool overview = manager.State == PinballGameState.Overview;
            float overviewProgress = overview ? Mathf.Clamp01(manager.OverviewProgress) : 0f;
            // Sweep alpha is sin(pi * progress) * .08: zero at the start and end of overview and
            // .08 halfway through.
            overviewSweep.color = WithAlpha(Cyan, overview ? Mathf.Sin(overviewProgress * Mathf.PI) * OverviewSweepAlpha : 0f);
            overviewSweep.transform.localPosition = new Vector3(0, Mathf.Lerp(OverviewSweepTop, OverviewSweepBottom, overviewProgress), WorldVisualZ);

            // Fading the authored overlay will remove all four direct Images when its Canvas is disabled.
            float gate = Mathf.Clamp01(gateFlashRemaining / GateFlashDuration) * feedbackIntensity;
            if (vignetteEdges != null)
                for (int index = 0; index < vignetteEdges.Length; index++)
                    if (vignetteEdges[index] != null) vignetteEdges[index].color = WithAlpha(DamageColor, gate * gate * MaximumOverlayAlpha);
        }

        /// <summary>
        /// Overwrites the next slot in rotation whatever its age. The ring stays hidden when
        /// intensity is zero.
        /// </summary>
        private void SpawnImpact(Vector2 position, float strength, Color color)
        {
            int index = nextImpact; nextImpact = (nextImpact + 1) % ImpactPoolSize;
            SpriteRenderer ring = impactRings[index];
            ring.transform.localPosition = new Vector3(position.x, position.y, WorldVisualZ);
            ring.transform.localScale = Vector3.one * ImpactInitialDiameter;
            ring.color = WithAlpha(color, strength * feedbackIntensity);
            ring.enabled = feedbackIntensity > 0f;
            impactAges[index] = 0f; impactStrengths[index] = strength;
        }

        /// <summary>
        /// Advances live rings only. At strength 1 a ring ends at 1.1 wide, and at .45 it ends at
        /// 1.1 * (.6 + .18), about .858.
        /// </summary>
        private void UpdateImpactPool(float deltaTime)
        {
            for (int index = 0; index < impactRings.Length; index++)
            {
                if (impactAges[index] >= ImpactDuration) continue;
                // Ages are initialized to the full duration, so inactive rings are left untouched.
                impactAges[index] = Mathf.Min(ImpactDuration, impactAges[index] + deltaTime);
                float progress = impactAges[index] / ImpactDuration;
                impactRings[index].transform.localScale = Vector3.one * Mathf.Lerp(ImpactInitialDiameter, ImpactFinalDiameter * (.6f + impactStrengths[index] * .4f), progress);
                Color color = impactRings[index].color; color.a = (1f - progress) * impactStrengths[index] * feedbackIntensity;
                impactRings[index].color = color;
                impactRings[index].enabled = progress < 1f && feedbackIntensity > 0f;
            }
        }

        /// <summary>
        /// Returns early when already in sync. Otherwise it waits for a prepared or overview
        /// boundary with the ball not simulated, then resets all timers and feedback and applies
        /// the stage.
        /// </summary>
        private void SynchronizeSession(bool preparedBoundary = false)
        {
            int expectedStage = manager.Encounter != null ? Mathf.Clamp(manager.Encounter.StageNumber, 1, PinballEncounter.StageCount) : 1;
            if (sessionNumber == manager.SessionNumber && stageNumber == expectedStage && !layoutNeedsApply) return;
            bool positionReset = preparedBoundary || manager.State == PinballGameState.EncounterPrepared ||
                                 manager.State == PinballGameState.Overview;
            if (!built || !positionReset || (manager.ball != null && manager.ball.IsSimulated)) return;
            sessionNumber = manager.SessionNumber; stageNumber = expectedStage; layoutNeedsApply = false;
            // Resetting visualClock restarts every animation phase, and the pool restarts at slot
            // 0.
            assistRemaining = visualClock = nextImpactTime = 0f; nextImpact = 0;
            ResetFeedback();
            ApplyStage(stageNumber);
        }

        /// <summary>
        /// Clears flashes, rings and vignette alpha immediately, then removes any shake offset.
        /// </summary>
        private void ResetFeedback()
        {
            gateFlashRemaining = shakeAmplitude = 0f;
            for (int i = 0; i < laneFlashes.Length; i++) laneFlashes[i] = 0f;
            for (int i = 0; i < portalFlashes.Length; i++) portalFlashes[i] = 0f;
            for (int i = 0; i < impactRings.Length; i++) { impactAges[i] = ImpactDuration; if (impactRings[i] != null) impactRings[i].enabled = false; }
            if (vignetteEdges != null)
                for (int index = 0; index < vignetteEdges.Length; index++)
                    if (vignetteEdges[index] != null) vignetteEdges[index].color = Color.clear;
            RestoreCamera();
        }

        /// <summary>
        /// Subtracts the offset only when the camera still has the same parent and has not moved
        /// more than 1e-4 since the shake was written. Otherwise the record is dropped, because
        /// another writer has already replaced that position.
        /// </summary>
        private void RestoreCamera()
        {
            if (shakenCamera != null && shakenCamera.transform.parent == shakenParent &&
                (shakenCamera.transform.localPosition - lastAppliedCameraPosition).sqrMagnitude < 1e-8f)
                shakenCamera.transform.localPosition -= lastCameraOffset;
            shakenCamera = null; lastCameraOffset = Vector3.zero;
        }

        /// <summary>
        /// Creates an empty child under the owned root, keeping local coordinates.
        /// </summary>
        private GameObject Child(string childName)
        {
            GameObject child = new GameObject(childName); child.transform.SetParent(runtimeRoot.transform, false); return child;
        }

        /// <summary>
        /// Every runtime sprite shares one material and the ball's sorting layer, offset by order
        /// from the ball's sorting order.
        /// </summary>
        private SpriteRenderer Visual(Transform parent, string visualName, Sprite sprite, Vector2 position, Vector2 size, Color color, int order)
        {
            GameObject child = new GameObject(visualName); child.transform.SetParent(parent, false);
            child.transform.localPosition = new Vector3(position.x, position.y, WorldVisualZ);
            child.transform.localScale = new Vector3(size.x, size.y, 1f);
            SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite; renderer.sharedMaterial = spriteMaterial;
            renderer.sortingLayerID = sortingLayerId; renderer.sortingOrder = sortingOrder + order; renderer.color = color;
            return renderer;
        }

        /// <summary>
        /// Builds a square stretched between two points and rotated to match, with the given width,
        /// under the owned root.
        /// </summary>
        private SpriteRenderer Segment(string visualName, Vector2 start, Vector2 end, float width, Color color, int order)
        {
            Vector2 delta = end - start;
            SpriteRenderer renderer = Visual(runtimeRoot.transform, visualName, squareSprite, (start + end) * .5f,
                                             new Vector2(delta.magnitude, width), color, order);
            renderer.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            return renderer;
        }

        /// <summary>
        /// Each texel maps to p in -1..1. A disc is fully opaque inside radius 1 - 2/64, about
        /// .969. A soft glow is (1 - r²)². A ring additionally ramps in from r .82 to about .85.
        /// </summary>
        private Sprite CreateSprite(string spriteName, bool ring, bool square, bool softGlow = false)
        {
            Texture2D texture = new Texture2D(SpriteResolution, SpriteResolution, TextureFormat.RGBA32, false)
            { name = spriteName + " Texture", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[SpriteResolution * SpriteResolution];
            for (int y = 0; y < SpriteResolution; y++)
                for (int x = 0; x < SpriteResolution; x++)
                {
                    Vector2 p = new Vector2((x + .5f) / SpriteResolution * 2f - 1f, (y + .5f) / SpriteResolution * 2f - 1f);
                    float radius = p.magnitude;
                    float alpha = square ? 1f : Mathf.Clamp01((1f - radius) * SpriteResolution / AntialiasPixels);
                    if (softGlow) { alpha = Mathf.Clamp01(1f - p.sqrMagnitude); alpha *= alpha; }
                    if (ring) alpha *= Mathf.Clamp01((radius - RingInnerRadius) * SpriteResolution / AntialiasPixels);
                    pixels[y * SpriteResolution + x] = WithAlpha(Color.white, alpha);
                }
            // Uploading with makeNoLongerReadable drops the CPU-side pixel copy once the texture
            // is on the GPU.
            texture.SetPixels(pixels); texture.Apply(false, true);
            // The pivot is centered, and 64 pixels per unit makes the sprite one world unit wide.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, SpriteResolution, SpriteResolution), Vector2.one * .5f, SpriteResolution); sprite.name = spriteName;
            ownedResources.Add(sprite); ownedResources.Add(texture); return sprite;
        }

        /// <summary>
        /// Clamps alpha, so callers can pass sums above 1, such as pulse plus flash.
        /// </summary>
        private static Color WithAlpha(Color color, float alpha) { color.a = Mathf.Clamp01(alpha); return color; }
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
