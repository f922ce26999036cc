// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
// Sequential impulses on circle and box contacts, in sub-steps short enough that nothing tunnels.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;

namespace FarseerPhysics.Dynamics
{
    public struct FixtureProxy
    {
        public Fixture Fixture;
    }

    public delegate void BroadphaseDelegate(ref FixtureProxy proxyA, ref FixtureProxy proxyB);

    public class ContactManager
    {
        /// <summary>Raised in each Step for every pair of fixtures whose bounding boxes overlap,
        /// at least one of them on a dynamic body.</summary>
        public BroadphaseDelegate OnBroadphaseCollision;

        internal ContactManager() { }
    }

    public class World
    {
        const float Margin = 0.03f;     // a gap this small still counts as touching
        const float Slop = 0.01f;       // overlap the position correction leaves alone
        const float MaxMove = 0.5f;     // farthest a body may travel in one sub-step
        const float BaseStep = 1 / 120f;
        const int VelocityIterations = 8, PositionIterations = 3, MaxSubSteps = 128;

        struct Entry { public Fixture F; public Vector2 Min, Max; }
        struct Pair { public Fixture A, B; }

        /// <summary>
        /// Gravity is fixed when the world is made, while Farseer's World lets it be changed
        /// through a public Gravity.
        /// </summary>
        readonly Vector2 gravity;
        readonly List<Body> bodies = new List<Body>(), moving = new List<Body>();
        readonly Dictionary<long, Contact> contacts = new Dictionary<long, Contact>();
        readonly List<Entry> statics = new List<Entry>(), tall = new List<Entry>();
        readonly List<Pair> pairs = new List<Pair>();
        readonly Vector2[] points = new Vector2[2];
        readonly List<Contact> begun = new List<Contact>(), ended = new List<Contact>(), active = new List<Contact>();
        static readonly Comparison<Entry> ByBottom = (a, b) => a.Min.Y.CompareTo(b.Min.Y);
        Body[] snapshot = new Body[0];
        int count, stamp;
        float tallest;

        public World(Vector2 gravity) { this.gravity = gravity; }

        public ContactManager ContactManager { get; } = new ContactManager();

        internal void AddBody(Body b) => bodies.Add(b);

        /// <summary>Takes the body out; its enabled contacts raise OnSeparation.</summary>
        public void RemoveBody(Body body)
        {
            // The body leaves at once, even from inside a Step's callbacks, whereas Farseer queues
            // a removed body and takes it out at the start of the next Step.
            bodies.Remove(body);
            body.world = null;
            List<Contact> gone = new List<Contact>();
            foreach (Contact c in contacts.Values) if (c.A.Body == body || c.B.Body == body) gone.Add(c);
            foreach (Contact c in gone) contacts.Remove(c.Key);
            foreach (Contact c in gone) Separate(c);
        }

        public void Step(float dt)
        {
            count = bodies.Count;
            if (snapshot.Length < count) snapshot = new Body[count * 2];
            bodies.CopyTo(snapshot);
            for (int i = 0; i < count; i++)
            {
                Body b = snapshot[i];
                b.stepForce = b.force; b.stepTorque = b.torque;
                b.force = Vector2.Zero; b.torque = 0;
            }
            BuildStatics();

            // Here the delegate only reports pairs, once per Step and before the sub-steps, and
            // contacts are found whether it is set or not; in Farseer it defaults to the contact
            // manager's AddPair, and a replacement must call that for any contact to be made.
            BroadphaseDelegate handler = ContactManager.OnBroadphaseCollision;
            if (handler != null)
            {
                FindPairs(0);
                foreach (Pair p in pairs)
                {
                    FixtureProxy a = new FixtureProxy { Fixture = p.A }, b = new FixtureProxy { Fixture = p.B };
                    handler(ref a, ref b);
                }
            }

            float left = dt, g = gravity.Length();
            // Farseer solves a Step once and catches fast bodies by time of impact; here dt is cut
            // into equal sub-steps, each sized so that the fastest body moves at most MaxMove, and
            // the last allowed sub-step takes whatever time is left.
            for (int n = 0; left > 1e-7f && n < MaxSubSteps; n++)
            {
                Collect();
                float speed = 0;
                foreach (Body b in moving) speed = Math.Max(speed, b.vel.Length() + (b.IgnoreGravity ? 0 : g * BaseStep));
                float hMax = speed * BaseStep > MaxMove ? MaxMove / speed : BaseStep;
                float h = n == MaxSubSteps - 1 ? left : left / Math.Max(1f, (float)Math.Ceiling(left / hMax - 1e-4f));
                SubStep(Math.Min(h, left));
                left -= h;
            }

            active.Clear();
            foreach (Contact c in contacts.Values) if (c.Stamp == stamp && c.Enabled) active.Add(c);
            foreach (Contact c in active) { c.A.RaiseAfter(c.B, c, c.Normal); c.B.RaiseAfter(c.A, c, -c.Normal); }
        }

