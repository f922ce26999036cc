using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Waits until every other screen has gone, then swaps itself for the screens to load.
    /// </summary>
    class LoadingScreen : GameScreen
    {
        #region Fields

        bool loadingIsSlow;
        bool otherScreensAreGone;

        GameScreen[] screensToLoad;

        String TIP;

        #endregion

        #region Initialization


        /// <summary>
        /// The constructor is private: loading screens should
        /// be activated via the static Load method instead.
        /// </summary>
        private LoadingScreen(ScreenManager screenManager, bool loadingIsSlow,
                              GameScreen[] screensToLoad)
        {
            this.loadingIsSlow = loadingIsSlow;
            this.screensToLoad = screensToLoad;

            // Only the fade-in time is set here.
            TransitionOnTime = TimeSpan.FromSeconds(1.5);

            Random random = new Random();
            TIP = "";

            // Next(5) returns 0 to 4. Guide.IsTrialMode is read once at construction, so the tip
            // reflects trial status at that moment.
            switch (random.Next(5))
            {
                case 0:
                    if (Guide.IsTrialMode)
                        TIP = "TIP: the full version saves your progress.";
                    else
                        TIP = "compare your scores with your friends' scores";
                    break;
                case 1:
                    if (Guide.IsTrialMode)
                        TIP = "TIP: the full version has online scores.";
                    else
                        TIP = "please support this game by rating it";
                    break;
                case 2:
                    if (Guide.IsTrialMode)
                        TIP = "TIP: the full version has an unlimited multiplayer mode.";
                    break;
                case 3:
                    if (Guide.IsTrialMode)
                        TIP = "TIP: the full version saves your progress.";
                    else
                        TIP = "TIP: use the rocket to reach impossible platforms.";
                    break;
            }
        }


        /// <summary>
        /// Activates the loading screen.
        /// </summary>
        public static void Load(ScreenManager screenManager, bool loadingIsSlow,
                                PlayerIndex? controllingPlayer,
                                params GameScreen[] screensToLoad)
        {
            // Tell all the current screens to transition off.
            foreach (GameScreen screen in screenManager.GetScreens())
                screen.ExitScreen();

            // Create and activate the loading screen.
            LoadingScreen loadingScreen = new LoadingScreen(screenManager,
                                                            loadingIsSlow,
                                                            screensToLoad);

            // The controlling player is kept on this screen and handed on to each loaded screen in
            // Update.
            screenManager.AddScreen(loadingScreen, controllingPlayer);
        }


        #endregion

        #region Update and Draw


        /// <summary>
        /// Updates the loading screen.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus,bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (otherScreensAreGone)
            {
                // The loading screen removes itself before adding the new screens; null entries
                // are skipped.
                ScreenManager.RemoveScreen(this);

                foreach (GameScreen screen in screensToLoad)
                {
                    if (screen != null)
                        ScreenManager.AddScreen(screen, ControllingPlayer);
                }
                // Once the load has finished, we use ResetElapsedTime to tell
                // the  game timing mechanism that we have just finished a very
                // long frame,and that it should not try to catch up.
                ScreenManager.Game.ResetElapsedTime();
            }
        }


        /// <summary>
        /// Draws the loading screen.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // If we are the only active screen, that means all the previous screens
            // must have finished transitioning off. We check for this in the Draw
            // method, rather than in Update, because it isn't enough just for the
            // screens to be gone: in order for the transition to look good  we must
            // have actually drawn a frame without them before we perform the load.
            if ((ScreenState == ScreenState.Active) &&
                (ScreenManager.GetScreens().Length == 1))
            {
                // The flag is set here and acted on in the next Update, so at least one frame
                // without the old screens is drawn before loading.
                otherScreensAreGone = true;
            }

            // Text is only drawn for slow loads; a fast load shows nothing but the transition.
            if (loadingIsSlow)
            {
                SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
                SpriteFont font = ScreenManager.Font;
                Viewport viewport = ScreenManager.GraphicsDevice.Viewport;
                Vector2 viewportSize = new Vector2(viewport.Width, viewport.Height);
                Vector2 textSize = font.MeasureString("Loading...");
                Vector2 textPosition = (viewportSize - textSize) / 2;

                Vector2 tipsize = font.MeasureString(TIP);
                // The tip is centred in the viewport, 30 px below the centre used for the Loading
                // text.
                Vector2 tipposition = ((viewportSize - tipsize) / 2) + new Vector2(0, 30);

                Color color = Color.White * TransitionAlpha;

                spriteBatch.Begin();

                spriteBatch.DrawString(font, "Loading...", textPosition, color);
                spriteBatch.DrawString(font, TIP, tipposition, Color.Yellow * TransitionAlpha);

                spriteBatch.End();
            }
        }


        #endregion
    }
}
