/*
 * A kinematic enemy shot that flies at a fixed gate point and damages the manager's defense when
 * it crosses the gate plane, unless the player's ball intercepts it first and sends it homing back
 * to the elite that fired it. Initialize must run first: it adds the physics components and
 * visuals and sets the flag that lets the callbacks act. Each physics step re-applies speed from
 * the encounter's multiplier, checks lifetime and bounds, and sweeps for a ball hit before homing
 * or testing the gate. Retire is the single exit and reports to the encounter.
 */
using UnityEngine;

namespace PinballPrototype {
  [DisallowMultipleComponent]
  public sealed class PinballProjectile : MonoBehaviour {
    internal const float ReturnSpeed = 8.5f;
    private const float GatePlaneY = -4.3f, Radius = .13f, ReflectionImpactStrength = 1.1f, MinimumReflectionSpeed = 1.5f, ReturnArrivalRadius = .6f;
    private const float Lifetime = 9f, BoundaryX = 4.2f, BoundaryBottom = -5f, BoundaryTop = 9.5f, MinimumVectorSquared = .0001f, VisualDiameter = .26f;
    private const int TrailDotCount = 6;
    private const float TrailSampleInterval = .035f, TrailDotDiameter = .17f;
    internal static readonly Vector2 GateTarget = new Vector2(0f, -4.35f);
    private static readonly Color HostileColor = new Color(1f, .14f, .2f, 1f);
    private static readonly Color ReflectedColor = new Color(.22f, .94f, 1f, 1f);

    private PinballEncounter encounter; private PinballElite source;
    private Rigidbody2D body; private CircleCollider2D trigger; private SpriteRenderer core, aura;
    /// <summary>
    /// hostileDirection is fixed at spawn, while baseSpeed is multiplied by the encounter
    /// multiplier every step, so speed changes apply to shots already in flight.
    /// </summary>
    private float baseSpeed; private Vector2 hostileDirection; private float age, trailTimer; private int trailSamples, gateDamage;
    /// <summary>
    /// consumed blocks any further reflection, and retired makes Retire and both callbacks return
    /// early.
    /// </summary>
    private bool reflected, consumed, initialized, retired;
    private readonly SpriteRenderer[] trailDots = new SpriteRenderer[TrailDotCount];
    private readonly Vector2[] trailPositions = new Vector2[TrailDotCount];

    public bool IsReflected => reflected;
    internal PinballElite Source => source;

    internal void Initialize(PinballEncounter owner, PinballElite origin, float speed, int damage) {
      encounter = owner; source = origin; gateDamage = damage;
      body = gameObject.AddComponent<Rigidbody2D>(); body.bodyType = RigidbodyType2D.Kinematic; body.gravityScale = 0f;
      body.constraints = RigidbodyConstraints2D.FreezeRotation; body.interpolation = RigidbodyInterpolation2D.Interpolate;
      trigger = gameObject.AddComponent<CircleCollider2D>(); trigger.radius = Radius; trigger.isTrigger = true;
      baseSpeed = speed; hostileDirection = (GateTarget - body.position).normalized;
      body.linearVelocity = hostileDirection * baseSpeed * encounter.ProjectileSpeedMultiplier;
      aura = owner.CreateVisual(transform, "Shot Glow", owner.CircleSprite, Vector2.zero, Vector2.one * VisualDiameter * 1.8f, new Color(1f, .14f, .2f, .22f), 6);
      core = owner.CreateVisual(transform, "Shot Core", owner.CircleSprite, Vector2.zero, Vector2.one * VisualDiameter, HostileColor, 7);
      // Trail dots start clear and stay hidden until UpdateTrail has recorded samples.
      for (int i = 0; i < TrailDotCount; i++) trailDots[i] = owner.CreateVisual(transform, "Shot Trail", owner.CircleSprite, Vector2.zero, Vector2.one * TrailDotDiameter, Color.clear, 5);
      initialized = true; ClearTrail();
    }

    internal void Retire() {
      if (retired) return;
      // Setting retired first matters because SetActive(false) below triggers OnDisable, which
      // must then only clear the trail rather than call Retire again.
      retired = true; consumed = true; ClearTrail();
      if (body != null) { body.linearVelocity = Vector2.zero; body.simulated = false; }
      if (trigger != null) trigger.enabled = false;
      if (encounter != null) encounter.ProjectileRetired(this);
      gameObject.SetActive(false); Destroy(gameObject);
    }

