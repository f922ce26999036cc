/*
 * Walks the main menu: the back buffer is 1280 by 720, the second entry opens the instructions,
 * the first opens the lobby for Player One, and up from the first entry reaches Exit.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void MainMenuOpensInstructionsAndLobbyAndExits()
        {
            // Play is expected to return false: Exit ends the game while the script's last step,
            // which never becomes true, is still waiting.
            Assert.False(GameRun.Play(1, Script));
        }

        static IEnumerable<Func<bool>> Script(GameRun run)
        {
            yield return run.Shown<MainMenuScreen>();
            Assert.Equal(1280, run.TheGame.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(720, run.TheGame.GraphicsDevice.PresentationParameters.BackBufferHeight);

            yield return run.Press(PlayerIndex.One, Buttons.DPadDown);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<InstructionsBoxScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.B);
            yield return run.Shown<MainMenuScreen>();

            yield return run.Press(PlayerIndex.One, Buttons.DPadUp);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<LobbyScreen>();
            // The lobby is owned by the pad that opened it.
            Assert.Equal(PlayerIndex.One, run.Top.ControllingPlayer);
            yield return run.Press(PlayerIndex.One, Buttons.B);
            yield return run.Shown<MainMenuScreen>();

            // Exit: the game ends before the script does.
            yield return run.Press(PlayerIndex.One, Buttons.DPadUp);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return () => false;
        }
    }
}
