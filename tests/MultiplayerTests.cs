/*
 * Checks split-screen rounds: the 1280-by-720 screen is halved side by side for two players and
 * quartered for four, each pad steers only its own ball, and a drop to a given height ends the
 * round through the trial's prompt or a win.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using Xunit;

namespace Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void TwoPlayersSteerTheirOwnHalvesAndTheTrialAsksToBuyPast60()
        {
            Assert.True(GameRun.Play(2, TwoPlayers));
        }

        static IEnumerable<Func<bool>> TwoPlayers(GameRun run)
        {
            yield return run.StartRound(2);
            Viewport[] viewports = GameRun.Field<Viewport[]>(run.Round, "viewport");
            Assert.Equal(new Rectangle(0, 0, 640, 720), viewports[0].Bounds);
            Assert.Equal(new Rectangle(640, 0, 640, 720), viewports[1].Bounds);

            // Player Two's left stick must push only ball 1; ball 0 has to stay within 3 units
            // over the same 60 frames.
            float one = run.Ball(0).Position.X, two = run.Ball(1).Position.X;
            run.Pads.SetSticks(PlayerIndex.Two, new Vector2(1, 0), Vector2.Zero);
            yield return run.Frames(60);
            Assert.True(run.Ball(1).Position.X > two + 5);
            Assert.InRange(run.Ball(0).Position.X, one - 3, one + 3);

            // 470 × 0.1315 ≈ 61.8, past the 60 at which the trial round stops with a message box;
            // B dismisses it into the game-over screen.
            run.Drop(1, 0, 470);
            yield return run.Shown<MessageBoxScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.B);
            yield return run.Shown<GameOverScreen>();
        }

        [Fact]
        public void FourPlayersInQuartersRaceToTheGoal()
        {
            Assert.True(GameRun.Play(4, FourPlayers, trial: false));
        }

        static IEnumerable<Func<bool>> FourPlayers(GameRun run)
        {
            yield return run.StartRound(4);
            GameplayScreen round = run.Round;
            Viewport[] viewports = GameRun.Field<Viewport[]>(round, "viewport");
            Assert.Equal(new Rectangle(640, 360, 640, 360), viewports[3].Bounds);
            Assert.Equal(4, GameRun.Field<int>(round, "PlayersNumber"));

            // 3820 × 0.1315 ≈ 502; with trial off, that height gives slot 2 a win message while
            // the other three slots are marked dead.
            run.Drop(2, 0, 3820);
            yield return () => GameRun.Field<double[]>(round, "winMessage")[2] > 0;
            bool[] dead = GameRun.Field<bool[]>(round, "playerisDead");
            Assert.True(dead[0] && dead[1] && dead[3] && !dead[2]);
            yield return run.Shown<GameOverScreen>();
            // The water took the other three: the goal kills no one a second time.
            Assert.Equal(3, run.Count("electricity"));
        }
    }
}