    void FixedUpdate() {
      if (!initialized || retired) return;
      // A shot whose firing elite has died, or whose encounter has stopped, is removed rather than
      // left in flight.
      if (encounter == null || !encounter.GameplayActive || source == null || !source.IsAlive) { Retire(); return; }
      float dt = Time.fixedDeltaTime; age += dt; Vector2 previous = body.position; float multiplier = encounter.ProjectileSpeedMultiplier;
      if (!reflected) body.linearVelocity = hostileDirection * baseSpeed * multiplier;
      // Bounds and lifetime are checked against the position at the start of this step.
      if (age >= Lifetime || Mathf.Abs(previous.x) > BoundaryX || previous.y < BoundaryBottom || previous.y > BoundaryTop) { Retire(); return; }
      if (!reflected) {
        PinballBall ball = encounter.Manager.ball;
        if (CanReflect(ball)) {
          Collider2D ballCollider = ball.GetComponent<Collider2D>();
          if (ballCollider != null && ballCollider.enabled) {
            // The larger bounds extent is used as the ball's radius.
            float ballRadius = Mathf.Max(ballCollider.bounds.extents.x, ballCollider.bounds.extents.y);
            // The sweep is done in the ball's frame using relative velocity, so a shot and ball
            // that pass through each other within one step still register. OnTriggerEnter2D is the
            // second path to a reflection.
            Vector2 relativeStart = previous - ball.Body.position;
            Vector2 relativeEnd = relativeStart + (body.linearVelocity - ball.Body.linearVelocity) * dt;
            if (SegmentReachesCircle(relativeStart, relativeEnd, Vector2.zero, Radius + ballRadius)) Reflect();
          }
        }
      }
      if (reflected) {
        // Homing re-aims every step at the elite's current position, so a moving elite is still
        // reached.
        body.linearVelocity = (source.Position - previous).normalized * ReturnSpeed * multiplier;
        Vector2 next = previous + body.linearVelocity * dt;
        if (SegmentReachesCircle(previous, next, source.Position, ReturnArrivalRadius)) {
          consumed = true; source.ReceiveReflectedShot(); Retire(); return;
        }
      } else if (previous.y <= GatePlaneY || previous.y + body.linearVelocity.y * dt <= GatePlaneY) {
        consumed = true; PinballAudio.Play(PinballSound.ProjectileGateImpact, 1f, 1f); encounter.Manager.DamageDefense(gateDamage); Retire(); return;
      }
      UpdateTrail(dt);
    }

    /// <summary>
    /// The speed threshold is compared squared, so a ball slower than 1.5 units per second cannot
    /// reflect.
    /// </summary>
    private bool CanReflect(PinballBall ball) => !reflected && !consumed && ball != null && ball.IsSimulated && ball.Body.linearVelocity.sqrMagnitude >= MinimumReflectionSpeed * MinimumReflectionSpeed;

    void OnTriggerEnter2D(Collider2D other) {
      if (!initialized || retired || encounter == null || !encounter.GameplayActive) return;
      Rigidbody2D attached = other.attachedRigidbody;
      PinballBall ball = attached != null ? attached.GetComponent<PinballBall>() : null;
      // Only the manager's own ball can reflect a shot.
      if (ball == encounter.Manager.ball && CanReflect(ball)) Reflect();
    }

    private void Reflect() {
      if (reflected || consumed || source == null || !source.IsAlive) return;
      reflected = true; PinballAudio.Play(PinballSound.ProjectileReflect, 1f, 1f);
      body.linearVelocity = (source.Position - body.position).normalized * ReturnSpeed * encounter.ProjectileSpeedMultiplier;
      core.color = ReflectedColor; aura.color = new Color(ReflectedColor.r, ReflectedColor.g, ReflectedColor.b, .3f); ClearTrail();
      encounter.Manager.ReportImpact(body.position, ReflectionImpactStrength);
    }

    private static bool SegmentReachesCircle(Vector2 start, Vector2 end, Vector2 center, float radius) {
      Vector2 direction = end - start; float lengthSquared = direction.sqrMagnitude;
      // Projects the center onto the segment, clamped to its ends, and falls back to the start
      // point for a near-zero segment. For example, start (0,1), end (0,-1) and center (0.1,0)
      // give along = 2/4 = 0.5, closest point (0,0) and squared distance 0.01.
      float along = lengthSquared > MinimumVectorSquared ? Mathf.Clamp01(Vector2.Dot(center - start, direction) / lengthSquared) : 0f;
      return (start + direction * along - center).sqrMagnitude <= radius * radius;
    }

    private void UpdateTrail(float deltaTime) {
      trailTimer += deltaTime;
      if (trailTimer >= TrailSampleInterval) {
        trailTimer = 0f;
        // The positions shift toward the tail, so index 0 always holds the newest sample.
        for (int i = TrailDotCount - 1; i > 0; i--) trailPositions[i] = trailPositions[i - 1];
        trailPositions[0] = body.position; trailSamples = Mathf.Min(TrailDotCount, trailSamples + 1);
      }
      for (int i = 0; i < trailSamples; i++) {
        // With six dots, life runs from 1 - 1/7 ≈ 0.86 at the head to 1 - 6/7 ≈ 0.14 at the tail,
        // and alpha is life times 0.65.
        float life = 1f - (i + 1) / (TrailDotCount + 1f); var renderer = trailDots[i];
        renderer.transform.position = trailPositions[i]; renderer.transform.localScale = Vector3.one * TrailDotDiameter * life;
        Color color = reflected ? ReflectedColor : HostileColor; color.a = life * .65f; renderer.color = color;
      }
    }
    private void ClearTrail() { trailSamples = 0; trailTimer = 0f; foreach (var renderer in trailDots) if (renderer != null) renderer.color = Color.clear; }
    /// <summary>
    /// Disabling the object from outside retires the shot, so it still reports to the encounter.
    /// </summary>
    private void OnDisable() { if (initialized && !retired) Retire(); else ClearTrail(); }
  }
}
