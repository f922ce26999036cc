/*
 * Runs the gameplay of a vertical climbing game where each local player steers a physics ball,
 * carrying an avatar, up a walled shaft of randomly generated platforms while water rises beneath.
 * LoadContent builds the Farseer world, the balls, the first 50 platform rows and the split-screen
 * viewports, after working out the start height from a checkpoint or save file. Update reads
 * gamepads, steps physics, builds further rows as the leader climbs, drops falling spheres, raises
 * the water and kills drowned players. Collision callbacks on the balls turn platform kinds into
 * bounces, explosions, deaths and checkpoints. Draw renders one viewport per active player,
 * converting physics units with WORLDCONVERSIONFACTOR.
 */
#region Using Statements
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using GameStateManagement;
using Boing;

using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Factories;
using FarseerPhysics.Common;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.DebugViews;

using FarseerPhysics.DemoBaseXNA;
using FarseerPhysics.DemoBaseXNA.DemoShare;

using EasyStorage;
using Particle3DSample;
#endregion

namespace AvatarRagdollsEngine
{
    internal class GameplayScreen : GameScreen
    {
        #region Fields
        /// <summary>
        /// Farseer world holding every body in the game, created in init with gravity of 30 units
        /// per second squared pointing down Y; LoadContent, Update and the collision callbacks add,
        /// move and remove bodies in it.
        /// </summary>
        public World fWorld
        {
            get;
            set;
        }
        public DebugViewXNA DebugView
        {
            get;
            set;
        }

        ContentManager content;
        SpriteFont gameFont;
        Texture2D Abutton;
        Texture2D Bbutton;
        ParticleSystem explosionParticles;
        ParticleSystem explosionSmokeParticles;
        ParticleSystem projectileTrailParticles;
        ParticleSystem smokePlumeParticles;
        ParticleSystem fireParticles;
        /// <summary>
        /// Running explosion effects; CharacterOnCollision adds one for each explosive-platform hit
        /// and UpdateExplosions drops each one once its Update returns false.
        /// </summary>
        List<Explosion> explosions = new List<Explosion>();
        Random random = new Random();

        /// <summary>
        /// Darkening drawn over the screen while another screen covers it; Update moves it by 1/32
        /// per update within 0 to 1, so a full fade takes 32 updates.
        /// </summary>
        float pauseAlpha;
        /// <summary>
        /// Milliseconds left of the opening phase, set to 1200 in LoadContent; while it is positive
        /// physics runs at a tenth of normal speed and the camera eases out from distance 55 to its
        /// default.
        /// </summary>
        double startuptimer;

        SpriteFont font;

        /// <summary>
        /// Base camera distance: LoadContent adds 85 for exactly two players (88 becomes 173), and
        /// HandleCameraInput keeps each player's zoom between 0.6 and 1.75 times this value.
        /// </summary>
        float CameraDefaultDistance = 88;
        const float CameraDefaultArc = MathHelper.PiOver4;
        const float CameraDefaultRotation = MathHelper.Pi;
        float cameraArc = MathHelper.PiOver4;
        float cameraRotation = MathHelper.Pi;

        /// <summary>
        /// Height-marker textures keyed by height in display units; a key exists only if its asset
        /// loaded, and in multiplayer key 500 holds the goal texture.
        /// </summary>
        Dictionary<int, Texture2D> number;

        GeometricPrimitive ground;
        GeometricPrimitive sphere;
        /// <summary>
        /// Start positions for extra bodies; LoadContent creates these lists empty and turns their
        /// entries into bodies in the same method, crates by dividing display units by
        /// WORLDCONVERSIONFACTOR, balls by also rotating by PENDENZA degrees first.
        /// </summary>
        List<Vector2> crates2add;
        List<Vector2> balls;
        List<Vector2> activeBalls;

        /// <summary>
        /// Data kept in a platform fixture's UserData: its kind and the milliseconds its highlight
        /// still lasts. Being a struct it is copied on every read, so every change is written back
        /// to the fixture's UserData or it is lost.
        /// </summary>
        struct userData
        {
            public platform _type;
            public double _touched;
            public userData(platform type, double touched)
            {
                _type = type;
                _touched = touched;
            }
        }
        
        /// <summary>
        /// Every platform and falling sphere paired with the primitive that draws it; Update moves
        /// and removes entries, Draw renders them, and both cast each entry's fixture UserData to
        /// userData.
        /// </summary>
        List<Fixture2Primitive> worldobjects;

        /// <summary>
        /// Platform kinds. Spawn code picks them by casting random integers, so order matters: 0 to
        /// 7 come from a range that widens with height, 8 is the checkpoint, 9 the moving bar, 10
        /// the falling sphere and 11 the rocket refill.
        /// </summary>
        private enum platform
        {
            _0_standard,_1_spring,_2_falling,_3_deadly,_4_explosive,_5_lifter,_6_rotable,_7_barrier,_8_checkpoint,_9_moving,_A_fallingsphere,_B_rocket
        };

        /// <summary>
        /// Multiplier from physics units to display units. Avatar positions, HEIGHT, CHECKPOINT and
        /// drawn meshes use it, and stored checkpoints are divided by it to return to physics
        /// units. Example: a ball at physics Y 760 shows as HEIGHT 760 * 0.1315, about 99.9.
        /// </summary>
        const float WORLDCONVERSIONFACTOR = 0.1315f;
        /// <summary>
        /// Serves three roles: the milliseconds a touched platform stays highlighted, the HEIGHT at
        /// which a multiplayer race is won, and the HEIGHT above which new rows skip some slots and
        /// allow a wider range of kinds.
        /// </summary>
        const double FLASHINGPLATFORMS = 500;

        Texture2D[] sky;
        Texture2D pixel;
        Texture2D background;
        Texture2D boom, dead, molla, spinta, superspinta, checkpoint;
        Texture2D rocketIcon, rocket;
        Texture2D textel;

        Quad quad;
        VertexDeclaration vertexDeclaration;
        BasicEffect quadEffect;

        Matrix world;
        Matrix[] view;
        Matrix[] projection;
        Viewport[] viewport;
        AvatarExpression avatarExpression;


        float globalScale = 1.0f;

        /// <summary>
        /// Per-player camera distance and avatar position in display units; like every four-slot
        /// array here they are indexed by PlayerIndex value.
        /// </summary>
        float[] cameraDistance;
        Vector3[] avatarPos;

        /// <summary>
        /// Set by Kill and not cleared anywhere in this screen; a dead player stops reading the
        /// pad, is ignored by the collision handlers and is drawn in grey.
        /// </summary>
        bool[] playerisDead;
        /// <summary>
        /// When true and only one player is active, LoadContent reads the saved checkpoint from the
        /// save device before placing the balls.
        /// </summary>
        bool LoadSavedData = true;
        /// <summary>
        /// Angle in degrees used to rotate the positions and bodies built from balls and
        /// activeBalls.
        /// </summary>
        float PENDENZA = -30f;
        
        /// <summary>
        /// Milliseconds left on each player's death and win banners; Draw shows and counts them
        /// down, and HandleInput waits for the leader's to reach zero before opening the game-over
        /// screen.
        /// </summary>
        double[]deadMessage;
        double[] winMessage;

        /// <summary>
        /// Best HEIGHT each player has reached; Update also copies it into the player's score
        /// whenever it rises.
        /// </summary>
        double[] maxHEIGHT;
        float[] resetDollTimer;

        /// <summary>
        /// Set when the last living player dies in Kill, or when a multiplayer player passes the
        /// goal height; HandleInput then opens the game-over screen.
        /// </summary>
        bool GAMEISOVER = false;
        bool isMultiplayer = false;

        /// <summary>
        /// Index of the highest active player; it drives row building, falling-sphere placement,
        /// water speed, the trial limit and the game-over check.
        /// </summary>
        int pivotPlayer;
        List<int> ghost = new List<int>();
        float verticalDelta = 12.0f;

        // Bounce ball
        Fixture[] bouncingball;
        float[] jumpTime;
        Vector2[] force;

        // Ragdoll stuff
        List<Matrix>[] otherAvatarsBoneTransforms;
        AvatarRenderer[] otherAvatarsRenderer;

        /// <summary>
        /// Pad states read in Update for living players only; HandleCameraInput reads the triggers
        /// from currentGamePadState, so a dead player's zoom keeps the last state read.
        /// </summary>
        GamePadState[] currentGamePadState;
        GamePadState[] lastGamePadState;

        Texture2D[] arrow;

        // Stuff
        int OTHERAVATARS;
        /// <summary>
        /// Starts as the number of active local players and drops by one with each death in Kill;
        /// LoadContent reads it before any death to choose camera distance, viewports and race
        /// mode.
        /// </summary>
        int PlayersNumber;

        /// <summary>
        /// Index of the next platform row to build; row i sits at physics Y 16 + 16i and rows are
        /// built 50 at a time.
        /// </summary>
        int lastAreaSpawned = 0;
        bool[] isTouching;
        bool[] APressed;
        bool[] BPressed;
        /// <summary>
        /// Rocket cooldown in milliseconds per player: a rocket sets it to 120000, Update counts it
        /// down, a rocket platform clears it and pausing sets it to 300.
        /// </summary>
        double[] bombTimer;
        /// <summary>
        /// Milliseconds until the next falling sphere; spawned counts spheres dropped so far, which
        /// shortens the interval and speeds up the water.
        /// </summary>
        double spawnTime = 0;
        int spawned = 0;

        /// <summary>
        /// Held so the whoosh and lifter sounds only restart once the previous instance has stopped
        /// playing.
        /// </summary>
        SoundEffectInstance wooshing;
        SoundEffectInstance lifter;
        /// <summary>
        /// Game time in milliseconds of the last bump sound; CharacterOnCollision keeps those
        /// sounds at least 80 ms apart using theGameTime.
        /// </summary>
        double lastHit = 0;
        double theGameTime = 0;
        /// <summary>
        /// HEIGHT is each player's current height in display units, floored at 0; CHECKPOINT is the
        /// highest checkpoint touched, also in display units, and is what Serialize saves.
        /// </summary>
        double[] HEIGHT;
        double[] CHECKPOINT;

        /// <summary>
        /// Physics Y of the rising water. A ball more than 15 below it dies. After each step it
        /// rises by a base amount, 0.0001 per dropped sphere and a share of the leader's gap above
        /// it (0.002 alone, 0.0002 in multiplayer): a ball 100 above with no spheres adds 0.2135
        /// per update alone, 0.0325 in a race.
        /// </summary>
        float waterLevel = -22f;

        Vector3 CameraPos;
        float[] maxDistance = new float[4];
        /// <summary>
        /// Sideways and upward offsets added to the camera position in HandleCameraInput.
        /// </summary>
        float Xsweep;
        float Ysweep;

        /// <summary>
        /// Start height of the balls in physics units: taken from the checkpoint or save file, or 7
        /// for a new game.
        /// </summary>
        double savedHeight;
        #endregion

