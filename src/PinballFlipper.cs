/*
 * Drives one pinball flipper from keyboard or mouse input and turns contact with the game's ball
 * into a fixed, aimed shot. Update polls input into inputHeld and plays the press and release
 * sounds. FixedUpdate turns that flag into hinge torque. The collision callbacks and TryShoot
 * replace the ball's velocity through PinballBall.TryFlipperShot. Shots are gated by the singleton
 * manager's encounter state, a per-ball rearm set and a short cooldown. ReleaseInput is the common
 * reset that runs whenever focus, pause, disable or the encounter state makes flipping impossible.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody2D), typeof(HingeJoint2D))]
    public sealed class PinballFlipper : MonoBehaviour
    {
        /// <summary>
        /// Degrees, mirrored between the sides. ConfigureLimits negates them into hinge limits, and
        /// ResetFlipper uses LeftMinimumAngle or RightMaximumAngle as the resting rotation.
        /// </summary>
        private const float LeftMinimumAngle = -20f;
        private const float LeftMaximumAngle = 15f;
        private const float RightMinimumAngle = -15f;
        private const float RightMaximumAngle = 20f;
        private const float HeldTorque = 2800f;
        private const float ShotSpeed = 21f;
        private const float MinimumShotVerticalSpeed = 17f;
        private const float MinimumShotAngle = 20f;
        private const float MaximumShotAngle = 35f;
        private const float PaddleReach = 1.9f;
        private const float ContactRearmDelay = 0.25f;
        private const float ShotRearmHeight = -2.5f;
        private const float ShotRearmDistance = 0.7f;
        private const float ShotImpactStrength = 1.2f;

        /// <summary>
        /// Picks the input keys and mouse button, the torque sign, the horizontal shot direction
        /// and the hinge limits, so both flippers share this one class.
        /// </summary>
        public bool isLeft;

        private Rigidbody2D body;
        private HingeJoint2D hinge;
        /// <summary>
        /// Ball bodies already shot by this flipper. A body is blocked from another shot until
        /// CanRearmShot lets FixedUpdate remove it.
        /// </summary>
        private readonly HashSet<Rigidbody2D> struckContacts = new HashSet<Rigidbody2D>();
        private bool inputHeld;
        /// <summary>
        /// Starts true, so a key already down when the flipper becomes usable is ignored until it
        /// has been seen released once.
        /// </summary>
        private bool waitForRelease = true;
        private bool applicationPaused;
        /// <summary>
        /// Time.time before which TryShoot refuses. It is zero after a reset, so the first shot is
        /// never delayed.
        /// </summary>
        private float nextShotTime;
        private bool applicationHasFocus = true;

        public bool IsPressed => inputHeld;

        private void Awake()
        {
            applicationHasFocus = Application.isFocused;
            EnsureComponents();
            ResetFlipper();
        }

        private void OnEnable()
        {
            applicationHasFocus = Application.isFocused;
            ReleaseInput();
        }

        private void Update()
        {
            PinballGameManager manager = PinballGameManager.Instance;
            if (!CanFlip(manager))
            {
                ReleaseInput();
                return;
            }

            // Input is polled here in Update but applied as torque in FixedUpdate, and inputHeld
            // carries the value between them.
            bool held = ReadHeldInput();
            if (waitForRelease)
            {
                if (!held)
                    waitForRelease = false;
                return;
            }

            // Sounds fire only on a change of state, so holding a key plays the raise sound once.
            if (held && !inputHeld)
                manager.PlayFlipperSound();
            else if (!held && inputHeld)
                PinballAudio.Play(PinballSound.FlipperLower, 1f, 1f);

            inputHeld = held;
        }

        private void FixedUpdate()
        {
            // Rearm runs before the CanFlip check, so balls still leave the set while flipping is
            // blocked.
            struckContacts.RemoveWhere(CanRearmShot);

            PinballGameManager manager = PinballGameManager.Instance;
            // When the manager is null, CanFlip is false and ReleaseInput clears inputHeld, so the
            // return below is reached before manager is used.
            if (!CanFlip(manager))
                ReleaseInput();

            if (!inputHeld)
                return;

            float combatSpeed = manager.Combat != null ? manager.Combat.SpeedMultiplier : 1f;
            // Positive torque turns the left flipper counterclockwise and negative turns the right
            // one clockwise. It is reapplied every physics step while held, and the hinge limits
            // stop the swing.
            body.AddTorque((isLeft ? HeldTorque : -HeldTorque) * combatSpeed, ForceMode2D.Force);
        }

        private bool CanFlip(PinballGameManager manager)
        {
            return applicationHasFocus
                && !applicationPaused
                && manager != null
                && manager.isActiveAndEnabled
                && manager.EncounterActive;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            TryContactShot(collision);
        }

        /// <summary>
        /// Stay is handled as well as Enter, so a ball already resting on the flipper is shot when
        /// the key is pressed.
        /// </summary>
        private void OnCollisionStay2D(Collision2D collision)
        {
            TryContactShot(collision);
        }

        private bool CanRearmShot(Rigidbody2D ballBody)
        {
            if (ballBody == null || !ballBody.simulated)
                return true;

            // The ball must be in a different shot region before another hit can score.
            if (ballBody.position.y > ShotRearmHeight)
                return true;

            // Below the rearm height, the ball is only rearmed once it is rising and more than 0.7
            // units from the nearest point of the flipper collider.
            Collider2D flipperCollider = GetComponent<Collider2D>();
            return ballBody.linearVelocity.y > 0f
                && flipperCollider != null
                && Vector2.Distance(
                       ballBody.position,
                       flipperCollider.ClosestPoint(ballBody.position)) > ShotRearmDistance;
        }

        private void TryContactShot(Collision2D collision)
        {
            PinballGameManager manager = PinballGameManager.Instance;
            Rigidbody2D ballBody = collision.rigidbody;
            if (!CanFlip(manager) || ballBody == null || collision.contactCount == 0)
                return;

            PinballBall ball = ballBody.GetComponent<PinballBall>();
            if (ball == null || manager.ball != ball || !ball.IsSimulated)
                return;

            if (!IsBallInShotRange(ball))
                return;

            PinballPaddleFocus paddleFocus = manager.GetComponent<PinballPaddleFocus>();
            // Focus is offered on every qualifying contact, even while the flipper is not held, so
            // it can start before the shot.
            if (paddleFocus != null)
                paddleFocus.TryBeginFocus(this, ball, hasUpperContact: true);
            if (inputHeld)
                TryShoot(ball);
        }

        public Vector2 GetShotVelocity(Vector2 ballPosition)
        {
            // The hinge is cached here because this public method can run before Awake.
            EnsureComponents();

            Vector2 anchor = transform.TransformPoint(hinge.anchor);
            // Example: a ball 0.95 units sideways from the hinge anchor gives a reach of 0.5 and
            // an angle of 27.5 degrees. A ball 1.9 or more units away gets the full 35 degrees.
            float reach = Mathf.Clamp01(Mathf.Abs(ballPosition.x - anchor.x) / PaddleReach);
            float angleDegrees = Mathf.Lerp(MinimumShotAngle, MaximumShotAngle, reach);
            float angle = angleDegrees * Mathf.Deg2Rad;

            PinballGameManager manager = PinballGameManager.Instance;
            float combatSpeed = manager != null && manager.Combat != null
                ? manager.Combat.SpeedMultiplier
                : 1f;
            float speed = ShotSpeed * combatSpeed;
            // The angle is measured from straight up. At 27.5 degrees with a multiplier of 1 the
            // velocity is about (±9.70, 18.63), with x pointing toward the middle for each side.
            Vector2 velocity = new Vector2(
                (isLeft ? 1f : -1f) * Mathf.Sin(angle),
                Mathf.Cos(angle))
                * speed;
            velocity.y = Mathf.Max(MinimumShotVerticalSpeed * combatSpeed, velocity.y);
            return Vector2.ClampMagnitude(velocity, PinballBall.MaximumSpeed);
        }

        public bool IsBallInShotRange(PinballBall ball)
        {
            return PinballPaddleFocus.IsBallInShotRange(this, ball);
        }

        public bool TryShoot(PinballBall ball)
        {
            PinballGameManager manager = PinballGameManager.Instance;
            if (!CanFlip(manager)
                || ball == null
                || manager.ball != ball
                || !ball.IsSimulated
                || struckContacts.Contains(ball.Body)
                || Time.time < nextShotTime
                || !IsBallInShotRange(ball))
            {
                return false;
            }

            // When both flippers are held and in range, the left flipper takes the shot.
            PinballFlipper other = manager.leftFlipper;
            // Only the right flipper yields, and only while it is held itself, so a shot the right
            // flipper takes without holding is not blocked.
            if (!isLeft
                && inputHeld
                && other != null
                && other.IsPressed
                && other.IsBallInShotRange(ball))
            {
                return false;
            }

            Vector2 contactPoint = ball.Body.position;
            // The velocity is computed from the ball position before the shot, and that same
            // position is later reported as the impact point.
            if (!ball.TryFlipperShot(GetShotVelocity(contactPoint)))
                return false;

            // The set entry and the 0.25 second cooldown are recorded only after the ball accepts
            // the shot, so a refused shot leaves the flipper ready.
            struckContacts.Add(ball.Body);
            nextShotTime = Time.time + ContactRearmDelay;

            PinballPaddleFocus paddleFocus = manager.GetComponent<PinballPaddleFocus>();
            if (paddleFocus != null)
                paddleFocus.ConfirmShot(this, ball);

            float combatSpeed = manager.Combat != null ? manager.Combat.SpeedMultiplier : 1f;
            manager.ReportImpact(contactPoint, ShotImpactStrength * combatSpeed);
            return true;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            applicationHasFocus = hasFocus;
            if (!hasFocus)
                ReleaseInput();
        }

        private void OnApplicationPause(bool paused)
        {
            applicationPaused = paused;
            if (paused)
                ReleaseInput();
        }

        private void OnDisable()
        {
            ReleaseInput();
        }

        public void ReleaseInput()
        {
            inputHeld = false;
            // Requires the key to be released before the next press counts, so a key held through
            // a pause, focus loss or encounter change does not flip on return.
            waitForRelease = true;
        }

        public void ResetFlipper()
        {
            EnsureComponents();
            ConfigureLimits();
            ReleaseInput();
            struckContacts.Clear();
            nextShotTime = 0f;

            // World position of the hinge's fixed point. Without a connected body the connected
            // anchor is already in world space.
            Vector2 connectedAnchor = hinge.connectedBody != null
                ? (Vector2)hinge.connectedBody.transform.TransformPoint(hinge.connectedAnchor)
                : hinge.connectedAnchor;
            // The local hinge anchor is scaled by the world scale so it can be rotated and
            // subtracted in world units.
            Vector2 localAnchor = Vector2.Scale(hinge.anchor, transform.lossyScale);
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;

            float restingBodyAngle = isLeft ? LeftMinimumAngle : RightMaximumAngle;
            // Adds the current joint angle and the resting offset to the body rotation, which puts
            // the flipper at its rest pose of -20 degrees left or 20 degrees right.
            float angle = body.rotation + hinge.jointAngle + restingBodyAngle;
            body.rotation = angle;
            Vector2 rotatedAnchor = (Vector2)(Quaternion.Euler(0f, 0f, angle) * localAnchor);
            // Moves the body so that the rotated anchor lands exactly on the connected anchor, so
            // the joint starts with no separation to correct.
            body.position = connectedAnchor - rotatedAnchor;
            body.WakeUp();
        }

        private bool ReadHeldInput()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (isLeft)
            {
                return (keyboard != null
                       && (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed))
                       || (mouse != null && mouse.leftButton.isPressed);
            }

            return (keyboard != null
                   && (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed))
                   || (mouse != null && mouse.rightButton.isPressed);
        }

        private void ConfigureLimits()
        {
            // Use the hinge only as a joint; the held torque drives the flipper.
            hinge.useMotor = false;
            JointAngleLimits2D limits = hinge.limits;
            // Negated and swapped. The left flipper gets a min of -15 and a max of 20, and the
            // right one gets -20 and 15.
            limits.min = -(isLeft ? LeftMaximumAngle : RightMaximumAngle);
            limits.max = -(isLeft ? LeftMinimumAngle : RightMinimumAngle);
            hinge.limits = limits;
            hinge.useLimits = true;
        }

        private void EnsureComponents()
        {
            if (body == null)
                body = GetComponent<Rigidbody2D>();
            if (hinge == null)
                hinge = GetComponent<HingeJoint2D>();
        }
    }
}