        bool Live(Body b) => b.world == this && b.Enabled;

        void Collect()
        {
            moving.Clear();
            for (int i = 0; i < count; i++)
                if (Live(snapshot[i]) && snapshot[i].BodyType == BodyType.Dynamic) moving.Add(snapshot[i]);
        }

        // Static fixtures sorted by their bottom edge; very tall ones (the walls) kept apart.
        void BuildStatics()
        {
            statics.Clear(); tall.Clear(); tallest = 0;
            for (int i = 0; i < count; i++)
                if (snapshot[i].Enabled && snapshot[i].BodyType == BodyType.Static)
                    foreach (Fixture f in snapshot[i].fixtures)
                    {
                        Entry e = new Entry { F = f };
                        f.GetBounds(out e.Min, out e.Max);
                        float height = e.Max.Y - e.Min.Y;
                        if (height > 100) tall.Add(e);
                        else { statics.Add(e); tallest = Math.Max(tallest, height); }
                    }
            statics.Sort(ByBottom);
        }

        static bool Overlap(Vector2 minA, Vector2 maxA, Vector2 minB, Vector2 maxB) =>
            minA.X <= maxB.X && minB.X <= maxA.X && minA.Y <= maxB.Y && minB.Y <= maxA.Y;

        void AddStatic(Fixture fa, Entry e, Vector2 min, Vector2 max)
        {
            if (Overlap(min, max, e.Min, e.Max) && Live(e.F.Body) && e.F.Body.BodyType == BodyType.Static)
                pairs.Add(new Pair { A = fa, B = e.F });
        }

        /// <summary>Pairs whose boxes, grown by pad, overlap; the first fixture is on a dynamic body.</summary>
        void FindPairs(float pad)
        {
            pairs.Clear();
            Collect();
            Vector2 p = new Vector2(pad), min, max, min2, max2;
            for (int i = 0; i < moving.Count; i++)
                foreach (Fixture fa in moving[i].fixtures)
                {
                    fa.GetBounds(out min, out max);
                    min -= p; max += p;
                    foreach (Entry e in tall) AddStatic(fa, e, min, max);
                    int lo = 0, hi = statics.Count;
                    float lowest = min.Y - tallest;
                    while (lo < hi) { int mid = (lo + hi) >> 1; if (statics[mid].Min.Y < lowest) lo = mid + 1; else hi = mid; }
                    for (; lo < statics.Count && statics[lo].Min.Y <= max.Y; lo++) AddStatic(fa, statics[lo], min, max);
                    for (int j = i + 1; j < moving.Count; j++)
                        foreach (Fixture fb in moving[j].fixtures)
                        {
                            fb.GetBounds(out min2, out max2);
                            if (Overlap(min - p, max + p, min2, max2)) pairs.Add(new Pair { A = fa, B = fb });
                        }
                }
        }

