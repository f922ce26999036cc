/*
 * A popup message box. HandleInput picks Accepted on select or Cancelled on cancel, raises it with
 * the player who pressed, then exits the screen. Draw darkens the screens beneath and draws a
 * gradient panel behind the text, centred in the viewport.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// A popup with a message: select raises Accepted, cancel raises Cancelled, and either
    /// closes it.
    /// </summary>
    class MessageBoxScreen : GameScreen
    {
        string message;
        Texture2D gradientTexture;

        public event EventHandler<PlayerIndexEventArgs> Accepted;
        public event EventHandler<PlayerIndexEventArgs> Cancelled;

        public MessageBoxScreen(string message)
            : this(message, true)
        {
        }

        public MessageBoxScreen(string message, bool includeUsageText)
        {
            const string usageText = "\nA button, Space, Enter = ok" +
                                     "\nB button, Esc = cancel";

            // The usage lines start with newlines, so they appear under the message.
            this.message = includeUsageText ? message + usageText : message;

            IsPopup = true;

            TransitionOnTime = TimeSpan.FromSeconds(0.2);
            TransitionOffTime = TimeSpan.FromSeconds(0.2);
        }

        public override void LoadContent()
        {
            gradientTexture = ScreenManager.Game.Content.Load<Texture2D>("gradient");
        }

        public override void HandleInput(InputState input)
        {
            PlayerIndex playerIndex;
            EventHandler<PlayerIndexEventArgs> handler;

            // Select is checked before cancel; with neither pressed the box stays and nothing is
            // raised.
            if (input.IsMenuSelect(ControllingPlayer, out playerIndex))
                handler = Accepted;
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
                handler = Cancelled;
            else
                return;

            // Handlers are optional. The local copy means the null check and the call use the same
            // delegate.
            if (handler != null)
                handler(this, new PlayerIndexEventArgs(playerIndex));

            // Runs after the handler, for either event, even when no handler is attached.
            ExitScreen();
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;
            Viewport viewport = ScreenManager.GraphicsDevice.Viewport;

            ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 2 / 3);

            Vector2 textSize = font.MeasureString(message);
            // Centres the text: a 400 × 100 message in 1280 × 720 starts at (440, 310).
            Vector2 textPosition = (new Vector2(viewport.Width, viewport.Height) - textSize) / 2;
            // Pads 32 pixels left and right and 16 above and below. For the example above this
            // gives (408, 294, 464, 132).
            Rectangle backgroundRectangle = new Rectangle((int)textPosition.X - 32, (int)textPosition.Y - 16,
                                                          (int)textSize.X + 64, (int)textSize.Y + 32);
            // The panel and the text fade together with the transition.
            Color color = Color.White * TransitionAlpha;

            spriteBatch.Begin();
            spriteBatch.Draw(gradientTexture, backgroundRectangle, color);
            spriteBatch.DrawString(font, message, textPosition, color);
            spriteBatch.End();
        }
    }
}
