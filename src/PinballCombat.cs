/*
 * Runs a dash ability and a timed frenzy mode for the ball during an active encounter, and exposes
 * the speed multipliers and the critical-hit window that other code reads. Enemy, defeat, bumper
 * and diamond hits fill the dash and frenzy meters through the public register and charge methods,
 * and a full frenzy meter starts a nine-second frenzy that refills the dash quickly. A Space press
 * in Update calls TryDash, which aims at the nearest live enemy or elite in range or else toward
 * the mouse, launches the ball with gravity suppressed, and opens a short window in which each
 * target can take one critical hit. FixedUpdate or a ball collision ends the motion. Most entry
 * points first call ObserveSession, which finds the sibling manager and encounter components and
 * resets every meter when the session or stage number changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    public sealed class PinballCombat : MonoBehaviour
    {
        /// <summary>
        /// Frenzy length in seconds, and also the divisor that turns the time left into
        /// FrenzyFraction.
        /// </summary>
        public const float FrenzyDuration = 9f;
        public const int NormalHitDamage = 20;
        public const int CriticalHitDamage = 40;

        /// <summary>
        /// Seconds after TryDash during which IsDashCritical stays true, which is longer than the
        /// 0.16 second dash motion.
        /// </summary>
        private const float CriticalWindowDuration = 0.45f;
        private const float StartingFrenzyCharge = 0f;
        private const float FrenzySpeedMultiplier = 1.6f;
        private const float FrenzyEnemyMultiplier = 1.7f;
        private const float FrenzyProjectileMultiplier = 1.4f;
        private const float DashSpeed = 27f;
        private const float DashDuration = 0.16f;
        private const float DashTargetRadius = 5f;
        private const float DashRepeatDelay = 0.35f;
        /// <summary>
        /// During frenzy the dash charge rises by dt / 0.2 each frame, so an empty dash refills in
        /// 0.2 seconds.
        /// </summary>
        private const float FrenzyRechargeSeconds = 0.2f;
        private const float FrenzyDashRepeatDelay = 0.2f;
        /// <summary>
        /// A plain enemy hit adds 0.25 dash charge, so four hits refill an empty dash, and a defeat
        /// adds 0.4, so three defeats do.
        /// </summary>
        private const float EnemyDashCharge = 0.25f;
        private const float DefeatDashCharge = 0.4f;
        /// <summary>
        /// Frenzy gain per hit: nine plain hits (9 × 0.12 = 1.08) or six defeats (6 × 0.18 = 1.08)
        /// fill the meter.
        /// </summary>
        private const float EnemyFrenzyCharge = 0.12f;
        private const float DefeatFrenzyCharge = 0.18f;
        /// <summary>
        /// Bumpers add 0.025 at most once every 0.2 seconds, so bumpers alone need about 40 spaced
        /// hits, or at least 8 seconds, to start a frenzy.
        /// </summary>
        private const float BumperFrenzyCharge = 0.025f;
        private const float BumperChargeInterval = 0.2f;
        /// <summary>
        /// Squared length below which a vector counts as zero, so a target on top of the ball or a
        /// mouse point at the ball is ignored.
        /// </summary>
        private const float MinimumDirectionSquared = 0.0001f;
        private const float MinimumFallbackUpwardComponent = 0.2f;
        private const float FrenzyImpactStrength = 2f;
        private const float DashImpactStrength = 1.6f;
        private const float IndicatorDuration = 0.22f;
        private const float IndicatorLength = 1.3f;
        private const float IndicatorStartOffset = 0.25f;
        private const float IndicatorArrowLength = 0.24f;
        private const float IndicatorArrowWidth = 0.13f;
        private const float IndicatorLineWidth = 0.035f;
        private const float IndicatorDepth = -0.1f;
        private const int IndicatorPointCount = 5;
        private const int IndicatorSortingOffset = 6;
        /// <summary>
        /// Sentinel for an absent manager or encounter, and the starting value of the observed
        /// fields, so the first ObserveSession that finds a manager sees a change and resets state.
        /// </summary>
        private const int UnknownSession = -1;
        private const int FirstStageNumber = 1;
        private const string MainTextureProperty = "_MainTex";
        private const string MaterialColorProperty = "_Color";

        private static readonly Color DashColor = new Color(0.3f, 0.95f, 1f, 1f);
        private static readonly Color FrenzyColor = new Color(1f, 0.7f, 0.2f, 1f);

        /// <summary>
        /// Instance ids that have already taken a critical hit in the current window, which limits
        /// each target to one critical per dash.
        /// </summary>
        private readonly HashSet<int> criticalTargets = new HashSet<int>();

        /// <summary>
        /// Ball that opened the current critical window, or null outside one; ObserveSession
        /// cancels the window if the manager's ball is no longer this ball.
        /// </summary>
        private PinballBall criticalBall;
        private float criticalUntil;
        private PinballGameManager manager;
        private PinballEncounter encounter;
        /// <summary>
        /// Snapshot of the manager, session and stage seen last, compared on each ObserveSession to
        /// detect a new run or stage.
        /// </summary>
        private PinballGameManager observedManager;
        private int observedStage = UnknownSession;
        private int observedSession = UnknownSession;
        /// <summary>
        /// Ranges from 0 to 1, and a dash needs exactly 1; ObserveSession overwrites this start
        /// value once a manager is found.
        /// </summary>
        private float dashCharge = 1f;
        /// <summary>
        /// Ball whose gravity the dash suppressed, kept apart from the manager's ball so
        /// EndDashMotion restores gravity on the same ball.
        /// </summary>
        private PinballBall dashBall;
        /// <summary>
        /// Meter from 0 to 1 that fills toward a frenzy; frenzyRemaining holds the seconds left,
        /// and frenzy is active while it is above zero.
        /// </summary>
        private float frenzyCharge;
        private float frenzyRemaining;
        private float dashRemaining;
        private float nextDashTime;
        private float nextBumperChargeTime;
        private float indicatorRemaining;
        /// <summary>
        /// While true, Space must be released before a new press counts, so a key held through a
        /// pause, focus loss or reset cannot fire a dash.
        /// </summary>
        private bool waitForDashRelease = true;
        private bool applicationHasFocus;
        private bool applicationPaused;
        private LineRenderer dashIndicator;
        private Material indicatorMaterial;

        public bool IsFrenzy
        {
            get
            {
                ObserveSession();
                return frenzyRemaining > 0f;
            }
        }

        public float FrenzyFraction
        {
            get
            {
                ObserveSession();
                // One value serves two uses: during frenzy it counts down (4.5 seconds left gives
                // 0.5), otherwise it shows how full the frenzy meter is.
                return Mathf.Clamp01(frenzyRemaining > 0f ? frenzyRemaining / FrenzyDuration : frenzyCharge);
            }
        }

        public float DashChargeNormalized
        {
            get
            {
                ObserveSession();
                return Mathf.Clamp01(dashCharge);
            }
        }

        public bool CanDash
        {
            get
            {
                ObserveSession();
                // Same conditions that TryDash checks before launching.
                return CanAct()
                    && manager.ball != null
                    && manager.ball.isActiveAndEnabled
                    && manager.ball.IsSimulated
                    && dashCharge >= 1f
                    && dashRemaining <= 0f
                    && Time.time >= nextDashTime;
            }
        }

        public float FrenzyRemaining
        {
            get
            {
                ObserveSession();
                return frenzyRemaining;
            }
        }

        public float SpeedMultiplier
        {
            // Read through IsFrenzy, so these multipliers also run ObserveSession before
            // answering.
            get { return IsFrenzy ? FrenzySpeedMultiplier : 1f; }
        }

        public float EnemySpeedMultiplier
        {
            get { return IsFrenzy ? FrenzyEnemyMultiplier : 1f; }
        }

        public float ProjectileSpeedMultiplier
        {
            get { return IsFrenzy ? FrenzyProjectileMultiplier : 1f; }
        }

        public bool IsDashCritical
        {
            get
            {
                ObserveSession();
                // Depends only on the time window and not on dashRemaining, so critical hits stay
                // possible after a collision has ended the dash motion.
                return CanAct() && criticalBall != null && Time.time < criticalUntil;
            }
        }

        private void Awake()
        {
            // Seeds the focus flag so CanAct works before any OnApplicationFocus callback arrives.
            applicationHasFocus = Application.isFocused;
            ObserveSession();
        }

        private void OnEnable()
        {
            applicationHasFocus = Application.isFocused;
            waitForDashRelease = true;
        }

        private void Update()
        {
            ObserveSession();
            // Input is read before the CanAct check, and reading it has no side effects.
            ReadDashInput(out bool dashPressed, out bool dashHeld);
            if (!CanAct())
            {
                // While acting is not allowed, the dash is cancelled and the next press is held
                // back until Space is released; the timers below are skipped, so the frenzy
                // countdown stops.
                waitForDashRelease = true;
                CancelDash();
                HideIndicator();
                return;
            }

            if (waitForDashRelease)
            {
                // The first frame with Space up clears the gate, so only a later fresh press can
                // dash.
                if (!dashHeld)
                    waitForDashRelease = false;
            }
            else if (dashPressed)
            {
                TryDash();
            }

            float dt = Time.deltaTime;
            bool wasFrenzy = frenzyRemaining > 0f;
            frenzyRemaining = Mathf.Max(0f, frenzyRemaining - dt);
            // wasFrenzy makes the end sound play once, on the frame the countdown reaches zero.
            if (wasFrenzy && frenzyRemaining <= 0f)
                PinballAudio.Play(PinballSound.FrenzyEnd);

            // At dt = 0.016 this adds 0.08 per frame, so the dash is ready again almost at once
            // during frenzy.
            if (frenzyRemaining > 0f)
                dashCharge = Mathf.Min(1f, dashCharge + dt / FrenzyRechargeSeconds);

            indicatorRemaining = Mathf.Max(0f, indicatorRemaining - dt);
            // The aim arrow disappears 0.22 seconds after DrawIndicator shows it.
            if (indicatorRemaining <= 0f)
                HideIndicator();
        }

        private void FixedUpdate()
        {
            ObserveSession();
            // Dash motion is timed in physics steps; at a 0.02 second step, 0.16 seconds lasts
            // eight steps unless a collision ends it first.
            if (dashRemaining <= 0f)
                return;

            // If the ball is gone or stops simulating mid-dash, CancelDash restores its gravity
            // and closes the critical window.
            if (!CanAct()
                || dashBall == null
                || !dashBall.isActiveAndEnabled
                || !dashBall.IsSimulated)
            {
                CancelDash();
                return;
            }

            dashRemaining = Mathf.Max(0f, dashRemaining - Time.fixedDeltaTime);
            if (dashRemaining <= 0f)
                EndDashMotion();
        }

        public void RegisterEnemyHit(bool defeated)
        {
            ObserveSession();
            // Unlike CanAct, this does not check focus or pause, only that the component is
            // enabled and the encounter is running.
            if (!isActiveAndEnabled || manager == null || !manager.EncounterActive)
                return;

            ChargeDash(dashCharge + (defeated ? DefeatDashCharge : EnemyDashCharge));
            // Dash charge is added before frenzy charge; if this fills the frenzy meter,
            // AddFrenzyCharge sets the dash to full anyway.
            AddFrenzyCharge(defeated ? DefeatFrenzyCharge : EnemyFrenzyCharge);
        }

        public void ChargeDashFromDiamond()
        {
            ObserveSession();
            if (isActiveAndEnabled && manager != null && manager.EncounterActive)
                ChargeDash(1f);
        }

        private void ChargeDash(float targetCharge)
        {
            // The ready sound plays only when the charge crosses from below 1 to 1; refilling a
            // full dash, the frenzy refill and frenzy start stay silent.
            bool wasReady = dashCharge >= 1f;
            dashCharge = Mathf.Min(1f, targetCharge);
            if (!wasReady && dashCharge >= 1f)
                PinballAudio.Play(PinballSound.DashCharged);
        }

        public bool TryConsumeDashCritical(int targetInstanceId)
        {
            // Short-circuit evaluation keeps ids out of the set outside the window; within it
            // HashSet.Add returns false for a repeat id, so each target is critical once per dash.
            bool consumed = IsDashCritical && criticalTargets.Add(targetInstanceId);
            if (consumed)
            {
                PinballAudio.Play(PinballSound.DashHit);
                PinballAudio.Play(PinballSound.CriticalHit);
            }
            return consumed;
        }

        public void RegisterBumperHit()
        {
            ObserveSession();
            // The throttle is shared by all bumpers, so hits on two bumpers within 0.2 seconds
            // count once.
            if (!isActiveAndEnabled
                || manager == null
                || !manager.EncounterActive
                || Time.time < nextBumperChargeTime)
            {
                return;
            }

            nextBumperChargeTime = Time.time + BumperChargeInterval;
            AddFrenzyCharge(BumperFrenzyCharge);
        }

        public bool TryDash()
        {
            ObserveSession();
            if (!CanAct()
                || manager.ball == null
                || !manager.ball.isActiveAndEnabled
                || !manager.ball.IsSimulated
                || dashCharge < 1f
                || dashRemaining > 0f
                || Time.time < nextDashTime)
            {
                return false;
            }

            PinballBall ball = manager.ball;
            // Direction is found before any state changes, while the ball position is still the
            // launch point.
            Vector2 direction = FindDashDirection(ball);

            dashCharge = 0f;
            // Frenzy shortens the minimum gap between dashes from 0.35 to 0.2 seconds.
            nextDashTime = Time.time + (frenzyRemaining > 0f ? FrenzyDashRepeatDelay : DashRepeatDelay);
            // Opening a new window clears the ids recorded by the previous dash.
            criticalTargets.Clear();
            criticalBall = ball;
            criticalUntil = Time.time + CriticalWindowDuration;
            dashRemaining = DashDuration;
            dashBall = ball;
            PinballAudio.Play(PinballSound.DashStart);

            // The ball leaves its cradle and ignores gravity until EndDashMotion runs.
            ball.ReleaseCradle();
            ball.SetGravitySuppressed(true);
            // The direction has unit length, so the speed is 27, or 43.2 in frenzy, capped at
            // PinballBall.MaximumSpeed.
            ball.Body.linearVelocity = direction * Mathf.Min(PinballBall.MaximumSpeed, DashSpeed * (frenzyRemaining > 0f ? FrenzySpeedMultiplier : 1f));
            ball.Body.WakeUp();
            DrawIndicator(ball, direction);
            manager.ReportImpact(ball.Body.position, DashImpactStrength);
            return true;
        }

        internal void NotifyBallCollision()
        {
            // A collision ends only the motion and restores gravity; the critical window stays
            // open for the target that was struck.
            if (dashRemaining > 0f)
                EndDashMotion();
        }

        private void AddFrenzyCharge(float amount)
        {
            // Charge gained during a frenzy is dropped, not banked toward the next one.
            if (frenzyRemaining > 0f)
                return;

            // Both callers have already checked that manager is not null, which the ball lookup
            // below relies on.
            frenzyCharge = Mathf.Clamp01(frenzyCharge + amount);
            if (frenzyCharge < 1f)
                return;

            frenzyCharge = StartingFrenzyCharge;
            frenzyRemaining = FrenzyDuration;
            dashCharge = 1f;
            PinballAudio.Play(PinballSound.FrenzyStart);

            PinballBall ball = manager.ball;
            if (ball != null && ball.IsSimulated)
            {
                // On frenzy start the ball's current velocity is scaled by 1.6 and capped, e.g. 10
                // units per second becomes 16.
                ball.Body.linearVelocity = Vector2.ClampMagnitude(
                    ball.Body.linearVelocity * FrenzySpeedMultiplier,
                    PinballBall.MaximumSpeed);
                manager.ReportImpact(ball.Body.position, FrenzyImpactStrength);
            }
        }

        private Vector2 FindDashDirection(PinballBall ball)
        {
            // nearestSquared starts at the 5-unit radius squared (25), so only targets within 5
            // units qualify, and each accepted target tightens the limit.
            Vector2 origin = ball.Body.position;
            Vector2 target = origin;
            float nearestSquared = DashTargetRadius * DashTargetRadius;
            bool foundTarget = false;

            PinballEnemy[] enemies = FindObjectsByType<PinballEnemy>(FindObjectsSortMode.None);
            for (int index = 0; index < enemies.Length; index++)
            {
                PinballEnemy enemy = enemies[index];
                if (enemy == null || !enemy.isActiveAndEnabled || enemy.RemainingHealth <= 0)
                    continue;

                ConsiderTarget(origin, enemy.Position, ref target, ref nearestSquared, ref foundTarget);
            }

            PinballElite[] elites = FindObjectsByType<PinballElite>(FindObjectsSortMode.None);
            for (int index = 0; index < elites.Length; index++)
            {
                PinballElite elite = elites[index];
                if (elite == null || !elite.isActiveAndEnabled || !elite.IsAlive)
                    continue;

                ConsiderTarget(origin, elite.Position, ref target, ref nearestSquared, ref foundTarget);
            }

            // With no target in range the dash aims at the mouse, and with no camera, mouse or hit
            // it aims straight up.
            if (foundTarget)
                return (target - origin).normalized;

            Vector2 fallback = Vector2.up;
            Camera camera = Camera.main;
            if (camera != null && TryReadMousePosition(out Vector2 screenPosition))
            {
                Ray ray = camera.ScreenPointToRay(screenPosition);
                // The mouse ray is intersected with the plane through the ball facing along z,
                // giving a point at the ball's depth.
                Plane plane = new Plane(Vector3.forward, ball.transform.position);
                if (plane.Raycast(ray, out float enter))
                {
                    Vector2 point = ray.GetPoint(enter);
                    Vector2 candidate = point - origin;
                    if (candidate.sqrMagnitude > MinimumDirectionSquared)
                        fallback = candidate.normalized;
                }
            }

            // Keep manual aiming away from the bottom drain edge.
            fallback.y = Mathf.Max(MinimumFallbackUpwardComponent, fallback.y);
            // Example: aiming down and right at (0.707, -0.707) becomes (0.707, 0.2), which
            // normalizes to about (0.962, 0.272).
            return fallback.normalized;
        }

        private static void ConsiderTarget(
            Vector2 origin,
            Vector2 candidate,
            ref Vector2 target,
            ref float nearestSquared,
            ref bool foundTarget)
        {
            float distanceSquared = (candidate - origin).sqrMagnitude;
            // The test rejects only targets farther than the current best, so on an equal distance
            // the later candidate wins, and a target exactly 5 units away still counts.
            if (distanceSquared < MinimumDirectionSquared || distanceSquared > nearestSquared)
                return;

            nearestSquared = distanceSquared;
            target = candidate;
            foundTarget = true;
        }

        private void ObserveSession()
        {
            // Components are looked up lazily on the same GameObject and cached once found.
            if (manager == null)
                manager = GetComponent<PinballGameManager>();
            if (encounter == null)
                encounter = GetComponent<PinballEncounter>();

            int session = manager != null ? manager.SessionNumber : UnknownSession;
            int stage = encounter != null ? encounter.StageNumber : UnknownSession;
            if (observedManager != manager || observedSession != session || observedStage != stage)
            {
                CancelDash();
                observedManager = manager;
                observedSession = session;
                observedStage = stage;
                // The first stage begins with an empty dash charge; other stages start pre-charged.
                dashCharge = stage == FirstStageNumber ? 0f : 1f;
                frenzyCharge = StartingFrenzyCharge;
                frenzyRemaining = 0f;
                nextDashTime = 0f;
                nextBumperChargeTime = 0f;
                waitForDashRelease = true;
                HideIndicator();
            }

            // Even without a session change, the dash and critical window end once the encounter
            // stops or the manager switches to another ball.
            if (manager == null
                || !manager.EncounterActive
                || (criticalBall != null
                    && (manager.ball != criticalBall
                        || !criticalBall.isActiveAndEnabled
                        || !criticalBall.IsSimulated)))
            {
                CancelDash();
            }
        }

        private bool CanAct()
        {
            // Needs focus and no pause as well as a running encounter; the hit-register methods
            // check only the encounter.
            return isActiveAndEnabled
                && applicationHasFocus
                && !applicationPaused
                && manager != null
                && manager.EncounterActive;
        }

        private void CancelDash()
        {
            // Closes the critical window as well, whereas EndDashMotion alone leaves it open.
            EndDashMotion();
            criticalBall = null;
            criticalUntil = 0f;
            criticalTargets.Clear();
        }

        private void EndDashMotion()
        {
            // Gravity is restored on the ball that was dashing, even if the manager has switched
            // balls.
            if (dashBall != null)
                dashBall.SetGravitySuppressed(false);

            dashBall = null;
            dashRemaining = 0f;
        }

        private void DrawIndicator(PinballBall ball, Vector2 direction)
        {
            // The arrow is built once, on the first dash; if the ball has no sprite renderer or
            // material, no arrow is drawn and the hide timer is not started.
            if (dashIndicator == null)
            {
                SpriteRenderer ballRenderer = ball.GetComponentInChildren<SpriteRenderer>();
                if (ballRenderer == null || ballRenderer.sharedMaterial == null)
                    return;

                // A copy of the ball's material with a white texture lets the line's vertex colors
                // show as they are.
                indicatorMaterial = new Material(ballRenderer.sharedMaterial) { name = "Dash Aim Material" };
                if (indicatorMaterial.HasProperty(MainTextureProperty))
                    indicatorMaterial.SetTexture(MainTextureProperty, Texture2D.whiteTexture);
                if (indicatorMaterial.HasProperty(MaterialColorProperty))
                    indicatorMaterial.SetColor(MaterialColorProperty, Color.white);

                GameObject indicator = new GameObject("Dash Direction")
                {
                    layer = ball.gameObject.layer
                };
                indicator.transform.SetParent(transform, false);
                dashIndicator = indicator.AddComponent<LineRenderer>();
                dashIndicator.sharedMaterial = indicatorMaterial;
                dashIndicator.useWorldSpace = true;
                dashIndicator.positionCount = IndicatorPointCount;
                dashIndicator.startWidth = IndicatorLineWidth;
                dashIndicator.endWidth = IndicatorLineWidth;
                dashIndicator.sortingLayerID = ballRenderer.sortingLayerID;
                dashIndicator.sortingOrder = ballRenderer.sortingOrder + IndicatorSortingOffset;
                dashIndicator.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                dashIndicator.receiveShadows = false;
            }

            Vector3 start = ball.transform.position + Vector3.forward * IndicatorDepth;
            Vector3 forward = direction;
            // side is the direction turned 90 degrees clockwise and gives the arrowhead its width.
            Vector3 side = new Vector3(direction.y, -direction.x, 0f);
            Vector3 arrow = start + forward * IndicatorLength;
            Color color = frenzyRemaining > 0f ? FrenzyColor : DashColor;

            dashIndicator.startColor = color;
            dashIndicator.endColor = color;
            // Five points draw the shaft and both barbs as one polyline: tail, tip, one barb, back
            // to the tip, then the other barb.
            dashIndicator.SetPosition(0, start + forward * IndicatorStartOffset);
            dashIndicator.SetPosition(1, arrow);
            dashIndicator.SetPosition(2, arrow - forward * IndicatorArrowLength + side * IndicatorArrowWidth);
            dashIndicator.SetPosition(3, arrow);
            dashIndicator.SetPosition(4, arrow - forward * IndicatorArrowLength - side * IndicatorArrowWidth);
            dashIndicator.enabled = true;
            indicatorRemaining = IndicatorDuration;
        }

        private void HideIndicator()
        {
            indicatorRemaining = 0f;
            if (dashIndicator != null)
                dashIndicator.enabled = false;
        }

        /// <summary>
        /// Only the Space key dashes; pressed is true on the single frame it goes down, held on
        /// every frame it is down.
        /// </summary>
        private static void ReadDashInput(out bool pressed, out bool held)
        {
            pressed = false;
            held = false;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                pressed = keyboard.spaceKey.wasPressedThisFrame;
                held = keyboard.spaceKey.isPressed;
            }
        }

        private static bool TryReadMousePosition(out Vector2 position)
        {
            position = Vector2.zero;
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return false;

            position = mouse.position.ReadValue();
            return true;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            applicationHasFocus = hasFocus;
            // Losing focus cancels the dash and gates input until Space is released.
            if (!hasFocus)
            {
                waitForDashRelease = true;
                CancelDash();
                HideIndicator();
            }
        }

        private void OnApplicationPause(bool paused)
        {
            applicationPaused = paused;
            if (paused)
            {
                waitForDashRelease = true;
                CancelDash();
                HideIndicator();
            }
        }

        private void OnDisable()
        {
            waitForDashRelease = true;
            CancelDash();
            HideIndicator();
        }

        /// <summary>
        /// Removes the arrow object and the material copy that DrawIndicator created.
        /// </summary>
        private void OnDestroy()
        {
            CancelDash();
            if (dashIndicator != null)
                Destroy(dashIndicator.gameObject);
            if (indicatorMaterial != null)
                Destroy(indicatorMaterial);
        }
    }
}
