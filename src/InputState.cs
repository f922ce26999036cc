/*
 * Captures the keyboard and the four game pads once per frame into current and last arrays. Each
 * menu question treats a key or button as newly pressed when it is down now but was up at the
 * previous Update. Update must therefore run once per frame before any query. The menu questions
 * combine several keys and buttons, and each one goes through IsNewPress, which checks a single
 * controlling player or scans all four.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Reads the keyboard and the game pads once a frame and answers the menus' questions. The
    /// one keyboard answers for every player.
    /// </summary>
    public class InputState
    {
        /// <summary>
        /// One slot per PlayerIndex, One to Four; slot i is read as (PlayerIndex)i.
        /// </summary>
        public const int MaxInputs = 4;

        public readonly KeyboardState[] CurrentKeyboardStates = new KeyboardState[MaxInputs];
        public readonly GamePadState[] CurrentGamePadStates = new GamePadState[MaxInputs];

        public readonly KeyboardState[] LastKeyboardStates = new KeyboardState[MaxInputs];
        public readonly GamePadState[] LastGamePadStates = new GamePadState[MaxInputs];

        public readonly bool[] GamePadWasConnected = new bool[MaxInputs];

        public void Update()
        {
            KeyboardState keyboard = Keyboard.GetState();

            for (int i = 0; i < MaxInputs; i++)
            {
                // The current state moves to last before the new read, so every new-press test
                // compares this frame with the previous Update.
                LastKeyboardStates[i] = CurrentKeyboardStates[i];
                LastGamePadStates[i] = CurrentGamePadStates[i];

                // The same keyboard state is copied into every slot, so a key press counts for
                // whichever player is asked.
                CurrentKeyboardStates[i] = keyboard;
                CurrentGamePadStates[i] = GamePad.GetState((PlayerIndex)i);

                // Latches true once a pad has reported being connected; nothing here resets it.
                if (CurrentGamePadStates[i].IsConnected)
                    GamePadWasConnected[i] = true;
            }
        }

        /// <summary>
        /// A key pressed this frame and not the last, by the controlling player or, for null, by
        /// any player: playerIndex tells which.
        /// </summary>
        public bool IsNewKeyPress(Keys key, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return IsNewPress(controllingPlayer, out playerIndex,
                i => CurrentKeyboardStates[i].IsKeyDown(key) && LastKeyboardStates[i].IsKeyUp(key));
        }

        /// <summary>
        /// A game pad button pressed this frame and not the last, as IsNewKeyPress.
        /// </summary>
        public bool IsNewButtonPress(Buttons button, PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return IsNewPress(controllingPlayer, out playerIndex,
                i => CurrentGamePadStates[i].IsButtonDown(button) && LastGamePadStates[i].IsButtonUp(button));
        }

        /// <summary>
        /// Asks the controlling player or, for null, each player in turn.
        /// </summary>
        bool IsNewPress(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex, Func<int, bool> isNewPress)
        {
            // With a controlling player, the loop checks only that player once. With null, it
            // tries One to Four in order and stops at the first new press, so two players pressing
            // together report the lower index.
            for (int i = 0; i < MaxInputs; i++)
            {
                playerIndex = controllingPlayer ?? (PlayerIndex)i;

                if (isNewPress((int)playerIndex))
                    return true;
                if (controllingPlayer.HasValue)
                    break;
            }
            // When nothing was pressed, playerIndex still needs a value: the controlling player,
            // or One.
            playerIndex = controllingPlayer ?? PlayerIndex.One;
            return false;
        }

        public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // The first matching input wins and sets playerIndex. Because the keyboard is shared,
            // Space with a null player reports PlayerIndex.One, the first slot tried.
            return IsNewKeyPress(Keys.Space, controllingPlayer, out playerIndex) ||
                   IsNewKeyPress(Keys.Enter, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.A, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }

        public bool IsMenuCancel(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            // Escape and Back also appear in IsPauseGame, so one press can mean cancel or pause
            // depending on the screen asking.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.B, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex);
        }

        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            return IsNewKeyPress(Keys.Up, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.DPadUp, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.LeftThumbstickUp, controllingPlayer, out playerIndex);
        }

        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            return IsNewKeyPress(Keys.Down, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.DPadDown, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.LeftThumbstickDown, controllingPlayer, out playerIndex);
        }

        public bool IsPauseGame(PlayerIndex? controllingPlayer)
        {
            PlayerIndex playerIndex;

            // Start both pauses here and selects in IsMenuSelect.
            return IsNewKeyPress(Keys.Escape, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Back, controllingPlayer, out playerIndex) ||
                   IsNewButtonPress(Buttons.Start, controllingPlayer, out playerIndex);
        }
    }
}
