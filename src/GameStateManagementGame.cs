using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using AvatarRagdollsEngine;
using EasyStorage;
using VirtualControllers;

namespace GameStateManagement
{
    /// <summary>
    /// The game: owns the screen manager, the sign-in and save device components and the
    /// game pads, and starts on the main menu.
    /// </summary>
    public class GameStateManagementGame : Game
    {
        GraphicsDeviceManager graphics;
        ScreenManager screenManager;

        public SharedSaveDevice saveDevice;
        public string container = "AvatarRagdolls";

        public GameStateManagementGame()
        {
            Content.RootDirectory = "Content";

            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

            // The pads are set first each frame, so the components after them read this frame's state.
            Components.Add(new VirtualGamePads(this));
            Components.Add(new GamerServicesComponent(this));
            saveDevice = new SharedSaveDevice(this);
            Components.Add(saveDevice);

            screenManager = new ScreenManager(this);
            Components.Add(screenManager);

            SignedInGamer.SignedIn += OnSignedIn;

            screenManager.AddScreen(new MainMenuScreen(), null);
        }

        void OnSignedIn(object sender, SignedInEventArgs e)
        {
            localPlayers.SignIn(e.Gamer, GraphicsDevice);
        }

        protected override void LoadContent()
        {
            AudioManager.Initialize(Content);
        }

        protected override void Draw(GameTime gameTime)
        {
            graphics.GraphicsDevice.Clear(Color.Black);

            base.Draw(gameTime);
        }
    }
}
