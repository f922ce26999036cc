/*
 * Exercises one-player rounds: the ball's bounce, roll, spin, camera zoom and single rocket;
 * platforms passing the ball from below and the side but holding it from above; the effect of each
 * platform type number; and climbing, which spawns areas while the water chases the ball and
 * clears what sinks. Most steps clear the spawned platforms, place one with run.Platform, drop the
 * ball just above it and wait on run.Count for a named effect. Score heights are world heights
 * times 0.1315.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using FarseerPhysics.Dynamics;
using Xunit;

namespace Tests
{
    public class RoundTests
    {
        [Fact]
        public void OnePlayerBouncesRollsSpinsZoomsAndFiresTheRocketOnce()
        {
            Assert.True(GameRun.Play(1, Round));
        }

        static IEnumerable<Func<bool>> Round(GameRun run)
        {
            yield return run.StartRound(1);
            GameplayScreen round = run.Round;
            Body ball = run.Ball(0);
            Assert.Contains("Sounds/soundtrack", run.Sounds);

            // It falls onto the ground and bounces back up.
            yield return () => ball.LinearVelocity.Y > 20;
            // Upward speed above 20 right after the fall means it bounced; the ball is then still
            // within 5 of the ground and one jump sound has played.
            Assert.True(ball.Position.Y < 5);
            Assert.Equal(1, run.Count("CARTOON-BUBBLE-RISE-LRG"));

            float x = ball.Position.X;
            run.Pads.SetSticks(PlayerIndex.One, new Vector2(1, 0), Vector2.Zero);
            yield return run.Frames(60);
            Assert.True(ball.Position.X > x + 10);

            // It rolls clockwise to the right; the right stick spins it the other way.
            Assert.True(ball.AngularVelocity < 0);
            // Right stick left reverses the spin: the step waits for the whoosh, then 90 frames
            // for the angular velocity to turn positive.
            run.Pads.SetSticks(PlayerIndex.One, Vector2.Zero, new Vector2(-1, 0));
            yield return () => run.Count("Whoosh0") > 0;
            yield return run.Frames(90);
            Assert.True(ball.AngularVelocity > 0);

            float distance = GameRun.Field<float[]>(round, "cameraDistance")[0];
            run.Pads.SetSticks(PlayerIndex.One, Vector2.Zero, Vector2.Zero);
            run.Pads.SetTriggers(PlayerIndex.One, 1, 0);
            yield return run.Frames(30);
            Assert.True(GameRun.Field<float[]>(round, "cameraDistance")[0] > distance);
            run.Pads.SetTriggers(PlayerIndex.One, 0, 0);

            // The rocket is fired from height 300; one A press sends the ball up faster than 50,
            // and a second press 30 frames later fires nothing.
            run.Drop(0, 0, 300);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            Assert.Equal(1, run.Count("rocket"));
            Assert.True(ball.LinearVelocity.Y > 50);
            yield return run.Frames(30);
            yield return run.Press(PlayerIndex.One, Buttons.A);
            Assert.Equal(1, run.Count("rocket"));

            float water = GameRun.Field<float>(round, "waterLevel");
            yield return run.Frames(2);
            Assert.True(GameRun.Field<float>(round, "waterLevel") > water);
            // 300 × 0.1315 = 39.45, so the best height has to exceed where the rocket started.
            Assert.True(GameRun.Field<double[]>(round, "maxHEIGHT")[0] > 300 * 0.1315);
        }

        [Fact]
        public void BallPassesUpThroughPlatformsAndLandsOnThemFromAbove()
        {
            Assert.True(GameRun.Play(1, PassAndLand));
        }

        static IEnumerable<Func<bool>> PassAndLand(GameRun run)
        {
            yield return run.StartRound(1);
            run.ClearPlatforms();
            Body ball = run.Ball(0);
            // A type 0 platform at 60; the ball starts 20 below it, moving up at 55.
            Fixture platform = run.Platform(0, 0, 60);

            run.Drop(0, 0, 40);
            ball.LinearVelocity = new Vector2(0, 55);
            yield return () => ball.Position.Y > 68;
            // Passing through from below does not light it.
            Assert.Equal(0.0, (double)platform.UserData.GetType().GetField("_touched").GetValue(platform.UserData));
            // Then it lands on the platform twice, never falling below its top.
            int jumps = run.Count("CARTOON-BUBBLE-RISE-LRG");
            float lowest = float.MaxValue;
            // lowest is updated each time the condition is polled until two more jump sounds are
            // counted, so it records the lowest point of both landings.
            yield return () => { lowest = Math.Min(lowest, ball.Position.Y); return run.Count("CARTOON-BUBBLE-RISE-LRG") == jumps + 2; };
            Assert.True(lowest > 66, "it fell through: " + lowest);

            // A near miss: it peaks just above the platform's middle, still inside it, and lands on it.
            run.Drop(0, 0, 40);
            // With g = 30, v = √(2·30·23.9) ≈ 37.9 rises 23.9, from 40 to a peak of 63.9: above 60
            // yet under the 66 the ball must stay above once it lands.
            ball.LinearVelocity = new Vector2(0, (float)Math.Sqrt(2 * 30 * 23.9));
            jumps = run.Count("CARTOON-BUBBLE-RISE-LRG");
            yield return () => run.Count("CARTOON-BUBBLE-RISE-LRG") > jumps;
            Assert.True(ball.Position.Y > 66, "it fell through: " + ball.Position.Y);

            // From the side a platform lets the ball through; a barrier stops it.
            ball.IgnoreGravity = true;
            run.Drop(0, -40, 60);
            ball.LinearVelocity = new Vector2(60, 0);
            yield return () => ball.Position.X > 30;
            // Type 7 is the barrier: the ball driven at 60 turns round and ends left of −10.
            run.Platform(7, 0, 200);
            run.Drop(0, -40, 200);
            ball.LinearVelocity = new Vector2(60, 0);
            yield return () => ball.LinearVelocity.X < 0;
            Assert.True(ball.Position.X < -10);
        }

        [Fact]
        public void EachPlatformTypeDoesItsOwnThing()
        {
            Assert.True(GameRun.Play(1, PlatformTypes));
        }

        static IEnumerable<Func<bool>> PlatformTypes(GameRun run)
        {
            yield return run.StartRound(1);
            run.ClearPlatforms();
            GameplayScreen round = run.Round;
            Body ball = run.Ball(0);

            run.Platform(1, 0, 100);
            run.Drop(0, 0, 115);
            yield return () => run.Count("boing") == 1;
            Assert.True(ball.LinearVelocity.Y > 80);

            // Type 4 explodes, throws the ball up faster than 110 and adds one entry to the
            // explosions list.
            run.Platform(4, 0, 200);
            run.Drop(0, 0, 215);
            yield return () => run.Count("Explosion") == 1;
            Assert.True(ball.LinearVelocity.Y > 110);
            Assert.Single(GameRun.Field<List<Explosion>>(round, "explosions"));

            // Type 5, sized 16 by 64, takes the ball dropped into its middle, and after 2 frames
            // the ball rises faster than 80.
            run.Platform(5, 0, 300, 16, 64);
            run.Drop(0, 0, 300);
            yield return () => run.Count("lifter") == 1;
            yield return run.Frames(2);
            Assert.True(ball.LinearVelocity.Y > 80);

            // Type 2 turns dynamic once landed on and falls onto the type 0 platform placed 16
            // lower, settling near 386.
            Fixture falling = run.Platform(2, 0, 400);
            run.Platform(0, 4, 384);
            run.Drop(0, 0, 415);
            yield return () => !falling.Body.IsStatic;
            yield return run.Frames(20);
            Assert.True(falling.Body.Position.Y < 399);
            // It lands on the platform below and stays there.
            yield return run.Frames(100);
            Assert.InRange(falling.Body.Position.Y, 385.5f, 386.5f);

            Fixture moving = run.Platform(9, 0, 500);
            yield return run.Frames(30);
            Assert.InRange(moving.Body.Position.X, 2.5f, 3.5f);

            run.Platform(8, 0, 600);
            run.Drop(0, 0, 615);
            yield return () => run.Count("star") == 1;
            // 600 × 0.1315 = 78.9 and 620 × 0.1315 = 81.5 bound the recorded checkpoint.
            Assert.InRange(GameRun.Field<double[]>(round, "CHECKPOINT")[0], 600 * 0.1315, 620 * 0.1315);

            double[] rocketTimer = GameRun.Field<double[]>(round, "bombTimer");
            // A nonzero rocket timer is set here; type 11 resets it to 0 and plays one more yell.
            rocketTimer[0] = 60000;
            int yells = run.Count("CARTOON-YELL-YEE-HAW");
            run.Platform(11, 0, 700);
            run.Drop(0, 0, 715);
            yield return () => rocketTimer[0] == 0;
            Assert.Equal(yells + 1, run.Count("CARTOON-YELL-YEE-HAW"));

            run.Platform(3, 0, 800);
            run.Drop(0, 0, 815);
            yield return () => GameRun.Field<bool[]>(round, "playerisDead")[0];
            Assert.Equal(1, run.Count("electricity"));
            Assert.True(GameRun.Field<bool>(round, "GAMEISOVER"));
        }

        [Fact]
        public void ClimbingSpawnsAreasAndSpheresAndTheWaterFollows()
        {
            Assert.True(GameRun.Play(1, Climb));
        }

        static IEnumerable<Func<bool>> Climb(GameRun run)
        {
            yield return run.StartRound(1);
            GameplayScreen round = run.Round;
            List<Fixture2Primitive> platforms = GameRun.Field<List<Fixture2Primitive>>(round, "worldobjects");
            // A new round has spawned up to area 50, with a checkpoint platform but no sphere
            // (type 10).
            Assert.Equal(50, GameRun.Field<int>(round, "lastAreaSpawned"));
            Assert.DoesNotContain(platforms, p => GameRun.TypeOf(p._fixture) == 10);
            Assert.Contains(platforms, p => GameRun.TypeOf(p._fixture) == 8);

            // Dropping the ball at 820 moves the spawn mark to 100 and adds platforms above 800
            // plus exactly one sphere, which is dynamic.
            run.Drop(0, -30, 820);
            SetWater(round, -22);
            yield return run.Frames(10);
            Assert.Equal(100, GameRun.Field<int>(round, "lastAreaSpawned"));
            Assert.Contains(platforms, p => p._fixture.Body.Position.Y > 800);
            Fixture2Primitive sphere = platforms.Single(p => GameRun.TypeOf(p._fixture) == 10);
            Assert.False(sphere._fixture.Body.IsStatic);
            // The water catches up faster the further below the ball it is.
            Assert.True(GameRun.Field<float>(round, "waterLevel") > -22 + 10 * 1.5f);

            // What falls far below the water is taken away.
            SetWater(round, 700);
            yield return run.Frames(2);
            // With the water at 700, two frames remove every object under 650.
            Assert.DoesNotContain(platforms, p => p._fixture.Body.Position.Y < 650);
        }

        static void SetWater(GameplayScreen round, float level)
        {
            GameRun.SetField(round, "waterLevel", level);
        }
    }
}
