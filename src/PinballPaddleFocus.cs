/*
 * Slows game time while the ball is close enough to either flipper's upper surface to be shot, and
 * draws the predicted shot path for each usable flipper, a board dimmer and paddle highlights.
 * Update checks eligibility each frame and refreshes which sides are usable. It lets a held
 * flipper fire, and otherwise takes over Time.timeScale and Time.fixedDeltaTime, ramping a blend
 * that eases time toward 0.8 of its original value. It records the values it last wrote, so that
 * if anything else changes time it drops focus and restores only the values still its own.
 * LateUpdate draws the guides by stepping the shot forward with PinballBall.AdvanceShotStep and
 * circle-casting each step. The visuals are built the first time time is taken, and destroyed in
 * OnDestroy.
 */
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class PinballPaddleFocus : MonoBehaviour
    {
        /// <summary>
        /// Multiplier applied to the original time scale at full blend, so an original scale of 1
        /// becomes 0.8.
        /// </summary>
        private const float FocusTimeScale = 0.8f;
        /// <summary>
        /// The ramp durations are in unscaled seconds, because Update divides unscaledDeltaTime by
        /// them.
        /// </summary>
        private const float RampInSeconds = 0.08f;
        private const float RampOutSeconds = 0.12f;
        /// <summary>
        /// Allowed difference when checking whether fixedDeltaTime still holds the value this
        /// component last wrote.
        /// </summary>
        private const float FixedDeltaOwnershipTolerance = 0.000001f;
        /// <summary>
        /// A ball that is not touching is in range only if its gap is at most MaximumProximity and,
        /// at its current approach speed, it would close that gap within ApproachSeconds.
        /// </summary>
        private const float ApproachSeconds = 0.25f;
        private const float MaximumProximity = 0.42f;
        private const float ContactTolerance = 0.035f;
        /// <summary>
        /// Minimum cosine between flipper-up and the direction from the collider's closest point to
        /// the ball, which rejects balls beside or under the paddle.
        /// </summary>
        private const float UpperSurfaceDot = 0.15f;
        /// <summary>
        /// How far below the flipper collider's center, along flipper-up, the ball may sit.
        /// HasCradleContact also uses it as its gap limit.
        /// </summary>
        private const float UpperOverlapTolerance = 0.06f;
        private const float DimAlpha = 0.20f;
        private const float GuideWidth = 0.045f;
        /// <summary>
        /// Only this fraction of each predicted step is drawn, and the rest is left as the gap
        /// between dashes.
        /// </summary>
        private const float DashVisibleFraction = 0.62f;
        private const float PaddleHighlightScale = 1.06f;
        private const float PaddleHighlightAlpha = 0.45f;
        private const int GuideSegments = 64;
        private const int CastCapacity = 64;
        private const int DimSortingOrder = 18;
        private const int GuideSortingOrder = 30;

        private static readonly Color LeftGuideColor = new Color(0.30f, 1f, 0.90f, 1f);
        private static readonly Color RightGuideColor = new Color(1f, 0.70f, 0.30f, 1f);

        private PinballGameManager manager;
        private PinballBall focusedBall;
        private SpriteRenderer dimmer;
        private GameObject visualsRoot;
        /// <summary>
        /// Shared buffer for the guide casts; hits beyond its 64 slots are not returned.
        /// </summary>
        private readonly RaycastHit2D[] castHits = new RaycastHit2D[CastCapacity];
        /// <summary>
        /// Indexed as [side, segment], where side 0 is the left flipper and side 1 is the right.
        /// </summary>
        private readonly LineRenderer[,] dashes = new LineRenderer[2, GuideSegments];
        private readonly SpriteRenderer[] paddleHighlights = new SpriteRenderer[2];
        private Material guideMaterial;
        private Sprite dimSprite;
        private Texture2D dimTexture;
        /// <summary>
        /// Original values captured when time is taken. The lastOwned pair holds the values most
        /// recently written, which lets Update and CancelFocus tell whether something else has
        /// since changed time.
        /// </summary>
        private float originalTimeScale;
        private float originalFixedDelta;
        private float lastOwnedScale;
        private float lastOwnedFixedDelta;
        /// <summary>
        /// Starts at -1, the same value Update uses when no manager is found.
        /// </summary>
        private int session = -1;
        private bool ownsTime;
        private bool applicationHasFocus = true;
        private bool applicationPaused;

        public bool IsFocusing { get { return LeftAvailable || RightAvailable; } }
        public bool LeftAvailable { get; private set; }
        public bool RightAvailable { get; private set; }
        public bool IsDualFocus { get { return LeftAvailable && RightAvailable; } }
        public float FocusBlend { get; private set; }
        public PinballFlipper ActiveFlipper
        {
            get
            {
                // When both sides are usable, the left flipper is reported.
                return LeftAvailable ? manager.leftFlipper : (RightAvailable ? manager.rightFlipper : null);
            }
        }
        public float ShotPredictionStep
        {
            get
            {
                // While focus is active this returns the unslowed step, so the predicted path does
                // not shift as the ramp rescales fixedDeltaTime.
                return ownsTime ? originalFixedDelta : Time.fixedDeltaTime;
            }
        }

        private void Awake()
        {
            manager = GetComponent<PinballGameManager>();
            applicationHasFocus = Application.isFocused;
        }

        private bool CanFocus()
        {
            // Focus needs an active encounter, app focus and no pause, no dash-critical combat
            // state, and a live, simulated ball.
            return isActiveAndEnabled && applicationHasFocus && !applicationPaused && manager != null && manager.EncounterActive
                && (manager.Combat == null || !manager.Combat.IsDashCritical)
                && manager.ball != null && manager.ball.isActiveAndEnabled && manager.ball.IsSimulated;
        }

        private void Update()
        {
            if (manager == null)
            {
                manager = GetComponent<PinballGameManager>();
            }

            // A change in the manager's session number drops any focus left over from the previous
            // session before the new session value is stored.
            int managerSession = manager != null ? manager.SessionNumber : -1;
            if (managerSession != session)
            {
                CancelFocus();
                session = managerSession;
            }

            if (!CanFocus())
            {
                CancelFocus();
                return;
            }

            PinballBall ball = manager.ball;
            // If another script changed the time scale or fixed step, or the manager swapped
            // balls, focus is dropped. CancelFocus then restores only the values that still match
            // this component's writes.
            if (ownsTime && (!Mathf.Approximately(Time.timeScale, lastOwnedScale)
                || Mathf.Abs(Time.fixedDeltaTime - lastOwnedFixedDelta) > FixedDeltaOwnershipTolerance
                || focusedBall != ball))
            {
                CancelFocus();
                return;
            }

            RefreshAvailability(ball);
            // A flipper that is held and fires successfully ends this frame's work, so time is not
            // taken on the frame of the shot.
            if (LeftAvailable && manager.leftFlipper.IsPressed && manager.leftFlipper.TryShoot(ball)
                || RightAvailable && manager.rightFlipper.IsPressed && manager.rightFlipper.TryShoot(ball))
            {
                return;
            }

            if (IsFocusing && !ownsTime)
            {
                AcquireTime(ball);
            }

            if (!ownsTime)
            {
                return;
            }

            // With a 0.08 s ramp-in at 60 fps, each frame adds about 0.0167/0.08 ≈ 0.21, so full
            // blend takes about five frames. The ramp-out removes about 0.14 per frame.
            FocusBlend = Mathf.MoveTowards(FocusBlend, IsFocusing ? 1f : 0f,
                Time.unscaledDeltaTime / (IsFocusing ? RampInSeconds : RampOutSeconds));
            WriteTime();
            // Time is released only after the blend has eased fully back to zero with neither side
            // usable.
            if (!IsFocusing && FocusBlend <= 0f)
            {
                CancelFocus();
            }
        }

        private void RefreshAvailability(PinballBall ball)
        {
            // Both sides share the ball checks, so a ball that cannot accept a shot or is still
            // separating from a shot makes both sides unusable.
            bool valid = ball != null && ball.CanAcceptFlipperShot && !ball.IsShotSeparating;
            LeftAvailable = valid && IsBallInShotRange(manager.leftFlipper, ball);
            RightAvailable = valid && IsBallInShotRange(manager.rightFlipper, ball);
        }

        private void AcquireTime(PinballBall ball)
        {
            // A zero or negative time scale is never taken over. This also keeps WriteTime from
            // dividing by a zero originalTimeScale.
            if (Time.timeScale <= 0f)
            {
                return;
            }

            focusedBall = ball;
            originalTimeScale = Time.timeScale;
            originalFixedDelta = Time.fixedDeltaTime;
            lastOwnedScale = originalTimeScale;
            lastOwnedFixedDelta = originalFixedDelta;
            ownsTime = true;
            // The blend restarts at zero, so the first WriteTime reproduces the original time
            // values.
            FocusBlend = 0f;
            // EnsureVisuals may build nothing if the ball has no usable renderer; in that case
            // LateUpdate only hides the guides.
            EnsureVisuals(ball);
        }

        /// <summary>
        /// Returns whether time is now owned, which can be false even for a ball in range if the
        /// time scale is zero.
        /// </summary>
        public bool TryBeginFocus(PinballFlipper flipper, PinballBall ball, bool hasUpperContact = false)
        {
            if (!CanFocus() || manager.ball != ball || !ball.CanAcceptFlipperShot || ball.IsShotSeparating
                || !IsBallInShotRange(flipper, ball))
            {
                return false;
            }

            RefreshAvailability(ball);
            if (!ownsTime)
            {
                AcquireTime(ball);
            }
            return ownsTime;
        }

        public bool TryFire(PinballFlipper flipper)
        {
            // Range is rechecked here against the manager's current ball before the flipper is
            // asked to shoot.
            return CanFocus() && flipper != null && IsBallInShotRange(flipper, manager.ball) && flipper.TryShoot(manager.ball);
        }

        public void ConfirmShot(PinballFlipper flipper, PinballBall ball)
        {
            // A confirmation for a ball other than the manager's current one is ignored.
            if (manager != null && manager.ball == ball)
            {
                CancelFocus();
            }
        }

        public void CancelFocus()
        {
            if (ownsTime)
            {
                // Each value is put back only if it still equals this component's last write. A
                // time scale of zero set elsewhere is left in place.
                if (Time.timeScale > 0f && Mathf.Approximately(Time.timeScale, lastOwnedScale))
                {
                    Time.timeScale = originalTimeScale;
                }
                if (Mathf.Abs(Time.fixedDeltaTime - lastOwnedFixedDelta) <= FixedDeltaOwnershipTolerance)
                {
                    Time.fixedDeltaTime = originalFixedDelta;
                }
            }
            // The flags are reset even when time was not owned, so calling this repeatedly is
            // harmless.
            ownsTime = false;
            LeftAvailable = false;
            RightAvailable = false;
            focusedBall = null;
            FocusBlend = 0f;
            HideVisuals();
        }

        private void WriteTime()
        {
            if (!ownsTime)
            {
                return;
            }
            // With an original scale of 1 and blend 0.5, SmoothStep gives 0.5 and Lerp gives 0.9.
            // A 0.02 fixed step then becomes 0.02 × 0.9 / 1 = 0.018, so physics keeps the same
            // number of steps per real second.
            lastOwnedScale = originalTimeScale * Mathf.Lerp(1f, FocusTimeScale, Mathf.SmoothStep(0f, 1f, FocusBlend));
            lastOwnedFixedDelta = originalFixedDelta * lastOwnedScale / originalTimeScale;
            Time.timeScale = lastOwnedScale;
            Time.fixedDeltaTime = lastOwnedFixedDelta;
        }

        public static bool IsBallInShotRange(PinballFlipper flipper, PinballBall ball)
        {
            float gap;
            bool touching;
            if (!GetUpperSurface(flipper, ball, out gap, out touching))
            {
                return false;
            }

            if (touching)
            {
                return true;
            }

            // The speed is positive when the ball moves against flipper-up. With a gap of 0.2 and
            // a speed of 1, arrival takes 0.2 s and is in range; at a speed of 0.5 it takes 0.4 s
            // and is not.
            float speedTowardSurface =
                -Vector2.Dot(ball.Body.linearVelocity, (Vector2)flipper.transform.up);
            return gap <= MaximumProximity
                && speedTowardSurface > 0f
                && gap / speedTowardSurface <= ApproachSeconds;
        }

        /// <summary>
        /// Unlike IsBallInShotRange, this ignores velocity and needs only an upper-side gap of at
        /// most UpperOverlapTolerance.
        /// </summary>
        public static bool HasCradleContact(PinballFlipper flipper, PinballBall ball)
        {
            float gap;
            bool touching;
            return GetUpperSurface(flipper, ball, out gap, out touching)
                && gap <= UpperOverlapTolerance;
        }

        private static bool GetUpperSurface(
            PinballFlipper flipper, PinballBall ball, out float gap, out bool touching)
        {
            gap = 0f;
            touching = false;
            // Every false return leaves gap at 0 and touching false.
            if (flipper == null || !flipper.isActiveAndEnabled || ball == null || !ball.IsSimulated)
            {
                return false;
            }

            Collider2D flipperCollider = flipper.GetComponent<Collider2D>();
            Collider2D ballCollider = ball.GetComponent<Collider2D>();
            if (flipperCollider == null || ballCollider == null || !flipperCollider.enabled
                || !ballCollider.enabled)
            {
                return false;
            }

            Vector2 ballPosition = ball.Body.position;
            Vector2 surfaceNormal = flipper.transform.up;
            // Rejects a ball whose center lies more than UpperOverlapTolerance below the flipper's
            // bounds center along flipper-up.
            if (Vector2.Dot(ballPosition - (Vector2)flipperCollider.bounds.center, surfaceNormal)
                < -UpperOverlapTolerance)
            {
                return false;
            }

            // When the ball center lies inside the collider, ClosestPoint returns that same point.
            // The vector is then near zero, and the direction test is skipped.
            Vector2 surfaceToBall = ballPosition - flipperCollider.ClosestPoint(ballPosition);
            if (surfaceToBall.sqrMagnitude > Mathf.Epsilon
                && Vector2.Dot(surfaceToBall.normalized, surfaceNormal) < UpperSurfaceDot)
            {
                return false;
            }

            // Distance is negative when the colliders overlap, so the gap is clamped to zero
            // below.
            ColliderDistance2D distance = ballCollider.Distance(flipperCollider);
            if (!distance.isValid)
            {
                return false;
            }
            gap = Mathf.Max(0f, distance.distance);
            // Physics contact or a gap within ContactTolerance both count as touching, and a
            // touching ball is in range regardless of its speed.
            touching = ballCollider.IsTouching(flipperCollider) || gap <= ContactTolerance;
            return true;
        }

        private void LateUpdate()
        {
            if (dimmer != null)
            {
                // Applied before the early return, so the dimmer fades with the blend even on
                // frames when the guides are hidden.
                dimmer.color = new Color(0f, 0f, 0f, DimAlpha * FocusBlend);
            }

            if (!CanFocus() || !IsFocusing || focusedBall == null || visualsRoot == null)
            {
                HideGuide();
                return;
            }

            DrawGuide(0, manager.leftFlipper, LeftAvailable, LeftGuideColor);
            DrawGuide(1, manager.rightFlipper, RightAvailable, RightGuideColor);
        }

        /// <summary>
        /// Each segment advances the ball one prediction step and casts the ball's circle along
        /// that step. The path stops at the first hit that counts, and every dash after that is
        /// disabled. An unusable side starts blocked, so all its dashes are turned off and only its
        /// highlight is hidden.
        /// </summary>
        private void DrawGuide(int side, PinballFlipper flipper, bool available, Color color)
        {
            ShowPaddleHighlight(side, flipper, available, color);
            Vector2 position = focusedBall.Body.position;
            Vector2 velocity = available ? flipper.GetShotVelocity(position) : Vector2.zero;
            Vector2 gravity = Physics2D.gravity * focusedBall.ShotGravityScale;
            Collider2D ballCollider = focusedBall.GetComponent<Collider2D>();
            // The cast radius is the smaller half-extent of the ball's bounds.
            float halfExtent = Mathf.Min(ballCollider.bounds.extents.x, ballCollider.bounds.extents.y);
            Vector2 predictedPosition = position;
            // The offset between the transform and the rigidbody position is added to each dash,
            // so the drawn path lines up with the rendered ball.
            Vector2 offset = (Vector2)focusedBall.transform.position - position;
            float z = focusedBall.transform.position.z;
            ContactFilter2D filter = ContactFilter2D.noFilter;
            filter.useTriggers = false;
            // The cast only considers the layers the ball's layer collides with in the physics
            // collision matrix.
            filter.SetLayerMask(Physics2D.GetLayerCollisionMask(ballCollider.gameObject.layer));
            bool blocked = !available;

            for (int i = 0; i < GuideSegments; i++)
            {
                LineRenderer dash = dashes[side, i];
                dash.enabled = !blocked;
                if (blocked)
                {
                    continue;
                }

                Vector2 target = predictedPosition;
                PinballBall.AdvanceShotStep(
                    ref target, ref velocity, gravity, focusedBall.Body.linearDamping,
                    ShotPredictionStep);
                Vector2 sweep = target - predictedPosition;
                int hitCount = Physics2D.CircleCast(
                    predictedPosition, halfExtent, sweep.normalized, filter, castHits, sweep.magnitude);
                float impactDistance = sweep.magnitude;
                for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
                {
                    Collider2D hit = castHits[hitIndex].collider;
                    // Skipped hits are triggers, the ball itself, any flipper, pairs set to ignore
                    // collisions, and hits farther than the nearest one kept so far. The nearest
                    // remaining hit sets the impact distance.
                    if (hit == null || hit.isTrigger || hit.attachedRigidbody == focusedBall.Body
                        || hit.GetComponentInParent<PinballFlipper>() != null
                        || Physics2D.GetIgnoreCollision(ballCollider, hit)
                        || castHits[hitIndex].distance > impactDistance)
                    {
                        continue;
                    }
                    impactDistance = castHits[hitIndex].distance;
                    blocked = true;
                }
                if (blocked)
                {
                    // The segment is cut short at the impact point, and the following iterations
                    // then disable their dashes.
                    target = predictedPosition + sweep.normalized * impactDistance;
                }

                dash.startColor = color;
                dash.endColor = color;
                Vector2 dashStart = predictedPosition + offset;
                Vector2 visibleEnd = Vector2.Lerp(predictedPosition, target, DashVisibleFraction) + offset;
                dash.SetPosition(0, new Vector3(dashStart.x, dashStart.y, z));
                dash.SetPosition(1, new Vector3(visibleEnd.x, visibleEnd.y, z));
                // The next segment starts where this one ended, including an end cut short by a
                // hit.
                predictedPosition = target;
            }
        }

        private void EnsureVisuals(PinballBall ball)
        {
            if (visualsRoot != null)
            {
                return;
            }

            SpriteRenderer ballRenderer = ball.GetComponent<SpriteRenderer>();
            // The guide material is copied from the ball's renderer, so no visuals are built
            // without one; the next AcquireTime tries again.
            if (ballRenderer == null || ballRenderer.sharedMaterial == null)
            {
                return;
            }

            visualsRoot = new GameObject("Paddle Focus Visuals");
            visualsRoot.transform.SetParent(transform, false);
            guideMaterial = new Material(ballRenderer.sharedMaterial) { name = "Paddle Focus Guide" };
            if (guideMaterial.HasProperty("_MainTex"))
            {
                // A white texture and white tint leave the line color to the LineRenderer's start
                // and end colors.
                guideMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            }
            if (guideMaterial.HasProperty("_Color"))
            {
                guideMaterial.SetColor("_Color", Color.white);
            }

            dimTexture = new Texture2D(1, 1) { name = "Paddle Focus Dim Pixel" };
            dimTexture.SetPixel(0, 0, Color.white);
            dimTexture.Apply();
            // A one-pixel sprite at one pixel per unit is one world unit square, so the scale of
            // 100 below covers a 100 by 100 area centered on the world origin.
            dimSprite = Sprite.Create(dimTexture, new Rect(0f, 0f, 1f, 1f), Vector2.one * 0.5f, 1f);
            GameObject dimmerObject = new GameObject("Board Dimmer");
            dimmerObject.transform.SetParent(visualsRoot.transform, false);
            dimmerObject.transform.position = Vector3.zero;
            dimmerObject.transform.localScale = new Vector3(100f, 100f, 1f);
            dimmer = dimmerObject.AddComponent<SpriteRenderer>();
            dimmer.sprite = dimSprite;
            dimmer.sharedMaterial = ballRenderer.sharedMaterial;
            dimmer.sortingLayerID = ballRenderer.sortingLayerID;
            // The dimmer sorts under the highlights at 29 and the dashes at 30, all within the
            // ball's sorting layer.
            dimmer.sortingOrder = DimSortingOrder;
            dimmer.color = Color.clear;

            for (int side = 0; side < dashes.GetLength(0); side++)
            {
                for (int i = 0; i < GuideSegments; i++)
                {
                    GameObject dashObject = new GameObject((side == 0 ? "Left" : "Right") + " Aim Dash " + i);
                    dashObject.transform.SetParent(visualsRoot.transform, false);
                    LineRenderer dash = dashObject.AddComponent<LineRenderer>();
                    dashes[side, i] = dash;
                    dash.sharedMaterial = guideMaterial;
                    dash.useWorldSpace = true;
                    dash.positionCount = 2;
                    dash.startWidth = GuideWidth;
                    dash.endWidth = GuideWidth;
                    dash.sortingLayerID = ballRenderer.sortingLayerID;
                    dash.sortingOrder = GuideSortingOrder;
                    dash.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    dash.receiveShadows = false;
                    dash.enabled = false;
                }
            }
        }

        /// <summary>
        /// The highlight copies the flipper's sprite, scaled by 1.06 and tinted with alpha 0.45. It
        /// sorts one step under the dashes and is re-parented to the flipper on every call.
        /// </summary>
        private void ShowPaddleHighlight(int side, PinballFlipper flipper, bool available, Color color)
        {
            if (!available || flipper == null)
            {
                if (paddleHighlights[side] != null)
                {
                    paddleHighlights[side].enabled = false;
                }
                return;
            }

            SpriteRenderer source = flipper.GetComponent<SpriteRenderer>();
            if (source == null)
            {
                return;
            }
            if (paddleHighlights[side] == null)
            {
                // Highlights are parented to the flippers rather than to visualsRoot, so OnDestroy
                // removes them separately.
                paddleHighlights[side] = new GameObject("Active Paddle Highlight").AddComponent<SpriteRenderer>();
            }
            SpriteRenderer highlight = paddleHighlights[side];
            highlight.transform.SetParent(flipper.transform, false);
            highlight.transform.localPosition = Vector3.zero;
            highlight.transform.localRotation = Quaternion.identity;
            highlight.transform.localScale = Vector3.one * PaddleHighlightScale;
            highlight.sprite = source.sprite;
            highlight.sharedMaterial = source.sharedMaterial;
            highlight.sortingLayerID = source.sortingLayerID;
            highlight.sortingOrder = GuideSortingOrder - 1;
            color.a = PaddleHighlightAlpha;
            highlight.color = color;
            highlight.enabled = true;
        }

        private void HideGuide()
        {
            foreach (SpriteRenderer highlight in paddleHighlights)
            {
                if (highlight != null)
                {
                    highlight.enabled = false;
                }
            }

            // The null check covers frames before EnsureVisuals has created the dashes.
            for (int side = dashes.GetLowerBound(0); side <= dashes.GetUpperBound(0); side++)
            {
                for (int i = dashes.GetLowerBound(1); i <= dashes.GetUpperBound(1); i++)
                {
                    LineRenderer dash = dashes[side, i];
                    if (dash != null)
                    {
                        dash.enabled = false;
                    }
                }
            }
        }

        private void HideVisuals()
        {
            HideGuide();
            if (dimmer != null)
            {
                dimmer.color = Color.clear;
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            applicationHasFocus = hasFocus;
            // Losing focus releases time at once, and CanFocus blocks taking it again until focus
            // returns.
            if (!hasFocus)
            {
                CancelFocus();
            }
        }

        private void OnApplicationPause(bool paused)
        {
            applicationPaused = paused;
            // Pausing also releases time, and CanFocus blocks taking it again until the pause
            // ends.
            if (paused)
            {
                CancelFocus();
            }
        }

        private void OnDisable()
        {
            // Disabling the component puts back any time values it still owns.
            CancelFocus();
        }

        private void OnDestroy()
        {
            CancelFocus();
            // Highlights live under the flippers, so they are destroyed here before the visuals
            // root and the generated assets.
            foreach (SpriteRenderer highlight in paddleHighlights)
            {
                if (highlight != null)
                {
                    Destroy(highlight.gameObject);
                }
            }
            if (visualsRoot != null)
            {
                Destroy(visualsRoot);
            }
            if (guideMaterial != null)
            {
                Destroy(guideMaterial);
            }
            if (dimSprite != null)
            {
                Destroy(dimSprite);
            }
            if (dimTexture != null)
            {
                Destroy(dimTexture);
            }
        }
    }
}
