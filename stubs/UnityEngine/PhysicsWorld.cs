// Stand-in of Unity's 2D physics world: the fixed-step simulation, contact dispatch and shape queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics2D
    {
        internal interface IShape
        {
            Bounds Bounds();
            Vector2 ClosestPoint(Vector2 point);
        }

        internal static IShape ShapeOf(Collider2D collider) => throw new NotImplementedException();
        internal static ColliderDistance2D Distance(Collider2D a, Collider2D b) => throw new NotImplementedException();
        internal static bool IsTouching(Collider2D a, Collider2D b) => throw new NotImplementedException();
        internal static int Cast(Collider2D collider, Vector2 direction, ContactFilter2D filter, RaycastHit2D[] results, float distance) => throw new NotImplementedException();
        internal static float Inertia(Rigidbody2D body) => throw new NotImplementedException();
        internal static void Simulate(float step) { }
        internal static void ResetWorld() => ignored.Clear();

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) => throw new NotImplementedException();
        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance) => throw new NotImplementedException();
    }
}
