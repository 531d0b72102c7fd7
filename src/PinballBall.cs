/*
 * Drives one pinball's Rigidbody2D. It caps the ball's speed, fires it from a serve position or a
 * flipper shot, and holds it in a cradle at the spawn point when it settles between the two
 * resting flippers. A launch or flipper shot next to a flipper ignores collisions between the
 * ball's colliders and the flippers' colliders, recording each pair's earlier ignore flag so
 * UpdateShotHandoff can restore it once they separate or a deadline passes. Cradling zeroes
 * velocity and gravity. Releasing the cradle sets activeShot, which blocks re-cradling until the
 * ball climbs above the rearm height and falls again. Collision callbacks feed breakables, combat
 * notifications, wall-impact reports and throttled sounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D), typeof(Collider2D))]
    public sealed class PinballBall : MonoBehaviour
    {
        /// <summary>
        /// Cap applied to launch, flipper-shot, impulse and collision-callback velocities, to every
        /// fixed step, and to each step of the predicted shot path.
        /// </summary>
        public const float MaximumSpeed = 32f;
        /// <summary>
        /// Ball/flipper collider pairs whose collision is currently ignored during a shot handoff;
        /// any entry makes IsShotSeparating true.
        /// </summary>
        private readonly List<PaddleCollisionPair> handoffPairs = new List<PaddleCollisionPair>();
        private const float CompatibilityLaunchSpeed = 12f;
        /// <summary>
        /// Minimum gap between accepted flipper shots; an upward Launch that starts next to a
        /// flipper also sets it.
        /// </summary>
        private const float FlipperShotCooldown = 0.18f;
        private const float WallImpactCooldown = 0.10f;
        /// <summary>
        /// Wall impacts below this relative speed are not reported; report strength is speed times
        /// 0.035, so 20 units/s reports 0.7.
        /// </summary>
        private const float WallImpactMinimumSpeed = 3f;
        private const float WallImpactSpeedScale = 0.035f;
        private float nextWallImpactTime;
        /// <summary>
        /// Sound volume is speed / 20 clamped to [0.25, 1]: 3 units/s gives 0.15, raised to 0.25;
        /// 10 gives 0.5; 30 gives 1.
        /// </summary>
        private const float CollisionSoundMinimumSpeed = 3f;
        private const float CollisionSoundFullVolumeSpeed = 20f;
        private const float CollisionSoundMinimumVolume = 0.25f;
        private const float CollisionSoundCooldown = 0.06f;
        /// <summary>
        /// Shared by wall and flipper sounds, so either sound blocks both for the cooldown; it only
        /// advances when PinballAudio.Play returns true.
        /// </summary>
        private float nextCollisionSoundTime;

        /// <summary>
        /// Upper bound on how long a pair stays ignored, even if the ball is still within
        /// HandoffSeparation of the flipper.
        /// </summary>
        private const float MaximumHandoffSeconds = 0.14f;
        private const float HandoffSeparation = 0.035f;
        /// <summary>
        /// Cradle window relative to CradlePosition: x within ±0.18 and y from 0 to 0.25 above it;
        /// latching also needs a straight-line distance of at most 0.25.
        /// </summary>
        private const float CradleHalfWidth = 0.18f;
        private const float CradleHeight = 0.25f;
        private const float CradleMaximumSnap = 0.25f;
        /// <summary>
        /// A flipper counts as idle only when its body rotation is within 3 degrees of its rest
        /// angle (-20 left, 20 right).
        /// </summary>
        private const float CradleIdleAngleTolerance = 3f;
        private const float CradleLeftAngle = -20f;
        private const float CradleRightAngle = 20f;
        private const float CradleSlowSpeed = 0.35f;
        /// <summary>
        /// After an approach check, flipper contacts and Update may keep trying to latch for this
        /// many seconds.
        /// </summary>
        private const float CradleApproachMemory = 0.10f;
        /// <summary>
        /// Once a shot ball climbs more than this above the cradle and starts falling, activeShot
        /// clears and cradling is allowed again.
        /// </summary>
        private const float CradleRearmHeight = 0.35f;
        private static readonly Vector2 DefaultCradlePosition = new Vector2(0f, -3.91884f);
        private float handoffDeadline;

        private Rigidbody2D body;
        private TrailRenderer trail;
        /// <summary>
        /// True while SetGravitySuppressed holds gravityScale at zero; gravityBeforeSuppression
        /// keeps the scale to restore.
        /// </summary>
        private bool gravitySuppressed;
        private float gravityBeforeSuppression;
        private float nextFlipperShotTime;
        /// <summary>
        /// Set by launches and cradle releases; blocks both the approach check and TryLatchCradle
        /// until FixedUpdate clears it.
        /// </summary>
        private bool activeShot;
        /// <summary>
        /// Negative infinity means no remembered approach, so every Time.time comparison against it
        /// fails.
        /// </summary>
        private float cradleApproachDeadline = float.NegativeInfinity;

        public bool IsShotSeparating { get { return handoffPairs.Count > 0; } }

        public bool CanAcceptFlipperShot { get { return IsSimulated && Time.time >= nextFlipperShotTime; } }
        public bool IsSimulated { get { return body != null && body.simulated; } }
        /// <summary>
        /// Resolves the Rigidbody2D on first access, so callers can read it before Awake.
        /// </summary>
        public Rigidbody2D Body { get { EnsureBody(); return body; } }
        /// <summary>
        /// Velocity captured in FixedUpdate after clamping and before the physics step resolves
        /// contacts; zero while cradled and after SetReady.
        /// </summary>
        public Vector2 VelocityBeforePhysics { get; private set; }
        public bool IsCradled { get; private set; }
        /// <summary>
        /// Follows the manager's spawn point, so the cradle moves with it.
        /// </summary>
        private Vector2 CradlePosition
        {
            get
            {
                var manager = PinballGameManager.Instance;
                if (manager == null || manager.ballSpawnPoint == null) return DefaultCradlePosition;
                return manager.ballSpawnPoint.position;
            }
        }

        private void Awake()
        {
            EnsureBody();
        }

        /// <summary>
        /// The handoff runs first so expired pairs are dropped before TryLatchCradle checks
        /// IsShotSeparating.
        /// </summary>
        private void Update()
        {
            UpdateShotHandoff();
            // Keeps retrying within the approach memory, since the ball may reach the stricter
            // window between fixed steps.
            if (!IsCradled && Time.time <= cradleApproachDeadline) TryLatchCradle(true);
            if (IsCradled && !CanKeepCradle()) ReleaseCradle();
            // Zeroing velocity every frame keeps a cradled ball still between fixed steps.
            if (IsCradled) body.linearVelocity = Vector2.zero;
        }

        private void FixedUpdate()
        {
            // Runs even when unsimulated: the simulated check inside UpdateShotHandoff then
            // restores and drops every pair.
            UpdateShotHandoff();
            if (!body.simulated) return;
            if (IsCradled && !CanKeepCradle()) ReleaseCradle();
            // Rearm rule: with the cradle at y -3.92, a ball above -3.57 that is moving down
            // clears activeShot.
            if (activeShot && body.position.y > CradlePosition.y + CradleRearmHeight && body.linearVelocity.y < 0f)
                activeShot = false;
            ClampSpeed();
            VelocityBeforePhysics = body.linearVelocity;
            // The approach counts when the ball is neither cradled nor in a shot, sits in the
            // extended window, both flippers rest, and it is falling or slower than 0.35 units/s.
            if (!IsCradled && !activeShot && NearCradleApproach() && IdlePaddles() &&
                (VelocityBeforePhysics.y < 0f || VelocityBeforePhysics.sqrMagnitude <= CradleSlowSpeed * CradleSlowSpeed))
            {
                cradleApproachDeadline = Time.time + CradleApproachMemory;
                TryLatchCradle(true);
            }
            // The ball stays simulated while cradled, so its position and velocities are pinned
            // again on every fixed step.
            if (IsCradled)
            {
                body.position = CradlePosition;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
                VelocityBeforePhysics = Vector2.zero;
            }
        }

        /// <summary>
        /// Always marks a shot and forgets any approach, even when not cradled, so a later latch
        /// must wait for the rearm descent. Gravity is restored only if the ball was cradled, and
        /// focus is cancelled only for the manager's ball.
        /// </summary>
        public void ReleaseCradle()
        {
            bool wasCradled = IsCradled;
            IsCradled = false;
            activeShot = true;
            cradleApproachDeadline = float.NegativeInfinity;
            if (wasCradled) SetGravitySuppressed(false);
            var manager = PinballGameManager.Instance;
            var focus = manager != null && manager.ball == this
                ? manager.GetComponent<PinballPaddleFocus>() : null;
            if (focus != null) focus.CancelFocus();
        }

        /// <summary>
        /// The cradle holds only while the ball is simulated, is the manager's ball, stays within
        /// 0.25 of the cradle point, the encounter is active and both flippers are idle.
        /// </summary>
        private bool CanKeepCradle()
        {
            var manager = PinballGameManager.Instance;
            return body.simulated && manager != null && manager.ball == this &&
                   Vector2.Distance(body.position, CradlePosition) <= CradleMaximumSnap &&
                   manager.EncounterActive && IdlePaddles();
        }

        /// <summary>
        /// A missing, disabled or pressed flipper, or one without a Rigidbody2D, is not idle.
        /// DeltaAngle wraps, so a rotation of 338 against -20 is a 2 degree gap.
        /// </summary>
        private bool IdlePaddles()
        {
            bool Idle(PinballFlipper paddle, float restAngle)
            {
                var paddleBody = paddle != null ? paddle.GetComponent<Rigidbody2D>() : null;
                return paddle != null && paddle.isActiveAndEnabled && !paddle.IsPressed &&
                       paddleBody != null &&
                       Mathf.Abs(Mathf.DeltaAngle(paddleBody.rotation, restAngle)) <= CradleIdleAngleTolerance;
            }
            var manager = PinballGameManager.Instance;
            return manager != null && Idle(manager.leftFlipper, CradleLeftAngle) && Idle(manager.rightFlipper, CradleRightAngle);
        }

        /// <summary>
        /// Raises the window top by the distance fallen in one fixed step so a fast ball is not
        /// stepped past: at -20 units/s and a 0.02 s step the top becomes 0.25 + 0.4 = 0.65.
        /// </summary>
        private bool NearCradleApproach()
        {
            Vector2 offset = body.position - CradlePosition;
            float advance = Mathf.Max(0f, -body.linearVelocity.y * Time.fixedDeltaTime);
            return Mathf.Abs(offset.x) <= CradleHalfWidth &&
                   offset.y >= 0f && offset.y <= CradleHeight + advance;
        }

        /// <summary>
        /// Stricter than NearCradleApproach: there is no velocity allowance, and the rectangle's
        /// corners beyond 0.25 are excluded, e.g. offset (0.18, 0.25) has length 0.31.
        /// </summary>
        private bool InCradleWindow()
        {
            Vector2 offset = body.position - CradlePosition;
            return Mathf.Abs(offset.x) <= CradleHalfWidth &&
                   offset.y >= 0f && offset.y <= CradleHeight &&
                   offset.sqrMagnitude <= CradleMaximumSnap * CradleMaximumSnap;
        }

        /// <summary>
        /// incomingEligible carries the caller's approach-memory test. Latching also needs both
        /// flippers to report contact through PinballPaddleFocus.HasCradleContact, no shot or
        /// handoff in progress, and the ball inside the strict window.
        /// </summary>
        private void TryLatchCradle(bool incomingEligible)
        {
            var manager = PinballGameManager.Instance;
            if (!incomingEligible || IsCradled || activeShot || IsShotSeparating ||
                !body.simulated || manager == null || manager.ball != this ||
                !manager.EncounterActive || !IdlePaddles() || !InCradleWindow() ||
                !PinballPaddleFocus.HasCradleContact(manager.leftFlipper, this) ||
                !PinballPaddleFocus.HasCradleContact(manager.rightFlipper, this))
                return;
            IsCradled = true;
            // Gravity is zeroed so the ball does not sag between the position pins in FixedUpdate.
            SetGravitySuppressed(true);
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
        }

        public void Serve(Vector2 position)
        {
            Launch(position, Vector2.up * CompatibilityLaunchSpeed);
        }

        /// <summary>
        /// SetReady resets every state and leaves the body unsimulated; Launch then turns
        /// simulation back on. activeShot blocks cradling until the ball rearms.
        /// </summary>
        public void Launch(Vector2 position, Vector2 velocity)
        {
            SetReady(position);
            activeShot = true;
            body.simulated = true;
            body.linearVelocity = Vector2.ClampMagnitude(velocity, MaximumSpeed);
            body.WakeUp();
            // Only an upward launch that starts within HandoffSeparation of a flipper begins a
            // handoff and the flipper-shot cooldown.
            if (velocity.y > 0f && IsNearPaddle())
            {
                nextFlipperShotTime = Time.time + FlipperShotCooldown;
                BeginShotHandoff();
            }
            if (trail != null)
            {
                trail.Clear();
                trail.enabled = true;
                trail.emitting = true;
            }
        }

        /// <summary>
        /// Places the ball in a serve position without returning it to the fired state.
        /// </summary>
        public void SetReady(Vector2 position)
        {
            EnsureBody();
            // Ignored pairs are restored before the body is disabled.
            RestoreShotHandoff();
            IsCradled = false;
            activeShot = false;
            cradleApproachDeadline = float.NegativeInfinity;
            SetGravitySuppressed(false);
            nextFlipperShotTime = 0f;
            var manager = PinballGameManager.Instance;
            var focus = manager != null ? manager.GetComponent<PinballPaddleFocus>() : null;
            if (focus != null) focus.CancelFocus();
            var visuals = GetComponent<PinballBallVisuals>();
            if (visuals != null) visuals.ResetVisuals();
            if (trail != null)
            {
                trail.emitting = false;
                trail.enabled = false;
                trail.Clear();
            }
            body.linearVelocity = Vector2.zero;
            VelocityBeforePhysics = Vector2.zero;
            body.angularVelocity = 0f;
            // The body is unsimulated from here, so FixedUpdate returns early and
            // CanAcceptFlipperShot is false until Launch.
            body.simulated = false;
            body.position = position;
            // The transform is written as well as the body, keeping its z.
            transform.position = new Vector3(position.x, position.y, transform.position.z);
            if (trail != null) trail.Clear();
        }

        /// <summary>
        /// Does nothing while unsimulated. Otherwise it releases any cradle, which also marks a
        /// shot, then adds the impulse and clamps.
        /// </summary>
        public void ApplyImpulse(Vector2 impulse)
        {
            EnsureBody();
            if (!body.simulated) return;
            ReleaseCradle();
            body.WakeUp();
            body.AddForce(impulse, ForceMode2D.Impulse);
            ClampSpeed();
        }
        /// <summary>
        /// Returns false during the cooldown or while unsimulated. The velocity is replaced rather
        /// than added to, and a handoff starts so the flipper colliders stop touching the ball.
        /// </summary>
        internal bool TryFlipperShot(Vector2 velocity)
        {
            EnsureBody();
            if (!body.simulated || Time.time < nextFlipperShotTime) return false;
            ReleaseCradle();
            nextFlipperShotTime = Time.time + FlipperShotCooldown;
            body.linearVelocity = Vector2.ClampMagnitude(velocity, MaximumSpeed);
            BeginShotHandoff();
            body.WakeUp();
            PlayFlipperHitSound(1f);
            var visuals = GetComponent<PinballBallVisuals>();
            if (visuals != null) visuals.PulseImpact(velocity.normalized);
            return true;
        }

        /// <summary>
        /// One step: add gravity, divide by (1 + damping·dt), clamp, then move by the new velocity.
        /// Velocity (0,10), gravity (0,-9.81), no damping and dt 0.02 give velocity 9.8038 and a
        /// move of 0.196.
        /// </summary>
        public static void AdvanceShotStep(
            ref Vector2 position,
            ref Vector2 velocity,
            Vector2 gravity,
            float linearDamping,
            float stepSeconds)
        {
            velocity = (velocity + (gravity * stepSeconds)) /
                       (1f + (linearDamping * stepSeconds));
            velocity = Vector2.ClampMagnitude(velocity, MaximumSpeed);
            position += velocity * stepSeconds;
        }

        /// <summary>
        /// Runs whole steps, then interpolates inside one extra step for the remainder: 0.05 s with
        /// 0.02 s steps runs 2 steps, then 50% of a third. A non-positive time or step returns
        /// origin unchanged.
        /// </summary>
        public Vector2 PredictShotPosition(
            Vector2 origin,
            Vector2 velocity,
            float seconds,
            float stepSeconds)
        {
            EnsureBody();
            if (seconds <= 0f || stepSeconds <= 0f) return origin;
            var gravity = Physics2D.gravity * ShotGravityScale;
            int wholeSteps = Mathf.FloorToInt(seconds / stepSeconds);
            for (int step = 0; step < wholeSteps; step++)
                AdvanceShotStep(ref origin, ref velocity, gravity, body.linearDamping, stepSeconds);
            float partialSeconds = seconds - (wholeSteps * stepSeconds);
            var next = origin;
            AdvanceShotStep(ref next, ref velocity, gravity, body.linearDamping, stepSeconds);
            return Vector2.Lerp(origin, next, partialSeconds / stepSeconds);
        }
        /// <summary>
        /// While gravity is suppressed, reports the stored scale instead of the zero on the body.
        /// </summary>
        public float ShotGravityScale => gravitySuppressed ? gravityBeforeSuppression : Body.gravityScale;
        /// <summary>
        /// Asking for the current state does nothing, so the saved scale is never overwritten with
        /// the zero.
        /// </summary>
        internal void SetGravitySuppressed(bool suppressed)
        {
            EnsureBody();
            if (suppressed == gravitySuppressed) return;
            if (suppressed)
            {
                gravityBeforeSuppression = body.gravityScale;
                body.gravityScale = 0f;
            }
            else body.gravityScale = gravityBeforeSuppression;
            gravitySuppressed = suppressed;
        }

        /// <summary>
        /// A flipper contact can latch only inside the approach memory. A wall impact is reported
        /// only for roots named "Table", during an active encounter, with at least one contact,
        /// speed of at least 3, and after the 0.10 s cooldown.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D collision)
        {
            ClampSpeed();
            RegisterBreakableContact(collision);
            if (collision.collider.GetComponentInParent<PinballFlipper>() != null)
                TryLatchCradle(Time.time <= cradleApproachDeadline);
            var manager = PinballGameManager.Instance;
            if (manager != null && manager.ball == this && manager.Combat != null)
                manager.Combat.NotifyBallCollision();
            PlayCollisionSound(collision, manager);
            if (manager != null && manager.EncounterActive && collision.contactCount > 0
                && collision.collider.transform.root.name == "Table"
                && Time.time >= nextWallImpactTime
                && collision.relativeVelocity.magnitude >= WallImpactMinimumSpeed)
            {
                nextWallImpactTime = Time.time + WallImpactCooldown;
                manager.ReportImpact(collision.GetContact(0).point,
                    collision.relativeVelocity.magnitude * WallImpactSpeedScale);
            }
        }

        /// <summary>
        /// Plays only for the manager's ball during an active encounter, at speed of at least 3 and
        /// after the shared cooldown. Flipper hits use the flipper sound; enemies, elites, bumpers
        /// and breakables get no ball sound here; anything else plays the wall sound.
        /// </summary>
        private void PlayCollisionSound(Collision2D collision, PinballGameManager manager)
        {
            float impactSpeed = collision.relativeVelocity.magnitude;
            Collider2D hitCollider = collision.collider;
            if (manager == null || manager.ball != this || !manager.EncounterActive
                || hitCollider == null
                || impactSpeed < CollisionSoundMinimumSpeed
                || Time.time < nextCollisionSoundTime) return;
            float volumeScale = Mathf.Clamp(
                impactSpeed / CollisionSoundFullVolumeSpeed,
                CollisionSoundMinimumVolume,
                1f);
            if (hitCollider.GetComponentInParent<PinballFlipper>() != null)
            {
                PlayFlipperHitSound(volumeScale);
                return;
            }
            if (hitCollider.GetComponentInParent<PinballEnemy>() != null
                || hitCollider.GetComponentInParent<PinballElite>() != null
                || hitCollider.GetComponentInParent<PinballBumper>() != null
                || hitCollider.GetComponentInParent<PinballBreakable>() != null) return;

            if (PinballAudio.Play(PinballSound.BallWallHit, volumeScale, 1f))
                nextCollisionSoundTime = Time.time + CollisionSoundCooldown;
        }

        /// <summary>
        /// Uses the shared collision cooldown; TryFlipperShot calls it at full volume.
        /// </summary>
        private void PlayFlipperHitSound(float volumeScale)
        {
            if (Time.time < nextCollisionSoundTime) return;
            if (PinballAudio.Play(PinballSound.BallFlipperHit, volumeScale, 1f))
                nextCollisionSoundTime = Time.time + CollisionSoundCooldown;
        }

        /// <summary>
        /// Repeats on every contact callback, so a ball resting on the flippers can latch while the
        /// approach memory lasts.
        /// </summary>
        private void OnCollisionStay2D(Collision2D collision)
        {
            ClampSpeed();
            RegisterBreakableContact(collision);
            if (collision.collider.GetComponentInParent<PinballFlipper>() != null)
                TryLatchCradle(Time.time <= cradleApproachDeadline);
        }

        /// <summary>
        /// Called from both the enter and the stay callbacks.
        /// </summary>
        private void RegisterBreakableContact(Collision2D collision)
        {
            var hitCollider = collision.collider;
            if (hitCollider == null) return;
            var breakable = hitCollider.GetComponentInParent<PinballBreakable>();
            if (breakable != null) breakable.TryRegisterBallHit(this);
        }

        /// <summary>
        /// Clears cradle and shot state and restores gravity and ignored pairs, so a disabled ball
        /// leaves no flipper collisions ignored.
        /// </summary>
        private void OnDisable()
        {
            IsCradled = false;
            activeShot = false;
            cradleApproachDeadline = float.NegativeInfinity;
            RestoreShotHandoff();
            SetGravitySuppressed(false);
            var manager = PinballGameManager.Instance;
            var focus = manager != null ? manager.GetComponent<PinballPaddleFocus>() : null;
            if (focus != null && manager.ball == this) focus.CancelFocus();
        }

        private void OnDestroy()
        {
            RestoreShotHandoff();
        }

        /// <summary>
        /// True when any enabled non-trigger collider of either flipper is within maxDistance of
        /// this ball's Collider2D; overlaps give negative distances and also pass.
        /// </summary>
        internal bool IsPinnedAgainstFlipper(float maxDistance)
        {
            var manager = PinballGameManager.Instance;
            var ballCollider = GetComponent<Collider2D>();
            bool Touches(PinballFlipper flipper)
            {
                if (flipper == null) return false;
                foreach (var collider in flipper.GetComponentsInChildren<Collider2D>())
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    if (ballCollider.Distance(collider).distance <= maxDistance) return true;
                }
                return false;
            }
            return manager != null && ballCollider != null &&
                   (Touches(manager.leftFlipper) || Touches(manager.rightFlipper));
        }

        /// <summary>
        /// The same test as IsPinnedAgainstFlipper, using HandoffSeparation as the distance.
        /// </summary>
        private bool IsNearPaddle()
        {
            var manager = PinballGameManager.Instance;
            if (manager == null) return false;
            var ballCollider = GetComponent<Collider2D>();
            bool Near(PinballFlipper flipper)
            {
                if (flipper == null || ballCollider == null) return false;
                foreach (var collider in flipper.GetComponentsInChildren<Collider2D>())
                {
                    if (!collider.enabled || collider.isTrigger) continue;
                    if (ballCollider.Distance(collider).distance <= HandoffSeparation)
                        return true;
                }
                return false;
            }
            return Near(manager.leftFlipper) || Near(manager.rightFlipper);
        }

        /// <summary>
        /// Earlier pairs are restored first, so WasIgnored records the real earlier flag rather
        /// than the handoff's own ignore.
        /// </summary>
        private void BeginShotHandoff()
        {
            RestoreShotHandoff();
            var manager = PinballGameManager.Instance;
            if (manager == null) return;
            handoffDeadline = Time.time + MaximumHandoffSeconds;
            Protect(manager.leftFlipper);
            Protect(manager.rightFlipper);
        }

        /// <summary>
        /// Records every enabled non-trigger pair of ball and flipper colliders with its earlier
        /// ignore flag, then ignores that pair.
        /// </summary>
        private void Protect(PinballFlipper flipper)
        {
            if (flipper == null) return;
            foreach (var ownCollider in GetComponentsInChildren<Collider2D>())
            foreach (var flipperCollider in flipper.GetComponentsInChildren<Collider2D>())
            {
                if (!ownCollider.enabled || !flipperCollider.enabled || ownCollider.isTrigger
                    || flipperCollider.isTrigger) continue;
                bool wasIgnored = Physics2D.GetIgnoreCollision(ownCollider, flipperCollider);
                handoffPairs.Add(new PaddleCollisionPair
                {
                    Ball = ownCollider, Paddle = flipperCollider, WasIgnored = wasIgnored,
                });
                Physics2D.IgnoreCollision(ownCollider, flipperCollider, true);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing. A pair stays ignored only while both
        /// colliders exist and are enabled, the body is simulated, the deadline has not passed and
        /// they stay within 0.035. Otherwise its earlier flag is restored, unless a collider was
        /// destroyed, and the pair is dropped.
        /// </summary>
        private void UpdateShotHandoff()
        {
            for (int pairIndex = handoffPairs.Count - 1; pairIndex >= 0; pairIndex--)
            {
                var pair = handoffPairs[pairIndex];
                bool destroyed = pair.Ball == null || pair.Paddle == null;
                if (!destroyed && body != null && body.simulated && pair.Ball.enabled
                    && pair.Paddle.enabled && Time.time < handoffDeadline
                    && pair.Ball.Distance(pair.Paddle).distance <= HandoffSeparation)
                    continue;
                if (!destroyed)
                    Physics2D.IgnoreCollision(pair.Ball, pair.Paddle, pair.WasIgnored);
                handoffPairs.RemoveAt(pairIndex);
            }
        }

        /// <summary>
        /// Unconditional restore used by reset, disable and destroy.
        /// </summary>
        private void RestoreShotHandoff()
        {
            foreach (var pair in handoffPairs)
                if (pair.Ball != null && pair.Paddle != null)
                    Physics2D.IgnoreCollision(pair.Ball, pair.Paddle, pair.WasIgnored);
            handoffPairs.Clear();
        }

        private void ClampSpeed()
        {
            body.linearVelocity = Vector2.ClampMagnitude(body.linearVelocity, MaximumSpeed);
        }

        /// <summary>
        /// Continuous detection and interpolation are set once, when the body is first found. The
        /// trail search includes inactive children.
        /// </summary>
        private void EnsureBody()
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
                body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
                body.interpolation = RigidbodyInterpolation2D.Interpolate;
            }
            if (trail == null) trail = GetComponentInChildren<TrailRenderer>(true);
        }

        /// <summary>
        /// Keeps the earlier ignore flag, so a restore does not re-enable a collision that was
        /// already ignored.
        /// </summary>
        private struct PaddleCollisionPair
        {
            public Collider2D Ball;
            public Collider2D Paddle;
            public bool WasIgnored;
        }
    }
}
