using FarseerPhysics.Dynamics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Pairs a physics fixture with the primitive that draws it, scaled by scaleFactor.
    /// </summary>
    class Fixture2Primitive
    {
        public Fixture _fixture;
        public GeometricPrimitive _model;
        public float scaleFactor;

        public Fixture2Primitive(ref Fixture fixture, ref GeometricPrimitive model, float scale)
        {
            _fixture = fixture;
            _model = model;
            scaleFactor = scale;
        }
    }
}
