/*
 * Drives one enemy bot on a 2D physics body and draws its art, from spawn until it is defeated or
 * retired. Initialize has to run first: it builds the body, collider, cast filter and visuals, and
 * sets the flag that every callback checks. FixedUpdate chooses between advancing and attacking.
 * GetDesiredVelocity blends lane targeting with separation from other bots (GetSeparation),
 * obstacle detours (AvoidObstacles) and boundary pushes. Collision callbacks send every contact
 * through ResolveContact, which changes health, score and ball velocity. Update reads the timers
 * that physics and contact code set (flash, squash, attack timer) and turns them into scale and
 * colour changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Pinball enemy bot that advances on a physics body toward the defense line.
    ///
    /// While advancing it steers toward its attack lane, keeps apart from other bots and
    /// detours around obstacles found by a circle cast. A progress timer flips the preferred
    /// detour side when the bot has not moved far enough for a while. Once on the attack
    /// line it winds up and periodically damages the defense.
    ///
    /// Ball contacts above a minimum speed, pinned contacts and Dash Strike criticals deal
    /// damage, knock the bot back and give the ball a minimum outward speed. The visual
    /// root only receives a squash scale on impact.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PinballEnemy : MonoBehaviour
    {
        /// <summary>
        /// Body tuning. Speeds here are multiplied at runtime by the encounter's
        /// EnemySpeedMultiplier, so 1.8 is the cap only when that multiplier is 1.
        /// </summary>
        private const float BodyMass = 12f;
        private const float BodyRadius = 0.27f;
        private const float LinearDamping = 2.5f;
        private const float SteeringAcceleration = 3.8f;
        private const float MaximumEnemySpeed = 1.8f;
        private const float ObstacleContactSpeed = 0.55f;
        private const float ObstacleContactDamping = 0.3f;
        private const float MinimumBallHitSpeed = 1.9f;
        private const float ContactCooldown = 0.28f;
        private const float HitStaggerDuration = 0.22f;
        private const float KnockbackSpeed = 0.75f;
        private const float BallReboundSpeed = 2f;
        private const float MaximumBallExitSpeed = 32f;
        private const float ImpactFlashDuration = 0.12f;
        private const float HitSquashDuration = 0.2f;
        private const float HitSquashAmount = 0.28f;
        private const float RegularImpactStrength = 1f;
        private const float CriticalImpactStrength = 1.65f;
        private const float DefeatImpactStrength = 2.1f;
        private const int HitScore = 25;
        private const int DefeatScore = 125;
        private const int ArmoredVisualHealth = 60;
        private const int DefenseDamage = 4;
        private const float PinnedContactDistance = 0.06f;

        /// <summary>
        /// Attack geometry in world units. A bot counts as attacking once its y is at or below
        /// AttackLine + AttackPositionTolerance, which is -2.92. DefenseTargetY sits below that
        /// line so the approach direction still points down as the bot crosses it.
        /// </summary>
        private const float AttackLine = -3.05f;
        private const float AttackPositionTolerance = 0.13f;
        private const float DefenseTargetY = -3.8f;
        private const float AttackWindup = 0.75f;
        private const float AttackInterval = 2.5f;
        private const float AttackLaneSpacing = 0.36f;
        private const int AttackLaneCount = 5;
        private const float LaneBlendStartY = -1.9f;

        /// <summary>
        /// Steering weights. The separation vector is capped at SeparationStrength and then scaled
        /// by it again while advancing, so its largest contribution is 0.49.
        /// </summary>
        private const float SeparationRadius = 0.72f;
        private const float SeparationStrength = 0.7f;
        private const float AttackSeparationStrength = 0.22f;
        private const float CastDistance = 0.65f;
        private const int CastCapacity = 12;
        private const float MinimumVectorSquared = 0.0001f;
        private const float ObstacleForwardWeight = 0.16f;
        private const float ObstacleNormalWeight = 0.28f;
        private const float StuckCheckInterval = 1.4f;
        private const float MinimumProgress = 0.1f;
        private const float BoundaryX = 2.85f;
        private const float BoundaryTop = 7.65f;
        private const float BoundaryBottom = -3.4f;
        private const float BoundarySteeringStrength = 1.5f;

        private const float VisualPulseSpeed = 7f;
        private const float VisualPulseAmount = 0.035f;
        private const float HullDiameter = 0.54f;
        private const float GlowDiameter = 0.69f;
        private const float AttackRingDiameter = 0.67f;
        private const float AttackRingExpansion = 0.24f;
        private const float HealthBarWidth = 1.05f;
        private const float HealthBarHeight = 0.075f;
        private const float HealthBarY = 0.92f;
        private const float EnemySpriteWidth = 1.65f;
        private const float GroundShadowYOffset = -1.30f;
        private const float GroundShadowCameraOffset = -0.18f;
        private const float GroundShadowWidth = 1f;
        private const float GroundShadowHeight = 0.5f;
        private const int GroundShadowSortingOffset = -1;
        private static readonly Color GroundShadowColor = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color HullColor = new Color(0.55f, 0.23f, 0.88f, 1f);
        private static readonly Color ArmoredColor = new Color(0.72f, 0.30f, 0.95f, 1f);
        private static readonly Color Dark = new Color(0.075f, 0.045f, 0.16f, 1f);
        private static readonly Color Cyan = new Color(0.22f, 0.94f, 1f, 1f);
        private static readonly Color EnemyHealthColor = new Color(0.92f, 0.12f, 0.16f, 1f);
        private static readonly Color Amber = new Color(1f, 0.68f, 0.18f, 1f);
        private static readonly Color GlowColor = new Color(0.55f, 0.23f, 0.88f, 0.22f);

        private PinballEncounter encounter;
        private Rigidbody2D body;
        private CircleCollider2D bodyCollider;
        /// <summary>
        /// Cast buffer reused on every AvoidObstacles call. Hits beyond its 12 slots are not
        /// returned.
        /// </summary>
        private readonly RaycastHit2D[] castHits = new RaycastHit2D[CastCapacity];
        private ContactFilter2D castFilter;

        private Transform artRoot;
        private PinballSpawnAnimation spawnAnimation;
        private SpriteRenderer hull;
        private SpriteRenderer hitFlashOverlay;
        private SpriteRenderer glow;
        private SpriteRenderer attackRing;
        private SpriteRenderer healthFill;
        private Color restingHullColor;
        private bool usesImportedArt;
        /// <summary>
        /// Defaults to the circle diameter so the pulse in Update keeps the procedural hull at its
        /// size. When imported art is used it is replaced by a sprite-fitted scale.
        /// </summary>
        private float hullScale = HullDiameter;

        private int health;
        private int maximumHealth;
        private float moveSpeed;
        private float attackLane;
        private float hitCooldownRemaining;
        private float staggerRemaining;
        private float flashRemaining;
        private float squashRemaining;
        private float attackTimer;
        private float visualClock;
        private float stuckTimer;
        private Vector2 progressCheckpoint;
        /// <summary>
        /// Always -1 or +1. It picks the detour side when an obstacle is head-on and the push
        /// direction when two bots overlap exactly, and it flips when progress stalls.
        /// </summary>
        private int preferredDetourSign;
        private bool attacking;
        private bool windupSoundPlayed;
        private bool retired;
        private bool initialized;

        public Vector2 Position
        {
            // Falls back to the transform before Initialize has added the body.
            get { return body == null ? (Vector2)transform.position : body.position; }
        }

        public int RemainingHealth
        {
            get { return health; }
        }

        public bool IsAttacking
        {
            // A retired bot never reports attacking, even if the flag was left set on its last
            // tick.
            get { return attacking && !retired; }
        }

        internal void Initialize(
            PinballEncounter owner,
            int startingHealth,
            float startingSpeed,
            int ordinal)
        {
            encounter = owner;
            maximumHealth = Mathf.Max(1, startingHealth);
            health = maximumHealth;
            moveSpeed = startingSpeed;
            // Spreads bots over five lanes 0.36 apart and centred on x = 0. For example, ordinal 0
            // gives -0.72, ordinal 2 gives 0 and ordinal 7 wraps to the same lane as 2.
            attackLane = ((ordinal % AttackLaneCount) - 2) * AttackLaneSpacing;
            preferredDetourSign = ordinal % 2 == 0 ? -1 : 1;
            // Starts at the point where the wind-up begins. The first attack therefore lands 0.75
            // s of scaled attack time after the bot reaches the line, and the wind-up sound plays
            // on the first attacking tick.
            attackTimer = AttackInterval - AttackWindup;

            body = gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.mass = BodyMass;
            body.gravityScale = 0f;
            body.linearDamping = LinearDamping;
            body.constraints = RigidbodyConstraints2D.FreezeRotation;
            body.interpolation = RigidbodyInterpolation2D.Interpolate;
            // Zero gravity and frozen rotation keep the body moving only on the plane under
            // steering. Continuous detection suits fast ball contacts.
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;

            bodyCollider = gameObject.AddComponent<CircleCollider2D>();
            bodyCollider.radius = BodyRadius;
            bodyCollider.sharedMaterial = owner.EnemyMaterial;
            // Uses the physics collision matrix for this object's layer, so the obstacle cast sees
            // the same layers the body would collide with. Triggers are excluded.
            castFilter.SetLayerMask(Physics2D.GetLayerCollisionMask(gameObject.layer));
            castFilter.useTriggers = false;
            progressCheckpoint = Position;

            CreateVisuals();
            initialized = true;
            // Sets the initial simulation state only after initialized is true and the visuals
            // exist.
            SetSimulationActive(owner.GameplayActive);
        }

        internal void SetSimulationActive(bool active)
        {
            // The target state is active && !retired. A retired bot can therefore never be
            // reactivated, and repeated calls with an unchanged state do nothing.
            if (body == null || body.simulated == (active && !retired))
            {
                return;
            }

            // Velocities are zeroed on every toggle, so a resumed body does not carry motion from
            // before the pause.
            body.linearVelocity = Vector2.zero;
            body.angularVelocity = 0f;
            body.simulated = active && !retired;
            if (body.simulated)
            {
                body.WakeUp();
            }
        }

        internal void Retire()
        {
            // The flag is set first so that SetSimulationActive computes a target of false. The
            // collider is also disabled before the object is deactivated.
            retired = true;
            SetSimulationActive(false);
            if (bodyCollider != null)
            {
                bodyCollider.enabled = false;
            }
            gameObject.SetActive(false);
        }

        private void FixedUpdate()
        {
            if (!initialized || retired || encounter == null)
            {
                return;
            }

            // Pausing and resuming follow the encounter's GameplayActive flag on every physics
            // step.
            SetSimulationActive(encounter.GameplayActive);
            if (!encounter.GameplayActive)
            {
                return;
            }

            float delta = Time.fixedDeltaTime;
            float speedMultiplier = encounter.EnemySpeedMultiplier;
            float maximumCurrentSpeed = MaximumEnemySpeed * speedMultiplier;

            hitCooldownRemaining = Mathf.Max(0f, hitCooldownRemaining - delta);
            staggerRemaining = Mathf.Max(0f, staggerRemaining - delta);
            // The clamp runs before the stagger check, so even a staggered bot never exceeds the
            // current speed cap.
            body.linearVelocity = Vector2.ClampMagnitude(
                body.linearVelocity,
                maximumCurrentSpeed);

            // While staggered no steering is applied. The knockback velocity set in ResolveContact
            // only decays through linear damping.
            if (staggerRemaining > 0f)
            {
                return;
            }

            attacking = Position.y <= AttackLine + AttackPositionTolerance;
            if (attacking)
            {
                // Attack time is scaled by ProjectileSpeedMultiplier, not by the movement
                // multiplier. Example: with a multiplier of 2, a full 2.5 cycle takes 1.25 s.
                attackTimer += delta * encounter.ProjectileSpeedMultiplier;
                if (!windupSoundPlayed && attackTimer >= AttackInterval - AttackWindup)
                {
                    windupSoundPlayed = true;
                    PinballAudio.Play(PinballSound.EnemyAttackWindup);
                }
                if (attackTimer >= AttackInterval)
                {
                    attackTimer = 0f;
                    windupSoundPlayed = false;
                    PinballAudio.Play(PinballSound.EnemyReachGate);
                    encounter.Manager.DamageDefense(DefenseDamage);
                }
                // DamageDefense can end gameplay. If it does, the body is halted and no steering
                // is applied this tick.
                if (!encounter.GameplayActive)
                {
                    SetSimulationActive(false);
                    return;
                }
            }
            else
            {
                // Leaving the attack zone resets the timer to the wind-up threshold, so
                // re-entering always begins with a fresh wind-up.
                attackTimer = AttackInterval - AttackWindup;
                windupSoundPlayed = false;
            }

            // MoveTowards limits the velocity change per step to SteeringAcceleration times the
            // multiplier times delta. At a 0.02 s step and multiplier 1 that is 0.076 per step, so
            // the bot reaches 1.8 from rest in about 24 steps, roughly 0.47 s.
            Vector2 desiredVelocity = GetDesiredVelocity() * speedMultiplier;
            body.linearVelocity = Vector2.ClampMagnitude(
                Vector2.MoveTowards(
                    body.linearVelocity,
                    desiredVelocity,
                    SteeringAcceleration * speedMultiplier * delta),
                maximumCurrentSpeed);
        }

        private Vector2 GetDesiredVelocity()
        {
            Vector2 current = Position;
            // Lane weight runs from 0 at y = -1.9 to 1 at the attack line, clamped outside that
            // range. At y = -2.475 the weight is 0.5, so the target x is half the lane offset.
            // Bots descend near the centre and fan out to their lanes near the bottom.
            float laneWeight = Mathf.InverseLerp(LaneBlendStartY, AttackLine, current.y);
            Vector2 prepareTarget = new Vector2(attackLane * laneWeight, DefenseTargetY);
            Vector2 desired = (prepareTarget - current).normalized;

            if (attacking)
            {
                Vector2 attackTarget = new Vector2(attackLane, AttackLine);
                // Acts as a proportional pull onto the lane point with gain 2. Example: 0.1 units
                // away gives a desired speed of 0.2, capped at moveSpeed. Separation is weaker
                // here, so bots hold their lanes.
                desired = Vector2.ClampMagnitude(
                    (attackTarget - current) * 2f,
                    moveSpeed);
                desired += GetSeparation() * AttackSeparationStrength;
            }
            else
            {
                // The stuck timer only advances while the bot is advancing and not staggered.
                // Every 1.4 s, if the bot moved less than 0.1 since the last checkpoint, the
                // detour side flips so the next obstacle detour goes the other way.
                stuckTimer += Time.fixedDeltaTime;
                if (stuckTimer >= StuckCheckInterval)
                {
                    if ((current - progressCheckpoint).sqrMagnitude <
                        MinimumProgress * MinimumProgress)
                    {
                        preferredDetourSign = -preferredDetourSign;
                    }
                    progressCheckpoint = current;
                    stuckTimer = 0f;
                }

                // The avoidance direction is unit length before scaling by moveSpeed. Adding
                // separation can push the sum past moveSpeed, so it is clamped again.
                desired = Vector2.ClampMagnitude(
                    AvoidObstacles(desired) * moveSpeed +
                    GetSeparation() * SeparationStrength,
                    moveSpeed);
            }

            // Outside the play area, a fixed push of 1.5 on the offending axis is added. The final
            // clamp keeps the total at or below moveSpeed, and FixedUpdate then applies the speed
            // multiplier.
            if (current.x > BoundaryX)
            {
                desired.x -= BoundarySteeringStrength;
            }
            else if (current.x < -BoundaryX)
            {
                desired.x += BoundarySteeringStrength;
            }

            if (current.y > BoundaryTop)
            {
                desired.y -= BoundarySteeringStrength;
            }
            else if (current.y < BoundaryBottom)
            {
                desired.y += BoundarySteeringStrength;
            }

            return Vector2.ClampMagnitude(desired, moveSpeed);
        }

        private Vector2 GetSeparation()
        {
            Vector2 separation = Vector2.zero;
            // Scans every non-retired bot in the encounter, which makes the cost grow with the
            // square of the bot count.
            IReadOnlyList<PinballEnemy> enemies = encounter.Enemies;
            for (int enemyIndex = 0; enemyIndex < enemies.Count; enemyIndex += 1)
            {
                PinballEnemy other = enemies[enemyIndex];
                if (other == null || other == this || other.retired)
                {
                    continue;
                }

                Vector2 away = Position - other.Position;
                float distance = away.magnitude;
                if (distance >= SeparationRadius)
                {
                    continue;
                }

                if (away.sqrMagnitude < MinimumVectorSquared)
                {
                    // Exactly overlapping bots get no usable direction. The detour sign picks a
                    // sideways push, at full weight because the distance is near zero.
                    away = new Vector2(preferredDetourSign, 0f);
                }
                // Weight falls linearly from 1 when touching to 0 at the radius. Example: a
                // neighbour 0.36 away contributes a unit vector times 0.5.
                separation += away.normalized * (1f - distance / SeparationRadius);
            }

            return Vector2.ClampMagnitude(separation, SeparationStrength);
        }

        private Vector2 AvoidObstacles(Vector2 direction)
        {
            // Sweeps the body's own circle shape 0.65 along the intended direction and writes hits
            // into the shared buffer.
            int castCount = bodyCollider.Cast(
                direction,
                castFilter,
                castHits,
                CastDistance);
            float nearestDistance = float.PositiveInfinity;
            Vector2 nearestNormal = Vector2.zero;

            for (int index = 0; index < castCount; index += 1)
            {
                Collider2D candidate = castHits[index].collider;
                if (candidate == null ||
                    candidate.isTrigger ||
                    candidate.attachedRigidbody == body)
                {
                    continue;
                }

                // Enemies steer by lane rather than treating the ball or other
                // bots as obstacles.
                Rigidbody2D otherBody = candidate.attachedRigidbody;
                if (otherBody != null &&
                    (otherBody.GetComponent<PinballBall>() != null ||
                     otherBody.GetComponent<PinballEnemy>() != null))
                {
                    continue;
                }

                // Keeps only the closest qualifying hit and its surface normal.
                if (castHits[index].distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = castHits[index].distance;
                nearestNormal = castHits[index].normal;
            }

            if (float.IsPositiveInfinity(nearestDistance))
            {
                return direction;
            }

            // Rotates the obstacle normal 90 degrees clockwise to get a direction along the
            // obstacle surface.
            Vector2 tangent = new Vector2(nearestNormal.y, -nearestNormal.x);
            float alongTangent = Vector2.Dot(tangent, direction);
            // If the tangent is almost perpendicular to the intended direction (the dot product is
            // below 0.13 in size), the obstacle is head-on and the preferred side decides.
            // Otherwise the tangent side that keeps the most forward motion is chosen.
            if (Mathf.Abs(alongTangent) < AttackPositionTolerance)
            {
                tangent *= preferredDetourSign;
            }
            else if (alongTangent < 0f)
            {
                tangent = -tangent;
            }
            // Mostly slides along the surface, with a little forward bias and a small push away
            // from it. Example: direction (0,-1), normal (0,1) and sign -1 give tangent (-1,0),
            // and the sum (-1,0.12) normalises to about (-0.99,0.12).
            return
                (direction * ObstacleForwardWeight +
                 tangent +
                 nearestNormal * ObstacleNormalWeight).normalized;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            // Only first contact may deal speed-based ball damage. Continued contact still goes
            // through the pinned and critical paths.
            ResolveContact(collision, true);
        }

        private void OnCollisionStay2D(Collision2D collision)
        {
            ResolveContact(collision, false);
        }

        private void ResolveContact(Collision2D collision, bool allowBallDamage)
        {
            if (!initialized ||
                retired ||
                encounter == null ||
                !encounter.GameplayActive)
            {
                return;
            }

            PinballBall ball = collision.rigidbody == null
                ? null
                : collision.rigidbody.GetComponent<PinballBall>();
            if (ball == null)
            {
                // For any non-ball contact, both enter and stay, the bot is slowed to 30% and
                // capped at 0.55 times the multiplier so it does not grind hard into walls or
                // other bots.
                body.linearVelocity = Vector2.ClampMagnitude(
                    body.linearVelocity * ObstacleContactDamping,
                    ObstacleContactSpeed * encounter.EnemySpeedMultiplier);
                return;
            }

            body.linearVelocity = Vector2.ClampMagnitude(
                body.linearVelocity,
                MaximumEnemySpeed * encounter.EnemySpeedMultiplier);

            // Only the manager's current, simulated ball can deal damage. Other ball bodies only
            // trigger the speed clamp above.
            if (ball != encounter.Manager.ball || !ball.IsSimulated)
            {
                return;
            }

            PinballCombat combat = encounter.Manager.Combat;
            // The critical is consumed before the cooldown check and bypasses the cooldown, so a
            // Dash Strike always lands.
            bool isCritical = combat != null &&
                combat.TryConsumeDashCritical(GetInstanceID());
            if (!isCritical && hitCooldownRemaining > 0f)
            {
                return;
            }

            // A ball held against a flipper damages the bot even on stay contacts or at low
            // relative speed. Otherwise the hit needs an enter contact with relative speed of at
            // least 1.9 (squared values are compared, 3.61).
            bool pinnedAgainstFlipper =
                !isCritical && ball.IsPinnedAgainstFlipper(PinnedContactDistance);
            if (!isCritical &&
                !pinnedAgainstFlipper &&
                (!allowBallDamage ||
                 collision.relativeVelocity.sqrMagnitude <
                 MinimumBallHitSpeed * MinimumBallHitSpeed))
            {
                return;
            }

            int damage = isCritical
                ? PinballCombat.CriticalHitDamage
                : PinballCombat.NormalHitDamage;
            // These timers start the cooldown against repeat hits, the steering pause in
            // FixedUpdate, and the flash and squash read by Update.
            hitCooldownRemaining = ContactCooldown;
            staggerRemaining = HitStaggerDuration;
            flashRemaining = ImpactFlashDuration;
            squashRemaining = HitSquashDuration;

            // Deliberate gameplay exception to COR: bounded knockback on the
            // contact normal, then a minimum outward speed for the ball.
            Vector2 outward = ball.Body.worldCenterOfMass - body.worldCenterOfMass;
            if (outward.sqrMagnitude < MinimumVectorSquared)
            {
                outward = Vector2.up;
            }
            outward.Normalize();
            // Replaces, rather than adds to, the bot's velocity, so every hit gives the same
            // knockback.
            body.linearVelocity = -outward * KnockbackSpeed;

            Vector2 velocity = ball.Body.linearVelocity;
            float outwardSpeed = Vector2.Dot(velocity, outward);
            // Raises only the outward component to 2 and keeps the tangential part. Example: a
            // ball moving into the bot at outward speed -3 gets 5 added along outward, leaving 2.
            // The total is then capped at 32.
            if (outwardSpeed < BallReboundSpeed)
            {
                velocity += outward * (BallReboundSpeed - outwardSpeed);
            }
            ball.Body.linearVelocity = Vector2.ClampMagnitude(
                velocity,
                MaximumBallExitSpeed);

            // Health never goes below zero, so any hit that reaches zero counts as the defeat.
            health = Mathf.Max(0, health - damage);
            bool destroyed = health == 0;
            encounter.Manager.RegisterEnemyHit(
                destroyed ? DefeatScore : HitScore,
                destroyed);
            encounter.Manager.ReportImpact(
                Position,
                destroyed
                    ? DefeatImpactStrength
                    : isCritical
                        ? CriticalImpactStrength
                        : RegularImpactStrength);
            encounter.ShowDamage(Position, damage, isCritical, false);
            RefreshHealth();

            // A survivor plays the hit sound and stays active. A defeated bot notifies the
            // encounter, is retired and is then destroyed.
            if (!destroyed)
            {
                PinballAudio.Play(PinballSound.EnemyHit);
                return;
            }

            encounter.EnemyDefeated(this);
            Retire();
            Destroy(gameObject);
        }

        private void Update()
        {
            // Visuals freeze entirely while gameplay is inactive, including the flash and squash
            // countdowns.
            if (!initialized || retired || encounter == null ||
                !encounter.GameplayActive)
            {
                return;
            }

            // Only the idle pulse clock speeds up with the enemy speed multiplier. Flash and
            // squash decay in real frame time.
            visualClock += Time.deltaTime * encounter.EnemySpeedMultiplier;
            flashRemaining = Mathf.Max(0f, flashRemaining - Time.deltaTime);
            squashRemaining = Mathf.Max(0f, squashRemaining - Time.deltaTime);
            // Half a sine over the squash duration, so the scale starts and ends at 1. Example:
            // halfway through, at 0.1 s remaining, it peaks at (1.28, 0.72).
            float squashWave = Mathf.Sin(
                (squashRemaining / HitSquashDuration) * Mathf.PI) * HitSquashAmount;
            Vector3 impactScale = new Vector3(
                1f + squashWave,
                1f - squashWave,
                1f);
            // When a spawn animation exists, the squash is passed to it as an extra scale so the
            // two scales do not overwrite each other.
            if (spawnAnimation != null)
            {
                spawnAnimation.SetAdditionalScale(impactScale);
            }
            else
            {
                artRoot.localScale = impactScale;
            }

            // Warning goes from 0 when the wind-up begins (timer 1.75) to 1 when the attack fires
            // (2.5). Because the timer is reset to 1.75 outside the zone, it reads 0 whenever the
            // bot is not attacking.
            float warning = attacking
                ? Mathf.InverseLerp(AttackInterval - AttackWindup, AttackInterval, attackTimer)
                : 0f;
            // Imported art stays untinted, and its flash comes from the overlay. The procedural
            // hull flashes white and otherwise shifts toward amber as the wind-up builds.
            hull.color = flashRemaining > 0f
                ? Color.white
                : usesImportedArt
                    ? Color.white
                    : Color.Lerp(restingHullColor, Amber, warning);
            if (hitFlashOverlay != null)
            {
                hitFlashOverlay.enabled = flashRemaining > 0f;
            }
            // A ±3.5% breathing pulse around the hull's base scale.
            hull.transform.localScale =
                Vector3.one *
                hullScale *
                (1f + Mathf.Sin(visualClock * VisualPulseSpeed) *
                      VisualPulseAmount);
            glow.color = flashRemaining > 0f
                ? new Color(1f, 1f, 1f, 0.6f)
                : GlowColor;
            Color ringColor = Amber;
            // The ring fades in to 85% alpha and grows from 0.67 to 0.91 during the wind-up.
            ringColor.a = warning * 0.85f;
            attackRing.color = ringColor;
            attackRing.transform.localScale =
                Vector3.one * (AttackRingDiameter + warning * AttackRingExpansion);
        }

        private void CreateVisuals()
        {
            GameObject artObject = new GameObject("Bot Art");
            artObject.transform.SetParent(transform, false);
            artRoot = artObject.transform;
            // Bots with a maximum health of 60 or more use the armoured colour. The procedural
            // eyes below use the same threshold.
            restingHullColor = maximumHealth >= ArmoredVisualHealth
                ? ArmoredColor
                : HullColor;

            SpriteRenderer shadow = encounter.CreateVisual(
                artRoot,
                "Ground Shadow",
                encounter.GroundShadowSprite,
                new Vector2(0f, GroundShadowYOffset),
                new Vector2(GroundShadowWidth, GroundShadowHeight),
                GroundShadowColor,
                GroundShadowSortingOffset);
            shadow.sharedMaterial = encounter.GroundShadowMaterial;
            // Sets the local position again to add a z offset toward the camera, which the 2D
            // offset passed in cannot carry.
            shadow.transform.localPosition = new Vector3(
                0f,
                GroundShadowYOffset,
                GroundShadowCameraOffset);

            glow = encounter.CreateVisual(
                artRoot,
                "Violet Aura",
                encounter.CircleSprite,
                Vector2.zero,
                Vector2.one * GlowDiameter,
                GlowColor,
                -2);
            attackRing = encounter.CreateVisual(
                artRoot,
                "Attack Windup",
                encounter.RingSprite,
                Vector2.zero,
                Vector2.one * AttackRingDiameter,
                Color.clear,
                -1);
            hull = encounter.CreateVisual(
                artRoot,
                "Bot Sprite",
                encounter.CircleSprite,
                Vector2.zero,
                Vector2.one * HullDiameter,
                restingHullColor,
                0);

            Sprite gruntSprite = encounter.GetGruntSprite(maximumHealth);
            if (gruntSprite != null)
            {
                usesImportedArt = true;
                hull.sprite = gruntSprite;
                hull.color = Color.white;
                // Scales the imported sprite to a width of 1.65. The 0.01 floor prevents division
                // by zero for a degenerate sprite.
                float gruntWidth = Mathf.Max(gruntSprite.bounds.size.x, 0.01f);
                hullScale = EnemySpriteWidth / gruntWidth;
                hull.transform.localScale = Vector3.one * hullScale;

                hitFlashOverlay = encounter.CreateVisual(
                    artRoot,
                    "White Hit Flash Overlay",
                    gruntSprite,
                    Vector2.zero,
                    Vector2.one,
                    new Color(1f, 1f, 1f, 0.92f),
                    1);
                // The overlay reuses the hull's scale so the white silhouette covers it exactly.
                // It stays hidden until a hit.
                hitFlashOverlay.transform.localScale = hull.transform.localScale;
                hitFlashOverlay.enabled = false;
            }
            else
            {
                // Without an imported sprite, the bot is drawn from simple shapes on top of the
                // circle hull: feet, visor, eyes and reactor.
                for (int side = -1; side <= 1; side += 2)
                {
                    encounter.CreateVisual(
                        artRoot,
                        "Armored Foot",
                        encounter.SquareSprite,
                        new Vector2(side * 0.12f, -0.22f),
                        new Vector2(0.14f, 0.12f),
                        Dark,
                        -1);
                }
                encounter.CreateVisual(
                    artRoot,
                    "Dark Visor",
                    encounter.SquareSprite,
                    new Vector2(0f, 0.04f),
                    new Vector2(0.38f, 0.13f),
                    Dark,
                    1);
                for (int side = -1; side <= 1; side += 2)
                {
                    encounter.CreateVisual(
                        artRoot,
                        "Luminous Eye",
                        encounter.SquareSprite,
                        new Vector2(side * 0.1f, 0.04f),
                        new Vector2(0.075f, 0.065f),
                        maximumHealth >= ArmoredVisualHealth ? Amber : Cyan,
                        2);
                }
                encounter.CreateVisual(
                    artRoot,
                    "Reactor",
                    encounter.CircleSprite,
                    new Vector2(0f, -0.13f),
                    Vector2.one * 0.075f,
                    Cyan,
                    2);
            }

            // The health bar is parented to the bot's own transform rather than the art root, so
            // squash and spawn scaling do not distort it.
            encounter.CreateVisual(
                transform,
                "Health Backplate",
                encounter.SquareSprite,
                new Vector2(0f, HealthBarY),
                new Vector2(HealthBarWidth + 0.04f, HealthBarHeight + 0.035f),
                Dark,
                3);
            healthFill = encounter.CreateVisual(
                transform,
                "Health Bar",
                encounter.SquareSprite,
                new Vector2(0f, HealthBarY),
                new Vector2(HealthBarWidth, HealthBarHeight),
                EnemyHealthColor,
                4);

            // The spawn animation is added after all art exists so it drives the complete art
            // root. Update hands it the squash scale from then on.
            spawnAnimation = artObject.AddComponent<PinballSpawnAnimation>();
            spawnAnimation.Play();
            PinballAudio.Play(PinballSound.EnemySpawn);
        }

        private void RefreshHealth()
        {
            // maximumHealth is at least 1, so this division is always defined.
            float ratio = health / (float)maximumHealth;
            // Shrinks the bar and shifts it left by half the lost width so the left edge stays
            // fixed. Example: at ratio 0.5 the width is 0.525 and the centre is at -0.2625,
            // keeping the left edge at -0.525.
            healthFill.transform.localScale = new Vector3(
                HealthBarWidth * ratio,
                HealthBarHeight,
                1f);
            healthFill.transform.localPosition = new Vector3(
                -HealthBarWidth * (1f - ratio) * 0.5f,
                HealthBarY,
                0f);
            healthFill.color = EnemyHealthColor;
        }
    }
}
