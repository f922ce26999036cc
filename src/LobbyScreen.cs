/*
 * The lobby shows four avatar windows, one per gamepad slot 0–3, and lets local players join,
 * change avatars and start the game. All per-player state is kept in the localPlayers arrays,
 * indexed by slot. The constructor resets the join flags and animations. Update advances the
 * animations of renderers that are ready, Draw reads gamers, pictures and avatars, and HandleInput
 * toggles readiness or starts avatar loads. Pressing Y begins an asynchronous avatar request whose
 * callback builds a renderer, or a random one, and resets that slot's bone transforms.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace AvatarRagdollsEngine
{
    class LobbyScreen : GameScreen
    {
        Texture2D avatarWindow;
        Texture2D background;
        Texture2D blankTexture;
        /// <summary>
        /// Fade factor from 0 to 1 that moves 1/32 per update, so a full fade in or out takes 32
        /// updates.
        /// </summary>
        float pauseAlpha;
        /// <summary>
        /// Frame counter raised once per Update; Draw uses it for the pulsing label scale and the
        /// alternating start prompt.
        /// </summary>
        int blinking = 0;

        public LobbyScreen()
        {
            SetMenuEntryText();

            //initialize
            for (int i = 0; i < 4; i++)
            {
                // Every slot starts unjoined and gets a standing animation, so Update and Draw
                // never meet a null animation even before any avatar is loaded.
                localPlayers._isActive[i] = false;
                localPlayers._animation[i] = new AvatarAnimation(AvatarAnimationPreset.Stand2);
            }

            //create Avatar loading requests
            results = new IAsyncResult[4];
        }
        /// <summary>
        /// Pending avatar request per slot, written by LoadAvatar and cleared by the callback only
        /// when it still holds that same request.
        /// </summary>
        IAsyncResult[] results;

        public override void LoadContent()
        {
            ContentManager content = ScreenManager.Game.Content;

            avatarWindow = content.Load<Texture2D>("menu/avatar_window");
            background = content.Load<Texture2D>("menu/background");
            blankTexture = content.Load<Texture2D>("blank");
        }

        void SetMenuEntryText()
        {
            //do nothing!
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Gradually fade in or out depending on whether we are covered by the pause screen.
            if (coveredByOtherScreen)
                pauseAlpha = Math.Min(pauseAlpha + 1f / 32, 1);
            else
                pauseAlpha = Math.Max(pauseAlpha - 1f / 32, 0);

            // Update the animation
            for (int i = 0; i < 4; i++)
            {
                // Animations advance only for a renderer that exists, is not disposed and reports
                // Ready; other slots keep their current pose.
                if (localPlayers._avatar[i] != null && !localPlayers._avatar[i].IsDisposed && localPlayers._avatar[i].State == AvatarRendererState.Ready)
                    localPlayers._animation[i].Update(gameTime.ElapsedGameTime, true);
            }

            blinking++;
        }

        public override void HandleInput(InputState input)
        {
            if (input == null)
                return;

            PlayerIndex index;

            //A:
            if (input.IsNewButtonPress(Buttons.A, null, out index))
            {
                // The controlling player never toggles here, because that player joins by pressing
                // Start. Other slots flip between joined and not joined on each new A press.
                if (index != ControllingPlayer)
                {
                    AudioManager.PlaySoundEffect("Whoosh0");
                    localPlayers._isActive[(int)index] = !localPlayers._isActive[(int)index];
                }
            }

            if (input.IsNewButtonPress(Buttons.Start, null, out index))
            {
                // Start counts only when a controlling player is set and is the one pressing it.
                // LoadingScreen.Load then exits every current screen, this one included, and
                // queues a fresh GameplayScreen.
                if (index == ControllingPlayer && ControllingPlayer != null)
                {
                    localPlayers._isActive[(int)index] = true;
                    AudioManager.StopMusic();
                    AudioManager.PlaySoundEffect("CARTOON-YELL-YEE-HAW");
                    LoadingScreen.Load(ScreenManager, true, index, new GameplayScreen());

                }
            }

            //B
            //leave screen!
            if (input.IsNewButtonPress(Buttons.Back, null, out index)
                || input.IsNewButtonPress(Buttons.B, null, out index))
                if (index == ControllingPlayer && ControllingPlayer != null)
                {
                    AudioManager.PlaySoundEffect("back");
                    // The lobby is removed at once, without an off transition.
                    ScreenManager.RemoveScreen(this);
                }

            // X works only for a slot with a signed-in gamer; the slot is passed by ref so the
            // random renderer can be stored straight into it.
            if (input.IsNewButtonPress(Buttons.X, null, out index))
                if (localPlayers._gamer[(int)index] != null)
                    localPlayers.LoadRandomAvatar(ref localPlayers._avatar[(int)index]);

            // Y replaces the slot's avatar with the gamer's own, loaded asynchronously through
            // LoadAvatar.
            if (input.IsNewButtonPress(Buttons.Y, null, out index))
                if (localPlayers._gamer[(int)index] != null)
                    LoadAvatar(localPlayers._gamer[(int)index]);

            base.HandleInput(input);
        }


        public override void Draw(GameTime gameTime)
        {
            ScreenManager.SpriteBatch.Begin();
            ScreenManager.SpriteBatch.Draw(background,
                Vector2.Zero,
                Color.White * TransitionAlpha);
            ScreenManager.SpriteBatch.End();

            //loop:
            AvatarExpression ae = new AvatarExpression();
            #region setup expressions

            ae.Mouth = AvatarMouth.Happy;
            ae.LeftEye = AvatarEye.Happy;
            ae.RightEye = AvatarEye.Happy;

            #endregion
            Color COLOR = Color.Black;

            for (int i = 0; i < 4; i++)
            {
                ScreenManager.SpriteBatch.Begin();
                // The top dark band is drawn only on the first pass of the loop, so it appears
                // once per frame and sits under all four windows.
                if (i == 0)
                    ScreenManager.SpriteBatch.Draw( blankTexture, new Rectangle(0, 0, 1280, 170),
                        new Color(0f, 0f, 0f, .15f * TransitionAlpha));
                // Windows sit 280 pixels apart: x = 100, 380, 660 and 940 for slots 0 to 3.
                ScreenManager.SpriteBatch.Draw(avatarWindow, new Vector2(100 + i * 280, 180), Color.White * TransitionAlpha);

                // Pulse scale runs from 0.88 to 0.92; for example, blinking = 157 gives sin(1.57)
                // ≈ 1, which yields 0.92.
                float scale = 0.9f + (float)Math.Sin(blinking / 100f) / 50;

                if (localPlayers._gamer[i] != null)
                {
                    string text = "";

                    if (localPlayers._gamerPicture[i] != null)
                        ScreenManager.SpriteBatch.Draw(localPlayers._gamerPicture[i], new Vector2(100 + i * 280 + (avatarWindow.Width - localPlayers._gamerPicture[i].Width) / 2, 72), Color.White * TransitionAlpha);

                    var offset = ScreenManager.Font.MeasureString(localPlayers._gamer[i].Gamertag) / 2f;
                    // Using half the measured size as the origin centres the gamertag on the
                    // window's middle at y = 155.
                    ScreenManager.SpriteBatch.DrawString(ScreenManager.Font, localPlayers._gamer[i].Gamertag, new Vector2(100 + i * 280 + avatarWindow.Width / 2, 155), Color.White * TransitionAlpha, 0f, offset, 1f, SpriteEffects.None, 0);

                    // The controlling player's slot shows the start prompt, while every other
                    // signed-in slot shows READY! in green or "A to join" in red.
                    if (i != (int)ControllingPlayer)
                        if (localPlayers._isActive[i])
                        {
                            COLOR = Color.Green;
                            text = "READY!";
                        }
                        else
                        {
                            COLOR = Color.Red;
                            text = "A to join";
                        }
                    else
                    {
                        COLOR = Color.Green;
                        // The prompt swaps every 45 frames of a 90-frame cycle.
                        if (blinking % 90 < 45)
                            text = "PRESS START";
                        else
                            text = "START GAME";
                    }
                    var c = ScreenManager.Font.MeasureString(text) / 2f * scale;
                    ScreenManager.SpriteBatch.DrawString(ScreenManager.Font, text, new Vector2(100 + i * 280 + avatarWindow.Width / 2 - 10, 540), COLOR * TransitionAlpha, 0f, c, scale, SpriteEffects.None, 0);

                }
                else
                {
                    COLOR = Color.Gray;

                    //no gamertag, no Avatar:
                    string text = "Sign-in";
                    var c = ScreenManager.Font.MeasureString(text) / 2f * scale;
                    ScreenManager.SpriteBatch.DrawString(ScreenManager.Font, text, new Vector2(100 + i * 280 + avatarWindow.Width / 2, 540), COLOR * TransitionAlpha, 0f, c, scale, SpriteEffects.None, 0);

                }
                // The bottom band and the help line are also drawn only for i == 0, so they appear
                // once per frame.
                if (i == 0)
                    ScreenManager.SpriteBatch.Draw( blankTexture, new Rectangle(0, 615, 1280, 105),
                        new Color(0f, 0f, 0f, .15f * TransitionAlpha));
                COLOR = Color.White;
                
                string TEXT = "[X] load a random Avatar  [Y] load my Avatar";
                var OFFSET = ScreenManager.Font.MeasureString(TEXT) / 2f;
                if (i == 0)
                    ScreenManager.SpriteBatch.DrawString(ScreenManager.Font, TEXT, new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, 640), COLOR * TransitionAlpha, 0f, OFFSET, 1f, SpriteEffects.None, 0);

                ScreenManager.SpriteBatch.End();

                if (localPlayers._avatar[i] != null && !localPlayers._avatar[i].IsDisposed)
                {
                    // Each avatar stays at the origin; its place on screen comes from the view
                    // matrix below.
                    localPlayers._avatar[i].World = Matrix.Identity * Matrix.CreateTranslation(0f, 0f, 0f);

                    // The camera sits at z = -5 looking at the origin. The extra translation
                    // shifts each slot sideways by -2.3 + i * 1.55 (giving -2.3, -0.75, 0.8 and
                    // 2.35) and down by 0.59, so each avatar lines up with its window.
                    Matrix view = Matrix.CreateLookAt(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 0f), Vector3.Up) *
                             Matrix.CreateTranslation(-2.3f + i * 1.55f, -0.59f, 0f);

                    localPlayers._avatar[i].View = view;

                    localPlayers._avatar[i].Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, ScreenManager.GraphicsDevice.Viewport.AspectRatio, 0.01f, 200f);
                    // Ambient light is scaled by TransitionAlpha, so the avatars darken along with
                    // the 2D elements during transitions.
                    localPlayers._avatar[i].AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f) * TransitionAlpha;
                    // Each avatar is drawn with its slot's animated bone pose and the happy
                    // expression set above the loop.
                    localPlayers._avatar[i].Draw(localPlayers._animation[i].BoneTransforms, ae);
                }
            }

            // If the game is transitioning on or off, fade it out to black.
            if (TransitionPosition > 0 || pauseAlpha > 0)
            {
                // With no pause, alpha is 1 - TransitionAlpha; with pauseAlpha = 1 it lies halfway
                // between that and 1. For example, TransitionAlpha = 1 and pauseAlpha = 1 give
                // 0.5.
                float alpha = MathHelper.Lerp(1f - TransitionAlpha, 1f, pauseAlpha / 2);

                ScreenManager.FadeBackBufferToBlack(alpha);
            }
        }

        #region Handle Input


        /// <summary>
        /// Event handler that opens the marketplace.
        /// </summary>
        protected void mb_Accepted(object sender, PlayerIndexEventArgs e)
        {
            // This handler reads ControllingPlayer.Value, so it needs a controlling player to be
            // set.
            Guide.ShowMarketplace(ControllingPlayer.Value);
        }

        #endregion

        #region load Avatars

        void LoadAvatar(SignedInGamer gamer)
        {
            // gamer.Tag is cast to AvatarRenderer, so the Tag must hold a renderer or be null
            // before the old avatar is unloaded.
            localPlayers.UnloadAvatar((AvatarRenderer)gamer.Tag);

            // The request is stored under the gamer's slot, and the slot goes with it as its state:
            // the callback may run before the request is stored, or after a newer one replaced it.
            results[(int)gamer.PlayerIndex] = AvatarDescription.BeginGetFromGamer(gamer, LoadAvatarDescription, (int)gamer.PlayerIndex);
        }

        /// <summary>
        /// Completion callback. It ends its own request, and clears the slot's entry if that is
        /// still this request.
        /// </summary>
        void LoadAvatarDescription(IAsyncResult result)
        {
            //find Avatar request
            AvatarDescription avatarDescription = null;
            // The slot is taken from the request's own state rather than by searching results,
            // since the stored entry may already belong to a newer request.
            int index = (int)result.AsyncState;
            avatarDescription = AvatarDescription.EndGetFromGamer(result);
            if (results[index] == result)
                results[index] = null;

            // A null or invalid description falls back to a random avatar in that slot, so the
            // slot is never left without an avatar.
            if (avatarDescription != null && avatarDescription.IsValid)
                localPlayers._avatar[index] = new AvatarRenderer(avatarDescription);
            else 
                localPlayers.LoadRandomAvatar(ref localPlayers._avatar[index]);

            // The slot gets 71 identity bone transforms. Entries 22 and 20 are set to a rotation
            // of 0 degrees, which is also the identity.
            localPlayers._AvatarBoneTransforms[index] = Enumerable.Repeat(Matrix.Identity, 71).ToList();
            localPlayers._AvatarBoneTransforms[index][22] = Matrix.CreateRotationZ(MathHelper.ToRadians(0));
            localPlayers._AvatarBoneTransforms[index][20] = Matrix.CreateRotationZ(MathHelper.ToRadians(0));

            avatarDescription = null;
        }
        #endregion
    }
}
