// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
// Shapes (a circle and a rectangle centred on its body) and the two collision tests the game needs.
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
    /// <summary>Circle against circle or rectangle. The normal points from the other shape toward
    /// the circle; depth &gt; 0 is overlap. False when the gap is wider than margin.</summary>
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
    }
}
