using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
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
        Exception failure;

        GameRun(GameStateManagementGame game) : base(game)
        {
            TheGame = game;
            Screens = game.Components.OfType<ScreenManager>().Single();
            Pads = game.Components.OfType<VirtualGamePads>().Single();
            UpdateOrder = 1000;
        }

        /// <summary>
        /// Starts a game with the given number of pads and runs the script, in a process of its
        /// own (this assembly's Main); true when the script ran to its end, false when the game
        /// ended first.
        /// </summary>
        public static bool Play(int pads, Func<GameRun, IEnumerable<Func<bool>>> script, bool trial = true)
        {
            if (Directory.Exists(SaveRoot))
                Directory.Delete(SaveRoot, true);
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            foreach (string argument in new[] { typeof(GameRun).Assembly.Location, script.Method.DeclaringType.FullName, script.Method.Name, trial.ToString() })
                start.ArgumentList.Add(argument);
            start.Environment["GAMEPADS"] = pads.ToString();
            start.Environment["EASYSTORAGE_ROOT"] = SaveRoot;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            using (Process game = Process.Start(start))
            {
                Task<string> output = game.StandardOutput.ReadToEndAsync(), errors = game.StandardError.ReadToEndAsync();
                if (!game.WaitForExit(600000))
                    game.Kill(true);
                game.WaitForExit();
                Assert.True(game.ExitCode == 0 || game.ExitCode == Ended, "the game failed (" + game.ExitCode + "):\n" + output.Result + errors.Result);
                return game.ExitCode == 0;
            }
        }

        const int Ended = 3;

        /// <summary>
        /// The process of one game: runs the script named by its class and method.
        /// </summary>
        static int Main(string[] args)
        {
            MethodInfo method = typeof(GameRun).Assembly.GetType(args[0]).GetMethod(args[1], BindingFlags.NonPublic | BindingFlags.Static);
            Func<GameRun, IEnumerable<Func<bool>>> script = method.CreateDelegate<Func<GameRun, IEnumerable<Func<bool>>>>();
            Guide.SimulateTrialMode = bool.Parse(args[2]);
            using (GameStateManagementGame game = new GameStateManagementGame())
            {
                GameRun run = new GameRun(game);
                run.script = script(run).GetEnumerator();
                game.Components.Add(run);
                game.Run();
                if (run.failure != null)
                {
                    Console.Error.WriteLine(run.failure);
                    return 1;
                }
                return run.finished ? 0 : Ended;
            }
        }

        /// <summary>
        /// A failed step ends the game the ordinary way, and Main reports it.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            try
            {
                Step();
            }
            catch (Exception e)
            {
                failure = e;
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
