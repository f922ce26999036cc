// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    /// <summary>Where a body is and how far it has turned (radians, not wrapped).</summary>
    public struct Transform
    {
        public Vector2 Position;
        public float Angle;
    }
}
