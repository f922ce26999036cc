#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// A textured rectangle centred on origin and facing along normal, drawn with
    /// DrawUserIndexedPrimitives. Texture (0,0) is at the top left seen from the front.
    /// </summary>
    public class Quad
    {
        public VertexPositionNormalTexture[] Vertices;
        public short[] Indexes;

        public Quad(Vector3 origin, Vector3 normal, Vector3 up, float width, float height)
        {
            Vector3 left = Vector3.Cross(normal, up) * width / 2;
            up *= height / 2;

            Vertices = new VertexPositionNormalTexture[]
            {
                new VertexPositionNormalTexture(origin + left + up, normal, new Vector2(0, 0)),
                new VertexPositionNormalTexture(origin - left + up, normal, new Vector2(1, 0)),
                new VertexPositionNormalTexture(origin - left - up, normal, new Vector2(1, 1)),
                new VertexPositionNormalTexture(origin + left - up, normal, new Vector2(0, 1)),
            };

            // Clockwise seen from the front, so CullCounterClockwise keeps it.
            Indexes = new short[] { 0, 1, 2, 0, 2, 3 };
        }
    }
}
