/*
 * Drives a two-pad session through the lobby with a scripted runner: each yielded condition is a
 * step, and the asserts after it rely on that condition having become true. Between steps the
 * asserts read the lobby's per-slot arrays in localPlayers directly. The script goes from the menu
 * to the lobby and back, checks both sign-ins, toggles slot 1's ready flag and swaps its avatar.
 * It then starts the round and checks the loading tip and the player count.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using Xunit;

namespace Tests
{
    public class LobbyTests
    {
        [Fact]
        public void TwoPadsSignInJoinChangeAvatarsAndStart()
        {
            Assert.True(GameRun.Play(2, Script));
        }

        static IEnumerable<Func<bool>> Script(GameRun run)
        {
            yield return run.Shown<MainMenuScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<LobbyScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.B);
            yield return run.Shown<MainMenuScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<LobbyScreen>();
            // Waits until slot 1's avatar bones exist, so the gamer and picture checks below see a
            // fully loaded second player; slot 2 stays empty with only two pads.
            yield return () => localPlayers._AvatarBoneTransforms[1] != null;
            Assert.Equal("Player1", localPlayers._gamer[0].Gamertag);
            Assert.Equal("Player2", localPlayers._gamer[1].Gamertag);
            Assert.NotNull(localPlayers._gamerPicture[1]);
            Assert.Null(localPlayers._gamer[2]);

            yield return run.Press(PlayerIndex.Two, Buttons.A);
            Assert.True(localPlayers._isActive[1]);
            Assert.Contains("Sounds/Whoosh0", run.Sounds);
            yield return run.Press(PlayerIndex.Two, Buttons.A);
            Assert.False(localPlayers._isActive[1]);
            // The host's A does not join it: it starts with Start.
            yield return run.Press(PlayerIndex.One, Buttons.A);
            Assert.False(localPlayers._isActive[0]);

            // X replaces slot 1's renderer with a random one and disposes the old one; Y then
            // loads a renderer that differs from the random one and is still live.
            AvatarRenderer own = localPlayers._avatar[1];
            yield return run.Press(PlayerIndex.Two, Buttons.X);
            AvatarRenderer random = localPlayers._avatar[1];
            Assert.NotSame(own, random);
            Assert.True(own.IsDisposed);
            yield return run.Press(PlayerIndex.Two, Buttons.Y);
            yield return () => localPlayers._avatar[1] != random;
            Assert.False(localPlayers._avatar[1].IsDisposed);

            yield return run.Press(PlayerIndex.Two, Buttons.A);
            yield return run.Press(PlayerIndex.One, Buttons.Start);
            Assert.Contains("Sounds/CARTOON-YELL-YEE-HAW", run.Sounds);
            yield return () => run.Top is LoadingScreen;
            string tip = GameRun.Field<string>(run.Top, "TIP");
            Assert.True(tip == "" || tip.StartsWith("TIP: the full version"), tip);

            yield return run.Shown<GameplayScreen>();
            Assert.Equal(2, GameRun.Field<int>(run.Round, "PlayersNumber"));
            Assert.True(localPlayers._isActive[0]);
        }
    }
}
