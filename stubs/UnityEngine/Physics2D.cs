// Stand-in of Unity's 2D physics (Physics2D, Rigidbody2D, colliders, joints, contacts, queries), plain: bodies
// integrate in fixed steps, overlapping shapes send trigger and collision messages, queries answer from the shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum ForceMode2D { Force, Impulse }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode2D { Discrete, Continuous }

    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4 }

    public sealed class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public int layerMask;

        public static ContactFilter2D noFilter => new ContactFilter2D { useTriggers = true };

        public void SetLayerMask(int mask)
        {
            layerMask = mask;
            useLayerMask = true;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public Vector2 centroid { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ColliderDistance2D
    {
        public float distance { get; internal set; }
        public bool isValid { get; internal set; }
        public Vector2 pointA { get; internal set; }
        public Vector2 pointB { get; internal set; }
        public Vector2 normal { get; internal set; }
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
    }

    public sealed class Collision2D
    {
        internal ContactPoint2D[] contacts = new ContactPoint2D[0];
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public Rigidbody2D otherRigidbody { get; internal set; }
        public Vector2 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public int contactCount => contacts.Length;
        public ContactPoint2D GetContact(int index) => contacts[index];
    }

    public struct JointAngleLimits2D
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    public class Rigidbody2D : Component
    {
        private Vector2 positionValue;
        private float rotationValue;

        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints2D constraints { get; set; }
        /// <summary>
        /// interpolation and collisionDetectionMode only keep their values here. Unity uses them to
        /// smooth Transform motion and to choose continuous collision detection.
        /// </summary>
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public bool useFullKinematicContacts { get; set; }

        internal Vector2 force;
        internal float torque;
        internal HingeJoint2D stepHinge;   // set during a step when a hinge carries this body
        internal Vector2 stepPivot;        // the hinge's world point during that step
        internal float stepSpin;           // degrees/s the body turns by during the step

        internal override void OnAttached() => Physics2D.Register(this);

        public Vector2 position
        {
            get => transform != null ? (Vector2)transform.position : positionValue;
            // Setting moves the transform at once. In Unity the Transform follows a set position
            // only after the next simulation step.
            set
            {
                positionValue = value;
                if (transform != null) transform.position = new Vector3(value.x, value.y, transform.position.z);
            }
        }

        public float rotation
        {
            get => transform != null ? transform.rotation.eulerAngles.z : rotationValue;
            set
            {
                rotationValue = value;
                if (transform != null) transform.rotation = Quaternion.Euler(0f, 0f, value);
            }
        }

        /// <summary>The area-weighted centre of the body's solid colliders (its position when it has none).</summary>
        public Vector2 worldCenterOfMass => Physics2D.CenterOfMass(this);

        public void AddForce(Vector2 amount, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse) linearVelocity += amount / Mathf.Max(mass, 1e-4f);
            else force += amount;
        }

        public void AddTorque(float amount, ForceMode2D mode = ForceMode2D.Force)
        {
            if (mode == ForceMode2D.Impulse) angularVelocity += amount / Mathf.Max(Physics2D.Inertia(this), 1e-6f) * Mathf.Rad2Deg;
            else torque += amount;
        }

        /// <summary>
        /// Does nothing here, since no body in this stub ever sleeps; Unity's WakeUp wakes a
        /// sleeping body.
        /// </summary>
        public void WakeUp() { }
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>(true);

        internal override void OnAttached() => Physics2D.Register(this);

        public Bounds bounds => Physics2D.ShapeOf(this).Bounds();

        public ColliderDistance2D Distance(Collider2D other) => Physics2D.Distance(this, other);

        public Vector2 ClosestPoint(Vector2 position) => Physics2D.ShapeOf(this).ClosestPoint(position);

        /// <summary>
        /// Measured from the shapes as they stand at the call, unlike Unity, which answers from the
        /// contacts found in the last simulation step.
        /// </summary>
        public bool IsTouching(Collider2D other) => Physics2D.IsTouching(this, other);

        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance) =>
            Physics2D.Cast(this, direction, contactFilter, results, distance);
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
    }

    public sealed class HingeJoint2D : Behaviour
    {
        public Vector2 anchor { get; set; }
        public Vector2 connectedAnchor { get; set; }
        public Rigidbody2D connectedBody { get; set; }
        public bool useLimits { get; set; }
        /// <summary>
        /// useMotor only keeps its value. No motor drives the hinge in this stub, unlike Unity's.
        /// </summary>
        public bool useMotor { get; set; }
        public JointAngleLimits2D limits { get; set; }
        internal float referenceAngle;
        internal bool referenceSet;

        /// <summary>
        /// The hinge's angle from where the joint started, in degrees. It runs opposite to the body's rotation
        /// (PinballFlipper negates its angle range to get the limits): turning the body +10 degrees gives -10.
        /// </summary>
        public float jointAngle
        {
            get
            {
                Rigidbody2D body = GetComponent<Rigidbody2D>();
                return body == null ? 0f : Mathf.DeltaAngle(RelativeAngle(body), ReferenceAngle(body));
            }
        }

        /// <summary>The body's rotation relative to the connected body (or the world).</summary>
        internal float RelativeAngle(Rigidbody2D body) => body.rotation - (connectedBody != null ? connectedBody.rotation : 0f);

        /// <summary>The relative angle when the joint was first used, which jointAngle counts from.</summary>
        internal float ReferenceAngle(Rigidbody2D body)
        {
            if (!referenceSet) { referenceAngle = RelativeAngle(body); referenceSet = true; }
            return referenceAngle;
        }

        /// <summary>The world point the body's anchor is held at.</summary>
        internal Vector2 ConnectedPoint =>
            connectedBody != null ? (Vector2)connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;
    }

    public static partial class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);

        private static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();

        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider2D a, Collider2D b) => ignored.Contains((a, b));

        /// <summary>All layers collide with each other here.</summary>
        public static int GetLayerCollisionMask(int layer) => ~0;

        /// <summary>
        /// Does nothing here, since every step and query reads collider shapes straight from the
        /// transforms; Unity's call pushes pending Transform changes into the physics world.
        /// </summary>
        public static void SyncTransforms() { }
    }
}
