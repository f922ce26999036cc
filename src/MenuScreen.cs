/*
 * Base for list menus. HandleInput moves selectedEntry with wrap-around, then sends select to the
 * subclass's OnSelectEntry or cancel to OnCancel, which exits the screen by default. Draw places
 * the title and the entries from the same transition values that GameScreen updates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Base class for screens with a vertical list of entries: up and down move the selection,
    /// select picks the entry, cancel leaves.
    /// </summary>
    abstract class MenuScreen : GameScreen
    {
        protected readonly List<string> MenuEntries = new List<string>();
        int selectedEntry = 0;
        string menuTitle;

        public MenuScreen(string menuTitle)
        {
            this.menuTitle = menuTitle;

            // These half-second transitions drive the slide and the fade in Draw.
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }

        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;

            // Adding Count - 1 before the modulo keeps the result non-negative: with three entries
            // at 0, up gives (0 + 2) % 3 = 2. MenuEntries must not be empty here, because a modulo
            // by zero throws.
            if (input.IsMenuUp(ControllingPlayer))
                selectedEntry = (selectedEntry + MenuEntries.Count - 1) % MenuEntries.Count;

            if (input.IsMenuDown(ControllingPlayer))
                selectedEntry = (selectedEntry + 1) % MenuEntries.Count;

            // Select is checked before cancel, so a frame with both only selects.
            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                OnSelectEntry(selectedEntry, playerIndex);
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                OnCancel(playerIndex);
        }

        protected abstract void OnSelectEntry(int entryIndex, PlayerIndex playerIndex);

        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            ExitScreen();
        }

        /// <summary>
        /// Draws the title and the entries centred, sliding in from the left as the screen
        /// transitions on; a popup menu darkens the screens beneath it.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;
            float centre = ScreenManager.GraphicsDevice.Viewport.Width / 2;
            // Squaring slows the slide near the end: TransitionPosition 0.5 gives 0.25 × 256 = 64
            // pixels, 1 gives 256, and 0 gives none.
            float transitionOffset = (float)Math.Pow(TransitionPosition, 2) * 256;

            if (IsPopup)
                ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 2 / 3);

            spriteBatch.Begin();

            // The title rises by half the offset. An origin at half its measured size centres the
            // text on the point.
            spriteBatch.DrawString(font, menuTitle, new Vector2(centre, 180 - transitionOffset / 2),
                Color.LightGray * TransitionAlpha, 0, font.MeasureString(menuTitle) / 2, 1.5f, SpriteEffects.None, 0);

            for (int i = 0; i < MenuEntries.Count; i++)
            {
                Color color = (i == selectedEntry ? Color.Yellow : Color.White) * TransitionAlpha;

                // Entries are 60 pixels apart from y = 320 and slide in from the left by the full
                // offset.
                spriteBatch.DrawString(font, MenuEntries[i], new Vector2(centre - transitionOffset, 320 + i * 60),
                    color, 0, font.MeasureString(MenuEntries[i]) / 2, 1f, SpriteEffects.None, 0);
            }

            spriteBatch.End();
        }
    }
}
