// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Contacts
{
    public struct Manifold
    {
        /// <summary>Unit normal from the other fixture toward the fixture whose callback runs.</summary>
        public Vector2 LocalNormal;
    }

    /// <summary>Two fixtures that touch. A is the circle; Normal points from B toward A.</summary>
    public class Contact
    {
        public Manifold Manifold;

        internal readonly Fixture A, B;
        internal readonly long Key;
        internal int Stamp;
        internal bool Enabled = true;
        internal Vector2 Normal, Point;
        internal float Depth;
        Vector2 rA, rB;
        float massN, massT, pn, pt, friction, bias;

        internal Contact(Fixture a, Fixture b, long key) { A = a; B = b; Key = key; }

        static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }

        Vector2 RelativeVelocity()
        {
            Body a = A.Body, b = B.Body;
            return a.vel + new Vector2(-a.angVel * rA.Y, a.angVel * rA.X)
                 - b.vel - new Vector2(-b.angVel * rB.Y, b.angVel * rB.X);
        }

        /// <summary>Sets up the impulse solve; false when neither body can move.</summary>
        internal bool Prepare(float h)
        {
            Body a = A.Body, b = B.Body;
            rA = Point - a.pos;
            rB = Point - b.pos;
            Vector2 t = new Vector2(-Normal.Y, Normal.X);
            float an = Cross(rA, Normal), bn = Cross(rB, Normal), at = Cross(rA, t), bt = Cross(rB, t);
            float k = a.invMass + b.invMass;
            float kn = k + a.invI * an * an + b.invI * bn * bn, kt = k + a.invI * at * at + b.invI * bt * bt;
            if (kn <= 0) return false;
            massN = 1 / kn;
            massT = 1 / kt;
            pn = pt = 0;
            friction = (float)Math.Sqrt(A.Friction * B.Friction);
            float vn = Vector2.Dot(RelativeVelocity(), Normal);
            // Bounce when hitting hard; otherwise let a small gap close, so a resting body lies in touch.
            bias = vn < -1f ? -Math.Max(A.Restitution, B.Restitution) * vn : Math.Min(Depth, 0) / h;
            return true;
        }

        internal void SolveVelocity()
        {
            float vn = Vector2.Dot(RelativeVelocity(), Normal);
            float p = Math.Max(pn + massN * (bias - vn), 0);
            Apply(Normal * (p - pn));
            pn = p;

            Vector2 t = new Vector2(-Normal.Y, Normal.X);
            float vt = Vector2.Dot(RelativeVelocity(), t);
            float max = friction * pn;
            p = MathHelper.Clamp(pt - massT * vt, -max, max);
            Apply(t * (p - pt));
            pt = p;
        }

        void Apply(Vector2 p)
        {
            Body a = A.Body, b = B.Body;
            a.vel += p * a.invMass;
            a.angVel += a.invI * Cross(rA, p);
            b.vel -= p * b.invMass;
            b.angVel -= b.invI * Cross(rB, p);
        }
    }
}