        void SubStep(float h)
        {
            stamp++;
            foreach (Body b in moving)
            {
                if (!b.IgnoreGravity) b.vel += gravity * h;
                b.vel += b.stepForce * (b.invMass * h);
                b.angVel += b.stepTorque * b.invI * h;
            }

            begun.Clear();
            FindPairs(Margin);
            foreach (Pair p in pairs) Touch(p.A, p.B);

            // Events: first the pairs that stopped touching, then those not enabled yet: a contact
            // whose OnCollision said no is asked again while the shapes overlap.
            ended.Clear();
            foreach (Contact c in contacts.Values) if (c.Stamp != stamp) ended.Add(c);
            foreach (Contact c in ended) contacts.Remove(c.Key);
            foreach (Contact c in ended) Separate(c);
            foreach (Contact c in begun)
            {
                bool a = c.A.RaiseCollision(c.B, c, c.Normal);
                bool b = c.B.RaiseCollision(c.A, c, -c.Normal);
                c.Enabled = a && b;
            }

            active.Clear();
            foreach (Contact c in contacts.Values)
                if (c.Stamp == stamp && c.Enabled && !c.A.IsSensor && !c.B.IsSensor && c.Prepare(h)) active.Add(c);
            for (int k = 0; k < VelocityIterations; k++)
                foreach (Contact c in active) c.SolveVelocity();

            foreach (Body b in moving) { b.pos += b.vel * h; b.angle += b.angVel * h; }

            // Push overlapping bodies apart (positions only, so no energy is added).
            Vector2 n;
            float depth;
            for (int k = 0; k < PositionIterations; k++)
                foreach (Contact c in active)
                {
                    Measure(c.A, c.B, out n, out depth, points);
                    Body a = c.A.Body, b = c.B.Body;
                    float im = a.invMass + b.invMass, push = Math.Min(0.4f * (depth - Slop), 2f);
                    if (push <= 0 || im <= 0) continue;
                    a.pos += n * (push / im * a.invMass);
                    b.pos -= n * (push / im * b.invMass);
                }
        }

        /// <summary>A is the circle, if one of them is; the normal points from B toward A. Fills
        /// points and tells how many touch: none, one, or two where box faces meet.</summary>
        static int Measure(Fixture a, Fixture b, out Vector2 n, out float depth, Vector2[] points)
        {
            float margin = a.IsSensor || b.IsSensor ? 0 : Margin;
            CircleShape ca = a.shape as CircleShape, cb = b.shape as CircleShape;
            // Any shape that is not a circle is read as a centred rectangle here, while Farseer
            // also collides general polygons, edges and loops.
            if (ca == null)
                return Collide.Boxes(a.Body.pos, a.Body.angle, ((PolygonShape)a.shape).Half,
                                     b.Body.pos, b.Body.angle, ((PolygonShape)b.shape).Half, margin, out n, out depth, points);
            if (cb != null) return Collide.Circles(a.Body.pos, ca.Radius, b.Body.pos, cb.Radius, margin, out n, out depth, out points[0]) ? 1 : 0;
            PolygonShape pb = (PolygonShape)b.shape;
            return Collide.CircleBox(a.Body.pos, ca.Radius, b.Body.pos, b.Body.angle, pb.Half, margin, out n, out depth, out points[0]) ? 1 : 0;
        }

        void Touch(Fixture a, Fixture b)
        {
            if (!a.Accepts(b)) return;
            if (!(a.shape is CircleShape)) { Fixture t = a; a = b; b = t; }
            long key = a.id < b.id ? ((long)a.id << 32) | (uint)b.id : ((long)b.id << 32) | (uint)a.id;
            Contact c;
            if (contacts.TryGetValue(key, out c) && c.A != a) { Fixture t = a; a = b; b = t; }
            Vector2 n;
            float depth;
            int touching = Measure(a, b, out n, out depth, points);
            if (touching == 0) return;
            if (c == null) contacts[key] = c = new Contact(a, b, key);
            c.Stamp = stamp; c.Normal = n; c.Depth = depth; c.Count = touching;
            points.CopyTo(c.Points, 0);
            if (!c.Enabled) begun.Add(c);
        }

        /// <summary>Only a contact that was enabled raises OnSeparation.</summary>
        static void Separate(Contact c)
        {
            if (c.Enabled) { c.A.RaiseSeparation(c.B); c.B.RaiseSeparation(c.A); }
        }
    }
}
