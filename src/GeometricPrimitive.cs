/*
 * Builds simple shapes in code and draws them lit with a BasicEffect. A subclass constructor
 * appends vertices and triangle indices through AddVertex and AddTriangle, then calls
 * InitializePrimitive once, which copies both lists into GPU buffers and creates the effect. Draw
 * relies on those buffers and that effect, so it can only run after InitializePrimitive.
 * CubePrimitive and SpherePrimitive both build all their geometry in their constructors this way.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Base class for shapes built in code. Subclasses add vertices and clockwise
    /// triangles, then call InitializePrimitive. Drawn lit with a BasicEffect.
    /// </summary>
    public abstract class GeometricPrimitive
    {
        /// <summary>
        /// Vertices collect here until InitializePrimitive copies them into vertexBuffer; anything
        /// added afterwards is never uploaded.
        /// </summary>
        List<VertexPositionNormalTexture> vertices = new List<VertexPositionNormalTexture>();
        /// <summary>
        /// Indices are stored as 16-bit values, so every vertex index passed to AddTriangle must
        /// stay at or below 32767 to survive the cast to short.
        /// </summary>
        List<short> indices = new List<short>();
        VertexBuffer vertexBuffer;
        IndexBuffer indexBuffer;
        BasicEffect effect;

        /// <summary>
        /// The index the next AddVertex will receive, which lets a triangle name its vertices
        /// before they are added, as CubePrimitive does.
        /// </summary>
        protected int CurrentVertex { get { return vertices.Count; } }

        protected void AddVertex(Vector3 position, Vector3 normal)
        {
            vertices.Add(new VertexPositionNormalTexture(position, normal, Vector2.Zero));
        }

        protected void AddTriangle(int a, int b, int c)
        {
            indices.Add((short)a);
            indices.Add((short)b);
            indices.Add((short)c);
        }

        /// <summary>
        /// Call once, after all vertices and triangles are added: the buffers are sized to the
        /// lists' counts at that moment.
        /// </summary>
        protected void InitializePrimitive(GraphicsDevice graphicsDevice)
        {
            vertexBuffer = new VertexBuffer(graphicsDevice, typeof(VertexPositionNormalTexture),
                                            vertices.Count, BufferUsage.WriteOnly);
            vertexBuffer.SetData(vertices.ToArray());
            indexBuffer = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits,
                                          indices.Count, BufferUsage.WriteOnly);
            indexBuffer.SetData(indices.ToArray());

            effect = new BasicEffect(graphicsDevice);
            effect.EnableDefaultLighting();
            effect.PreferPerPixelLighting = true;
        }

        /// <summary>
        /// Draws with the colour's RGB as diffuse colour and its A as opacity, so
        /// translucent colours such as new Color(255, 255, 255, 96) work.
        /// </summary>
        public void Draw(Matrix world, Matrix view, Matrix projection, Color color)
        {
            GraphicsDevice device = effect.GraphicsDevice;
            // AlphaBlend lets effect.Alpha show what lies behind, and the default depth state
            // switches depth testing back on, since SpriteBatch drawing turns it off.
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.Default;

            effect.World = world;
            effect.View = view;
            effect.Projection = projection;
            effect.DiffuseColor = color.ToVector3();
            // A colour with alpha 96 gives 96 / 255, about 0.38 opacity.
            effect.Alpha = color.A / 255f;

            device.SetVertexBuffer(vertexBuffer);
            device.Indices = indexBuffer;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The triangle count is the index count divided by three: the cube's 36 indices
                // draw 12 triangles.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, indexBuffer.IndexCount / 3);
            }
        }
    }

    /// <summary>
    /// A cube of size 1 centred at the origin.
    /// </summary>
    public class CubePrimitive : GeometricPrimitive
    {
        public CubePrimitive(GraphicsDevice graphicsDevice)
        {
            Vector3[] normals = { Vector3.Backward, Vector3.Forward, Vector3.Right,
                                  Vector3.Left, Vector3.Up, Vector3.Down };
            foreach (Vector3 normal in normals)
            {
                // side2 = normal x side1 gives every face the same (clockwise) winding.
                Vector3 side1 = new Vector3(normal.Y, normal.Z, normal.X);
                Vector3 side2 = Vector3.Cross(normal, side1);

                // The two triangles are added first, using the indices the four vertices below are
                // about to receive.
                int i = CurrentVertex;
                AddTriangle(i, i + 1, i + 2);
                AddTriangle(i, i + 2, i + 3);
                // Corners lie at (normal ± side1 ± side2) / 2. For Backward (0,0,1), side1 is
                // (0,1,0) and side2 is (-1,0,0), so this first corner is (0.5,-0.5,0.5). Six faces
                // of four vertices give 24 vertices and 36 indices.
                AddVertex((normal - side1 - side2) / 2, normal);
                AddVertex((normal - side1 + side2) / 2, normal);
                AddVertex((normal + side1 + side2) / 2, normal);
                AddVertex((normal + side1 - side2) / 2, normal);
            }
            InitializePrimitive(graphicsDevice);
        }
    }

    /// <summary>
    /// A sphere of diameter 1 centred at the origin.
    /// </summary>
    public class SpherePrimitive : GeometricPrimitive
    {
        public SpherePrimitive(GraphicsDevice graphicsDevice)
        {
            // Gives 17 × 33 = 561 vertices and 16 × 32 × 2 = 1024 triangles.
            const int rings = 16, segments = 32;

            // Rings from the north pole to the south pole; the seam vertex is repeated.
            for (int i = 0; i <= rings; i++)
            {
                // Latitude 0 is the north pole (y = 1) and Pi is the south pole; each normal has
                // unit length.
                float latitude = i * MathHelper.Pi / rings;
                for (int j = 0; j <= segments; j++)
                {
                    float longitude = j * MathHelper.TwoPi / segments;
                    Vector3 normal = new Vector3((float)(Math.Sin(latitude) * Math.Cos(longitude)),
                                                 (float)Math.Cos(latitude),
                                                 (float)(Math.Sin(latitude) * Math.Sin(longitude)));
                    // Halving the unit normal puts the surface at radius 0.5, so the diameter is
                    // 1.
                    AddVertex(normal / 2, normal);
                }
            }

            for (int i = 0; i < rings; i++)
                for (int j = 0; j < segments; j++)
                {
                    // Each ring holds segments + 1 vertices, so d is the same column one ring
                    // further south. For i = 0, j = 0: a = 0 and d = 33.
                    int a = i * (segments + 1) + j, d = a + segments + 1;
                    AddTriangle(a + 1, a, d);
                    AddTriangle(a + 1, d, d + 1);
                }
            InitializePrimitive(graphicsDevice);
        }
    }
}
