// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
// Shapes (a circle and a rectangle centred on its body) and the three collision tests the game needs.
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision.Shapes
{
    public abstract class Shape
    {
        internal abstract float Area { get; }
        internal abstract float InertiaPerMass { get; }
        internal abstract void Bounds(Vector2 p, float angle, out Vector2 min, out Vector2 max);
        internal abstract bool Contains(Vector2 p, float angle, Vector2 point);
    }

    public sealed class CircleShape : Shape
    {
        internal readonly float Radius;
        internal CircleShape(float radius) { Radius = radius; }
        internal override float Area => MathHelper.Pi * Radius * Radius;
        internal override float InertiaPerMass => Radius * Radius / 2;
        internal override void Bounds(Vector2 p, float angle, out Vector2 min, out Vector2 max)
        {
            min = new Vector2(p.X - Radius, p.Y - Radius);
            max = new Vector2(p.X + Radius, p.Y + Radius);
        }
        internal override bool Contains(Vector2 p, float angle, Vector2 point) =>
            Vector2.DistanceSquared(p, point) <= Radius * Radius;
    }

    /// <summary>A rectangle centred on its body: the only polygon the game makes.</summary>
    public sealed class PolygonShape : Shape
    {
        internal readonly Vector2 Half;
        internal PolygonShape(float halfWidth, float halfHeight) { Half = new Vector2(halfWidth, halfHeight); }
        internal override float Area => 4 * Half.X * Half.Y;
        internal override float InertiaPerMass => (Half.X * Half.X + Half.Y * Half.Y) / 3;
        internal override void Bounds(Vector2 p, float angle, out Vector2 min, out Vector2 max)
        {
            float c = Math.Abs((float)Math.Cos(angle)), s = Math.Abs((float)Math.Sin(angle));
            Vector2 e = new Vector2(c * Half.X + s * Half.Y, s * Half.X + c * Half.Y);
            min = p - e;
            max = p + e;
        }
        internal override bool Contains(Vector2 p, float angle, Vector2 point)
        {
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            Vector2 w = point - p;
            return Math.Abs(c * w.X + s * w.Y) <= Half.X && Math.Abs(c * w.Y - s * w.X) <= Half.Y;
        }
    }
}

namespace FarseerPhysics.Collision
{
    /// <summary>Circle against circle or rectangle, and rectangle against rectangle. The normal points
    /// from the other shape toward the first; depth &gt; 0 is overlap. False (or no points) when the gap
    /// is wider than margin.</summary>
    internal static class Collide
    {
        internal static bool Circles(Vector2 a, float ra, Vector2 b, float rb, float margin,
                                     out Vector2 n, out float depth, out Vector2 point)
        {
            Vector2 d = a - b;
            float dist = d.Length();
            depth = ra + rb - dist;
            n = dist > 1e-6f ? d / dist : Vector2.UnitY;
            point = a - n * (ra - depth * 0.5f);
            return depth > -margin;
        }

        internal static bool CircleBox(Vector2 c, float r, Vector2 p, float angle, Vector2 h, float margin,
                                       out Vector2 n, out float depth, out Vector2 point)
        {
            // Work in the box's frame, so that huge boxes (the walls) keep their precision.
            float cs = (float)Math.Cos(angle), sn = (float)Math.Sin(angle);
            Vector2 w = c - p;
            float lx = cs * w.X + sn * w.Y, ly = cs * w.Y - sn * w.X;
            float dx = lx - MathHelper.Clamp(lx, -h.X, h.X), dy = ly - MathHelper.Clamp(ly, -h.Y, h.Y);
            float nx, ny;
            if (dx != 0 || dy != 0)
            {
                float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                depth = r - dist;
                nx = dx / dist;
                ny = dy / dist;
            }
            else
            {
                // Centre inside the box: push out through the nearest side.
                float ex = h.X - Math.Abs(lx), ey = h.Y - Math.Abs(ly);
                if (ex < ey) { nx = lx < 0 ? -1 : 1; ny = 0; depth = r + ex; }
                else { nx = 0; ny = ly < 0 ? -1 : 1; depth = r + ey; }
            }
            n = new Vector2(cs * nx - sn * ny, sn * nx + cs * ny);
            point = c - n * (r - depth * 0.5f);
            return depth > -margin;
        }

        /// <summary>The face of the two boxes that overlaps least holds the other box's nearest edge:
        /// that edge, cut to the face's length, gives up to two points within margin of the face.</summary>
        internal static int Boxes(Vector2 a, float angleA, Vector2 ha, Vector2 b, float angleB, Vector2 hb, float margin,
                                  out Vector2 n, out float depth, Vector2[] points)
        {
            // Each box's own axes, turned once.
            Vector2 ua = Axis(angleA), va = new Vector2(-ua.Y, ua.X), ub = Axis(angleB), vb = new Vector2(-ub.Y, ub.X);
            Vector2 d = a - b;
            n = Vector2.UnitY;
            depth = float.MaxValue;
            bool onB = true;
            for (int k = 0; k < 4; k++)
            {
                Vector2 axis = k == 0 ? ub : k == 1 ? vb : k == 2 ? ua : va;
                float overlap = Extent(ha, ua, va, axis) + Extent(hb, ub, vb, axis) - Math.Abs(Vector2.Dot(d, axis));
                if (overlap < depth) { depth = overlap; n = Vector2.Dot(d, axis) < 0 ? -axis : axis; onB = k < 2; }
            }
            if (depth <= -margin) return 0;

            // The face: its outward normal, middle, direction and half length.
            Vector2 normal = onB ? n : -n, hf = onB ? hb : ha, hi = onB ? ha : hb;
            Vector2 uf = onB ? ub : ua, vf = onB ? vb : va, u = onB ? ua : ub, v = onB ? va : vb;
            Vector2 face = (onB ? b : a) + normal * Extent(hf, uf, vf, normal), along = new Vector2(-normal.Y, normal.X);
            float length = Extent(hf, uf, vf, along);

            // The edge of the other box that faces it most.
            bool acrossU = Math.Abs(Vector2.Dot(u, normal)) >= Math.Abs(Vector2.Dot(v, normal));
            Vector2 facing = acrossU ? u : v;
            if (Vector2.Dot(facing, normal) > 0) facing = -facing;
            Vector2 middle = (onB ? a : b) + facing * (acrossU ? hi.X : hi.Y), side = acrossU ? v * hi.Y : u * hi.X;
            Vector2 e1 = middle - side, e2 = middle + side;
            float s1 = Vector2.Dot(e1 - face, along), s2 = Vector2.Dot(e2 - face, along);

            int count = 0;
            for (int i = 0; i < 2; i++)
            {
                float s = MathHelper.Clamp(i == 0 ? s1 : s2, -length, length);
                Vector2 p = Vector2.Lerp(e1, e2, MathHelper.Clamp((s - s1) / (s2 - s1), 0, 1));
                float gap = Vector2.Dot(p - face, normal);
                if (gap < margin) points[count++] = p - normal * (gap * 0.5f);
            }
            return count;
        }

        static Vector2 Axis(float angle) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));

        /// <summary>Half the length of the shadow on an axis of a box with half sizes h along u and v.</summary>
        static float Extent(Vector2 h, Vector2 u, Vector2 v, Vector2 axis) =>
            Math.Abs(Vector2.Dot(axis, u)) * h.X + Math.Abs(Vector2.Dot(axis, v)) * h.Y;
    }
}
