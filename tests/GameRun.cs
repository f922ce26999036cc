using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using AvatarRagdollsEngine;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using GameStateManagement;
using VirtualControllers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the whole game as Program does, with a script stepped by a component on the game
    /// thread: each condition the script yields is asked once a frame until it holds.
    /// </summary>
    class GameRun : GameComponent
    {
        const int TimeoutFrames = 1800;

        public readonly GameStateManagementGame TheGame;
        public readonly ScreenManager Screens;
        public readonly VirtualGamePads Pads;
        public readonly List<string> Sounds = new List<string>();
        public static readonly string SaveRoot = Path.Combine(Path.GetTempPath(), "avatarragdolls-tests");

        IEnumerator<Func<bool>> script;
        Func<bool> condition;
        int waited, steps;
        bool started, finished;
        System.Runtime.ExceptionServices.ExceptionDispatchInfo failure;

        // MonoGame keeps the GL entry points of the first game; holding the GL libraries keeps them
        // valid for the games after it in this process.
        static GameRun()
        {
            foreach (string library in new[] { "libGLdispatch.so.0", "libGL.so.1", "libEGL.so.1" })
                System.Runtime.InteropServices.NativeLibrary.Load(library);
        }

        GameRun(GameStateManagementGame game) : base(game)
        {
            TheGame = game;
            Screens = game.Components.OfType<ScreenManager>().Single();
            Pads = game.Components.OfType<VirtualGamePads>().Single();
            UpdateOrder = 1000;
        }

        /// <summary>
        /// Starts a game with the given number of pads and runs the script; true when the script
        /// ran to its end, false when the game ended first.
        /// </summary>
        public static bool Play(int pads, Func<GameRun, IEnumerable<Func<bool>>> script, bool trial = true)
        {
            Environment.SetEnvironmentVariable("GAMEPADS", pads.ToString());
            Environment.SetEnvironmentVariable("EASYSTORAGE_ROOT", SaveRoot);
            if (Directory.Exists(SaveRoot))
                Directory.Delete(SaveRoot, true);
            Guide.SimulateTrialMode = trial;
            foreach (FieldInfo field in typeof(localPlayers).GetFields())
                Array.Clear((Array)field.GetValue(null));
            // MonoGame starts its sound system once a process: let it start again for this game.
            FieldInfo sound = typeof(SoundEffect).GetField("_systemState", BindingFlags.NonPublic | BindingFlags.Static);
            sound.SetValue(null, Enum.ToObject(sound.FieldType, 0));

            GameRun run = null;
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Games.Add(() =>
                {
                    try
                    {
                        using (GameStateManagementGame game = new GameStateManagementGame())
                        {
                            run = new GameRun(game);
                            run.script = script(run).GetEnumerator();
                            game.Components.Add(run);
                            game.Run();
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw error;
            if (run.failure != null)
                run.failure.Throw();
            return run.finished;
        }

        // MonoGame takes the thread of the first game for the one its GL calls belong to: every
        // game of the test process runs on one thread.
        static readonly BlockingCollection<Action> Games = GameThread();

        static BlockingCollection<Action> GameThread()
        {
            BlockingCollection<Action> games = new BlockingCollection<Action>();
            Thread thread = new Thread(() =>
            {
                foreach (Action game in games.GetConsumingEnumerable())
                    game();
            });
            thread.IsBackground = true;
            thread.Start();
            return games;
        }

        /// <summary>
        /// A failed step ends the game the ordinary way, and Play throws it again.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            try
            {
                Step();
            }
            catch (Exception e)
            {
                failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
                TheGame.Exit();
            }
        }

        void Step()
        {
            if (!started)
            {
                // Sounds are played through the content manager: record each name asked for.
                AudioManager.Initialize(new Recorder(TheGame.Services, Sounds));
                started = true;
            }
            if (condition != null && !condition())
            {
                Assert.True(++waited < TimeoutFrames, "timed out waiting at step " + steps);
                return;
            }
            waited = 0;
            if (script.MoveNext())
            {
                condition = script.Current;
                steps++;
            }
            else
            {
                finished = true;
                Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
                TheGame.Exit();
            }
        }

        class Recorder : ContentManager
        {
            List<string> names;

            public Recorder(IServiceProvider services, List<string> names) : base(services, "Content")
            {
                this.names = names;
            }

            public override T Load<T>(string assetName)
            {
                names.Add(assetName);
                return base.Load<T>(assetName);
            }
        }

        public GameScreen Top
        {
            get { return Screens.GetScreens().LastOrDefault(); }
        }

        public T Screen<T>() where T : GameScreen
        {
            return Screens.GetScreens().OfType<T>().LastOrDefault();
        }

        /// <summary>
        /// Waits until a screen of the type is on top and fully on.
        /// </summary>
        public Func<bool> Shown<T>() where T : GameScreen
        {
            return () => Top is T && Top.ScreenState == ScreenState.Active;
        }

        public Func<bool> Frames(int count)
        {
            return () => --count <= 0;
        }

        /// <summary>
        /// Runs the steps one after the other, each until it holds.
        /// </summary>
        public static Func<bool> Steps(params Func<bool>[] steps)
        {
            int step = 0;
            return () =>
            {
                while (step < steps.Length && steps[step]())
                    step++;
                return step == steps.Length;
            };
        }

        public static Func<bool> Do(Action action)
        {
            return () => { action(); return true; };
        }

        /// <summary>
        /// Presses buttons of a pad, waits until the game has read them, and lets go.
        /// </summary>
        public Func<bool> Press(PlayerIndex pad, Buttons buttons)
        {
            return Steps(Do(() => Pads.Hold(pad, buttons, true)),
                         () => GamePad.GetState(pad).IsButtonDown(buttons),
                         Frames(2),
                         Do(() => Pads.Hold(pad, buttons, false)),
                         () => GamePad.GetState(pad).IsButtonUp(buttons),
                         Frames(2));
        }

        /// <summary>
        /// From the main menu, the first pad opens the lobby, the next ones join, and the first
        /// starts the round.
        /// </summary>
        public Func<bool> StartRound(int players)
        {
            List<Func<bool>> steps = new List<Func<bool>>
            {
                Shown<MainMenuScreen>(),
                Press(PlayerIndex.One, Buttons.A),
                Shown<LobbyScreen>(),
                () => localPlayers._AvatarBoneTransforms[Pads.Count - 1] != null,
            };
            for (int i = 1; i < players; i++)
                steps.Add(Press((PlayerIndex)i, Buttons.A));
            steps.Add(Press(PlayerIndex.One, Buttons.Start));
            steps.Add(Shown<GameplayScreen>());
            return Steps(steps.ToArray());
        }

        public GameplayScreen Round
        {
            get { return Screen<GameplayScreen>(); }
        }

        public Body Ball(int player)
        {
            return Field<Fixture[]>(Round, "bouncingball")[player].Body;
        }

        /// <summary>
        /// Takes every platform out of the round, leaving the ground and the walls.
        /// </summary>
        public void ClearPlatforms()
        {
            List<Fixture2Primitive> platforms = Field<List<Fixture2Primitive>>(Round, "worldobjects");
            foreach (Fixture2Primitive platform in platforms)
                Round.fWorld.RemoveBody(platform._fixture.Body);
            platforms.Clear();
        }

        /// <summary>
        /// Adds a platform of a type (the number of GameplayScreen's platform enum) the way the
        /// round spawns them: a static box, a sensor for lifters.
        /// </summary>
        public Fixture Platform(int type, float x, float y, float width = 24, float height = 2)
        {
            Fixture fixture = FixtureFactory.CreateRectangle(Round.fWorld, width, height, 2);
            fixture.Body.SetTransform(new Vector2(x, y), 0);
            Type platformType = typeof(GameplayScreen).GetNestedType("platform", BindingFlags.NonPublic);
            Type dataType = typeof(GameplayScreen).GetNestedType("userData", BindingFlags.NonPublic);
            fixture.UserData = Activator.CreateInstance(dataType, Enum.ToObject(platformType, type), 0.0);
            fixture.Body.IsStatic = true;
            fixture.IsSensor = type == 5;
            fixture.Friction = 5;
            GeometricPrimitive ground = Field<GeometricPrimitive>(Round, "ground");
            Field<List<Fixture2Primitive>>(Round, "worldobjects").Add(new Fixture2Primitive(ref fixture, ref ground, width));
            return fixture;
        }

        public static int TypeOf(Fixture platform)
        {
            return (int)platform.UserData.GetType().GetField("_type").GetValue(platform.UserData);
        }

        /// <summary>
        /// Puts a player's ball at rest at a point, with the water far below it.
        /// </summary>
        public void Drop(int player, float x, float y)
        {
            Ball(player).SetTransform(new Vector2(x, y), 0);
            Ball(player).LinearVelocity = Vector2.Zero;
            SetField(Round, "waterLevel", y - 150);
        }

        public int Count(string sound)
        {
            return Sounds.Count(name => name == "Sounds/" + sound);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }
    }
}
