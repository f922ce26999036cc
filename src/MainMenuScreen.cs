/*
 * The first menu, drawn over a background picture. Choosing Play adds the lobby, and Instructions
 * adds an instruction box, each for the player who chose it. Any other entry exits the game, and
 * cancel does nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// The first screen: Play opens the lobby for the player who chose it.
    /// </summary>
    class MainMenuScreen : MenuScreen
    {
        Texture2D background;

        public MainMenuScreen()
            : base("Main Menu")
        {
            MenuEntries.Add("Play");
            MenuEntries.Add("Instructions");
            MenuEntries.Add("Exit");
        }

        public override void LoadContent()
        {
            // Needs ScreenManager to be set already, because the content manager comes from its
            // Game.
            background = ScreenManager.Game.Content.Load<Texture2D>("menu/background");
        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            switch (entryIndex)
            {
                case 0:
                    ScreenManager.AddScreen(new LobbyScreen(), playerIndex);
                    break;
                case 1:
                    ScreenManager.AddScreen(new InstructionsBoxScreen(), playerIndex);
                    break;
                // Covers Exit at index 2 as well as any other index.
                default:
                    ScreenManager.Game.Exit();
                    break;
            }
        }

        /// <summary>
        /// There is nothing beneath the main menu to go back to.
        /// </summary>
        protected override void OnCancel(PlayerIndex playerIndex)
        {
        }

        public override void Draw(GameTime gameTime)
        {
            ScreenManager.SpriteBatch.Begin();
            // Multiplying by TransitionAlpha fades the background with the screen. It is drawn
            // before base.Draw so the entries appear on top.
            ScreenManager.SpriteBatch.Draw(background, Vector2.Zero, Color.White * TransitionAlpha);
            ScreenManager.SpriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
