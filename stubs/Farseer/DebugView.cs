// Stand-in for Farseer Physics: a small 2D physics of its own, written from what GameplayScreen calls.
// The debug view only keeps its settings: nothing in the game draws it.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Dynamics;

namespace FarseerPhysics.DebugViews
{
    public class DebugViewXNA
    {
        public DebugViewXNA(World world) { }

        public Color DefaultShapeColor { get; set; }
        public Color SleepingShapeColor { get; set; }

        public void LoadContent(GraphicsDevice device, ContentManager content) { }
    }
}

// GameplayScreen names these namespaces in using lines but uses nothing from them.
namespace FarseerPhysics.DemoBaseXNA { internal static class NamespaceMarker { } }
namespace FarseerPhysics.DemoBaseXNA.DemoShare { internal static class NamespaceMarker { } }
