// Stands in for the XNA "Particles 3D" sample (Particle3DSample), whose shader can't be built here:
// particles moved on the CPU and drawn as camera-facing billboards with a BasicEffect.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Particle3DSample
{
    /// <summary>Particles that move, grow, fade and expire. Subclasses only set the protected settings.</summary>
    public abstract class ParticleSystem : DrawableGameComponent
    {
        struct Particle
        {
            public Vector3 Position, Velocity;
            public float Age, Duration, StartSize, EndSize;
            public Color Color;
        }

        // Settings, in display units and seconds. Durations and sizes vary by up to -50% / +-25%.
        protected int MaxParticles = 200;
        protected float Duration = 1, StartSize = 0.5f, EndSize = 1;
        protected Vector3 RandomVelocity;           // added to each particle, times -1..1 per axis
        protected Vector3 Gravity;
        protected float Drag;                       // fraction of the velocity lost per second
        protected float FadeIn = 0.1f;              // fraction of the life spent fading in
        protected Color MinColor = Color.White, MaxColor = Color.White;

        static Random random = new Random();
        Particle[] particles;
        int count;
        VertexPositionColorTexture[] vertices;
        short[] indices;
        BasicEffect effect;
        Matrix view = Matrix.Identity, projection = Matrix.Identity;
        bool disposed;

        /// <summary>
        /// The content argument is ignored in this stub, unlike the sample, which loads its effect
        /// and texture through it.
        /// </summary>
        protected ParticleSystem(Game game, ContentManager content)
            : base(game)
        {
            // The owner updates and draws it explicitly, per viewport: the Game must not draw it again.
            Visible = false;
        }

        public void SetCamera(Matrix view, Matrix projection)
        {
            this.view = view;
            this.projection = projection;
        }

        public void AddParticle(Vector3 position, Vector3 velocity)
        {
            if (particles == null)
                particles = new Particle[MaxParticles];
            if (disposed || count >= MaxParticles)
                return;
            particles[count++] = new Particle
            {
                Position = position,
                Velocity = velocity + RandomVelocity * new Vector3(Random(-1, 1), Random(-1, 1), Random(-1, 1)),
                Duration = Duration * Random(0.5f, 1),
                StartSize = StartSize * Random(0.75f, 1.25f),
                EndSize = EndSize * Random(0.75f, 1.25f),
                Color = Color.Lerp(MinColor, MaxColor, Random(0, 1)),
            };
        }

        public override void Update(GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds, keep = Math.Max(0, 1 - Drag * dt);
            for (int i = 0; i < count; )
            {
                Particle p = particles[i];
                p.Age += dt;
                if (p.Age >= p.Duration)
                {
                    particles[i] = particles[--count];   // expired: move the last one here
                    continue;
                }
                p.Velocity = (p.Velocity + Gravity * dt) * keep;
                p.Position += p.Velocity * dt;
                particles[i++] = p;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (disposed || count == 0)
                return;
            GraphicsDevice device = Game.GraphicsDevice;
            // Resources are made lazily on the first draw that has particles, rather than in
            // LoadContent as in the sample.
            if (effect == null)
                CreateResources(device);

            Matrix camera = Matrix.Invert(view);
            for (int i = 0; i < count; i++)
            {
                Particle p = particles[i];
                float t = p.Age / p.Duration;
                float size = MathHelper.Lerp(p.StartSize, p.EndSize, t) / 2;
                Color c = p.Color * (Math.Min(1, t / FadeIn) * (1 - t));   // premultiplied
                Vector3 r = camera.Right * size, u = camera.Up * size;
                vertices[i * 4] = new VertexPositionColorTexture(p.Position - r + u, c, new Vector2(0, 0));
                vertices[i * 4 + 1] = new VertexPositionColorTexture(p.Position + r + u, c, new Vector2(1, 0));
                vertices[i * 4 + 2] = new VertexPositionColorTexture(p.Position + r - u, c, new Vector2(1, 1));
                vertices[i * 4 + 3] = new VertexPositionColorTexture(p.Position - r - u, c, new Vector2(0, 1));
            }

            RasterizerState rasterizer = device.RasterizerState;
            // The blend state is fixed here, whereas the sample takes it from each system's
            // settings, with additive blending for fire and explosions.
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.DepthRead;
            device.RasterizerState = RasterizerState.CullNone;
            effect.View = view;
            effect.Projection = projection;
            effect.CurrentTechnique.Passes[0].Apply();
            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, vertices, 0, count * 4, indices, 0, count * 2);

            // Leave the states the game expects to find.
            device.DepthStencilState = DepthStencilState.Default;
            device.RasterizerState = rasterizer;
        }

        void CreateResources(GraphicsDevice device)
        {
            vertices = new VertexPositionColorTexture[MaxParticles * 4];
            indices = new short[MaxParticles * 6];
            for (int i = 0; i < indices.Length; i++)
                indices[i] = (short)(i / 6 * 4 + new[] { 0, 1, 2, 0, 2, 3 }[i % 6]);

            // A soft round white spot, premultiplied.
            const int n = 32;
            Color[] data = new Color[n * n];
            for (int i = 0; i < data.Length; i++)
            {
                Vector2 d = new Vector2(i % n + 0.5f, i / n + 0.5f) / n * 2 - Vector2.One;
                float a = MathHelper.Clamp(1 - d.Length(), 0, 1);
                data[i] = Color.White * (a * a * (3 - 2 * a));
            }
            effect = new BasicEffect(device) { TextureEnabled = true, VertexColorEnabled = true };
            effect.Texture = new Texture2D(device, n, n);
            effect.Texture.SetData(data);
        }

        static float Random(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed && disposing && effect != null)
            {
                effect.Texture.Dispose();
                effect.Dispose();
            }
            disposed = true;
            count = 0;
            base.Dispose(disposing);
        }
    }
}
