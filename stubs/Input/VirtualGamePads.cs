// Stand-in for Xbox 360 controllers (no device here): SDL2 virtual game controllers inside the game's process,
// driven by fixed keyboard keys per pad and by code (tests). GAMEPADS=1..4 sets how many (default 1).
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace VirtualControllers
{
    public class VirtualGamePads : GameComponent
    {
        /// <summary>What each column of <see cref="PadKeys"/> presses.</summary>
        static readonly Buttons[] KeyButtons =
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.Start,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight,
            Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight,
            Buttons.LeftTrigger, Buttons.RightTrigger,
        };

        /// <summary>The keys of pads 1..4, one row per pad, in the order of <see cref="KeyButtons"/>.</summary>
        static readonly Keys[][] PadKeys =
        {
            new[] { Keys.J, Keys.K, Keys.U, Keys.I, Keys.Back, Keys.Tab, Keys.T, Keys.G, Keys.F, Keys.H, Keys.A, Keys.D, Keys.Q, Keys.E, Keys.Z, Keys.C },
            new[] { Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.F1, Keys.F2, Keys.F3, Keys.F4, Keys.D7, Keys.D8, Keys.D9, Keys.D0, Keys.F5, Keys.F6 },
            new[] { Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.F7, Keys.F8, Keys.F9, Keys.F10, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9, Keys.NumPad0, Keys.F11, Keys.F12 },
            new[] { Keys.N, Keys.M, Keys.V, Keys.B, Keys.Insert, Keys.Home, Keys.W, Keys.S, Keys.R, Keys.Y, Keys.X, Keys.P, Keys.O, Keys.L, Keys.OemComma, Keys.OemPeriod },
        };

        // SDL game controller button numbers of the XNA buttons, by SDL number.
        static readonly Buttons[] SdlButtons =
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton, Buttons.Start,
            Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight,
        };

        readonly Buttons[] held = new Buttons[4];
        readonly Vector2[] left = new Vector2[4], right = new Vector2[4], triggers = new Vector2[4];
        IntPtr[] pads = new IntPtr[0];

        public VirtualGamePads(Game game) : base(game) { }

        /// <summary>Number of virtual pads attached (0 before Initialize).</summary>
        public int Count => pads.Length;

        public void Hold(PlayerIndex pad, Buttons buttons, bool down)
        {
            held[(int)pad] = down ? held[(int)pad] | buttons : held[(int)pad] & ~buttons;
        }

        /// <summary>Sticks -1..1 with y up (as XNA); triggers 0..1. Keys and Hold flags override them.</summary>
        public void SetSticks(PlayerIndex pad, Vector2 leftStick, Vector2 rightStick)
        {
            left[(int)pad] = leftStick;
            right[(int)pad] = rightStick;
        }

        public void SetTriggers(PlayerIndex pad, float leftTrigger, float rightTrigger)
        {
            triggers[(int)pad] = new Vector2(leftTrigger, rightTrigger);
        }

        public override void Initialize()
        {
            int n;
            if (!int.TryParse(Environment.GetEnvironmentVariable("GAMEPADS"), out n)) n = 1;
            pads = new IntPtr[MathHelper.Clamp(n, 1, 4)];
            for (int i = 0; i < pads.Length; i++)
            {
                // The keyboard reaches no vertical stick direction, shoulder or stick click: only
                // Hold and SetSticks give those.
                int device = SDL_JoystickAttachVirtual(1, 6, 15, 0);
                if (device < 0 || (pads[i] = SDL_JoystickOpen(device)) == IntPtr.Zero)
                    throw new InvalidOperationException("SDL virtual game pad: " + Marshal.PtrToStringUTF8(SDL_GetError()));
            }
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            KeyboardState keyboard = Keyboard.GetState();
            for (int p = 0; p < pads.Length; p++)
            {
                Buttons b = held[p];
                for (int k = 0; k < KeyButtons.Length; k++)
                    if (keyboard.IsKeyDown(PadKeys[p][k])) b |= KeyButtons[k];
                for (int s = 0; s < SdlButtons.Length; s++)
                    SDL_JoystickSetVirtualButton(pads[p], s, (byte)((b & SdlButtons[s]) != 0 ? 1 : 0));
                Axis(p, 0, Dir(b, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight, left[p].X));
                Axis(p, 1, -Dir(b, Buttons.LeftThumbstickDown, Buttons.LeftThumbstickUp, left[p].Y));
                Axis(p, 2, Dir(b, Buttons.RightThumbstickLeft, Buttons.RightThumbstickRight, right[p].X));
                Axis(p, 3, -Dir(b, Buttons.RightThumbstickDown, Buttons.RightThumbstickUp, right[p].Y));
                Trigger(p, 4, (b & Buttons.LeftTrigger) != 0 ? 1f : triggers[p].X);
                Trigger(p, 5, (b & Buttons.RightTrigger) != 0 ? 1f : triggers[p].Y);
            }
            base.Update(gameTime);
        }

        // A held key/flag gives the full value in its direction (both or neither: the value set by code).
        static float Dir(Buttons b, Buttons negative, Buttons positive, float value)
        {
            bool neg = (b & negative) != 0, pos = (b & positive) != 0;
            return neg == pos ? value : (pos ? 1f : -1f);
        }

        void Axis(int pad, int axis, float v) =>
            SDL_JoystickSetVirtualAxis(pads[pad], axis, (short)Math.Round(MathHelper.Clamp(v, -1f, 1f) * 32767f));

        void Trigger(int pad, int axis, float v) =>
            SDL_JoystickSetVirtualAxis(pads[pad], axis, (short)Math.Round(-32768f + MathHelper.Clamp(v, 0f, 1f) * 65535f));

        const string Sdl = "libSDL2-2.0.so.0";
        [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);
        [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(Sdl)] static extern IntPtr SDL_GetError();
    }
}
