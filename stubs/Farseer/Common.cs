// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.

namespace FarseerPhysics.Common
{
    /// <summary>How far a body has turned (radians, not wrapped).</summary>
    public struct Transform
    {
        public float Angle;
    }
}
