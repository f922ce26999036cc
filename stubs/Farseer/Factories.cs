// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.Factories
{
    /// <summary>Each call makes a new static body with one fixture centred on it.</summary>
    public static class FixtureFactory
    {
        public static Fixture CreateRectangle(World world, float width, float height, float density) =>
            Make(world, new PolygonShape(width / 2, height / 2), density, Vector2.Zero);

        public static Fixture CreateCircle(World world, float radius, float density) =>
            Make(world, new CircleShape(radius), density, Vector2.Zero);

        public static Fixture CreateCircle(World world, float radius, float density, Vector2 position) =>
            Make(world, new CircleShape(radius), density, position);

        static Fixture Make(World world, Shape shape, float density, Vector2 position)
        {
            Body body = new Body(world);
            body.Position = position;
            return new Fixture(body, shape, density);
        }
    }
}
