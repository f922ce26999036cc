#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Particle3DSample;
#endregion

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// A burst of fire and smoke particles at a point, then a little more smoke for
    /// half a second. The particles live on in their systems after it is over.
    /// </summary>
    public class Explosion
    {
        const float SmokeTime = 0.5f, SmokeInterval = 0.05f, LifeTime = 1f;   // seconds

        static Random random = new Random();

        ParticleSystem explosionParticles;
        ParticleSystem smokeParticles;
        Vector3 position;
        float age, smokeTimer;
        bool started;

        public Explosion(ParticleSystem explosion, ParticleSystem smoke, Vector3 position)
        {
            explosionParticles = explosion;
            smokeParticles = smoke;
            // Platforms are 4 deep: start just in front of them so they don't hide the burst.
            this.position = position + new Vector3(0, 0, 2.5f);
        }

        /// <summary>
        /// Adds this frame's particles. Returns false once the explosion is over.
        /// </summary>
        public bool Update(GameTime gameTime)
        {
            if (!started)
            {
                started = true;
                for (int i = 0; i < 30; i++)
                    explosionParticles.AddParticle(position, RandomDirection() * Range(2f, 5f));
                for (int i = 0; i < 12; i++)
                    smokeParticles.AddParticle(position, RandomDirection() * Range(0.5f, 2f));
                return true;
            }

            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            age += elapsed;
            if (age < SmokeTime)
            {
                for (smokeTimer += elapsed; smokeTimer >= SmokeInterval; smokeTimer -= SmokeInterval)
                    smokeParticles.AddParticle(position, RandomDirection() * Range(0.3f, 1f) + Vector3.Up * 0.8f);
            }
            return age < LifeTime;
        }

        static float Range(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        // A random direction, flattened in depth so the burst spreads across the screen.
        static Vector3 RandomDirection()
        {
            Vector3 v = new Vector3(Range(-1, 1), Range(-1, 1), Range(-0.3f, 0.3f));
            return v.LengthSquared() < 1e-4f ? Vector3.Up : Vector3.Normalize(v);
        }
    }
}
