// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Common;

namespace FarseerPhysics.Dynamics
{
    public enum BodyType { Static, Dynamic }

    public class Body
    {
        internal World world;
        internal readonly List<Fixture> fixtures = new List<Fixture>(1);
        BodyType type = BodyType.Static;
        internal Vector2 pos, vel, force, stepForce;
        internal float angle, angVel, torque, stepTorque, mass, invMass, inertia, invI;

        internal Body(World world)
        {
            this.world = world;
            world.AddBody(this);
        }

        public object UserData { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IgnoreGravity { get; set; }
        public bool SleepingAllowed { get; set; } = true;   // kept only: nothing sleeps

        /// <summary>Setting it moves the body at once, static ones too.</summary>
        public Vector2 Position { get => pos; set => pos = value; }
        public float Rotation => angle;
        public Vector2 LinearVelocity { get => vel; set { if (type == BodyType.Dynamic) vel = value; } }
        public float AngularVelocity { get => angVel; set { if (type == BodyType.Dynamic) angVel = value; } }

        public float Inertia
        {
            get => inertia;
            set { if (type == BodyType.Dynamic && value > 0) { inertia = value; invI = 1 / value; } }
        }

        /// <summary>Turning static stops the body; turning dynamic gives it mass from its fixtures.</summary>
        public BodyType BodyType
        {
            get => type;
            set { if (type != value) { type = value; UpdateMass(); } }
        }

        public bool IsStatic
        {
            get => type == BodyType.Static;
            set => BodyType = value ? BodyType.Static : BodyType.Dynamic;
        }

        public void SetTransform(Vector2 position, float angle) { pos = position; this.angle = angle; }

        public void GetTransform(out Transform t) { t.Angle = angle; }

        /// <summary>Changes the velocity at once by impulse / mass.</summary>
        public void ApplyLinearImpulse(Vector2 impulse) { vel += impulse * invMass; }

        /// <summary>Forces and torques act over the whole next Step, then are cleared.</summary>
        public void ApplyForce(Vector2 f) { if (type == BodyType.Dynamic) force += f; }
        public void ApplyTorque(float t) { if (type == BodyType.Dynamic) torque += t; }

        internal void UpdateMass()
        {
            mass = invMass = inertia = invI = angVel = torque = 0;
            vel = force = Vector2.Zero;
            if (type == BodyType.Static) return;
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
