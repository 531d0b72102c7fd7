/*
 * Drives one elite or boss enemy: it builds its own physics body and sprites, steers toward a
 * slowly strafing point near the top of the table, fires timed projectiles at the gate, and takes
 * damage from ball contacts and reflected shots. Initialize must run first; it picks stats from
 * the boss flag, adds a Rigidbody2D and CircleCollider2D, and builds the visuals. FixedUpdate runs
 * movement and the shot timer only while the encounter's gameplay is active, and Update reads the
 * same timers to draw squash, hit flash and the charge warning lines. All damage passes through
 * AcceptDamage, which reports to the manager and, at zero health, retires and destroys the object.
 */
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    public sealed class PinballElite : MonoBehaviour
    {
        /// <summary>
        /// Together with BodyDamping this mass resists the ball's push; ball hits move the body
        /// through the knockback velocity set directly in HandleBallContact.
        /// </summary>
        private const float BodyMass = 48f;
        private const float BodyRadius = .55f, HomeY = 7.2f, StrafeAmplitude = .48f;
        private const float StrafeFrequency = .55f, MaximumMoveSpeed = .55f;
        private const float SteeringAcceleration = 1.8f, PositionGain = 1.8f;
        private const float BodyDamping = 3f;
        /// <summary>
        /// The warning window is the last TelegraphDuration of each interval, so a regular elite
        /// starts charging at 2.3 s of a 3 s cycle and a boss at 1.6 s of 2.3 s.
        /// </summary>
        private const float BaseShotInterval = 3f, FinalShotInterval = 2.3f, TelegraphDuration = .7f;
        private const float BaseShotSpeed = 4.8f, FinalShotSpeed = 5.6f;
        private const int BaseGateDamage = 6, FinalGateDamage = 8;
        private const float MuzzleOffset = .64f;
        /// <summary>
        /// Squared threshold, equivalent to a ball centre closer than 0.01 units.
        /// </summary>
        private const float MinimumContactDirectionSquared = .0001f;
        /// <summary>
        /// Compared in squared form against the collision's relative velocity, so the bar is 3.61.
        /// </summary>
        private const float MinimumBallHitSpeed = 1.9f;
        private const float PinnedContactDistance = .06f;
        private const float BallHitCooldown = .3f, FlashDuration = .12f;
        private const int HitScore = 40, DefeatScore = 350;
        private const int ReflectedDamage = 60;
        private const float MaximumBallExitSpeed = 32;
        private const float HitSquashDuration = .2f;
        private const float HitSquashAmount = .12f;
        private const float EliteKnockbackSpeed = .22f;
        private const float RegularImpactStrength = 1.15f, CriticalImpactStrength = 1.8f;
        private const float DefeatImpactStrength = 2.6f;
        private const float HealthBarWidth = 1.55f, HealthBarHeight = .11f, HealthBarY = 1.42f;
        private const float EliteSpriteWidth = 2.15f;
        private const float BossSpriteWidth = 2.55f;
        private const float EliteGroundShadowYOffset = -1.3f;
        private const float BossGroundShadowYOffset = -1.7f;
        private const float GroundShadowCameraOffset = -.18f;
        private const float EliteShadowWidth = 1.2f;
        private const float BossShadowWidth = 1.55f;
        private const float GroundShadowHeight = .5f;
        private const int GroundShadowSortingOffset = -1;
        private const float AimWidth = .025f, AimConeHalfWidth = .65f;
        /// <summary>
        /// Warning line sprites are stretched along local up, but Atan2 measures from +x, so this
        /// is subtracted to line them up.
        /// </summary>
        private const float DegreesFromUp = 90f;

        private static readonly Color Amber = new Color(1f, .68f, .18f);
        private static readonly Color Violet = new Color(.62f, .25f, .95f);
        private static readonly Color EnemyHealthColor = new Color(.92f, .12f, .16f);
        private static readonly Color GroundShadowColor = new Color(0, 0, 0, .35f);
        private static readonly Color Dark = new Color(.08f, .05f, .15f), Red = new Color(1f, .16f, .2f);
        private static readonly Color Cyan = new Color(.22f, .94f, 1f);

        private PinballEncounter encounter;
        private Rigidbody2D body;
        private CircleCollider2D bodyCollider;
        private SpriteRenderer hull, hitFlashOverlay, reactor, healthFill;
        /// <summary>
        /// One centre line and two side lines offset by AimConeHalfWidth at the gate end.
        /// </summary>
        private readonly SpriteRenderer[] aimLines = new SpriteRenderer[3];
        private Transform artRoot;
        private PinballSpawnAnimation spawnAnimation;
        private bool usesImportedArt;
        private float hullScale = 1f;
        private float squashRemaining;
        private int health, maximumHealth;
        private float shotInterval, shotSpeed;
        private int gateDamage;
        /// <summary>
        /// shotTimer advances by the projectile speed multiplier; activeClock, which drives
        /// strafing, advances by the enemy speed multiplier.
        /// </summary>
        private float shotTimer, activeClock;
        private float hitCooldown, flashRemaining;
        private bool initialized, retired;

        public bool IsBoss { get; private set; }
        public bool IsAlive => initialized && !retired && health > 0 && isActiveAndEnabled;
        public Vector2 Position => body != null ? body.position : (Vector2)transform.position;
        public int RemainingHealth => health;
        public int MaximumHealth => maximumHealth;
        public bool IsCharging => IsAlive && encounter != null && encounter.GameplayActive &&
                                  shotTimer >= shotInterval - TelegraphDuration;

        /// <summary>
        /// Expected once per enemy, right after the component is added; owner must be non-null
        /// because its EnemyMaterial and GameplayActive are read here.
        /// </summary>
        internal void Initialize(PinballEncounter owner, int startingHealth, bool isBoss)
        {
            encounter = owner;
            IsBoss = isBoss;
            maximumHealth = startingHealth;
            health = maximumHealth;
            shotInterval = isBoss ? FinalShotInterval : BaseShotInterval;
            shotSpeed = isBoss ? FinalShotSpeed : BaseShotSpeed;
            gateDamage = isBoss ? FinalGateDamage : BaseGateDamage;
            body = gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.mass = BodyMass;
            body.gravityScale = 0;
            body.linearDamping = BodyDamping;
            body.constraints = RigidbodyConstraints2D.FreezeRotation;
            body.interpolation = RigidbodyInterpolation2D.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            bodyCollider = gameObject.AddComponent<CircleCollider2D>();
            bodyCollider.radius = BodyRadius; bodyCollider.sharedMaterial = owner.EnemyMaterial;
            CreateVisuals();
            // Set before SetSimulationActive because IsAlive requires it; otherwise the body would
            // be switched off even when gameplay is active.
            initialized = true;
            SetSimulationActive(owner.GameplayActive);
        }

        /// <summary>
        /// Acts only when the simulated state actually changes; each switch clears velocity and
        /// resets shotTimer, so a pause restarts the shot countdown from zero.
        /// </summary>
        internal void SetSimulationActive(bool active)
        {
            if (body == null) return;
            bool shouldSimulate = active && IsAlive;
            if (body.simulated == shouldSimulate) return;
            body.linearVelocity = Vector2.zero; body.angularVelocity = 0;
            body.simulated = shouldSimulate; shotTimer = 0; SetAimVisible(false);
            if (shouldSimulate) body.WakeUp();
        }

        internal void Retire()
        {
            // retired is set first so IsAlive is already false and the body is switched off rather
            // than kept running.
            retired = true; SetSimulationActive(false);
            if (bodyCollider != null) bodyCollider.enabled = false;
            gameObject.SetActive(false);
        }

        internal void ReceiveReflectedShot()
        {
            // Reflected shots deal a fixed 60 and count as returned, which uses the critical
            // impact strength.
            if (!IsAlive || encounter == null || !encounter.GameplayActive) return;
            AcceptDamage(ReflectedDamage, false, true);
        }

        private void FixedUpdate()
        {
            if (!initialized || retired || encounter == null) return;
            // Called every step so pausing or resuming the encounter toggles the body without a
            // separate notification.
            SetSimulationActive(encounter.GameplayActive);
            if (!encounter.GameplayActive) return;
            float dt = Time.fixedDeltaTime; float enemySpeed = encounter.EnemySpeedMultiplier;
            activeClock += dt * enemySpeed;
            // Cooldowns tick in plain fixed time and are not scaled by the enemy speed multiplier.
            hitCooldown = Mathf.Max(0, hitCooldown - dt);
            flashRemaining = Mathf.Max(0, flashRemaining - dt);
            squashRemaining = Mathf.Max(0, squashRemaining - dt);
            // The target sways ±0.48 around x = 0 at height 7.2; at multiplier 1 one full sway
            // takes about 11.4 s.
            Vector2 target = new Vector2(Mathf.Sin(activeClock * StrafeFrequency) * StrafeAmplitude, HomeY);
            float maximumSpeed = MaximumMoveSpeed * enemySpeed;
            // Proportional steering: one unit from the target gives 1.8 units/s before the clamp
            // caps it at 0.55 times the multiplier.
            Vector2 desired = Vector2.ClampMagnitude((target - Position) * PositionGain * enemySpeed,
                maximumSpeed);
            // The current velocity is clamped first, then changes by at most 1.8 × multiplier × dt
            // per step, e.g. 0.036 per 0.02 s step at multiplier 1.
            body.linearVelocity = Vector2.MoveTowards(Vector2.ClampMagnitude(body.linearVelocity, maximumSpeed),
                desired, SteeringAcceleration * enemySpeed * dt);
            float chargeStart = shotInterval - TelegraphDuration;
            float previousTimer = shotTimer; shotTimer += dt * encounter.ProjectileSpeedMultiplier;
            // The charge sound plays once, on the step that crosses into the window; a step that
            // jumps straight past shotInterval fires without it.
            if (previousTimer < chargeStart && shotTimer >= chargeStart && shotTimer < shotInterval)
                PinballAudio.Play(PinballSound.EliteShotCharge);
            if (shotTimer >= shotInterval)
            {
                // Reset to zero rather than reduced by the interval, so any overshoot is dropped.
                shotTimer = 0f;
                PinballAudio.Play(PinballSound.EliteShotFire);
                encounter.SpawnProjectile(this, Position + Vector2.down * MuzzleOffset, shotSpeed,
                    gateDamage);
            }
        }

        /// <summary>
        /// Only the first contact frame may deal regular speed-based damage.
        /// </summary>
        private void OnCollisionEnter2D(Collision2D collision) =>
            HandleBallContact(collision, true);

        /// <summary>
        /// Ongoing contact can only deal dash or pinned hits.
        /// </summary>
        private void OnCollisionStay2D(Collision2D collision) =>
            HandleBallContact(collision, false);

        private void HandleBallContact(Collision2D collision, bool allowRegularContactDamage)
        {
            if (!IsAlive || encounter == null || !encounter.GameplayActive) return;
            PinballBall contactedBall = collision.rigidbody != null ? collision.rigidbody.GetComponent<PinballBall>() : null;
            // Only the manager's current ball counts, and only while it is simulated.
            if (contactedBall == null || contactedBall != encounter.Manager.ball || !contactedBall.IsSimulated)
                return;
            PinballCombat combat = encounter.Manager.Combat;
            // The dash critical is consumed before the cooldown check, so a dash hit ignores the
            // cooldown.
            bool dashHit = combat != null && combat.TryConsumeDashCritical(GetInstanceID());
            if (!dashHit && hitCooldown > 0f) return;
            // A ball held against a flipper within 0.06 units counts as a hit whatever its speed
            // and even on a stay contact.
            bool heavyPinnedHit = !dashHit &&
                contactedBall.IsPinnedAgainstFlipper(PinnedContactDistance);
            if (!dashHit && !heavyPinnedHit)
            {
                bool allowedRegularHit = allowRegularContactDamage &&
                    collision.relativeVelocity.sqrMagnitude >= MinimumBallHitSpeed * MinimumBallHitSpeed;
                if (!allowedRegularHit) return;
            }
            // Any accepted hit blocks regular and pinned hits for 0.3 s.
            hitCooldown = BallHitCooldown;
            // The ball's speed is capped at 32 after contact.
            contactedBall.Body.linearVelocity = Vector2.ClampMagnitude(contactedBall.Body.linearVelocity,
                MaximumBallExitSpeed);
            Vector2 knockbackDirection = Position - contactedBall.Body.position;
            // If the centres nearly coincide, the elite is pushed straight up instead of
            // normalizing a near-zero vector.
            if (knockbackDirection.sqrMagnitude < MinimumContactDirectionSquared) knockbackDirection = Vector2.up;
            // The knockback replaces the elite's velocity, and FixedUpdate then steers it back
            // toward the strafe target.
            body.linearVelocity = knockbackDirection.normalized * EliteKnockbackSpeed;
            AcceptDamage(dashHit ? PinballCombat.CriticalHitDamage : PinballCombat.NormalHitDamage, dashHit, false);
        }

        private void AcceptDamage(int damage, bool critical, bool returned)
        {
            // Health never drops below zero, so an overkill hit still ends at exactly zero and
            // counts as a defeat.
            health = Mathf.Max(0, health - damage); flashRemaining = FlashDuration;
            squashRemaining = HitSquashDuration; RefreshHealth();
            bool defeated = health == 0;
            encounter.Manager.RegisterEnemyHit(defeated ? DefeatScore : HitScore, defeated);
            // Impact strength: 2.6 on defeat, 1.8 for critical or returned hits, otherwise 1.15.
            encounter.Manager.ReportImpact(Position,
                defeated ? DefeatImpactStrength : critical || returned ? CriticalImpactStrength : RegularImpactStrength);
            encounter.ShowDamage(Position, damage, critical, returned);
            // EliteDefeated runs while the object is still active; Retire then disables it, and
            // Unity's Destroy removes it at the end of the frame.
            if (defeated) { encounter.EliteDefeated(this); Retire(); Destroy(gameObject); }
            else PinballAudio.Play(PinballSound.EliteHit);
        }

        private void Update()
        {
            if (!initialized || retired || encounter == null) return;
            // Sine of the remaining fraction: zero at the start and end of the 0.2 s squash,
            // peaking at 0.1 s with x scale 1.12 and y scale 0.88.
            float squash = Mathf.Sin(squashRemaining / HitSquashDuration * Mathf.PI) * HitSquashAmount;
            Vector3 squashScale = new Vector3(1f + squash, 1f - squash, 1f);
            // With a spawn animation the squash goes in as extra scale so it does not overwrite
            // the animation's own scaling.
            if (spawnAnimation != null) spawnAnimation.SetAdditionalScale(squashScale);
            else artRoot.localScale = squashScale;
            bool charging = IsCharging; SetAimVisible(charging);
            // Imported art keeps white tint and flashes through the overlay; the fallback circle
            // turns white during the flash and otherwise shows the boss or elite colour.
            hull.color = flashRemaining > 0 || usesImportedArt ? Color.white : (IsBoss ? Red : Violet);
            if (hitFlashOverlay != null) hitFlashOverlay.enabled = flashRemaining > 0;
            // reactor exists only for fallback art.
            if (reactor != null) reactor.color = charging ? Red : Amber;
            if (!charging) return;
            // 0 at the start of the warning window, 1 at the moment of firing.
            float fill = Mathf.InverseLerp(shotInterval - TelegraphDuration, shotInterval, shotTimer);
            Vector2 muzzle = Position + Vector2.down * MuzzleOffset;
            for (int index = 0; index < aimLines.Length; index++)
            {
                // Lines aim at the gate target shifted by -0.65, 0 and +0.65 on x.
                Vector2 target = PinballProjectile.GateTarget; target.x += (index - 1) * AimConeHalfWidth;
                Vector2 direction = target - muzzle;
                SpriteRenderer line = aimLines[index];
                // The unit square is centred at the midpoint and scaled to the full
                // muzzle-to-target distance, so it spans both ends.
                line.transform.position = (muzzle + target) * .5f;
                line.transform.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - DegreesFromUp);
                line.transform.localScale = new Vector3(AimWidth, direction.magnitude, 1f);
                Color aimColor = Red;
                // Alpha fades in from 0.15 to 0.7 for the centre line and 0.35 for the side lines.
                aimColor.a = Mathf.Lerp(.15f, index == 1 ? .7f : .35f, fill);
                line.color = aimColor;
            }
        }

        private void SetAimVisible(bool visible)
        {
            foreach (SpriteRenderer line in aimLines)
                if (line != null) line.enabled = visible;
        }

        private void OnDisable()
        {
            // Disabling the object, including through Retire, stops physics and hides the warning
            // lines.
            SetSimulationActive(false); SetAimVisible(false);
        }

        private void CreateVisuals()
        {
            // Everything under artRoot squashes and plays the spawn animation; the health bar and
            // warning lines are parented to the root transform and stay unscaled.
            GameObject artObject = new GameObject("Elite Art");
            artObject.transform.SetParent(transform, false);
            artRoot = artObject.transform;
            Color eliteColor = IsBoss ? Red : Violet;
            float eliteShadowWidth = IsBoss ? BossShadowWidth : EliteShadowWidth;
            float groundShadowYOffset = IsBoss ? BossGroundShadowYOffset
                : EliteGroundShadowYOffset;
            SpriteRenderer eliteGroundShadow = encounter.CreateVisual(artRoot, "Ground Shadow",
                encounter.GroundShadowSprite, new Vector2(0f, groundShadowYOffset),
                new Vector2(eliteShadowWidth, GroundShadowHeight), GroundShadowColor,
                GroundShadowSortingOffset);
            eliteGroundShadow.sharedMaterial = encounter.GroundShadowMaterial;
            // The local position is set again with a z offset toward the camera.
            eliteGroundShadow.transform.localPosition =
                new Vector3(0f, groundShadowYOffset, GroundShadowCameraOffset);
            encounter.CreateVisual(artRoot, "Elite Violet Aura", encounter.CircleSprite,
                Vector2.zero, Vector2.one * 1.65f,
                new Color(eliteColor.r, eliteColor.g, eliteColor.b, .2f), -2);
            hull = encounter.CreateVisual(artRoot, "Elite Sprite",
                encounter.CircleSprite, Vector2.zero, new Vector2(1.13f, 1.12f),
                eliteColor, 0);
            Sprite eliteSprite = encounter.GetEliteSprite(IsBoss);
            if (eliteSprite != null)
            {
                usesImportedArt = true;
                hull.sprite = eliteSprite; hull.color = Color.white;
                // The width floor avoids dividing by zero; a sprite 1 unit wide gets scale 2.15
                // for an elite or 2.55 for a boss.
                float spriteWidth = Mathf.Max(eliteSprite.bounds.size.x, .01f);
                hullScale = (IsBoss ? BossSpriteWidth : EliteSpriteWidth) / spriteWidth;
                hull.transform.localScale = Vector3.one * hullScale;
                hitFlashOverlay = encounter.CreateVisual(artRoot,
                    "White Hit Flash Overlay", eliteSprite, Vector2.zero, Vector2.one,
                    new Color(1f, 1f, 1f, .92f), 1);
                // The overlay copies the hull scale so the flash covers the sprite exactly.
                hitFlashOverlay.transform.localScale = hull.transform.localScale;
                hitFlashOverlay.enabled = false;
            }
            else
            {
            // side takes -1 and 1, mirroring each pair of parts left and right.
            for (int side = -1; side <= 1; side += 2)
            {
                encounter.CreateVisual(artRoot, "Amber Shoulder Armor", encounter.SquareSprite,
                    new Vector2(side * .47f, .11f), new Vector2(.29f, .57f), Amber, 1);
                encounter.CreateVisual(artRoot, "Heavy Tread", encounter.SquareSprite,
                    new Vector2(side * .32f, -.41f), new Vector2(.29f, .26f), Dark, 1);
            }
            encounter.CreateVisual(artRoot, "Elite Visor", encounter.SquareSprite,
                new Vector2(0f, .16f), new Vector2(.76f, .22f), Dark, 2);
            encounter.CreateVisual(artRoot, "Amber Visor Light", encounter.SquareSprite,
                new Vector2(0f, .16f), new Vector2(.53f, .075f), Amber, 3);
            reactor = encounter.CreateVisual(artRoot, "Artillery Reactor", encounter.CircleSprite,
                new Vector2(0f, -.22f), Vector2.one * .26f, Amber, 3);
            }
            encounter.CreateVisual(transform, "Elite Health Backplate", encounter.SquareSprite,
                new Vector2(0f, HealthBarY), new Vector2(HealthBarWidth + .06f, .17f), Dark, 4);
            healthFill = encounter.CreateVisual(transform, "Elite Health", encounter.SquareSprite,
                new Vector2(0f, HealthBarY), new Vector2(HealthBarWidth, HealthBarHeight),
                EnemyHealthColor, 5);
            // Created after the hull visuals and hidden until IsCharging turns true in Update.
            for (int index = 0; index < aimLines.Length; index++)
                aimLines[index] = encounter.CreateVisual(transform,
                    "Gate Shot Warning", encounter.SquareSprite, Vector2.zero, Vector2.one, Red, -3);
            SetAimVisible(false);
            // Added after all art exists so the animation starts with the full art in place.
            spawnAnimation = artObject.AddComponent<PinballSpawnAnimation>();
            spawnAnimation.Play();
            PinballAudio.Play(IsBoss ? PinballSound.BossSpawn : PinballSound.EliteSpawn);
        }

        private void RefreshHealth()
        {
            // Example: 30 of 120 health gives 0.25, a width of 0.3875, and a left shift of
            // 0.58125, keeping the bar's left edge at -0.775 as it shrinks.
            float fraction = (float)health / maximumHealth;
            healthFill.transform.localScale = new Vector3(HealthBarWidth * fraction, HealthBarHeight, 1f);
            healthFill.transform.localPosition = new Vector3(-HealthBarWidth * (1 - fraction) * .5f, HealthBarY, 0);
            healthFill.color = EnemyHealthColor;
        }
    }
}
