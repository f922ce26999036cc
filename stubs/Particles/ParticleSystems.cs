// Stands in for the XNA "Particles 3D" sample (Particle3DSample): the five particle systems
// the game creates, each setting only its look (sizes and speeds in display units).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Particle3DSample
{
    /// <summary>
    /// All five systems share the base class's generated white spot and its alpha blending, and
    /// differ only in colour, size and motion, unlike the sample, where each loads its own texture.
    /// </summary>
    public class ExplosionParticleSystem : ParticleSystem
    {
        public ExplosionParticleSystem(Game game, ContentManager content) : base(game, content)
        {
            MaxParticles = 200; Duration = 1.2f; Drag = 2.5f; StartSize = 0.7f; EndSize = 1.7f;
            MinColor = new Color(255, 90, 20, 230); MaxColor = new Color(255, 220, 80, 255);
        }
    }

    public class ExplosionSmokeParticleSystem : ParticleSystem
    {
        public ExplosionSmokeParticleSystem(Game game, ContentManager content) : base(game, content)
        {
            MaxParticles = 300; Duration = 2.5f; Drag = 1.2f; StartSize = 0.75f; EndSize = 2.8f;
            RandomVelocity = new Vector3(0.2f); Gravity = new Vector3(0, 0.6f, 0);
            MinColor = new Color(60, 60, 60, 200); MaxColor = new Color(140, 140, 140, 220);
            FadeIn = 0.3f;   // lets the fire show first
        }
    }

    public class ProjectileTrailParticleSystem : ParticleSystem
    {
        public ProjectileTrailParticleSystem(Game game, ContentManager content) : base(game, content)
        {
            MaxParticles = 600; Duration = 1.5f; Drag = 1; StartSize = 0.2f; EndSize = 0.75f;
            RandomVelocity = new Vector3(0.1f);
            MinColor = new Color(160, 160, 160, 160); MaxColor = new Color(220, 220, 220, 200);
        }
    }

    public class SmokePlumeParticleSystem : ParticleSystem
    {
        public SmokePlumeParticleSystem(Game game, ContentManager content) : base(game, content)
        {
            MaxParticles = 600; Duration = 6; Drag = 0.3f; StartSize = 0.6f; EndSize = 3.2f;
            RandomVelocity = new Vector3(0.3f, 0.3f, 0.3f); Gravity = new Vector3(0.1f, 0.5f, 0);
            MinColor = new Color(90, 90, 90, 160); MaxColor = new Color(170, 170, 170, 200);
        }
    }

    public class FireParticleSystem : ParticleSystem
    {
        public FireParticleSystem(Game game, ContentManager content) : base(game, content)
        {
            MaxParticles = 800; Duration = 1.2f; StartSize = 0.45f; EndSize = 0.9f;
            RandomVelocity = new Vector3(0.3f, 0.2f, 0.3f); Gravity = new Vector3(0, 1.5f, 0);
            MinColor = new Color(255, 60, 10, 180); MaxColor = new Color(255, 180, 40, 230);
        }
    }
}
