/*
 * Places a root's named fixture children for a stage, then checks the layout against fixed
 * clearance rules. The first Apply records each direct child's local transform and active flag.
 * Every call restores that snapshot, hides every child whose name is in the fixture list, then
 * moves and shows those listed for the stage. Validate finds the tightest gaps to the bounds,
 * between fixtures, to the elite spot and to two spawn routes, and logs one error if any rule
 * fails. Lanes and Portals are static lookups filled only for some stages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Stage fixture plan and runtime validation. Each stage shows a subset of
    /// the named fixtures at fixed spots and hides the rest. Validation logs an
    /// error when a fixture crowds the walls, another fixture, the elite start
    /// or the spawn routes.
    /// </summary>
    internal sealed class PinballStageLayout
    {
        internal readonly struct Placement
        {
            internal readonly string Name;
            internal readonly Vector2 Position;
            internal readonly float Rotation;
            internal readonly float Radius;
            internal Placement(string name, float x, float y, float rotation, float radius)
            {
                Name = name; Position = new Vector2(x, y);
                Rotation = rotation; Radius = radius;
            }
        }
        internal readonly struct Lane
        {
            internal readonly Vector2 Position;
            internal readonly Vector2 Size;
            internal readonly Vector2 Direction;
            internal readonly float Speed;
            internal Lane(float x, float y, float width, float height, float dx, float dy, float speed)
            {
                Position = new Vector2(x, y);
                Size = new Vector2(width, height);
                // Direction is normalised, so Speed alone sets the magnitude; (0, 1) points up and
                // (0, -1) down.
                Direction = new Vector2(dx, dy).normalized;
                Speed = speed;
            }
        }
        internal readonly struct Portal
        {
            internal readonly Vector2 Inlet;
            internal readonly Vector2 Outlet;
            internal readonly Vector2 Direction;
            internal Portal(float ix, float iy, float ox, float oy, float dx, float dy)
            {
                Inlet = new Vector2(ix, iy); Outlet = new Vector2(ox, oy);
                Direction = new Vector2(dx, dy).normalized;
            }
        }
        internal const float ReturnSpeed = 7.0f, AttackSpeed = 13.0f;
        /// <summary>
        /// Playfield bounds used only by Validate: x within ±3.45, y between -4.25 and 8.4.
        /// </summary>
        private const float HalfWidth = 3.45f, Top = 8.4f, Bottom = -4.25f;
        /// <summary>
        /// Wall and pair gaps are edge-to-edge, after subtracting radii; EliteRadius and
        /// RouteRadius are subtracted the same way for the elite spot and the spawn routes.
        /// </summary>
        private const float WallClearance = 0.90f, PairClearance = 0.80f,
            EliteRadius = 0.55f, RouteRadius = 0.35f;
        private const float UpperRadius = 0.301f, CenterRadius = 0.288f,
            DeflectorRadius = 0.454f;
        private static readonly Vector2 ElitePosition = new Vector2(0.0f, 7.2f);
        /// <summary>
        /// Only children with these names are hidden and placed; every other child keeps its
        /// restored snapshot state.
        /// </summary>
        private static readonly string[] Names = { "UpperLeft", "UpperRight",
            "Center", "LeftDeflector", "RightDeflector", "LeftSling",
            "RightSling", "UpperDeflector" };
        // Per-stage placements; named fixtures not listed for a stage stay hidden.
        private static readonly Placement[][] Stages = {
            new[]{ new Placement("UpperLeft",-2.00f,2.00f,0,UpperRadius),
                   new Placement("UpperRight",2.00f,3.90f,0,UpperRadius) },
            new[]{ new Placement("UpperLeft",-2.10f,1.70f,0,UpperRadius),
                   new Placement("UpperRight",2.10f,4.50f,0,UpperRadius),
                   new Placement("Center",-2.00f,6.40f,0,CenterRadius) },
            new[]{ new Placement("UpperLeft",-2.00f,5.00f,0,UpperRadius),
                   new Placement("UpperRight",2.05f,4.00f,0,UpperRadius),
                   new Placement("LeftDeflector",-1.95f,1.60f,-42,DeflectorRadius) },
            new[]{ new Placement("UpperLeft",-2.00f,3.90f,0,UpperRadius),
                   new Placement("UpperRight",2.05f,5.30f,0,UpperRadius),
                   new Placement("LeftDeflector",-2.00f,1.30f,-42,DeflectorRadius),
                   new Placement("RightDeflector",2.00f,2.40f,42,DeflectorRadius) },
            new[]{ new Placement("UpperLeft",-2.05f,4.35f,0,UpperRadius),
                   new Placement("UpperRight",2.05f,5.50f,0,UpperRadius),
                   new Placement("Center",-2.05f,6.55f,0,CenterRadius),
                   new Placement("LeftDeflector",-2.00f,1.30f,-42,DeflectorRadius),
                   new Placement("RightDeflector",2.00f,2.60f,42,DeflectorRadius) } };
        /// <summary>
        /// Snapshot of the direct children, taken on the first Apply; children added later are
        /// never restored or placed.
        /// </summary>
        private readonly List<Original> originals = new List<Original>();
        private bool cached;
        internal static Placement[] Obstacles(int stage)
        {
            // Out-of-range stage numbers clamp: 0 reads stage 1 and 9 reads stage 5, so Apply and
            // Validate always get a set.
            return Stages[Mathf.Clamp(stage, 1, Stages.Length) - 1];
        }
        internal static Lane[] Lanes(int stage)
        {
            // Unlike Obstacles, stage numbers are not clamped; stages 3 and 5 each get one upward
            // lane on the left and one downward lane on the right, both at AttackSpeed, and every
            // other stage gets an empty array.
            if (stage == 3) return new[] { new Lane(-2.94f, 1.85f, .32f, 4.5f, 0, 1, AttackSpeed),
                                           new Lane(2.85f, 2.1f, .48f, 3.1f, 0, -1, AttackSpeed) };
            if (stage == 5) return new[] { new Lane(-2.94f, 2.0f, .30f, 4.1f, 0, 1, AttackSpeed),
                                           new Lane(2.87f, 1.25f, .42f, 2.8f, 0, -1, AttackSpeed) };
            return Array.Empty<Lane>();
        }
        internal static Portal[] Portals(int stage)
        {
            // One portal each on stages 4 and 5, with normalised exit direction; other stages get
            // an empty array.
            if (stage == 4) return new[] { new Portal(-2.5f, 5.9f, 1.8f, -1.1f, -0.14f, -1.0f) };
            if (stage == 5) return new[] { new Portal(-1.1f, 5.0f, 1.0f, 3.3f, -0.10f, -1.0f) };
            return Array.Empty<Portal>();
        }
        internal void Apply(Transform root, int stage, UnityEngine.Object context)
        {
            if (root == null) return;
            // The snapshot is taken from the first root only; calling Apply later with a different
            // root still restores and places the first root's children.
            if (!cached)
            {
                foreach (Transform t in root)
                    originals.Add(new Original{Transform=t,Position=t.localPosition,
                        Rotation=t.localRotation,Scale=t.localScale,Active=t.gameObject.activeSelf});
                cached = true;
            }
            // Restoring first undoes the previous stage's moves and visibility before this stage's
            // plan is applied.
            Restore();
            foreach (Original o in originals)
            {
                Transform t = o.Transform;
                if (t == null || Array.IndexOf(Names, t.name) < 0)continue;
                // Hidden first and shown again only if the stage lists its name; break stops at
                // the first matching placement.
                t.gameObject.SetActive(false);
                foreach (Placement p in Obstacles(stage))
                {
                    if (t.name != p.Name)continue;
                    // Writes world position and rotation, so placements are world coordinates
                    // rather than local to root; the child's own z is kept.
                    t.position = new Vector3(p.Position.x,p.Position.y,t.position.z);
                    t.rotation=Quaternion.Euler(0,0,p.Rotation);
                    t.gameObject.SetActive(true);break;
                }
            }
            Validate(stage, context);
        }
        internal void Restore()
        {
            foreach (Original o in originals)
            {
                if (o.Transform == null) continue;
                o.Transform.localPosition = o.Position;
                o.Transform.localRotation = o.Rotation;
                o.Transform.localScale = o.Scale;
                o.Transform.gameObject.SetActive(o.Active);
            }
        }
        /// <summary>
        /// Projects the point onto the segment with t clamped to 0..1. Example: point (1, 0)
        /// against (0, 2) to (0, -2) gives t = 8 / 16 = 0.5, closest point (0, 0), distance 1.
        /// </summary>
        private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 direction = end - start;
            float t = Mathf.Clamp01(Vector2.Dot(point - start,direction)/direction.sqrMagnitude);
            return Vector2.Distance(point,start+direction*t);
        }
        private static void Validate(int stage, UnityEngine.Object context)
        {
            Placement[] set = Obstacles(stage);
            float wall=float.PositiveInfinity, pair=float.PositiveInfinity,
                elite=float.PositiveInfinity, route=float.PositiveInfinity;
            for (int i=0;i<set.Length;i++)
            {
                Placement p=set[i];
                // Smallest of side, top and bottom gaps. Stage 1 UpperLeft (-2, 2, r 0.301) gives
                // 1.149, 6.099 and 5.949, so 1.149.
                wall=Mathf.Min(wall,HalfWidth-Mathf.Abs(p.Position.x)-p.Radius,
                    Top-p.Position.y-p.Radius,p.Position.y-Bottom-p.Radius);
                // Measured on every stage but only enforced from stage 4, where the stage table
                // has an elite.
                elite=Mathf.Min(elite,Vector2.Distance(p.Position,ElitePosition)-p.Radius-EliteRadius);
                for (int side=-1; side<=1; side+=2)
                {
                    // Two routes run from (±1.25, 7.15), or from y 3.6 on stage 1, down to (0,
                    // -3.8); a fixture must not overlap either route.
                    Vector2 start = new Vector2(
                        side * 1.25f, stage == 1 ? 3.6f : 7.15f);
                    route = Mathf.Min(route, DistanceToSegment(
                        p.Position, start, new Vector2(0, -3.8f)) - p.Radius - RouteRadius);
                }
                // Each unordered pair is checked once by starting j after i.
                for (int j=i+1;j<set.Length;j++)pair=Mathf.Min(pair,
                    Vector2.Distance(p.Position,set[j].Position)-p.Radius-set[j].Radius);
            }
            // Logs only; the layout stays applied even when a rule fails.
            if (wall < WallClearance || pair < PairClearance ||
                (stage >= 4 && elite <= PairClearance) || route <= 0)
                Debug.LogError($"Stage {stage} clearance invalid: wall {wall:F3}, pair {pair:F3}, elite {elite:F3}, route {route:F3}",context);
        }
        /// <summary>
        /// Captured state of one child, used by Restore.
        /// </summary>
        private sealed class Original
        {
            internal Transform Transform;
            internal Vector3 Position, Scale;
            internal Quaternion Rotation;
            internal bool Active;
        }
    }
}
