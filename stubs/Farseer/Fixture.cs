// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;

namespace FarseerPhysics.Dynamics
{
    /// <summary>
    /// Only Cat1 and All are defined here; Farseer's Category also has None and Cat2 through Cat31.
    /// </summary>
    [Flags]
    public enum Category { Cat1 = 1, All = int.MaxValue }

    public class CollisionFilter
    {
        public Category CollisionCategories { get; set; } = Category.Cat1;
        public Category CollidesWith { get; set; } = Category.All;
    }

    /// <summary>In each callback fixtureA is the fixture that raises it, fixtureB the other one.</summary>
    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);
    public delegate void AfterCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);
    public delegate void OnSeparationEventHandler(Fixture fixtureA, Fixture fixtureB);

    public class Fixture
    {
        static int lastId;
        internal readonly int id = ++lastId;
        internal readonly Shape shape;
        internal readonly float density;

        internal Fixture(Body body, Shape shape, float density)
        {
            Body = body;
            this.shape = shape;
            this.density = density;
            body.fixtures.Add(this);
            if (body.BodyType == BodyType.Dynamic) body.UpdateMass();
        }

        public Body Body { get; private set; }
        public float Friction { get; set; } = 0.2f;
        public float Restitution { get; set; }
        public object UserData { get; set; }
        public bool IsSensor { get; set; }
        public CollisionFilter CollisionFilter { get; } = new CollisionFilter();

        public event OnCollisionEventHandler OnCollision;
        public event AfterCollisionEventHandler AfterCollision;
        public event OnSeparationEventHandler OnSeparation;

        public bool TestPoint(ref Vector2 worldPoint) => shape.Contains(Body.pos, Body.angle, worldPoint);

        internal void GetBounds(out Vector2 min, out Vector2 max) => shape.Bounds(Body.pos, Body.angle, out min, out max);

        internal bool Accepts(Fixture other) =>
            (CollisionFilter.CollisionCategories & other.CollisionFilter.CollidesWith) != 0 &&
            (other.CollisionFilter.CollisionCategories & CollisionFilter.CollidesWith) != 0;

        // The contact's normal is turned toward this fixture before its handlers run.
        internal bool RaiseCollision(Fixture other, Contact c, Vector2 normal)
        {
            OnCollisionEventHandler h = OnCollision;
            if (h == null) return true;
            // LocalNormal gets a world-space unit normal here, whereas in Farseer the manifold's
            // LocalNormal is in a body's local frame and is not rewritten for each handler.
            c.Manifold.LocalNormal = normal;
            return h(this, other, c);
        }

        internal void RaiseAfter(Fixture other, Contact c, Vector2 normal)
        {
            AfterCollisionEventHandler h = AfterCollision;
            if (h == null) return;
            c.Manifold.LocalNormal = normal;
            h(this, other, c);
        }

        internal void RaiseSeparation(Fixture other) => OnSeparation?.Invoke(this, other);
    }
}
