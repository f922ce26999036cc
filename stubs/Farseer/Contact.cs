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

    /// <summary>Two fixtures that touch, at one point or at two where box faces meet. A is the
    /// circle, if one of them is; Normal points from B toward A.</summary>
    public class Contact
    {
        public Manifold Manifold;

        internal readonly Fixture A, B;
        internal readonly long Key;
        internal int Stamp, Count;
        internal bool Enabled;
        internal Vector2 Normal;
        internal readonly Vector2[] Points = new Vector2[2];
        internal float Depth;
        readonly Vector2[] rA = new Vector2[2], rB = new Vector2[2];
        readonly float[] massN = new float[2], massT = new float[2], pn = new float[2], pt = new float[2], bias = new float[2];
        float friction;

        internal Contact(Fixture a, Fixture b, long key) { A = a; B = b; Key = key; }

        static float Cross(Vector2 a, Vector2 b) { return a.X * b.Y - a.Y * b.X; }

        Vector2 RelativeVelocity(int i)
        {
            Body a = A.Body, b = B.Body;
            return a.vel + new Vector2(-a.angVel * rA[i].Y, a.angVel * rA[i].X)
                 - b.vel - new Vector2(-b.angVel * rB[i].Y, b.angVel * rB[i].X);
        }

        /// <summary>Sets up the impulse solve; false when neither body can move.</summary>
        internal bool Prepare(float h)
        {
            Body a = A.Body, b = B.Body;
            Vector2 t = new Vector2(-Normal.Y, Normal.X);
            friction = (float)Math.Sqrt(A.Friction * B.Friction);
            for (int i = 0; i < Count; i++)
            {
                rA[i] = Points[i] - a.pos;
                rB[i] = Points[i] - b.pos;
                float an = Cross(rA[i], Normal), bn = Cross(rB[i], Normal), at = Cross(rA[i], t), bt = Cross(rB[i], t);
                float k = a.invMass + b.invMass;
                float kn = k + a.invI * an * an + b.invI * bn * bn, kt = k + a.invI * at * at + b.invI * bt * bt;
                if (kn <= 0) return false;
                massN[i] = 1 / kn;
                massT[i] = 1 / kt;
                pn[i] = pt[i] = 0;
                float vn = Vector2.Dot(RelativeVelocity(i), Normal);
                // Bounce when hitting hard; otherwise let a small gap close, so a resting body lies in touch.
                bias[i] = vn < -1f ? -Math.Max(A.Restitution, B.Restitution) * vn : Math.Min(Depth, 0) / h;
            }
            return true;
        }

        internal void SolveVelocity()
        {
            Vector2 t = new Vector2(-Normal.Y, Normal.X);
            for (int i = 0; i < Count; i++)
            {
                float vn = Vector2.Dot(RelativeVelocity(i), Normal);
                float p = Math.Max(pn[i] + massN[i] * (bias[i] - vn), 0);
                Apply(i, Normal * (p - pn[i]));
                pn[i] = p;

                float vt = Vector2.Dot(RelativeVelocity(i), t);
                float max = friction * pn[i];
                p = MathHelper.Clamp(pt[i] - massT[i] * vt, -max, max);
                Apply(i, t * (p - pt[i]));
                pt[i] = p;
            }
        }

        void Apply(int i, Vector2 p)
        {
            Body a = A.Body, b = B.Body;
            a.vel += p * a.invMass;
            a.angVel += a.invI * Cross(rA[i], p);
            b.vel -= p * b.invMass;
            b.angVel -= b.invI * Cross(rB[i], p);
        }
    }
}