        #region Initialization
        /// <summary>
        /// Passing false makes LoadContent skip the save file, so a single player starts from the
        /// bottom unless a checkpoint is already set.
        /// </summary>
        public GameplayScreen(bool loadsaveddata)
        {
            LoadSavedData = loadsaveddata;
            init();
        }
        /// <summary>
        /// Same as passing true: a single player resumes from the saved checkpoint when one exists.
        /// </summary>
        public GameplayScreen()
        {
            LoadSavedData = true;
            init();
        }
        /// <summary>
        /// Shared setup for both constructors: creates the world with downward gravity, the
        /// four-slot per-player arrays and the player count. PlayersNumber counted here is read by
        /// LoadContent for camera distance and viewport layout, so init runs before LoadContent.
        /// </summary>
        void init()
        {
            TransitionOnTime = TimeSpan.FromSeconds(1.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);

            fWorld = new World(new Vector2(0, -30.00f));
            quad = new Quad(new Vector3(0, 0.5f, 0), Vector3.Backward, Vector3.Up, 1, 1);
            currentGamePadState = new GamePadState[4];
            lastGamePadState = new GamePadState[4];
            avatarPos = new Vector3[4];

            playerisDead = new bool[4];
            deadMessage = new double[4];
            winMessage = new double[4];

            APressed = new bool[4];
            BPressed = new bool[4];
            isTouching = new bool[4];
            bombTimer = new double[4];

            jumpTime = new float[4];
            force = new Vector2[4];

            CHECKPOINT = new double[4];
            HEIGHT = new double[4];

            maxHEIGHT = new double[4];
            resetDollTimer = new float[4];

            GAMEISOVER = false;
            isMultiplayer = false;
            waterLevel = -22f;
            spawned = 0;

            PlayersNumber = 0;
            for (int i = 0; i < 4; i++)
            {
                if (localPlayers._isActive[i])
                    PlayersNumber++;
            }

            avatarExpression = new AvatarExpression();
        }

        /// <summary>
        /// Builds everything the match needs in an order that matters: the start height is resolved
        /// before the balls and first rows are placed at it, and viewports exist before the
        /// projections read their aspect ratios.
        /// </summary>
        public override void LoadContent()
        {
            if (content == null)
                content = new ContentManager(ScreenManager.Game.Services, "Content");
            // Broadphase pairs go to MyOnBroadphaseCollision, which is where lifter platforms push
            // balls upward.
            fWorld.ContactManager.OnBroadphaseCollision += new BroadphaseDelegate(MyOnBroadphaseCollision);

            Abutton = content.Load<Texture2D>("menu/Abutton");
            Bbutton = content.Load<Texture2D>("menu/Bbutton");

            startuptimer = 1200;

            cameraDistance = new float[4];

            // Only two players change the camera distance, 88 + 85 = 173; every other count keeps
            // 88.
            switch (PlayersNumber)
            {
                case 1:
                    CameraDefaultDistance += 0;
                    break;
                case 2:
                    CameraDefaultDistance += 85;
                    break;
                case 3:
                    CameraDefaultDistance += 0;
                    break;
                case 4:
                    CameraDefaultDistance += 0;
                    break;
                default:
                    break;
            }

            cameraDistance[0] = CameraDefaultDistance;
            cameraDistance[1] = CameraDefaultDistance;
            cameraDistance[2] = CameraDefaultDistance;
            cameraDistance[3] = CameraDefaultDistance;
            
            // The particle systems are added to the Game's components, which outlive this screen,
            // so UnloadContent removes and disposes them; the draw orders fix their layering.
            explosionParticles = new ExplosionParticleSystem(ScreenManager.Game, content);
            explosionSmokeParticles = new ExplosionSmokeParticleSystem(ScreenManager.Game, content);
            projectileTrailParticles = new ProjectileTrailParticleSystem(ScreenManager.Game, content);
            smokePlumeParticles = new SmokePlumeParticleSystem(ScreenManager.Game, content);
            fireParticles = new FireParticleSystem(ScreenManager.Game, content);

            smokePlumeParticles.DrawOrder = 100;
            explosionSmokeParticles.DrawOrder = 200;
            projectileTrailParticles.DrawOrder = 300;
            explosionParticles.DrawOrder = 400;
            fireParticles.DrawOrder = 500;

            
            ScreenManager.Game.Components.Add(explosionParticles);
            ScreenManager.Game.Components.Add(explosionSmokeParticles);
            ScreenManager.Game.Components.Add(projectileTrailParticles);
            ScreenManager.Game.Components.Add(smokePlumeParticles);
            ScreenManager.Game.Components.Add(fireParticles);

            // Disabled so the Game does not update them on its own; UpdateParticleSystem updates
            // them only while this screen is active.
            explosionParticles.Enabled = false;
            explosionSmokeParticles.Enabled = false;
            projectileTrailParticles.Enabled = false;
            smokePlumeParticles.Enabled = false;
            fireParticles.Enabled = false;

            gameFont = content.Load<SpriteFont>("Fonts/gamefont");
            font = content.Load<SpriteFont>("Fonts/font");

            // A 1x1 white texture stretched and tinted for the HUD bar and the viewport borders.
            pixel = new Texture2D(ScreenManager.GraphicsDevice, 1, 1);
            pixel.SetData(new Color[] { Color.White });

            background = content.Load<Texture2D>("background");
            sky = new Texture2D[1];
            sky[0] = content.Load<Texture2D>("sky");
            boom = content.Load<Texture2D>("Models/Textures/boom");
            dead = content.Load<Texture2D>("Models/Textures/dead");
            molla = content.Load<Texture2D>("Models/Textures/molla");
            spinta = content.Load<Texture2D>("Models/Textures/spinta");
            superspinta = content.Load<Texture2D>("Models/Textures/superspinta");
            checkpoint = content.Load<Texture2D>("Models/Textures/checkpoint");
            rocket = content.Load<Texture2D>("Models/Textures/propulsore");
            rocketIcon = content.Load<Texture2D>("Models/Textures/propulsore_icona");

            crates2add = new List<Vector2>();
            balls = new List<Vector2>();
            activeBalls = new List<Vector2>();
            worldobjects = new List<Fixture2Primitive>();
            ground = new CubePrimitive(ScreenManager.GraphicsDevice);
            sphere = new SpherePrimitive(ScreenManager.GraphicsDevice);

            number = new Dictionary<int, Texture2D>();

            // Markers load at uneven steps: every 10 to 100, every 50 to 1000, every 100 to 2000,
            // every 500 to 5000, every 1000 to 20000. A failed load is swallowed, so a missing
            // asset only leaves its key out of the dictionary and Draw skips that height.
            for (int i = 10; i <= 100; i += 10)
            {
                try
                {
                    string mstr = "Models/Textures/numbers/" + i.ToString();
                    number[i] = content.Load<Texture2D>(mstr);
                }
                catch (Exception) { }
            }
            for (int i = 150; i <= 1000; i += 50)
            {
                try
                {
                    string mstr = "Models/Textures/numbers/" + i.ToString();
                    number[i] = content.Load<Texture2D>(mstr);

                }
                catch (Exception) { }
            }

            
            // Any count above one is a race; the goal texture replaces the marker at 500, the
            // winning HEIGHT, and it runs after the 150 to 1000 loop so it overwrites that entry.
            if (PlayersNumber > 1)
            {
                isMultiplayer = true;

                number[500] = content.Load<Texture2D>("Models/Textures/numbers/goal");                
            }
            for (int i = 1100; i <= 2000; i += 100)
            {
                try
                {
                    string mstr = "Models/Textures/numbers/" + i.ToString();
                    number[i] = content.Load<Texture2D>(mstr);

                }
                catch (Exception) { }
            }
            for (int i = 2500; i <= 5000; i += 500)
            {
                try
                {
                    string mstr = "Models/Textures/numbers/" + i.ToString();
                    number[i] = content.Load<Texture2D>(mstr);

                }
                catch (Exception) { }
            }
            for (int i = 6000; i <= 20000; i += 1000)
            {
                try
                {
                    string mstr = "Models/Textures/numbers/" + i.ToString();
                    number[i] = content.Load<Texture2D>(mstr);

                }
                catch (Exception) { }
            }

            // Create the ground
            {
                // Static floor 110 wide and 15 tall centred at Y -15, so its top is at -7.5. Each
                // wall is 20 wide and 150000 tall centred at Y 74992.5, so it runs from -7.5
                // upward, and with centres at X ±60 their inner faces are at X ±50.
                Fixture fixture1 = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 110f, 15f, 20.0f);
                fixture1.Body.Position = new Vector2(0, -15f);
                fixture1.Body.IsStatic = true;

                Fixture fixture2 = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 20f, 150000f, 20.0f);
                fixture2.Body.Position = new Vector2(-60f, 74992.5f);
                fixture2.Body.IsStatic = true;

