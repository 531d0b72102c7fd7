// Stand-in of Unity's 2D physics world: the fixed-step simulation, contact dispatch and shape queries, plain.
// Each step: velocities integrate once (gravity, forces, damping as v = (v + a dt) / (1 + damping dt)), then bodies
// move in as many substeps as keep the fastest one from skipping through a thin shape; after each substep
// touching solid pairs are pushed apart where they overlap and lose their closing speed. The contacts seen in the
// step are then sent as trigger and collision messages (Enter / Stay, and Exit for pairs that stopped touching).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics2D
    {
        private const float ContactOffset = 0.01f;     // solid shapes this close count as touching
        private const float BounceThreshold = 1f;       // slower impacts don't bounce
        private const int MaximumSubsteps = 32;

        private static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        private static readonly List<Collider2D> colliders = new List<Collider2D>();
        private static Dictionary<(int, int), Contact> previousContacts = new Dictionary<(int, int), Contact>();

        internal static void Register(Rigidbody2D body) => bodies.Add(body);
        internal static void Register(Collider2D collider) => colliders.Add(collider);

        internal static void ResetWorld()
        {
            ignored.Clear();
            bodies.Clear();
            colliders.Clear();
            previousContacts.Clear();
            gravity = new Vector2(0f, -9.81f);
        }

        // ---- Shapes -------------------------------------------------------------------------------------------

        /// <summary>A collider's shape in world space: a circle, or a box turned by its axes.</summary>
        internal struct Shape
        {
            internal bool isBox;
            internal Vector2 center, half, axisX, axisY;
            internal float radius;
            internal Vector2 extent; // half the size of the world-aligned bounding box

            internal static Shape Circle(Vector2 center, float radius) =>
                new Shape { center = center, radius = radius, extent = new Vector2(radius, radius) };

            /// <summary>A box whose local x axis points along axisX (a unit vector).</summary>
            internal static Shape Box(Vector2 center, Vector2 half, Vector2 axisX) => new Shape
            {
                isBox = true, center = center, half = half, axisX = axisX, axisY = new Vector2(-axisX.y, axisX.x),
                extent = new Vector2(Mathf.Abs(axisX.x) * half.x + Mathf.Abs(axisX.y) * half.y, Mathf.Abs(axisX.y) * half.x + Mathf.Abs(axisX.x) * half.y),
            };

            internal Shape Moved(Vector2 delta) { Shape s = this; s.center += delta; return s; }

            /// <summary>Half the thinnest width: how far the shape may move in one substep and still be caught.</summary>
            internal float Thickness => isBox ? Mathf.Min(half.x, half.y) : radius;

            internal Bounds Bounds() => new Bounds(center, extent * 2f);

            /// <summary>Whether the two bounding boxes come within margin of each other.</summary>
            internal bool Near(Shape other, float margin) =>
                Mathf.Abs(center.x - other.center.x) <= extent.x + other.extent.x + margin
                && Mathf.Abs(center.y - other.center.y) <= extent.y + other.extent.y + margin;

            private Vector2 ToLocal(Vector2 p) { Vector2 d = p - center; return new Vector2(Vector2.Dot(d, axisX), Vector2.Dot(d, axisY)); }
            private Vector2 ToWorld(Vector2 l) => center + axisX * l.x + axisY * l.y;

            /// <summary>The nearest point of the shape to p; p itself when it lies inside.</summary>
            internal Vector2 ClosestPoint(Vector2 p)
            {
                if (!isBox)
                {
                    Vector2 d = p - center;
                    float m = d.magnitude;
                    return m <= radius ? p : center + d / m * radius;
                }
                Vector2 l = ToLocal(p);
                if (Mathf.Abs(l.x) <= half.x && Mathf.Abs(l.y) <= half.y) return p;
                return ToWorld(new Vector2(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y)));
            }

            internal Vector2[] Corners() => new[]
            {
                ToWorld(new Vector2(-half.x, -half.y)), ToWorld(new Vector2(half.x, -half.y)),
                ToWorld(new Vector2(half.x, half.y)), ToWorld(new Vector2(-half.x, half.y)),
            };

            /// <summary>Circle a against box b (this).</summary>
            internal ColliderDistance2D FromCircle(Shape a)
            {
                Vector2 l = ToLocal(a.center);
                if (Mathf.Abs(l.x) > half.x || Mathf.Abs(l.y) > half.y)
                {
                    Vector2 q = ToWorld(new Vector2(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y)));
                    Vector2 d = q - a.center;
                    float m = d.magnitude;
                    Vector2 n = m > 1e-6f ? d / m : Vector2.up;
                    return Result(m - a.radius, a.center + n * a.radius, q, n);
                }
                // The centre is inside: leave through the nearest face.
                float sx = l.x < 0f ? -1f : 1f, sy = l.y < 0f ? -1f : 1f;
                float dx = half.x - Mathf.Abs(l.x), dy = half.y - Mathf.Abs(l.y);
                Vector2 face = dx < dy ? axisX * sx : axisY * sy;
                Vector2 onFace = ToWorld(dx < dy ? new Vector2(sx * half.x, l.y) : new Vector2(l.x, sy * half.y));
                return Result(-(Mathf.Min(dx, dy) + a.radius), a.center - face * a.radius, onFace, -face);
            }
        }

        /// <summary>
        /// Distance between two shapes: negative when they overlap. normal points from A toward B, and
        /// pointB = pointA + normal * distance (the points lie on each shape's surface).
        /// </summary>
        internal static ColliderDistance2D Distance(Shape a, Shape b)
        {
            if (!a.isBox && !b.isBox)
            {
                Vector2 d = b.center - a.center;
                float m = d.magnitude;
                Vector2 n = m > 1e-6f ? d / m : Vector2.up;
                return Result(m - a.radius - b.radius, a.center + n * a.radius, b.center - n * b.radius, n);
            }
            if (!a.isBox) return b.FromCircle(a);
            if (!b.isBox)
            {
                ColliderDistance2D r = a.FromCircle(b);
                return Result(r.distance, r.pointB, r.pointA, -r.normal);
            }
            return BoxDistance(a, b);
        }

        private static ColliderDistance2D Result(float distance, Vector2 pointA, Vector2 pointB, Vector2 normal) =>
            new ColliderDistance2D { distance = distance, pointA = pointA, pointB = pointB, normal = normal, isValid = true };

        private static ColliderDistance2D BoxDistance(Shape a, Shape b)
        {
            // Separating axes: the boxes overlap unless one of the four face directions parts them.
            float depth = float.MaxValue;
            Vector2 axis = Vector2.up;
            bool axisOnB = false;
            Vector2[] axes = { a.axisX, a.axisY, b.axisX, b.axisY };
            for (int i = 0; i < 4; i++)
            {
                Vector2 u = axes[i];
                float gap = Mathf.Abs(Vector2.Dot(b.center - a.center, u)) - Extent(a, u) - Extent(b, u);
                if (gap > 0f) { depth = float.MaxValue; break; }
                if (-gap < depth) { depth = -gap; axis = Vector2.Dot(b.center - a.center, u) < 0f ? -u : u; axisOnB = i >= 2; }
            }
            if (depth != float.MaxValue)
            {
                // Overlapping: the deepest corner of one box against the face of the other.
                if (axisOnB)
                {
                    Vector2 pa = Support(a, axis);
                    return Result(-depth, pa, pa - axis * depth, axis);
                }
                Vector2 pb = Support(b, -axis);
                return Result(-depth, pb + axis * depth, pb, axis);
            }
            // Apart: the nearest corner of one box to an edge of the other.
            float best = float.MaxValue;
            Vector2 bestA = a.center, bestB = b.center;
            Vector2[] ca = a.Corners(), cb = b.Corners();
            for (int i = 0; i < 4; i++)
            {
                for (int e = 0; e < 4; e++)
                {
                    Vector2 q = OnSegment(ca[i], cb[e], cb[(e + 1) % 4]);
                    float d = (q - ca[i]).magnitude;
                    if (d < best) { best = d; bestA = ca[i]; bestB = q; }
                    q = OnSegment(cb[i], ca[e], ca[(e + 1) % 4]);
                    d = (q - cb[i]).magnitude;
                    if (d < best) { best = d; bestA = q; bestB = cb[i]; }
                }
            }
            return Result(best, bestA, bestB, best > 1e-6f ? (bestB - bestA) / best : Vector2.up);
        }

        private static float Extent(Shape box, Vector2 u) =>
            box.half.x * Mathf.Abs(Vector2.Dot(box.axisX, u)) + box.half.y * Mathf.Abs(Vector2.Dot(box.axisY, u));

        /// <summary>The box's farthest point along u (the middle of an edge when that edge faces u).</summary>
        private static Vector2 Support(Shape box, Vector2 u)
        {
            Vector2[] corners = box.Corners();
            float most = corners.Max(c => Vector2.Dot(c, u));
            Vector2[] far = corners.Where(c => Vector2.Dot(c, u) >= most - 1e-4f).ToArray();
            Vector2 sum = Vector2.zero;
            foreach (Vector2 c in far) sum += c;
            return sum / far.Length;
        }

        private static Vector2 OnSegment(Vector2 p, Vector2 s0, Vector2 s1)
        {
            Vector2 d = s1 - s0;
            float t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - s0, d) / d.sqrMagnitude) : 0f;
            return s0 + d * t;
        }

        /// <summary>
        /// Sweeps shape a along a unit direction up to maxDistance: true and the travelled distance when it meets b
        /// (0 when they already touch). Each advance closes the current gap along the nearest points' normal; an
        /// advance that ends inside b is halved back to the first touch.
        /// </summary>
        private static bool Sweep(Shape a, Vector2 direction, float maxDistance, Shape b, out float travelled, out ColliderDistance2D at)
        {
            const float Touch = 1e-4f;
            travelled = 0f;
            at = Distance(a, b);
            if (at.distance <= Touch) return true;
            float safe = 0f;
            for (int i = 0; i < 32; i++)
            {
                // Moving away from the nearest point of a convex shape never meets it.
                float approach = Vector2.Dot(direction, at.normal);
                if (approach <= 1e-5f) return false;
                float next = Mathf.Min(safe + at.distance / approach, maxDistance);
                ColliderDistance2D there = Distance(a.Moved(direction * next), b);
                if (there.distance > Touch)
                {
                    if (next >= maxDistance) return false;
                    safe = next;
                    at = there;
                    continue;
                }
                float hi = next;
                for (int k = 0; k < 30 && there.distance < -Touch; k++)
                {
                    float mid = (safe + hi) * 0.5f;
                    ColliderDistance2D m = Distance(a.Moved(direction * mid), b);
                    if (m.distance > Touch) safe = mid;
                    else { hi = mid; there = m; }
                }
                travelled = hi;
                at = there;
                return true;
            }
            return false;
        }

        internal static Shape ShapeOf(Collider2D collider)
        {
            Transform t = collider.transform;
            Vector2 center = t.TransformPoint(collider.offset);
            Vector3 scale = t.lossyScale;
            if (collider is BoxCollider2D box)
            {
                var half = new Vector2(box.size.x * Mathf.Abs(scale.x), box.size.y * Mathf.Abs(scale.y)) * 0.5f;
                Vector2 axisX = ((Vector2)(t.rotation * new Vector3(1f, 0f, 0f))).normalized;
                return Shape.Box(center, half, axisX == Vector2.zero ? new Vector2(1f, 0f) : axisX);
            }
            float radius = ((CircleCollider2D)collider).radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
            return Shape.Circle(center, radius);
        }

        private static float Area(Shape s) => s.isBox ? 4f * s.half.x * s.half.y : Mathf.PI * s.radius * s.radius;

        // ---- Colliders and bodies taking part ---------------------------------------------------------------

        private static bool Usable(Collider2D c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        private static bool Takes(Rigidbody2D body) => body == null || body.simulated;

        /// <summary>Enabled colliders on active objects whose body (if any) is simulated, with their bodies.</summary>
        private static List<(Collider2D collider, Rigidbody2D body)> LiveColliders()
        {
            colliders.RemoveAll(c => c.destroyed);
            var live = new List<(Collider2D, Rigidbody2D)>();
            foreach (Collider2D c in colliders)
            {
                if (!Usable(c)) continue;
                Rigidbody2D body = c.attachedRigidbody;
                if (Takes(body)) live.Add((c, body));
            }
            return live;
        }

        private static IEnumerable<Collider2D> SolidCollidersOf(Rigidbody2D body) =>
            body.GetComponentsInChildren<Collider2D>().Where(c => !c.isTrigger && c.enabled && ReferenceEquals(c.attachedRigidbody, body));

        internal static Vector2 CenterOfMass(Rigidbody2D body)
        {
            float total = 0f;
            Vector2 sum = Vector2.zero;
            foreach (Collider2D c in SolidCollidersOf(body))
            {
                Shape s = ShapeOf(c);
                total += Area(s);
                sum += s.center * Area(s);
            }
            return total > 1e-8f ? sum / total : body.position;
        }

        /// <summary>Moment of inertia about the centre of mass, from the solid colliders' areas.</summary>
        internal static float Inertia(Rigidbody2D body)
        {
            Vector2 com = CenterOfMass(body);
            Shape[] shapes = SolidCollidersOf(body).Select(ShapeOf).ToArray();
            float total = shapes.Sum(Area);
            if (total <= 1e-8f) return Mathf.Max(body.mass * 0.05f, 1e-4f);
            float inertia = 0f;
            foreach (Shape s in shapes)
            {
                float m = body.mass * Area(s) / total;
                float own = s.isBox ? (4f * (s.half.x * s.half.x + s.half.y * s.half.y)) / 12f : 0.5f * s.radius * s.radius;
                inertia += m * (own + (s.center - com).sqrMagnitude);
            }
            return Mathf.Max(inertia, 1e-4f);
        }

        private static bool Dynamic(Rigidbody2D body) => body != null && body.bodyType == RigidbodyType2D.Dynamic;
        private static bool Moving(Rigidbody2D body) => body != null && body.bodyType != RigidbodyType2D.Static;

        /// <summary>Contacts push only free dynamic bodies; a hinged body is held by its joint.</summary>
        private static float InverseMass(Rigidbody2D body) =>
            Dynamic(body) && body.stepHinge == null ? 1f / Mathf.Max(body.mass, 1e-4f) : 0f;

        /// <summary>The velocity of a body's material at a world point (zero for no body).</summary>
        private static Vector2 PointVelocity(Rigidbody2D body, Vector2 point)
        {
            if (body == null || body.bodyType == RigidbodyType2D.Static) return Vector2.zero;
            if (body.stepHinge != null) return Cross(body.stepSpin * Mathf.Deg2Rad, point - body.stepPivot);
            if (body.angularVelocity == 0f) return body.linearVelocity;
            return body.linearVelocity + Cross(body.angularVelocity * Mathf.Deg2Rad, point - CenterOfMass(body));
        }

        private static Vector2 Cross(float spin, Vector2 r) => new Vector2(-spin * r.y, spin * r.x);

        private static HingeJoint2D HingeOf(Rigidbody2D body)
        {
            HingeJoint2D hinge = body.GetComponent<HingeJoint2D>();
            return hinge != null && hinge.enabled && Dynamic(body) ? hinge : null;
        }

        // ---- The step ---------------------------------------------------------------------------------------

        internal static void Simulate(float step)
        {
            if (step <= 0f) return;
            bodies.RemoveAll(b => b.destroyed);
            List<Rigidbody2D> movers = bodies.Where(b => b.simulated && b.gameObject.activeInHierarchy && Moving(b)).ToList();
            foreach (Rigidbody2D body in movers) Accelerate(body, step);

            List<(Collider2D collider, Rigidbody2D body)> live = LiveColliders();
            var shapes = live.Select(entry => ShapeOf(entry.collider)).ToArray();
            int substeps = SubstepCount(live, shapes, step);
            float h = step / substeps;
            var contacts = new Dictionary<(int, int), Contact>();
            for (int k = 0; k < substeps; k++)
            {
                foreach (Rigidbody2D body in movers) Advance(body, h);
                for (int i = 0; i < live.Count; i++)
                {
                    if (Moving(live[i].body)) shapes[i] = ShapeOf(live[i].collider);
                }
                Collide(live, shapes, contacts);
            }

            foreach (Rigidbody2D body in movers)
            {
                if (body.stepHinge == null) continue;
                body.linearVelocity = Cross(body.angularVelocity * Mathf.Deg2Rad, CenterOfMass(body) - body.stepPivot);
                body.stepHinge = null;
            }
            Dispatch(contacts);
        }

        /// <summary>Velocity from gravity, forces and torque, then damping; a hinge turns the body about its anchor.</summary>
        private static void Accelerate(Rigidbody2D body, float dt)
        {
            body.stepHinge = null;
            if (body.bodyType == RigidbodyType2D.Dynamic)
            {
                Vector2 accel = gravity * body.gravityScale + body.force / Mathf.Max(body.mass, 1e-4f);
                HingeJoint2D hinge = HingeOf(body);
                if (hinge != null)
                {
                    SwingHinge(body, hinge, accel, dt);
                }
                else
                {
                    Vector2 v = (body.linearVelocity + accel * dt) / (1f + body.linearDamping * dt);
                    if ((body.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
                    if ((body.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
                    body.linearVelocity = v;
                    if ((body.constraints & RigidbodyConstraints2D.FreezeRotation) != 0) body.angularVelocity = 0f;
                    else body.angularVelocity = (body.angularVelocity + body.torque / Inertia(body) * Mathf.Rad2Deg * dt) / (1f + body.angularDamping * dt);
                }
            }
            body.force = Vector2.zero;
            body.torque = 0f;
        }

        /// <summary>
        /// A hinged body turns about the connected point: torque, plus gravity and forces acting at the centre of
        /// mass, over the inertia about that point. With limits on, the swing this step stops exactly at the limit.
        /// </summary>
        private static void SwingHinge(Rigidbody2D body, HingeJoint2D hinge, Vector2 accel, float dt)
        {
            Vector2 pivot = hinge.ConnectedPoint;
            Vector2 arm = CenterOfMass(body) - pivot;
            float inertia = Inertia(body) + body.mass * arm.sqrMagnitude;
            float torque = body.torque + body.mass * (arm.x * accel.y - arm.y * accel.x);
            float spin = (body.angularVelocity + torque / inertia * Mathf.Rad2Deg * dt) / (1f + body.angularDamping * dt);
            body.angularVelocity = spin;
            if (hinge.useLimits)
            {
                // The joint angle runs opposite to the body's turn. A swing past a limit turns only as far as
                // the limit this step, and stops there.
                float angle = hinge.jointAngle, next = angle - spin * dt;
                JointAngleLimits2D limits = hinge.limits;
                float stop = next < limits.min ? limits.min : next > limits.max ? limits.max : next;
                if (stop != next)
                {
                    spin = (angle - stop) / dt;
                    body.angularVelocity = 0f;
                }
            }
            body.stepHinge = hinge;
            body.stepPivot = pivot;
            body.stepSpin = spin;
        }

        private static void Advance(Rigidbody2D body, float h)
        {
            if (body.stepHinge != null)
            {
                body.rotation += body.stepSpin * h;
                Vector2 anchor = body.transform.TransformPoint(body.stepHinge.anchor);
                body.position += body.stepPivot - anchor;
                return;
            }
            if (body.angularVelocity != 0f && (body.constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
            {
                // Turn about the centre of mass.
                Vector2 com = CenterOfMass(body);
                float turn = body.angularVelocity * h;
                body.rotation += turn;
                body.position = com + (Vector2)(Quaternion.Euler(0f, 0f, turn) * (Vector3)(body.position - com));
            }
            body.position += body.linearVelocity * h;
        }

        /// <summary>Enough substeps that no solid moving shape travels more than half its thinnest width in one.</summary>
        private static int SubstepCount(List<(Collider2D collider, Rigidbody2D body)> live, Shape[] shapes, float dt)
        {
            float travel = 0f, thinnest = float.MaxValue;
            for (int i = 0; i < live.Count; i++)
            {
                Rigidbody2D body = live[i].body;
                if (!Moving(body) || live[i].collider.isTrigger) continue;
                thinnest = Mathf.Min(thinnest, shapes[i].Thickness);
                bool hinged = body.stepHinge != null;
                float spin = Mathf.Abs((hinged ? body.stepSpin : body.angularVelocity) * Mathf.Deg2Rad);
                float reach = (shapes[i].center - (hinged ? body.stepPivot : body.position)).magnitude + shapes[i].extent.magnitude;
                float speed = (hinged ? 0f : body.linearVelocity.magnitude) + spin * reach;
                travel = Mathf.Max(travel, speed * dt);
            }
            if (thinnest == float.MaxValue) return 1;
            return Mathf.Clamp(Mathf.CeilToInt(travel / (0.5f * Mathf.Max(thinnest, 0.02f))), 1, MaximumSubsteps);
        }

        // ---- Contacts -----------------------------------------------------------------------------------------

        /// <summary>One touching pair in a step, as first seen: B's side faces A along normal.</summary>
        private sealed class Contact
        {
            internal Collider2D a, b;
            internal Rigidbody2D bodyA, bodyB;
            internal bool trigger;
            internal Vector2 point, normal;      // normal points from B toward A
            internal Vector2 relativeVelocity;   // A's velocity minus B's at the point, before resolution
        }

        /// <summary>Whether a pair meets at all, and whether as a trigger pair.</summary>
        private static bool Eligible(Collider2D a, Rigidbody2D bodyA, Collider2D b, Rigidbody2D bodyB, out bool trigger)
        {
            trigger = a.isTrigger || b.isTrigger;
            if ((bodyA != null && ReferenceEquals(bodyA, bodyB)) || ignored.Contains((a, b))) return false;
            if (trigger) return Moving(bodyA) || Moving(bodyB);
            if (Dynamic(bodyA) || Dynamic(bodyB)) return true;
            // Kinematic bodies meet kinematic and static ones only with full kinematic contacts.
            return (Moving(bodyA) && bodyA.useFullKinematicContacts) || (Moving(bodyB) && bodyB.useFullKinematicContacts);
        }

        private static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>Each moving collider against every other one (shapes as they stand in this substep).</summary>
        private static void Collide(List<(Collider2D collider, Rigidbody2D body)> live, Shape[] shapes, Dictionary<(int, int), Contact> contacts)
        {
            for (int i = 0; i < live.Count; i++)
            {
                (Collider2D a, Rigidbody2D bodyA) = live[i];
                if (!Moving(bodyA)) continue;
                for (int j = 0; j < live.Count; j++)
                {
                    (Collider2D b, Rigidbody2D bodyB) = live[j];
                    if (i == j || (Moving(bodyB) && j < i)) continue;
                    if (!shapes[i].Near(shapes[j], ContactOffset)) continue;
                    if (!Eligible(a, bodyA, b, bodyB, out bool trigger)) continue;
                    ColliderDistance2D d = Distance(shapes[i], shapes[j]);
                    if (d.distance > (trigger ? 0f : ContactOffset)) continue;
                    Vector2 point = (d.pointA + d.pointB) * 0.5f;
                    var key = Key(a, b);
                    if (!contacts.ContainsKey(key))
                    {
                        contacts[key] = new Contact
                        {
                            a = a, b = b, bodyA = bodyA, bodyB = bodyB, trigger = trigger, point = point, normal = -d.normal,
                            relativeVelocity = PointVelocity(bodyA, point) - PointVelocity(bodyB, point),
                        };
                    }
                    // Resolved in the substep it is seen (a touch closing in bounces now), so a velocity that the
                    // step's collision messages set is what the bodies leave with.
                    if (!trigger) Resolve(live, shapes, i, j, d, point);
                }
            }
        }

        /// <summary>Pushes the free bodies apart (by inverse mass) and takes away their closing speed, bounced back.</summary>
        private static void Resolve(List<(Collider2D collider, Rigidbody2D body)> live, Shape[] shapes, int i, int j, ColliderDistance2D d, Vector2 point)
        {
            (Collider2D a, Rigidbody2D bodyA) = live[i];
            (Collider2D b, Rigidbody2D bodyB) = live[j];
            float invA = InverseMass(bodyA), invB = InverseMass(bodyB), sum = invA + invB;
            if (sum <= 0f) return;
            Vector2 n = -d.normal; // from B toward A
            float depth = Mathf.Max(0f, -d.distance);
            if (invA > 0f) Shift(live, shapes, bodyA, n * (depth * invA / sum));
            if (invB > 0f) Shift(live, shapes, bodyB, -n * (depth * invB / sum));
            float closing = Vector2.Dot(PointVelocity(bodyA, point) - PointVelocity(bodyB, point), n);
            if (closing >= 0f) return;
            float bounce = -closing < BounceThreshold ? 0f : Mathf.Max(Bounciness(a), Bounciness(b));
            float impulse = -(1f + bounce) * closing / sum;
            if (invA > 0f) bodyA.linearVelocity += n * (impulse * invA);
            if (invB > 0f) bodyB.linearVelocity -= n * (impulse * invB);
        }

        private static void Shift(List<(Collider2D collider, Rigidbody2D body)> live, Shape[] shapes, Rigidbody2D body, Vector2 delta)
        {
            body.position += delta;
            for (int k = 0; k < live.Count; k++)
            {
                if (ReferenceEquals(live[k].body, body)) shapes[k] = shapes[k].Moved(delta);
            }
        }

        private static float Bounciness(Collider2D c) => c.sharedMaterial != null ? c.sharedMaterial.bounciness : 0f;

        /// <summary>Sends Exit for pairs that stopped touching, then Enter or Stay for this step's pairs.</summary>
        private static void Dispatch(Dictionary<(int, int), Contact> contacts)
        {
            Dictionary<(int, int), Contact> previous = previousContacts;
            previousContacts = contacts;
            foreach (var entry in previous)
            {
                if (contacts.TryGetValue(entry.Key, out Contact now) && now.trigger == entry.Value.trigger) continue;
                Send(entry.Value, "Exit", true);
            }
            foreach (var entry in contacts)
            {
                bool stay = previous.TryGetValue(entry.Key, out Contact before) && before.trigger == entry.Value.trigger;
                Send(entry.Value, stay ? "Stay" : "Enter", false);
            }
        }

        private static void Send(Contact c, string phase, bool exit)
        {
            if (c.trigger)
            {
                SendTo(c.a, c.bodyA, "OnTrigger" + phase + "2D", c.b);
                SendTo(c.b, c.bodyB, "OnTrigger" + phase + "2D", c.a);
                return;
            }
            SendTo(c.a, c.bodyA, "OnCollision" + phase + "2D", Report(c.b, c.bodyB, c.a, c.bodyA, c.point, c.normal, -c.relativeVelocity, exit));
            SendTo(c.b, c.bodyB, "OnCollision" + phase + "2D", Report(c.a, c.bodyA, c.b, c.bodyB, c.point, -c.normal, c.relativeVelocity, exit));
        }

        /// <summary>
        /// The collision as one side sees it: collider and rigidbody are the other side's, the contact normal
        /// points from the other side toward this one, and relativeVelocity is the other's velocity minus this one's.
        /// </summary>
        private static Collision2D Report(Collider2D other, Rigidbody2D otherBody, Collider2D own, Rigidbody2D ownBody,
            Vector2 point, Vector2 normal, Vector2 relativeVelocity, bool exit) => new Collision2D
        {
            collider = other, rigidbody = otherBody, otherCollider = own, otherRigidbody = ownBody,
            relativeVelocity = relativeVelocity,
            contacts = exit ? new ContactPoint2D[0] : new[] { new ContactPoint2D { point = point, normal = normal } },
        };

        /// <summary>Messages go to the scripts on the collider's object and on its body's object.</summary>
        private static void SendTo(Collider2D collider, Rigidbody2D body, string message, object argument)
        {
            if (collider.destroyed) return;
            Engine.SendToObject(collider.gameObject, message, argument);
            if (body != null && !body.destroyed && body.gameObject != collider.gameObject)
                Engine.SendToObject(body.gameObject, message, argument);
        }

        // ---- Queries ------------------------------------------------------------------------------------------

        private static bool Passes(Collider2D c, ContactFilter2D filter) =>
            (filter.useTriggers || !c.isTrigger) && (!filter.useLayerMask || (filter.layerMask & (1 << c.gameObject.layer)) != 0);

        /// <summary>The distance between two colliders' shapes; invalid (and infinitely far) when either is off.</summary>
        internal static ColliderDistance2D Distance(Collider2D a, Collider2D b)
        {
            if (!Usable(a) || !Usable(b)) return new ColliderDistance2D { distance = float.PositiveInfinity };
            return Distance(ShapeOf(a), ShapeOf(b));
        }

        /// <summary>True when the pair may touch and their shapes overlap or lie within the contact offset.</summary>
        internal static bool IsTouching(Collider2D a, Collider2D b)
        {
            if (!Usable(a) || !Usable(b)) return false;
            Rigidbody2D bodyA = a.attachedRigidbody, bodyB = b.attachedRigidbody;
            if (!Takes(bodyA) || !Takes(bodyB) || !Eligible(a, bodyA, b, bodyB, out bool trigger)) return false;
            return Distance(a, b).distance <= (trigger ? 0f : ContactOffset);
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results)
        {
            Shape circle = Shape.Circle(point, radius);
            var hits = LiveColliders()
                .Where(entry => Passes(entry.collider, contactFilter))
                .Select(entry => (entry.collider, distance: Distance(circle, ShapeOf(entry.collider)).distance))
                .Where(hit => hit.distance <= 0f)
                .OrderBy(hit => hit.distance)
                .Take(results.Length)
                .ToArray();
            for (int i = 0; i < hits.Length; i++) results[i] = hits[i].collider;
            return hits.Length;
        }

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance) =>
            Cast(Shape.Circle(origin, radius), null, direction, contactFilter, results, distance);

        /// <summary>The collider's own shape swept along direction; its own body's colliders are skipped.</summary>
        internal static int Cast(Collider2D collider, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance) =>
            Cast(ShapeOf(collider), collider, direction, filter, results, distance);

        private static int Cast(Shape shape, Collider2D self, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance)
        {
            Vector2 unit = direction.normalized;
            float reach = unit == Vector2.zero ? 0f : Mathf.Max(0f, distance);
            Rigidbody2D ownBody = self != null ? self.attachedRigidbody : null;
            var hits = new List<RaycastHit2D>();
            foreach ((Collider2D c, Rigidbody2D body) in LiveColliders())
            {
                if (ReferenceEquals(c, self) || (ownBody != null && ReferenceEquals(body, ownBody)) || !Passes(c, filter)) continue;
                if (!Sweep(shape, unit, reach, ShapeOf(c), out float travelled, out ColliderDistance2D at)) continue;
                hits.Add(new RaycastHit2D
                {
                    collider = c, point = at.pointB, normal = -at.normal, distance = travelled, centroid = shape.center + unit * travelled,
                });
            }
            int count = 0;
            foreach (RaycastHit2D hit in hits.OrderBy(h => h.distance).Take(results.Length)) results[count++] = hit;
            return count;
        }
    }
}
