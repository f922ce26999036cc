// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics
{
    public enum BodyType { Static, Kinematic, Dynamic }

    public class Body
    {
        internal World world;
        internal readonly List<Fixture> fixtures = new List<Fixture>(1);
        BodyType type = BodyType.Static;
        internal Vector2 pos, vel, force, stepForce;
        internal float angle, angVel, torque, stepTorque;
        internal float mass, invMass, inertia, invI;

        internal Body(World world)
        {
            this.world = world;
            world.AddBody(this);
        }

        public object UserData { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IgnoreGravity { get; set; }
        public bool SleepingAllowed { get; set; } = true;

        /// <summary>Setting it moves the body at once, static ones too.</summary>
        public Vector2 Position { get { return pos; } set { pos = value; } }
        public float Rotation { get { return angle; } }
        public float Mass { get { return mass; } }

        public Vector2 LinearVelocity
        {
            get { return vel; }
            set { if (type != BodyType.Static) vel = value; }
        }

        public float AngularVelocity
        {
            get { return angVel; }
            set { if (type != BodyType.Static) angVel = value; }
        }

        public float Inertia
        {
            get { return inertia; }
            set { if (type == BodyType.Dynamic && value > 0) { inertia = value; invI = 1 / value; } }
        }

        public BodyType BodyType
        {
            get { return type; }
            set { if (type != value) { type = value; UpdateMass(); } }
        }

        public bool IsStatic
        {
            get { return type == BodyType.Static; }
            set { BodyType = value ? BodyType.Static : BodyType.Dynamic; }
        }

        public void SetTransform(Vector2 position, float angle)
        {
            pos = position;
            this.angle = angle;
        }

        public void GetTransform(out Transform t)
        {
            t.Position = pos;
            t.Angle = angle;
        }

        /// <summary>Changes the velocity at once by impulse / mass.</summary>
        public void ApplyLinearImpulse(Vector2 impulse) { vel += impulse * invMass; }

        /// <summary>Forces and torques act over the whole next Step, then are cleared.</summary>
        public void ApplyForce(Vector2 f) { if (type == BodyType.Dynamic) force += f; }
        public void ApplyTorque(float t) { if (type == BodyType.Dynamic) torque += t; }

        internal void UpdateMass()
        {
            mass = invMass = inertia = invI = 0;
            if (type != BodyType.Dynamic)
            {
                if (type == BodyType.Static) { vel = Vector2.Zero; angVel = 0; }
                force = Vector2.Zero; torque = 0;
                return;
            }
            foreach (Fixture f in fixtures)
            {
                float m = f.density * f.shape.Area;
                mass += m;
                inertia += m * f.shape.InertiaPerMass;
            }
            if (mass <= 0) mass = 1;
            if (inertia <= 0) inertia = mass;
            invMass = 1 / mass;
            invI = 1 / inertia;
        }
    }
}
