/*
 * Covers pausing, dying and saving in one-player rounds: the pause menu freezes the physics,
 * resumes, or quits to the main menu, and rising water kills the ball so the game-over screen can
 * retry with a new round or leave. With trial off, pausing writes the gamer's save file, and the
 * next round started from the lobby resumes at the saved checkpoint while retry ignores it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using FarseerPhysics.Dynamics;
using Particle3DSample;
using Xunit;

namespace Tests
{
    public class PauseGameOverSaveTests
    {
        /// <summary>
        /// Where Player1's saved game is expected under the runner's save root: absent in the
        /// trial, written on pause in the full version.
        /// </summary>
        static readonly string SaveFile = Path.Combine(GameRun.SaveRoot, "AvatarRagdolls", "Player1-savedgame.xml");

        [Fact]
        public void StartPausesResumeGoesOnQuitReachesTheMainMenu()
        {
            Assert.True(GameRun.Play(1, Pause));
        }

        static IEnumerable<Func<bool>> Pause(GameRun run)
        {
            yield return run.StartRound(1);
            Body ball = run.Ball(0);
            yield return run.Press(PlayerIndex.One, Buttons.Start);
            yield return run.Shown<PauseMenuScreen>();
            // The position is read once the pause menu shows and must be unchanged 10 frames
            // later, so the physics step is stopped while paused.
            Vector2 position = ball.Position;
            yield return run.Frames(10);
            Assert.Equal(position, ball.Position);
            // The trial saves nothing.
            Assert.False(File.Exists(SaveFile));

            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<GameplayScreen>();
            yield return run.Frames(10);
            Assert.NotEqual(position, ball.Position);

            yield return run.Press(PlayerIndex.One, Buttons.Start);
            yield return run.Shown<PauseMenuScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.DPadDown);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<MainMenuScreen>();
            Assert.Single(run.Screens.GetScreens());
            // The round takes its particle systems out of the game with it.
            Assert.Empty(run.TheGame.Components.OfType<ParticleSystem>());
        }

        [Fact]
        public void FallingIntoTheWaterEndsTheRoundRetryStartsAnewMainMenuLeaves()
        {
            Assert.True(GameRun.Play(1, GameOver));
        }

        static IEnumerable<Func<bool>> GameOver(GameRun run)
        {
            yield return run.StartRound(1);
            GameplayScreen round = run.Round;
            // Setting the water to 200, above the ball's start near the ground, kills it on the
            // next update.
            GameRun.SetField(round, "waterLevel", 200f);
            yield return () => GameRun.Field<bool[]>(round, "playerisDead")[0];
            Assert.Equal(1, run.Count("electricity"));
            Assert.True(GameRun.Field<double[]>(round, "deadMessage")[0] > 0);
            // The dead message is shown in the round first; the game-over screen only comes after
            // it has counted down to zero or below.
            Assert.IsType<GameplayScreen>(run.Top);
            yield return run.Shown<GameOverScreen>();
            Assert.True(GameRun.Field<double[]>(round, "deadMessage")[0] <= 0);

            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<GameplayScreen>();
            // Retry builds a new round rather than reusing the old one, and that round does not
            // load a save.
            Assert.NotSame(round, run.Round);
            Assert.False(GameRun.Field<bool>(run.Round, "LoadSavedData"));

            GameRun.SetField(run.Round, "waterLevel", 200f);
            yield return run.Shown<GameOverScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.DPadDown);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<MainMenuScreen>();
        }

        [Fact]
        public void PausingAfterACheckpointSavesAndTheNextRoundResumesThere()
        {
            Assert.True(GameRun.Play(1, SaveAndResume, trial: false));
        }

        static IEnumerable<Func<bool>> SaveAndResume(GameRun run)
        {
            yield return run.StartRound(1);
            // The round spawns its platforms up to this height first: they are cleared with the rest.
            run.Drop(0, 0, 2015);
            yield return run.Frames(3);
            // With the spawned platforms gone, a single checkpoint platform at 2000 sits just
            // under the ball, so the star step counts exactly one touch.
            run.ClearPlatforms();
            run.Platform(8, 0, 2000);
            run.Drop(0, 0, 2015);
            yield return () => run.Count("star") == 1;
            double checkpoint = GameRun.Field<double[]>(run.Round, "CHECKPOINT")[0];

            yield return run.Press(PlayerIndex.One, Buttons.Start);
            Assert.True(File.Exists(SaveFile));
            yield return run.Press(PlayerIndex.One, Buttons.DPadDown);
            yield return run.Press(PlayerIndex.One, Buttons.A);

            // From the lobby the next round resumes on a checkpoint platform, the water 200 below.
            yield return run.StartRound(1);
            // CHECKPOINT is kept in scaled units; dividing by 0.1315 turns it back into world
            // height, about 2000 here since 2000 × 0.1315 = 263.
            double height = checkpoint / 0.1315;
            Body ball = run.Ball(0);
            Assert.InRange(ball.Position.Y, height - 10, height + 40);
            Assert.InRange(GameRun.Field<float>(run.Round, "waterLevel"), height - 200, height - 150);
            // The resumed round rebuilds a checkpoint platform (type 8) at x −30, 12 below that
            // height.
            Assert.Contains(GameRun.Field<List<Fixture2Primitive>>(run.Round, "worldobjects"),
                p => GameRun.TypeOf(p._fixture) == 8 && p._fixture.Body.Position == new Vector2(-30, (float)height - 12));

            // Retry ignores the save.
            GameRun.SetField(run.Round, "waterLevel", (float)height + 100);
            yield return run.Shown<GameOverScreen>();
            yield return run.Press(PlayerIndex.One, Buttons.A);
            yield return run.Shown<GameplayScreen>();
            // A ball below 10 means the retry began at the ground, not at the checkpoint.
            Assert.True(run.Ball(0).Position.Y < 10);
        }
    }
}