                Fixture fixture3 = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 20f, 150000f, 20.0f);
                fixture3.Body.Position = new Vector2(60f, 74992.5f);
                fixture3.Body.IsStatic = true;
            }

            // Single player only: resume from a checkpoint already recorded, otherwise, if
            // allowed, from the save file. The code below reads savedHeight in physics units as
            // Deserialize leaves it.
            if (PlayersNumber == 1)
            {
                if (CHECKPOINT[(int)(ControllingPlayer.Value)] > 0)
                    savedHeight = CHECKPOINT[(int)(ControllingPlayer.Value)] / WORLDCONVERSIONFACTOR;
                else if (LoadSavedData)
                {
                    SharedSaveDevice saveDevice = ((GameStateManagementGame)ScreenManager.Game).saveDevice;
                    saveDevice.Load(((GameStateManagementGame)ScreenManager.Game).container, localPlayers._gamer[(int)(ControllingPlayer.Value)] + "-savedgame.xml", Deserialize);
                }
            }
            // A non-zero savedHeight means a resumed game: CHECKPOINT is restored in display units
            // and building starts at the row under the start height, rounded down to a multiple of
            // 50. Example: savedHeight 2000 gives 125, rounded to 100, so rows 100 to 149 (Y 1616
            // to 2400); savedHeight 500 gives 31, under 50, so 0.
            bool resumed = false;
            if (savedHeight == 0)
            {
                savedHeight = 7;
                lastAreaSpawned = 0;
            }
            else
            {
                resumed = true;
                CHECKPOINT[(int)(ControllingPlayer.Value)] = savedHeight * WORLDCONVERSIONFACTOR;
                lastAreaSpawned = (int)(savedHeight / 16);
                lastAreaSpawned = lastAreaSpawned - (lastAreaSpawned % 50);
                if (lastAreaSpawned < 50)
                    lastAreaSpawned = 0;
            }
            // Resuming above 200 starts the water 200 units below the start height rather than at
            // -22.
            if (savedHeight > 200)
                waterLevel = (float)savedHeight - 200;

            // Create the Bouncing Balls
            bouncingball = new Fixture[4];
            // One ball per active player, radius 6.7 and density 0.2, placed at X 15 * (index -
            // 2): -30, -15, 0 and 15 for players 0 to 3. The int UserData 1000 is how
            // MyOnBroadphaseCollision tells a ball apart, and the three handlers give every
            // platform its effect.
            for (int _pn = 0; _pn < 4; _pn++)
            {
                if (localPlayers._isActive[_pn])
                {
                    bouncingball[_pn] = FarseerPhysics.Factories.FixtureFactory.CreateCircle(fWorld, 6.7f, 0.2f, new Vector2(15f * (_pn - 2), (float)savedHeight));
                    bouncingball[_pn].Body.IsStatic = false;
                    bouncingball[_pn].Body.Enabled = true;
                    bouncingball[_pn].Friction = 4f;
                    bouncingball[_pn].Restitution = 0.30f;
                    bouncingball[_pn].OnCollision += CharacterOnCollision;
                    bouncingball[_pn].AfterCollision += CharacterAfterCollision;
                    bouncingball[_pn].OnSeparation += CharacterOnSeparation;
                    bouncingball[_pn].UserData = 1000;
                }
            }

            // Crate positions are held in display units and divided by WORLDCONVERSIONFACTOR into
            // physics units before placing each 12 by 12 dynamic box.
            foreach (Vector2 a in crates2add)
            {
                Fixture fix = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 12f, 12f, 2);
                Vector2 temp2 = a;
                temp2 /= WORLDCONVERSIONFACTOR;

                fix.Body.SetTransform(temp2, MathHelper.ToRadians(0));
                fix.CollisionFilter.CollisionCategories = Category.All;
                fix.CollisionFilter.CollidesWith = Category.All;
                fix.UserData = 1;
                fix.Body.IsStatic = false;
                fix.Body.BodyType = BodyType.Dynamic;
                worldobjects.Add(new Fixture2Primitive(ref fix, ref ground, 1f));
            }

            // A resumed game starts on a checkpoint platform
            if (resumed)
            {
                // A resumed game gets a static checkpoint bar 24 wide, 12 below the start height
                // at X -30, the start X of player 0's ball.
                int tempT = 6;
                Vector2 temp2 = new Vector2(-30f, (float)savedHeight - 12f);
                Fixture fix = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 4 * tempT, 2, 2);
                userData tempdata = new userData(platform._8_checkpoint, 0);
                fix.UserData = tempdata;
                fix.Body.IsStatic = true;
                fix.Friction = 5;
                fix.Body.SetTransform(temp2, MathHelper.ToRadians(0));
                worldobjects.Add(new Fixture2Primitive(ref fix, ref ground, 4f * tempT));
            }

            // Create the first area of platforms
            bool checkpointPlaced = false;
            // Each row gets one bar 4 * tempT wide with tempT from 3 to 6, at an X that is a
            // multiple of tempT near ±40; tempT 6 gives Next(-6, 7) * 6, so -36 to 36. The kind
            // starts as 0 to 2, turns standard with chance 15 in 25, and a standard row past row
            // 10 turns moving with chance 10 in 25; a 1 in 40 draw makes it a checkpoint.
            for (int i = lastAreaSpawned; i < lastAreaSpawned + 50; i++)
            {
                int tempT = random.Next(3, 7);
                Vector2 temp2 = new Vector2(random.Next(-40 / tempT, 40 / tempT + 1) * tempT, 16 + 16 * i);
                Fixture fix = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 4 * tempT, 2, 2);

                int t = random.Next(0, 3);
                if (random.Next(25) >= 10) t = 0;
                if (i > 10 && t == 0 && random.Next(25) >= 15) t = 9;

                int t2 = random.Next(0, 40);
                if (t2 == 25)
                {
                    checkpointPlaced = true;
                    t = 8;
                }
                // Make sure a new game gets at least one checkpoint in the first area
                if (!resumed && i == lastAreaSpawned + 49 && !checkpointPlaced)
                    t = 8;

                fix.Body.SetTransform(temp2, MathHelper.ToRadians(0));
                fix.CollisionFilter.CollisionCategories = Category.All;
                fix.CollisionFilter.CollidesWith = Category.All;
                userData tempdata = new userData((platform)t, 0);
                fix.UserData = tempdata;
                fix.Body.IsStatic = true;
                fix.Friction = 5;
                worldobjects.Add(new Fixture2Primitive(ref fix, ref ground, 4f * tempT));
            }
            // lastAreaSpawned now points one past the last built row; Update builds the next 50
            // once the leader climbs near it.
            lastAreaSpawned += 50;

            // Bodies for the balls and activeBalls lists are created in the world but not added to
            // worldobjects, so Update does not move or remove them and Draw does not render them.
            foreach (Vector2 a in balls)
            {
                Fixture fix = FarseerPhysics.Factories.FixtureFactory.CreateCircle(fWorld, 4.0f, 10.0f);

                Vector2 temp2 = a;
                temp2 = Vector2.Transform(temp2, Matrix.CreateRotationZ(MathHelper.ToRadians(PENDENZA)));
                temp2 /= WORLDCONVERSIONFACTOR;

                fix.Body.SetTransform(temp2, MathHelper.ToRadians(PENDENZA));
                fix.CollisionFilter.CollisionCategories = Category.All;
                fix.CollisionFilter.CollidesWith = Category.All;
                fix.UserData = 1;
            }
            foreach (Vector2 a in activeBalls)
            {
                Fixture fix = FarseerPhysics.Factories.FixtureFactory.CreateCircle(fWorld, 8f, 10.0f);

                Vector2 temp2 = a;
                temp2 = Vector2.Transform(temp2, Matrix.CreateRotationZ(MathHelper.ToRadians(PENDENZA)));
                temp2 /= WORLDCONVERSIONFACTOR;

                fix.Body.SetTransform(temp2, MathHelper.ToRadians(PENDENZA));
                fix.Friction = 0f;
                fix.CollisionFilter.CollisionCategories = Category.All;
                fix.CollisionFilter.CollidesWith = Category.All;
                fix.UserData = 20;
            }

            // Create the Viewports
            viewport = new Viewport[4];
            // With two players the first active index takes the left half and the next active
            // index the right half, whichever indices they are; with three or four each index owns
            // a fixed quadrant.
            switch(PlayersNumber)
            {
                case 2:
                    bool firstUsed = false;
                    for (int i = 0; i < 4; i++)
                    {
                        if (localPlayers._isActive[i])
                        {
                            if (!firstUsed)
                            {
                                viewport[i] = new Viewport { MinDepth = 0, MaxDepth = 1, X = 0, Y = 0, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height };
                                firstUsed = true;
                                
                            }
                            else
                            {
                                viewport[i] = new Viewport { MinDepth = 0, MaxDepth = 1, X = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Y = 0, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height };
                                break;
                            }
                        }
                    }
                    break;
                case 3:
                case 4:
                    viewport[0] = new Viewport { MinDepth = 0, MaxDepth = 1, X = 0, Y = 0, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height / 2 };
                    viewport[1] = new Viewport { MinDepth = 0, MaxDepth = 1, X = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Y = 0, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height / 2 };
                    viewport[2] = new Viewport { MinDepth = 0, MaxDepth = 1, X = 0, Y = this.ScreenManager.GraphicsDevice.Viewport.Height / 2, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height / 2 };
                    viewport[3] = new Viewport { MinDepth = 0, MaxDepth = 1, X = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Y = this.ScreenManager.GraphicsDevice.Viewport.Height / 2, Width = this.ScreenManager.GraphicsDevice.Viewport.Width / 2, Height = this.ScreenManager.GraphicsDevice.Viewport.Height / 2 };
                    break;
                default:
                    break;
            }
            // A single player gets the full screen, copied into every slot so whichever index is
            // active finds it.
            if (PlayersNumber == 1)
            {
                viewport[0] = new Viewport { MinDepth = 0, MaxDepth = 1, X = 0, Y = 0, Width = this.ScreenManager.GraphicsDevice.Viewport.Width, Height = this.ScreenManager.GraphicsDevice.Viewport.Height };
                viewport[1] = viewport[0];
                viewport[2] = viewport[0];
                viewport[3] = viewport[0];
            }

           

            // Set the views and projections
            view = new Matrix[4];
            projection = new Matrix[4];

            // A narrow field of view of PI/32 radians, about 5.6 degrees, is why the camera sits
            // 88 or more units away; only active players with a loaded avatar get a projection
            // here.
            for (int i = 0; i < 4; i++)
            {
                if (localPlayers._isActive[i])
                {
                    if (localPlayers._avatar[i] != null)
                    {
                        projection[i] = Matrix.CreatePerspectiveFieldOfView(MathHelper.Pi / 32f, viewport[i].AspectRatio, 1.0f, 10000f);
                        localPlayers._avatar[i].Projection = projection[i];
                        localPlayers._avatar[i].AmbientLightColor = new Vector3(0.8f, 0.8f, 0.8f);
                    }
                }
            }
            
            // Set the world matrix
            world = Matrix.Identity;

            if (fWorld != null)
            {
                DebugView = new DebugViewXNA(fWorld);
                DebugView.DefaultShapeColor = Color.White;
                DebugView.SleepingShapeColor = Color.LightGray;
            }

            pivotPlayer = (int)ControllingPlayer.Value;

            // Shared textured effect for drawQuad, which overwrites its texture, matrices and
            // alpha on every call.
            quadEffect = new BasicEffect(this.ScreenManager.GraphicsDevice);
            quadEffect.EnableDefaultLighting();
            quadEffect.World = Matrix.Identity;
            quadEffect.TextureEnabled = true;
            quadEffect.Alpha = 1;
            quadEffect.PreferPerPixelLighting = true;

            // Position, normal and texture coordinate at byte offsets 0, 12 and 24: three floats,
            // three floats, then two floats.
            vertexDeclaration = new VertexDeclaration(new VertexElement[] 
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
                new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
            });

            DebugView.LoadContent(this.ScreenManager.GraphicsDevice, content);

            // once the load has finished, we use ResetElapsedTime to tell the game's
            // timing mechanism that we have just finished a very long frame, and that
            // it should not try to catch up.
            ScreenManager.Game.ResetElapsedTime();

            AudioManager.PlaySoundTrack();
        }


        /// <summary>
        /// Unload graphics content used by the game.
        /// </summary>
        public override void UnloadContent()
        {
            // The particle systems live in the Game's component list rather than in this screen's
            // ContentManager, so they are removed and disposed before the content is unloaded.
            ScreenManager.Game.Components.Remove(explosionParticles);
            ScreenManager.Game.Components.Remove(explosionSmokeParticles);
            ScreenManager.Game.Components.Remove(projectileTrailParticles);
            ScreenManager.Game.Components.Remove(smokePlumeParticles);
            ScreenManager.Game.Components.Remove(fireParticles);

            explosionParticles.Dispose();
            explosionSmokeParticles.Dispose();
            projectileTrailParticles.Dispose();
            smokePlumeParticles.Dispose();
            fireParticles.Dispose();

            content.Unload();
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the state of the game. This method checks the GameScreen.IsActive
        /// property, so the game will stop updating when the pause menu is active,
        /// or if you tab away to a different application.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen)
        {
            // Passes false for coveredByOtherScreen so the base class does not begin the covered
            // transition; the real flag drives pauseAlpha below to dim the screen instead.
            base.Update(gameTime, otherScreenHasFocus, false);

            // Gradually fade in or out depending on whether we are covered by the pause screen.
            theGameTime = gameTime.TotalGameTime.TotalMilliseconds;
            if (coveredByOtherScreen)
                pauseAlpha = Math.Min(pauseAlpha + 1f / 32, 1);
            else
                pauseAlpha = Math.Max(pauseAlpha - 1f / 32, 0);

            // Gameplay only advances while the screen is active; HandleCameraInput still rebuilds
            // the views afterwards in every case.
            if (IsActive)
            {
                UpdateExplosions(gameTime);
                UpdateParticleSystem(gameTime);
                // HandleAvatarInput copies ball positions into avatarPos before the pad is read,
                // so the avatars show the previous physics step. Dead players skip the pad
                // entirely, which leaves their last state in currentGamePadState.
                for (int i = 0; i < 4; i++)
                {
                    if (bombTimer[i] > 0)
                        bombTimer[i] -= gameTime.ElapsedGameTime.Milliseconds;

                    HandleAvatarInput(gameTime, i);
                    if (!playerisDead[i])
                    {
                        lastGamePadState[i] = currentGamePadState[i];
                        currentGamePadState[i] = GamePad.GetState((PlayerIndex)i);
                        if (currentGamePadState[i].IsConnected && (localPlayers._isActive[i]))
                        {
                            // Set for every connected active pad regardless of its buttons, so the
                            // landing bounce in the collision handlers applies to each such
                            // player.
                            APressed[i] = true;
                            // Only horizontal control: left stick X times 10, or a full ±10 from
                            // the D-pad, becomes a sideways impulse, with a torque of -25 times
                            // that value.
                            Vector2 linearVel = currentGamePadState[i].ThumbSticks.Left * 10f;

                            if (currentGamePadState[i].DPad.Right == ButtonState.Pressed)
                                linearVel.X = 10;
                            if (currentGamePadState[i].DPad.Left == ButtonState.Pressed)
                                linearVel.X = -10;

                            linearVel.Y = 0;
                            bouncingball[i].Body.ApplyLinearImpulse(linearVel);
                            bouncingball[i].Body.ApplyTorque(-linearVel.X * 25);

                            // The right stick spins the ball with up to 4000 torque. corr folds
                            // the ball's angle into 0 to PI; the whoosh plays only within 0.2
                            // radians after a multiple of PI, with the stick beyond 180 / 4000 =
                            // 0.045, and once any earlier whoosh has stopped.
                            float rightAxis = 4000 * currentGamePadState[i].ThumbSticks.Right.X;
                            bouncingball[i].Body.ApplyTorque(-rightAxis);

                            double corr = Math.Abs(bouncingball[i].Body.Rotation) % MathHelper.Pi;
                            if (corr > 0 && corr < 0.2)
                            {
                                if (Math.Abs(rightAxis) > 180)
                                    if (wooshing == null || wooshing.State == SoundState.Stopped)
                                        AudioManager.PlaySoundEffect("Whoosh0", false, out wooshing);
                            }

                            // A rocket is a 2500 upward impulse and locks the button for 120000
                            // ms; landing on a rocket platform clears that lock in
                            // CharacterOnCollision.
                            if (currentGamePadState[i].Buttons.A == ButtonState.Pressed && bombTimer[i] <= 0)
                            {
                                bombTimer[i] = 120 * 1000;
                                AudioManager.PlaySoundEffect("rocket");
                                Vector2 tempForce = new Vector2(0f, 1f);
                                tempForce *= 2500f;
                                bouncingball[i].Body.ApplyLinearImpulse(tempForce);
                            }

                            if (currentGamePadState[i].Buttons.B != ButtonState.Pressed)
                            {
                                BPressed[i] = false;
                            }
                        }
                    }
                }

                // pivotPlayer becomes the highest active avatar; a living ball more than 15 units
                // below the water dies. HEIGHT is the avatar's Y in display units floored at 0,
                // and a new best also becomes the score.
                for (int i = 0; i < 4; i++)
                {
                    if (localPlayers._isActive[i])
                    {
                        if (avatarPos[i].Y > avatarPos[pivotPlayer].Y)
                            pivotPlayer = i;

                        if (!playerisDead[i] && bouncingball[i].Body.Position.Y < waterLevel - 15)
                            Kill(i);

                        HEIGHT[i] = avatarPos[i].Y;

                        if (HEIGHT[i] < 0)
                            HEIGHT[i] = 0;
                        if (maxHEIGHT[i] < HEIGHT[i])
                        {
                            localPlayers._score[i] = HEIGHT[i];
                            maxHEIGHT[i] = HEIGHT[i];
                        }
                    }
                }

                // Each avatar is placed at its ball and mirrored across the Z = 0 plane by the
                // reflection matrix.
                for (int i = 0; i < 4; i++)
                {
                    if (localPlayers._isActive[i] && localPlayers._avatar[i] != null)
                    {
                        world.Translation = avatarPos[i];
                        localPlayers._avatar[i].World = world * Matrix.CreateReflection(new Plane(new Vector3(0, 0, -1), 0));
                    }
                }

                // update platforms
                for (int i = 0; i < worldobjects.Count; i++)
                {
                    // Moving bars and barriers slide 0.1 units per update and turn around once
                    // past X ±40; the direction is kept in the Body's UserData as a Vector2,
                    // starting rightward.
                    Fixture2Primitive temppri = worldobjects[i];
                    Body tempbody = temppri._fixture.Body;

                    userData data = (userData)(temppri._fixture.UserData);
                    if (data._type == platform._9_moving ||
                        data._type == platform._7_barrier )
                    {
                        Vector2 movement = tempbody.Position;

                        if (tempbody.UserData == null)
                            tempbody.UserData = new Vector2(1,0);
                        if (movement.X > 40f)
                        {
                            tempbody.UserData = new Vector2(-1, 0);
                        }
                        if (movement.X < -40f)
                        {
                            tempbody.UserData = new Vector2(1, 0);
                        }
                        movement += (((Vector2)tempbody.UserData) * 0.1f);
                        temppri._fixture.Body.Position = movement;
                    }

                    // Dynamic bodies more than 10 below the water stop moving.
                    if (tempbody.Position.Y < waterLevel - 10 && tempbody.BodyType == BodyType.Dynamic)
                        tempbody.BodyType = BodyType.Static;

                    // Bodies more than 50 below the water leave both the world and the list; i
                    // steps back so the entry that shifts into this slot is not skipped.
                    if (tempbody.Position.Y < waterLevel-50)
                    {
                        fWorld.RemoveBody(tempbody);
                        worldobjects.RemoveAt(i);
                        i--;
                    }
                }



                // A multiplayer trial shows the purchase box once the leader passes HEIGHT 60; the
                // check runs on every active update.
                if (isMultiplayer && Guide.IsTrialMode && HEIGHT[pivotPlayer] > 60)
                {
                    BuyMe();
                }

                // Multiplayer game finishes when a player reaches the goal
                if (isMultiplayer && HEIGHT[pivotPlayer] > FLASHINGPLATFORMS && !GAMEISOVER)
                {
                    // A race ends when the leader passes HEIGHT 500: the winner stops falling,
                    // gets a 4000 ms banner, and every other living player is killed; GAMEISOVER
                    // keeps this from running again.
                    bouncingball[pivotPlayer].Body.IgnoreGravity = true;
                    winMessage[pivotPlayer] = 4000;
                    for (int i = 0; i < 4; i++)
                        if (pivotPlayer != i && localPlayers._isActive[i] && !playerisDead[i])
                            Kill(i);
                    GAMEISOVER = true;
                }

                // More rows are built once the leader, in physics units, comes within 48 units,
                // three rows, of 16 * lastAreaSpawned. Example: lastAreaSpawned 50 gives 800 - 48
                // = 752, a HEIGHT of about 98.9. prevarea holds the previous row's kind.
                int prevarea = 0;
                if (HEIGHT[pivotPlayer] / WORLDCONVERSIONFACTOR > (lastAreaSpawned * 16) - 48)
                {
                    for (int i = lastAreaSpawned; i < lastAreaSpawned + 50; i++)
                    {
                        int tempT = random.Next(3, 8);
                        if (HEIGHT[pivotPlayer] > FLASHINGPLATFORMS)
                        {
                            int tempX = random.Next(0, 9);
                            if (tempX == 1)
                                continue;
                        }
                        // The pool grows with the leader's HEIGHT: 0 to 3, then 0 to 4 above 200,
                        // 0 to 5 above 500, 0 to 6 above 1000 and 0 to 7 above 2000. Above 500 one
                        // slot in 9 is skipped. Then 17 in 25 rows turn standard and 10 in 25 of
                        // those turn moving.
                        int t = random.Next(0, 4);
                        if (HEIGHT[pivotPlayer] > 200)
                            t = random.Next(0, 5);
                        if (HEIGHT[pivotPlayer] > FLASHINGPLATFORMS)
                            t = random.Next(0, 6);
                        if (HEIGHT[pivotPlayer] > 1000)
                            t = random.Next(0, 7);
                        if (HEIGHT[pivotPlayer] > 2000)
                            t = random.Next(0, 8);

                        if (random.Next(25) >= 8) t = 0;
                        if (t == 0 && random.Next(25) >= 15) t = 9;

                        // Checkpoints come with chance 1 in 50 + HEIGHT/200 and rockets 1 in 70 +
                        // HEIGHT/200, rarer with height; at HEIGHT 1000 that is 1 in 55 and 1 in
                        // 75. A rocket draw overrides a checkpoint.
                        int t2 = random.Next(0, 50 + (int)HEIGHT[pivotPlayer] / 200);
                        if (t2 == 25) t = 8;

                        int t3 = random.Next(0, 70 + (int)HEIGHT[pivotPlayer] / 200);
                        if (t3 == 5) t = 11;

                        // A deadly row straight after another deadly row becomes standard, so two
                        // never follow each other.
                        if (prevarea == 3 && t == 3) t = 0;

                        prevarea = t;

                        Vector2 temp2 = new Vector2(random.Next(-40 / tempT, 40 / tempT + 1) * tempT, 16 + 16 * i);
                        Fixture fix;
                        // A lifter is a 16 by 64 sensor instead of a solid bar, so balls pass into
                        // it and MyOnBroadphaseCollision pushes them up.
                        if (t == 5)
                        {
                            fix = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 16, 64, 2);
                            fix.IsSensor = true;
                        }
                        else
                            fix = FarseerPhysics.Factories.FixtureFactory.CreateRectangle(fWorld, 4 * tempT, 2, 2);

                        fix.Body.SetTransform(temp2, MathHelper.ToRadians(0));
                        userData tempdata = new userData((platform)t, 0);
                        fix.UserData = tempdata;
                        fix.Body.IsStatic = true;
                        fix.Friction = 5;

                        worldobjects.Add(new Fixture2Primitive(ref fix, ref ground, 4f * tempT));
                    }

                    lastAreaSpawned += 50;
                }
                // Above HEIGHT 100 a sphere drops every spawnTime ms, 100 physics units above the
                // leader at X -30 to 29, thrown sideways and spun; its userData kind lets the
                // handlers and Draw treat it apart from bars.
                if (HEIGHT[pivotPlayer] > 100)
                {
                    if (spawnTime <= 0)
                    {
                        Vector2 falling = new Vector2(random.Next(-30, 30), 100 + avatarPos[pivotPlayer].Y / WORLDCONVERSIONFACTOR);
                        bool spawn = true;
                        if (spawn)
                        {
                            Fixture fix;
                            fix = FarseerPhysics.Factories.FixtureFactory.CreateCircle(fWorld, 6.7f, 0.5f);

                            fix.Body.SetTransform(falling, MathHelper.ToRadians(0));
                            userData tempdata = new userData(platform._A_fallingsphere, 0);
                            fix.CollisionFilter.CollisionCategories = Category.All;
                            fix.CollisionFilter.CollidesWith = Category.All;
                            fix.UserData = tempdata;
                            fix.Body.BodyType = BodyType.Dynamic;
                            fix.Body.SleepingAllowed = true;
                            fix.Body.ApplyLinearImpulse(new Vector2(500, -200));
                            fix.Restitution = 0.75f;
                            fix.Body.Inertia *= 2.0f;
                            fix.Body.ApplyTorque(25000);

                            worldobjects.Add(new Fixture2Primitive(ref fix, ref sphere, 4));

                            // The wait is 15000 - 10 * spawned, floored at 4000: after 100 drops
                            // it is 14000 ms, and from 1100 drops on it stays 4000.
                            spawnTime = 15000 - (spawned * 10);
                            if (spawnTime < 4000)
                                spawnTime = 4000;
                            spawned++;
                        }
                    }
                    else
                        spawnTime -= gameTime.ElapsedGameTime.TotalMilliseconds;
                }
                
                
                // The step is the frame time in seconds capped at 1/30; during startup the time is
                // scaled by 0.0001 instead of 0.001, a tenth of real speed. Example: a 16.7 ms
                // frame steps 0.0167 s normally and 0.00167 s during startup.
                if (fWorld != null)
                {
                    if (startuptimer > 0)
                    {
                        startuptimer -= gameTime.ElapsedGameTime.TotalMilliseconds;
                        fWorld.Step(System.Math.Min((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.0001f, (1.0f / 30.0f)));
                    }
                    else
                    {
                        fWorld.Step(System.Math.Min((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.001f, (1.0f / 30.0f)));
                    }
                }
                // Increase difficulty

                if (PlayersNumber == 1)
                    waterLevel += 0.0135f + spawned * 0.0001f + (bouncingball[pivotPlayer].Body.Position.Y - waterLevel) * 0.0020f;
                else
                    waterLevel += 0.0125f+ spawned * 0.0001f + (bouncingball[pivotPlayer].Body.Position.Y - waterLevel) * 0.00020f;

            }

            HandleCameraInput();
        }

        /// <summary>
        /// Marks the player dead, starts the 2400 ms banner and blacks out the avatar's lighting.
        /// PlayersNumber counts living players, so only the death of the last one sets GAMEISOVER.
        /// </summary>
        void Kill(int i)
        {
            AudioManager.PlaySoundEffect("electricity");
            playerisDead[i] = true;
            deadMessage[i] = 2400;
            if (localPlayers._avatar[i] != null)
                localPlayers._avatar[i].AmbientLightColor = new Vector3(0f, 0f, 0f);
            if (PlayersNumber > 1)
            {
                PlayersNumber--;
            }
            else GAMEISOVER = true;
        }
        #endregion

        #region HandleInput

        /// <summary>
        /// Pausing and game over are decided from the controlling player's input only.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            if (input == null)
                throw new ArgumentNullException("input");

            int playerIndex = (int)ControllingPlayer.Value;

            KeyboardState keyboardState = input.CurrentKeyboardStates[playerIndex];
            GamePadState gamePadState = input.CurrentGamePadStates[playerIndex];

            bool gamePadDisconnected = !gamePadState.IsConnected &&
                                       input.GamePadWasConnected[playerIndex];

            // Pausing, or losing the controlling pad, opens the pause menu and sets that player's
            // rocket cooldown to 300 ms; a single-player full game also saves its checkpoint, with
            // any save error swallowed.
            if (input.IsPauseGame(ControllingPlayer) || gamePadDisconnected)
            {
                bombTimer[(int)ControllingPlayer.Value] = 300;
                this.ScreenManager.AddScreen(new PauseMenuScreen(), ControllingPlayer);

                if (!isMultiplayer)
                {
                    if (!Guide.IsTrialMode)
                    {
                        try
                        {
                            SharedSaveDevice saveDevice = ((GameStateManagementGame)ScreenManager.Game).saveDevice;
                            saveDevice.SaveAsync(((GameStateManagementGame)ScreenManager.Game).container, localPlayers._gamer[(int)ControllingPlayer.Value] + "-savedgame.xml", Serialize);
                        }
                        catch (Exception) { }
                    }
                }
            }
            // The game-over screen waits until the leader's death or win banner has finished
            // counting down in Draw.
            if (GAMEISOVER && deadMessage[pivotPlayer] <= 0 && winMessage[pivotPlayer] <= 0)
            {
                this.ScreenManager.AddScreen(new GameOverScreen(), ControllingPlayer);
                if (PlayersNumber == 1)
                    if (!Guide.IsTrialMode)
                    {
                        try
                        {
                            SharedSaveDevice saveDevice = ((GameStateManagementGame)ScreenManager.Game).saveDevice;
                            saveDevice.SaveAsync(((GameStateManagementGame)ScreenManager.Game).container, localPlayers._gamer[(int)ControllingPlayer.Value] + "-savedgame.xml", Serialize);
                        }
                        catch (Exception) { }
                     }
            }
        }

        #endregion

        #region Collision checks and others

        /// <summary>
        /// Lifters are the only fixtures made sensors here and balls carry int UserData. For a
        /// sensor pair, the int-tagged fixture's body centre is tested against the other fixture;
        /// if inside and it is a living player's ball, it gets a 1400 upward impulse and the lifter
        /// sound starts unless one is playing. The halves swap roles; a dead ball ends the method.
        /// </summary>
        public void MyOnBroadphaseCollision(ref FixtureProxy fp1, ref FixtureProxy fp2)
        {
            if (fp1.Fixture.IsSensor || fp2.Fixture.IsSensor)
            {
                if (fp1.Fixture.UserData is int)
                {
                    Vector2 origin = fp1.Fixture.Body.Position;
                    if (fp2.Fixture.TestPoint(ref origin))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (bouncingball[i] == fp1.Fixture)
                            {
                                if (playerisDead[i])
                                    return;
                                if (lifter == null || lifter.State == SoundState.Stopped)
                                    AudioManager.PlaySoundEffect("lifter", false, out lifter);
                                bouncingball[i].Body.ApplyLinearImpulse(new Vector2(0, 1400));
                            }
                        }
                    }
                }
                if (fp2.Fixture.UserData is int)
                {
                    Vector2 origin = fp2.Fixture.Body.Position;
                    if (fp1.Fixture.TestPoint(ref origin))
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            if (bouncingball[i] == fp2.Fixture)
                            {
                                if (playerisDead[i])
                                    return;
                                if (lifter == null || lifter.State == SoundState.Stopped)
                                    AudioManager.PlaySoundEffect("lifter", false, out lifter);
                                bouncingball[i].Body.ApplyLinearImpulse(new Vector2(0, 1400));
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// When a ball leaves a platform, the platform's highlight restarts at 500 ms; the struct
        /// copy is written back to take effect.
        /// </summary>
        void CharacterOnSeparation(Fixture fixtureA, Fixture fixtureB)
        {
            if(fixtureB.UserData is userData)
            {
                userData temp = (userData)(fixtureB.UserData);
                temp._touched = FLASHINGPLATFORMS;
                fixtureB.UserData = temp;
            }
        }

        /// <summary>
        /// For the living ball matching fixtureA, records touching; when the contact normal's angle
        /// lies between 3PI/8 and 5PI/8, within PI/8 of PI/2, and the ball is not rising, it
        /// highlights the platform. With APressed it also zeroes vertical speed and adds a 1350
        /// upward impulse.
        /// </summary>
        void CharacterAfterCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            float angle = 0;
            bool causesLifting = false;
            Vector2 normal = contact.Manifold.LocalNormal;
            angle = (float)Math.Atan2(normal.Y, normal.X);
            for(int i=0;i<4;i++)
            {
                if (!playerisDead[i] && localPlayers._isActive[i] && bouncingball[i] == fixtureA)
                {
                    isTouching[i] = true;
                    if (playerisDead[i])
                        break;
                    if (causesLifting)
                        bouncingball[i].Body.ApplyForce(new Vector2(0, 6000));

                    if (!fixtureB.IsSensor && angle >= 1.1780972450961724 && angle <= 1.9634954084936207 &&
                        bouncingball[i].Body.LinearVelocity.Y <= 0)
                        if (fixtureB.UserData is userData)
                        {
                            userData temp = (userData)(fixtureB.UserData);
                            temp._touched = FLASHINGPLATFORMS;
                            fixtureB.UserData = temp;
                        }
                    if ((APressed[i]) &&
                       !fixtureB.IsSensor && angle >= 1.1780972450961724 && angle <= 1.9634954084936207 &&
                       bouncingball[i].Body.LinearVelocity.Y <= 0)
                    {
                        Vector2 tempv=bouncingball[i].Body.LinearVelocity;
                        tempv.Y = 0;
                        bouncingball[i].Body.LinearVelocity = tempv;
                        bouncingball[i].Body.ApplyLinearImpulse(new Vector2(0, 1350));
                        AudioManager.PlaySoundEffect("CARTOON-BUBBLE-RISE-LRG");
                        if (fixtureB.UserData is userData)
                        {
                            userData temp = (userData)(fixtureB.UserData);
                            temp._touched = FLASHINGPLATFORMS;
                            fixtureB.UserData = temp;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a ball contact happens and applies the platform's effect; returning
        /// false turns the contact off. fixtureA is compared with the balls and fixtureB must hold
        /// userData, so contacts with other fixtures keep their normal collision.
        /// </summary>
        bool CharacterOnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            bool boom = false;
            bool spring = false;
            bool deadly = false;
            bool checkpo = false;
            bool rockett = false;
            float angle = 0;
            Vector2 vResult = Vector2.Zero;

            if (fixtureB.UserData is userData)
            {
                userData data = (userData)(fixtureB.UserData);
                vResult = contact.Manifold.LocalNormal;
                angle = (float)Math.Atan2(vResult.Y, vResult.X);

                // vResult weights the ball's velocity by the normal: X by cos(angle), Y by
                // sin(angle) for negative angles and by -sin(angle) otherwise, since sin(2PI + a)
                // = sin a and sin(2PI - a) = -sin a. Example: angle PI/2 and velocity (3, -10)
                // give about (0, 10), length 10, loud enough for the bump sound.
                if (angle < 0)
                    vResult = new Vector2((float)(Math.Cos(angle) * fixtureA.Body.LinearVelocity.X), (float)(Math.Sin(2 * MathHelper.Pi + angle) * fixtureA.Body.LinearVelocity.Y));
                else
                    vResult = new Vector2((float)(Math.Cos(angle) * fixtureA.Body.LinearVelocity.X), (float)(Math.Sin(2 * MathHelper.Pi - angle) * fixtureA.Body.LinearVelocity.Y));

                // Outside the window PI/8 either side of PI/2 the contact is dropped, so bars can
                // be passed from below or the side; barriers and falling spheres skip this test
                // and go on to the checks below.
                if ((angle < 1.1780972450961724 || angle > 1.9634954084936207 ) &&
                    (data._type !=platform._7_barrier &&  data._type !=platform._A_fallingsphere))
                    {
                    return false;
                }

                if (data._type == platform._1_spring)
                    spring = true;
                if (data._type == platform._3_deadly)
                    deadly = true;
                if (data._type == platform._4_explosive)
                    boom = true;
                if (data._type == platform._8_checkpoint)
                    checkpo = true;
                if(data._type==platform._B_rocket)
                    rockett = true;

                for (int i = 0; i < 4; i++)
                {
                    if(!playerisDead[i] && localPlayers._isActive[i] && bouncingball[i] == fixtureA)
                    {
                        if (playerisDead[i])
                            return true;
                        isTouching[i] = true;
                        
                        if (!fixtureB.IsSensor && 
                            data._type != platform._A_fallingsphere && 
                            angle >= 1.1780972450961724 && angle <= 1.9634954084936207 )
                        {
                            // A landing needs the ball not to be rising, otherwise the contact is
                            // dropped; a falling platform becomes dynamic on landing so gravity
                            // takes it.
                            if(bouncingball[i].Body.LinearVelocity.Y <= 0)
                            {
                                if (data._type == platform._2_falling)
                                    fixtureB.Body.IsStatic = false;
                                userData temp = (userData)(fixtureB.UserData);
                                temp._touched = FLASHINGPLATFORMS;
                                fixtureB.UserData = temp;
                            }
                            else
                                return false;
                        }

                        // The landing bounce zeroes the ball's vertical speed and adds a 1300
                        // upward impulse, so every bounce reaches the same height whatever the
                        // fall speed.
                        if (!fixtureB.IsSensor && 
                           APressed[i] && 
                           angle >= 1.1780972450961724 && angle <= 1.9634954084936207 && 
                           bouncingball[i].Body.LinearVelocity.Y <= 0)
                        {
                            Vector2 tempv=bouncingball[i].Body.LinearVelocity;
                            tempv.Y = 0;
                            bouncingball[i].Body.LinearVelocity = tempv;
                            bouncingball[i].Body.ApplyLinearImpulse(new Vector2(0, 1300f));
                            userData temp = (userData)(fixtureB.UserData);
                            temp._touched = FLASHINGPLATFORMS;
                            fixtureB.UserData = temp;
                            AudioManager.PlaySoundEffect("CARTOON-BUBBLE-RISE-LRG");
                        }
                        // A rocket platform refills the rocket; the cheer plays only if the rocket
                        // was still locked.
                        if (rockett)
                        {
                            if (bombTimer[i] > 0)
                                AudioManager.PlaySoundEffect("CARTOON-YELL-YEE-HAW");
                            bombTimer[i] = 0;
                        }

                        // The explosion effect is placed at the platform in display units; its
                        // 2400 impulse is larger than a spring's 1400, with a 12000 spin.
                        if (boom)
                        {
                            AudioManager.PlaySoundEffect("Explosion");
                            explosions.Add(new Explosion(explosionParticles, explosionSmokeParticles, new Vector3(fixtureB.Body.Position.X*WORLDCONVERSIONFACTOR, fixtureB.Body.Position.Y*WORLDCONVERSIONFACTOR, 0)));
                            resetDollTimer[i] = 100f;
                            Vector2 someForce = new Vector2(0,2400);
                            bouncingball[i].Body.ApplyLinearImpulse(someForce);
                            bouncingball[i].Body.ApplyTorque(12000);
                        }
                        if (spring)
                        {
                            AudioManager.PlaySoundEffect("boing");
                            Vector2 newForce=new Vector2(0, 1400);
                            bouncingball[i].Body.ApplyLinearImpulse(newForce);
                            bouncingball[i].Body.ApplyTorque(10000);
                        }
                        if (deadly)
                        {
                            // DIE!!

                            Kill(i);
                        }
                        // Only a higher checkpoint replaces the stored one, so touching an older
                        // one lower down keeps the progress already saved.
                        if (checkpo && CHECKPOINT[i] < HEIGHT[i])
                        {
                            CHECKPOINT[i] = HEIGHT[i];
                            AudioManager.PlaySoundEffect("star");
                        }
                    }
                }

                // At most one bump sound per 80 ms, only for solid hits whose weighted speed
                // reaches 8.
                if (!fixtureB.IsSensor && vResult.Length() >= 8 && theGameTime - lastHit >= 80)
                {
                    lastHit = theGameTime;
                    AudioManager.PlaySoundEffect("CARTOON-BOING-DULL");
                }
            }
            return true;
        }


        /// <summary>
        /// Draws the gameplay screen, one viewport per active player.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            // Draws each active player's viewport in turn: background, sky, shaft walls, height
            // markers, lifters, all avatars, platforms and their icons, particles, water, then the
            // HUD and banners.
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;

            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            ScreenManager.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            Viewport oldViewport = ScreenManager.GraphicsDevice.Viewport;

            for (int i = 0; i < 4; i++)
            {
                if (localPlayers._gamer[i] != null && localPlayers._isActive[i])
                {
                    // Sky opacity fades with height: 1 at HEIGHT 0, 0.5 at 4000, 0 at 8000.
                    float h = 1.0f - ((float)HEIGHT[i]) / 8000f;
                    ScreenManager.GraphicsDevice.Viewport = viewport[i];
                    spriteBatch.Begin();
                    spriteBatch.Draw(background, Vector2.Zero, Color.White);

                    spriteBatch.End();

                    Matrix q = Matrix.Identity;

                    // Shifts this view down by 12 * 0.1315, about 1.58 display units, on top of
                    // the view built in HandleCameraInput; the sky quad follows the avatar at
                    // 0.975 of its height, minus 30.
                    view[i].Translation += new Vector3(0, WORLDCONVERSIONFACTOR * -verticalDelta, 0);
                    drawQuad(new Vector3(0, avatarPos[i].Y * 0.975f - 30f, -500f), 0, new Vector3(1, 2.2f, 1) * 110f, view[i], projection[i], sky[0], h);
                    Color colo = Color.Orange;
                    Vector4 colo4 = colo.ToVector4();
                    // cA and cB are darker and brighter shades of the orange; the wall blocks
                    // alternate between the three.
                    Color cA = new Color(colo4 * 0.7f);
                    cA.A = 255;
                    Color cB = new Color(colo4 * 1.3f);

                    // The floor box is drawn only near the bottom; its width 14.465 is the floor's
                    // 110 physics units times the factor.
                    if (HEIGHT[i] < 20)
                    {
                        ground.Draw(Matrix.CreateScale(14.465f, 3.2875f, 12f)
                            * Matrix.CreateTranslation(0, -2.63f, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], colo);
                    }
                    // Walls are drawn as three 61-unit tiers from one tier below the player.
                    // Example: HEIGHT 20 is physics 152.1, rounded down to 122, minus 61 gives 61,
                    // so tiers at 61, 122 and 183. Beyond 150000 nothing is drawn, matching the
                    // wall bodies.
                    int start = (int)((HEIGHT[i]) / WORLDCONVERSIONFACTOR  -  (HEIGHT[i]) / WORLDCONVERSIONFACTOR  % 61);
                    if (start >= 61)
                        start -= 61;
                    for (float j = start; j < (start + 183); j += 61)
                    {
                        if (j > 150000)
                            break;
                        // Above 800 and 1200 the tier shades change, and the new colours stay for
                        // the rest of the loop.
                        if (j > 400)
                            colo = new Color(colo4 - new Vector4(0.000f, 0f, 0f, 0f));
                        if (j > 800)
                            cA = new Color(colo4 - new Vector4(0.081f, 0.1f, 0.1f, 0f));
                        if (j > 1200)
                            cB = new Color(colo4 + new Vector4(0.12f, 0.1f, 0.1f, 0f));

                        ground.Draw(Matrix.CreateScale(0.59175f, 3.945f, 11.5f)
                            * Matrix.CreateTranslation(6.90375f, (7.5f + j) * WORLDCONVERSIONFACTOR, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], cA);
                        ground.Draw(Matrix.CreateScale(0.72325f, 3.945f, 12.5f)
                            * Matrix.CreateTranslation(6.90375f, (38f + j) * WORLDCONVERSIONFACTOR, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], colo);
                        ground.Draw(Matrix.CreateScale(0.72325f, 3.945f, 12.5f)
                            * Matrix.CreateTranslation(-6.90375f, (7.5f + j) * WORLDCONVERSIONFACTOR, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], cB);
                        ground.Draw(Matrix.CreateScale(0.59175f, 3.945f, 11.5f)
                            * Matrix.CreateTranslation(-6.90375f, (38f + j) * WORLDCONVERSIONFACTOR, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], colo);

                        ground.Draw(Matrix.CreateScale(1.315f, 3.945f, 2.5f)
                            * Matrix.CreateTranslation(-6.64075f, (7.5f + j) * WORLDCONVERSIONFACTOR, -5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], cB);
                        ground.Draw(Matrix.CreateScale(2.63f, 3.945f, 3.5f)
                            * Matrix.CreateTranslation(5.98325f, (7.5f + j) * WORLDCONVERSIONFACTOR, -5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], colo);
                        ground.Draw(Matrix.CreateScale(2.63f, 3.945f, 2.5f)
                            * Matrix.CreateTranslation(-5.98325f, (38f + j) * WORLDCONVERSIONFACTOR, -5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], colo);
                        ground.Draw(Matrix.CreateScale(3.945f, 3.945f, 3.5f)
                            * Matrix.CreateTranslation(5.32575f, (38f + j) * WORLDCONVERSIONFACTOR, -5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], cA);
                    }
                    // Numbers
                    int numberbottom = (((int)HEIGHT[i] - 10) / 10) * 10;
                    // Markers at multiples of 10 from 10 below to under 20 above HEIGHT are tried,
                    // drawn at their own Y since markers and HEIGHT share display units. Example:
                    // HEIGHT 47.3 gives 30 and 60, so 30, 40 and 50; only loaded keys appear.
                    int numbertop = (((int)HEIGHT[i] + 20) / 10) * 10;
                    if(numbertop>=numberbottom)
                        for (int k = numberbottom; k < numbertop; k += 10)
                        {
                            if (number.ContainsKey(k))
                                if (number[k]!=null)
                                    drawQuad(new Vector3(0, k, -3), 0, new Vector3(15, 1.5f , 1), view[i], projection[i], number[k], 1f);
                        }

                    // platforms
                    for (int j = 0; j < worldobjects.Count; j++)
                    {
                        // Lifters are drawn first, before the avatars, as a textured quad only,
                        // with a random depth offset under 0.01 picked each frame.
                        Fixture2Primitive temppri = worldobjects[j];
                        Body tempbody = temppri._fixture.Body;
                        
                        userData data=(userData)(temppri._fixture.UserData);
                        switch(data._type)
                        {
                            case platform._5_lifter:
                                drawQuad(
                                new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR, -2
                                + ((random.Next(1000) / 100000f)) ),
                                0, new Vector3(2, 8, 1), view[i], projection[i], superspinta, 0.9f);
                                break;
                            default:
                                break;
                        }
                    }

                    // Every active avatar is drawn in every viewport with this viewport's view,
                    // inside a translucent sphere standing for its ball.
                    for (int j = 0; j < 4; j++)
                    {
                        if (localPlayers._isActive[j] && localPlayers._avatar[j] != null && !localPlayers._avatar[j].IsDisposed)
                        {
                            localPlayers._avatar[j].View = view[i];
                            localPlayers._avatar[j].Draw(localPlayers._AvatarBoneTransforms[j], avatarExpression);
                            sphere.Draw(Matrix.CreateScale(1.75f) * Matrix.CreateTranslation(avatarPos[j] + new Vector3(0, 0.75f, 0)), view[i], projection[i], new Color(255, 255, 255, 96));
                        }
                    }
                    // Colour by kind; kinds with no case, such as checkpoint, moving, sphere and
                    // rocket, keep BlueViolet.
                    for (int j = 0; j < worldobjects.Count; j++)
                    {
                        Fixture2Primitive temppri = worldobjects[j];
                        Body tempbody = temppri._fixture.Body;
                        Color col=Color.BlueViolet;
                        userData data = (userData)(temppri._fixture.UserData);
                        switch (data._type) 
                        {
                            case platform._0_standard:
                                col = Color.BlueViolet;
                                break;
                            case platform._1_spring:
                                col = Color.Green;
                                break;

                            case platform._2_falling:
                                col =Color.DarkGray;
                                break;

                            case platform._3_deadly:
                                col =Color.Black;
                                break;

                            case platform._4_explosive:
                                col =Color.Red;
                                break;

                            case platform._5_lifter:
                                col=Color.Coral;
                                break;

                            case platform._6_rotable:
                                col=Color.Green;
                                break;

                            case platform._7_barrier:
                                col= Color.Gold;
                                break;
                        }

                        // A highlighted platform is drawn 1.4 times brighter while its time counts
                        // down; the countdown runs in each viewport pass and the copy is written
                        // back.
                        if (data._touched <= 0)
                            col.A = 255;
                        else
                        {
                            col *= 1.4f;
                            data._touched -= gameTime.ElapsedGameTime.TotalMilliseconds;
                            temppri._fixture.UserData = data;
                        }

                        // Bars are scaled to their physics width times the factor (scaleFactor
                        // holds 4 * tempT) and 2 * 0.1315 = 0.263 tall, then rotated and placed
                        // with their body; spheres are drawn at a fixed 1.75.
                        if (data._type != platform._5_lifter && data._type!= platform._A_fallingsphere)
                            temppri._model.Draw(q * Matrix.CreateScale(temppri.scaleFactor * WORLDCONVERSIONFACTOR, 0.263f, 4) * Matrix.CreateRotationZ(tempbody.Rotation) * Matrix.CreateTranslation(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR, 0)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i],col);
                        if (data._type == platform._A_fallingsphere)
                            temppri._model.Draw(q * Matrix.CreateScale(1.75f) * Matrix.CreateRotationZ(tempbody.Rotation) * Matrix.CreateTranslation(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR, 0)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], Color.Black*0.8f);

                        // Icons sit in front of the bar at Z 2.01 plus up to 0.1 of random offset
                        // each frame; checkpoint icons are hidden in multiplayer, where
                        // checkpoints are not used for saving.
                        switch (data._type)
                        {
                            case platform._2_falling:
                                break;
                            case platform._1_spring:
                                drawQuad(
                                    new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR - 0.5f, 2.01f + ((random.Next(1000) / 10000f))),
                                    0, Vector3.One, view[i], projection[i], molla, 1f);
                                break;
                            case platform._3_deadly:
                                drawQuad(
                                    new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR - 0.5f, 2.01f + ((random.Next(1000) / 10000f))),
                                    0, Vector3.One, view[i], projection[i], dead, 1f);
                                break;
                            case platform._4_explosive:
                                drawQuad(
                                    new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR - 0.5f, 2.01f + ((random.Next(1000) / 10000f))),
                                    0, Vector3.One, view[i], projection[i], boom, 1f);
                                break;
                            case platform._8_checkpoint:
                                if (isMultiplayer)
                                    break;
                                drawQuad(
                                    new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR - 0.5f, 2.01f + ((random.Next(1000) / 10000f))), 
                                    0, Vector3.One, view[i], projection[i], checkpoint, 1f);
                                break;
                            case platform._B_rocket:
                                drawQuad(
                                    new Vector3(tempbody.Position.X * WORLDCONVERSIONFACTOR, tempbody.Position.Y * WORLDCONVERSIONFACTOR - 0.5f, 2.01f + ((random.Next(1000) / 10000f))),
                                    0, Vector3.One, view[i], projection[i], rocket, 1f);
                                break;
                            default:
                                break;
                        }
                    }
                    // The particle systems are drawn once per viewport, each time with that
                    // viewport's camera.
                    explosionParticles.SetCamera(view[i], projection[i]);
                    explosionSmokeParticles.SetCamera(view[i], projection[i]);
                    projectileTrailParticles.SetCamera(view[i], projection[i]);
                    smokePlumeParticles.SetCamera(view[i], projection[i]);
                    fireParticles.SetCamera(view[i], projection[i]);

                    explosionParticles.Draw(gameTime);
                    explosionSmokeParticles.Draw(gameTime);
                    projectileTrailParticles.Draw(gameTime);
                    smokePlumeParticles.Draw(gameTime);
                    fireParticles.Draw(gameTime);

                    // The water box spans from physics Y -7.5, the floor top, to waterLevel - 7.5,
                    // 13.15 wide for the 100 units between the walls; it is drawn only once
                    // waterLevel is above 0.
                    if (waterLevel>0)
                    { 
                        ground.Draw(Matrix.CreateScale(13.15f, waterLevel * WORLDCONVERSIONFACTOR, 12f)
                            * Matrix.CreateTranslation(0, (waterLevel / 2 - 7.5f) * WORLDCONVERSIONFACTOR, 0.5f)
                            * Matrix.CreateTranslation(0, 0.8f, 0), view[i], projection[i], new Color(64, 64, 255,180));
                    }

                    spriteBatch.Begin();
                    Color e = Color.White;
                    if (playerisDead[i])
                        e = Color.Gray;

                    // HUD scale is the viewport height over 720, raised by 0.15 below 0.7: a
                    // 360-pixel quarter-screen gives 0.5 + 0.15 = 0.65.
                    float h3 = ScreenManager.GraphicsDevice.Viewport.Height / 720f;
                    if ( h3 < 0.7f)
                        h3 += 0.15f;
                    spriteBatch.Draw(pixel, new Rectangle(0, 68, ScreenManager.GraphicsDevice.Viewport.Width, (int)(94 * h3)), new Color(0, 0, 0, 128));
                    if (localPlayers._gamerPicture[i] != null)
                        spriteBatch.Draw(localPlayers._gamerPicture[i], new Vector2(148, 68+5*4*h3), null, e, 0, Vector2.Zero, h3, SpriteEffects.None, 0);
                    spriteBatch.DrawString(font, localPlayers._gamer[i].Gamertag, new Vector2(218, 68 + 4 *h3), e, 0, new Vector2(), h3, SpriteEffects.None, 0);
                    spriteBatch.DrawString(font, "HEIGHT: " + HEIGHT[i].ToString("0.0"), new Vector2(218, 68 + 32 * h3), e, 0, new Vector2(), h3, SpriteEffects.None, 0);
                    spriteBatch.DrawString(font, "MAX: " + maxHEIGHT[i].ToString("0.0"), new Vector2(218, 68 + 60 * h3), e, 0, new Vector2(), h3, SpriteEffects.None, 0);
                    // The rocket icon shows with the A button when ready and faded to 20% while
                    // locked.
                    if (bombTimer[i] <= 0)
                    {
                        spriteBatch.Draw(rocketIcon, new Vector2(110*4, 68 + 5 * 4 * h3), null, e, 0, Vector2.Zero, h3, SpriteEffects.None, 0);
                        spriteBatch.Draw(Abutton, new Vector2(110 * 4, 68 + 5 * 4 * h3), null, e, 0, Vector2.Zero, h3, SpriteEffects.None, 0);
                    }
                    else
                    {
                        spriteBatch.Draw(rocketIcon, new Vector2(110 * 4, 68 + 5 * 4 * h3), null, e*0.2f, 0, Vector2.Zero, h3, SpriteEffects.None, 0);
                    }

                    // As deadMessage falls from 2400 the banner grows from scale 0.6 to 3 and
                    // keeps full alpha until the last second, then fades to a floor of 0.1. It
                    // counts down here, so it only runs while this viewport is drawn.
                    if (deadMessage[i] > 0 && localPlayers._gamer[i] != null)
                    {
                        string text = localPlayers._gamer[i].Gamertag;
                        string text2 = "GAME OVER";
                        string text3 = maxHEIGHT[i].ToString("0.0") + " feet";
                        float scale = ((float)deadMessage[i] / 1000);
                        scale = 1 + (2 - scale);
                        Color col = new Color(255, 255, 255, 255 * MathHelper.Clamp(((float)((deadMessage[i] / 1000))), 0.1f, 1));
                        spriteBatch.DrawString(this.gameFont, text,
                            new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, ScreenManager.GraphicsDevice.Viewport.Height / 2)
                            - new Vector2(0, 10f * 4 * scale),
                            col, 0f, gameFont.MeasureString(text) / 2, scale, SpriteEffects.None, 0);

                        spriteBatch.DrawString(this.gameFont, text2,
                            new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, ScreenManager.GraphicsDevice.Viewport.Height / 2)
                            + new Vector2(0, (0 * 4 * scale)),
                            col, 0f, gameFont.MeasureString(text2) / 2, scale, SpriteEffects.None, 0);

                        spriteBatch.DrawString(this.gameFont, text3,
                            new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, ScreenManager.GraphicsDevice.Viewport.Height / 2)
                            + new Vector2(0, 10f * 4 * scale),
                            col, 0f, gameFont.MeasureString(text3) / 2, scale, SpriteEffects.None, 0);
                        deadMessage[i] -= gameTime.ElapsedGameTime.TotalMilliseconds;
                    }

                    // The win banner works the same way over 4000 ms, its scale growing from 0 to
                    // 4.
                    if (winMessage[i] > 0 && localPlayers._gamer[i] != null)
                    {
                        string text = localPlayers._gamer[i].Gamertag;
                        string text2 = "YOU WIN!!!!";
                        float scale = ((float)winMessage[i] / 1000);
                        scale = 1 + (3 - scale);
                        Color col = new Color(255, 255, 255, 255 * MathHelper.Clamp(((float)((winMessage[i] / 1000))), 0.1f, 1));
                        spriteBatch.DrawString(this.gameFont, text,
                            new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, ScreenManager.GraphicsDevice.Viewport.Height / 2)
                            - new Vector2(0, 10 * 4 * scale),
                            col, 0f, gameFont.MeasureString(text) / 2, scale, SpriteEffects.None, 0);

                        spriteBatch.DrawString(this.gameFont, text2,
                            new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 2, ScreenManager.GraphicsDevice.Viewport.Height / 2)
                            + new Vector2(0, 0 * scale),
                            col, 0f, gameFont.MeasureString(text2) / 2, scale, SpriteEffects.None, 0);
                        winMessage[i] -= gameTime.ElapsedGameTime.TotalMilliseconds;
                    }

                    spriteBatch.End();
                    // The edges are in screen coordinates, so they are drawn on the whole screen.
                    ScreenManager.GraphicsDevice.Viewport = oldViewport;
                    DrawViewportEdges(viewport[i], spriteBatch);
                }
            }
            ScreenManager.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            ScreenManager.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            ScreenManager.GraphicsDevice.Viewport = oldViewport;
            // If the game is transitioning on or off, fade it out to black.
            if (TransitionPosition > 0 || pauseAlpha > 0)
            {
                // With no pause the fade is just the transition; at full pauseAlpha it lies
                // halfway between that and full black.
                float alpha = MathHelper.Lerp(1f - TransitionAlpha, 1f, pauseAlpha / 2);
                ScreenManager.FadeBackBufferToBlack(alpha);
            }
        }

        private void HandleAvatarInput(GameTime gameTime, int i)
        {
            UpdateAvatarMovement(gameTime, i);
        }

        /// <summary>
        /// Copies the ball's position in display units into avatarPos; with a loaded avatar, bone 0
        /// turns opposite to the ball's rotation and the world matrix places the avatar at the
        /// ball, mirrored in Z.
        /// </summary>
        private void UpdateAvatarMovement(GameTime gameTime, int i)
        {
            if (localPlayers._isActive[i])
            {
                avatarPos[i] = new Vector3(bouncingball[i].Body.Position * WORLDCONVERSIONFACTOR, 0);

                if (localPlayers._avatar[i] != null && localPlayers._AvatarBoneTransforms[i] != null)
                {
                    // The avatar rolls with its ball
                    localPlayers._AvatarBoneTransforms[i][0] = Matrix.CreateRotationZ(-bouncingball[i].Body.Rotation);
                    Matrix p = Matrix.Identity;
                    p.Translation = avatarPos[i];
                    localPlayers._avatar[i].Projection = projection[i];
                    localPlayers._avatar[i].World = p * Matrix.CreateReflection(new Plane(new Vector3(0, 0, -1), 0));
                }
            }
        }
        /// <summary>
        /// Method to update the AvatarDoll Bones.
        /// </summary>
        private Vector3 updateAvartarDoll(ExtRagdoll ragdoll, ref List<Matrix> BoneTransforms)
        {
            // *** CALCOLO ANGOLI E ASSEGNAZIONE *** //
            Transform t;
            // Turns ragdoll body angles into avatar bone rotations. Each limb chain starts from
            // the torso angle and walks outward: a bone gets the parent's angle minus its own,
            // then parentBodyRotation moves to that child.
            ragdoll.Body.GetTransform(out t);
            // Bone 0 turns about a point 0.1 above its origin: move down 0.1, rotate, move back.
            BoneTransforms[0] = Matrix.CreateTranslation(new Vector3(0f, -0.10f, 0)) * Matrix.CreateRotationZ(-ragdoll.Body.Rotation) * Matrix.CreateTranslation(new Vector3(0, 0.10f, 0));
            float parentBodyRotation = t.Angle;

            BoneTransforms[19] = Matrix.CreateRotationZ(-ragdoll._head.Body.Rotation + parentBodyRotation);

            #region RightArm
            ragdoll._upperRightArm[0].Body.GetTransform(out t);
            // The upper arms add +90 and -90 degrees on the right and left.
            float upperRightArmRotationAbsolute = -t.Angle + parentBodyRotation + MathHelper.ToRadians(90f);
            BoneTransforms[22] = Matrix.CreateRotationZ(upperRightArmRotationAbsolute);
            parentBodyRotation = t.Angle;

            ragdoll._lowerRightArm[0].Body.GetTransform(out t);
            float lowerRightArmRotationAbsolute = -t.Angle + parentBodyRotation;
            BoneTransforms[28] = Matrix.CreateRotationZ(lowerRightArmRotationAbsolute);
            parentBodyRotation = t.Angle;

            ragdoll._rightHand[0].Body.GetTransform(out t);
            BoneTransforms[36] = Matrix.CreateRotationZ(-t.Angle + parentBodyRotation);
            #endregion
            #region LeftArm
            ragdoll.Body.GetTransform(out t);
            parentBodyRotation = t.Angle;

            ragdoll._upperLeftArm[0].Body.GetTransform(out t);
            float upperLeftArmRotationAbsolute = -t.Angle + parentBodyRotation - MathHelper.ToRadians(90f);
            BoneTransforms[20] = Matrix.CreateRotationZ(upperLeftArmRotationAbsolute);
            parentBodyRotation = t.Angle;

            ragdoll._lowerLeftArm[0].Body.GetTransform(out t);
            BoneTransforms[25] = Matrix.CreateRotationZ(-t.Angle + parentBodyRotation);
            parentBodyRotation = t.Angle;

            ragdoll._leftHand[0].Body.GetTransform(out t);
            BoneTransforms[33] = Matrix.CreateRotationZ(-t.Angle + parentBodyRotation);
            #endregion
            #region RightLeg
            ragdoll.Body.GetTransform(out t);
            parentBodyRotation = t.Angle;

            ragdoll._upperRightLeg[0].Body.GetTransform(out t);
            float upperRightLegRotationAbsolute = -t.Angle + parentBodyRotation;
            BoneTransforms[3] = Matrix.CreateRotationZ(upperRightLegRotationAbsolute);

            ragdoll._lowerRightLeg[0].Body.GetTransform(out t);
            // The lower legs subtract the upper leg's result instead of moving parentBodyRotation,
            // which gives the same relative angle: -lower + torso - (-upper + torso) = upper -
            // lower.
            BoneTransforms[8] = Matrix.CreateRotationZ(-t.Angle + parentBodyRotation - upperRightLegRotationAbsolute);
            #endregion
            #region LeftLeg
            ragdoll.Body.GetTransform(out t);
            parentBodyRotation = t.Angle;

            ragdoll._upperLeftLeg[0].Body.GetTransform(out t);
            float upperLeftLegRotationAbsolute = -t.Angle + parentBodyRotation;
            BoneTransforms[2] = Matrix.CreateRotationZ(upperLeftLegRotationAbsolute);

            ragdoll._lowerLeftLeg[0].Body.GetTransform(out t);
            BoneTransforms[6] = Matrix.CreateRotationZ(-t.Angle + parentBodyRotation - upperLeftLegRotationAbsolute);
            #endregion

            // Returns the torso position in display units.
            return new Vector3(ragdoll.Body.Position.X * WORLDCONVERSIONFACTOR, ragdoll.Body.Position.Y * WORLDCONVERSIONFACTOR, 0);
        }

        /// <summary>
        /// Builds each active player's view: triggers zoom within 0.6 to 1.75 times the default,
        /// startup overrides the zoom, and fast vertical motion pulls the camera back.
        /// </summary>
        private void HandleCameraInput()
        {
            for (int i = 0; i < 4; i++)
            {
                if (localPlayers._isActive[i])
                {
                    cameraDistance[i] += currentGamePadState[i].Triggers.Left * 0.333f;
                    cameraDistance[i] -= currentGamePadState[i].Triggers.Right * 0.333f;

                    if (cameraDistance[i] < CameraDefaultDistance * 0.6f)
                        cameraDistance[i] = CameraDefaultDistance * 0.6f;

                    if (cameraDistance[i] > CameraDefaultDistance * 1.75f)
                        cameraDistance[i] = CameraDefaultDistance * 1.75f;

                    Vector2 lVel = bouncingball[i].Body.LinearVelocity;
                    // During startup the distance ignores the triggers and eases from 55 to the
                    // default as startuptimer runs from 1200 to 0.
                    if (startuptimer > 0)
                    {
                        cameraDistance[i] = MathHelper.Lerp(55, CameraDefaultDistance, 1f-((float)startuptimer) / 1200);
                    }
                    // maxDistance eases 20% per update toward minus the vertical speed over 5,
                    // capped at 20; subtracting it moves the camera back. Example: falling at 50
                    // units a second aims at -10, so the camera settles 10 farther away and the
                    // view's Y translation gains 10 / 15 / 2, about 0.33.
                    maxDistance[i] = MathHelper.Lerp(maxDistance[i], 
                        -Math.Abs(MathHelper.Clamp(lVel.Y / 5, -20, 20)),
                        0.2f);

                    Vector3 Backwards = new Vector3(Xsweep, Ysweep, cameraDistance[i]-maxDistance[i]);
                    Backwards += new Vector3(0, avatarPos[i].Y, 0);
                    CameraPos = Backwards;
                    // The camera looks at the shaft's centre line at the avatar's height, not at
                    // the avatar's X.
                    view[i] = Matrix.CreateLookAt(Backwards, new Vector3(0, avatarPos[i].Y, 0), Vector3.Up);

                    view[i].Translation += new Vector3(0, -(maxDistance[i] / 15f) /2, 0);

                    if (localPlayers._avatar[i] != null)
                        localPlayers._avatar[i].View = view[i];
                }
            }
        }

        /// <summary>
        /// The index only advances when an explosion is kept, so removing one never skips the next.
        /// </summary>
        private void UpdateExplosions(GameTime gameTime)
        {
            int i = 0;
            while (i < explosions.Count)
            {
                if (!explosions[i].Update(gameTime))
                {
                    explosions.RemoveAt(i);
                }
                else
                    i++;
            }
        }

        /// <summary>
        /// Adds a smoke plume particle at the origin.
        /// </summary>
        private void UpdateSmokePlume()
        {
            smokePlumeParticles.AddParticle(Vector3.Zero, Vector3.Zero);
        }

        /// <summary>
        /// Updates all the particle systems.
        /// </summary>
        private void UpdateParticleSystem(GameTime gameTime)
        {
            explosionParticles.Update(gameTime);
            explosionSmokeParticles.Update(gameTime);
            projectileTrailParticles.Update(gameTime);
            smokePlumeParticles.Update(gameTime);
            fireParticles.Update(gameTime);
        }

        private Vector3 RandomPointOnCircle(float radius, float X, float Y)
        {
            // Picks a random angle in the range 0 to 2PI and places a point on the circle of the
            // given radius.
            double angle = random.NextDouble() * Math.PI * 2;
            float x = (float)Math.Cos(angle);
            float y = (float)Math.Sin(angle);

            return new Vector3(x * radius + Y, y * radius + X, 0);
        }

        /// <summary>
        /// Draws a 2-pixel black border straddling each edge, one pixel inside and one outside, so
        /// neighbouring split-screen views share one 2-pixel line.
        /// </summary>
        private void DrawViewportEdges(Viewport viewport, SpriteBatch spriteBatch)
        {
            Rectangle top = new Rectangle(
                viewport.X - 1,
                viewport.Y - 1,
                viewport.Width + 2,
                2);

            Rectangle bottom = new Rectangle(
                viewport.X - 1,
                viewport.Y + viewport.Height - 1,
                viewport.Width + 2,
                2);

            Rectangle left = new Rectangle(
                viewport.X - 1,
                viewport.Y - 1,
                2,
                viewport.Height + 2);

            Rectangle right = new Rectangle(
                viewport.X + viewport.Width - 1,
                viewport.Y - 1,
                2,
                viewport.Height + 2);

            spriteBatch.Begin();
            spriteBatch.Draw(pixel, top, Color.Black);
            spriteBatch.Draw(pixel, bottom, Color.Black);
            spriteBatch.Draw(pixel, left, Color.Black);
            spriteBatch.Draw(pixel, right, Color.Black);
            spriteBatch.End();
        }

        /// <summary>
        /// Writes the controlling player's checkpoint as a single double in display units; any
        /// error is swallowed.
        /// </summary>
        void Serialize(Stream stream)
        {
            try
            {
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(CHECKPOINT[(int)ControllingPlayer.Value]);
                writer.Close();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Reads that double back and divides it into physics units; a failed or short read leaves
        /// savedHeight as it was, so a new game still starts at 7.
        /// </summary>
        void Deserialize(Stream stream)
        {
            try
            {
                BinaryReader reader = new BinaryReader(stream);
                savedHeight = reader.ReadDouble() / WORLDCONVERSIONFACTOR;
                reader.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The unit quad is scaled, turned by -rot about Z, raised 0.9 and moved to pos; depth and
        /// alpha blending are set on each call since SpriteBatch leaves its own states behind. Each
        /// pass draws 4 vertices as 2 triangles.
        /// </summary>
        void drawQuad(Vector3 pos, float rot, Vector3 scale, Matrix view, Matrix projection, Texture2D tex, float alpha)
        {
            quadEffect.Texture = tex;
            quadEffect.View = view;
            quadEffect.Projection = projection;
            quadEffect.World = Matrix.CreateScale(scale) * Matrix.CreateRotationZ(-rot) * Matrix.CreateTranslation(0, 0.9f, 0) * Matrix.CreateTranslation(pos);
            quadEffect.Alpha = alpha;
            
            GraphicsDevice device=quadEffect.GraphicsDevice;
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.AlphaBlend;
            foreach (EffectPass pass in quadEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                ScreenManager.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, quad.Vertices, 0, 4, quad.Indexes, 0, 2);
            }
        }

        /// <summary>
        /// Adds the upgrade question only when the gamer may purchase. Only a trial with purchase
        /// rights sends Accept to mb_Accepted; every other case sends both choices to the game-over
        /// screen.
        /// </summary>
        protected void BuyMe()
        {
            String message = "You must buy the game to continue to play.";
            if(localPlayers._gamer[(int)ControllingPlayer.Value].Privileges.AllowPurchaseContent)
                message = "You must buy the game to continue to play.\n"+
                            "Would you like to upgrade to the full version now for 80mp?";
            // Create the message box that will ask the player if 
            // they want to buy the FullVersionKey
            MessageBoxScreen buyMe = new MessageBoxScreen(message);

            if (Guide.IsTrialMode)
                if (localPlayers._gamer[(int)ControllingPlayer.Value].Privileges.AllowPurchaseContent)
                {
                    buyMe.Accepted += mb_Accepted;
                    buyMe.Cancelled += mb_Cancelled;
                }
                else
                {
                    buyMe.Accepted += mb_Cancelled;
                    buyMe.Cancelled += mb_Cancelled;
                }
            else
            {
                buyMe.Accepted += mb_Cancelled;
                buyMe.Cancelled += mb_Cancelled;
            }
            // Display the message box
            this.ScreenManager.AddScreen(buyMe, ControllingPlayer);
        }
        /// <summary>
        /// Checks the trial state again on accept: a game bought meanwhile gets a thank-you box;
        /// otherwise the marketplace opens, or a box says the account cannot buy.
        /// </summary>
        protected void mb_Accepted(object sender, PlayerIndexEventArgs e)
        {
            if(!Guide.IsTrialMode)
            {
                MessageBoxScreen alreadyOwnsGameMessageBoxScreen = new MessageBoxScreen(
                                                                   "You already own this game. Thanks for buying!\n\n",false);

                this.ScreenManager.AddScreen(alreadyOwnsGameMessageBoxScreen, ControllingPlayer);
                return;
            }
            if(localPlayers._gamer[(int)ControllingPlayer.Value].Privileges.AllowPurchaseContent)  
                Guide.ShowMarketplace(ControllingPlayer.Value); 
            else
            {
                MessageBoxScreen cantPurchaseGameMessageBoxScreen = new MessageBoxScreen(
                                                                    "Your account isn't buy enabled. Please, use another account.\n\n", false);

                this.ScreenManager.AddScreen(cantPurchaseGameMessageBoxScreen, ControllingPlayer);
            }
        }
        /// <summary>
        /// Declining the purchase ends the match by opening the game-over screen.
        /// </summary>
        protected void mb_Cancelled(object sender, PlayerIndexEventArgs e)
        {
            this.ScreenManager.AddScreen(new GameOverScreen(), ControllingPlayer);
        }
        #endregion
    }
}
