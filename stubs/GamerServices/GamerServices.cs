// Stand-in for XNA's Xbox Live GamerServices (local sign-in, Guide) and the Xbox avatar renderer, which
// MonoGame lacks: one local gamer per connected pad, a Guide that stays in trial mode, avatars that draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>Signs in a gamer for each newly connected pad and completes pending avatar requests.</summary>
    public class GamerServicesComponent : GameComponent
    {
        readonly bool[] signedIn = new bool[4];

        public GamerServicesComponent(Game game) : base(game) { }

        public override void Update(GameTime gameTime)
        {
            for (int i = 0; i < 4; i++)
                if (!signedIn[i] && GamePad.GetState((PlayerIndex)i).IsConnected)
                {
                    signedIn[i] = true;
                    // Sign-in happens once per pad index: a pad that later disconnects keeps its
                    // gamer, and this stub raises no sign-out, whereas XNA also reports gamers
                    // signing out.
                    SignedInGamer.RaiseSignedIn(new SignedInGamer((PlayerIndex)i));
                }
            AvatarDescription.CompletePending();
            base.Update(gameTime);
        }
    }

    public abstract class Gamer
    {
        protected Gamer(string gamertag) { Gamertag = gamertag; }
        public string Gamertag { get; }
        public object Tag { get; set; }
        public override string ToString() => Gamertag;
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer(PlayerIndex index) : base("Player" + ((int)index + 1)) { PlayerIndex = index; }

        public static event EventHandler<SignedInEventArgs> SignedIn;
        public PlayerIndex PlayerIndex { get; }
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
        public GamerProfile GetProfile() => new GamerProfile();

        internal static void RaiseSignedIn(SignedInGamer gamer) => SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
    }

    public class GamerPrivileges
    {
        /// <summary>
        /// This is always true in this stub, whereas in XNA it reports whether the signed-in
        /// account may buy content.
        /// </summary>
        public bool AllowPurchaseContent => true;
    }

    public class GamerProfile
    {
        /// <summary>A fresh stream over the blank 64x64 placeholder PNG (embedded resource).</summary>
        public Stream GetGamerPicture() =>
            typeof(GamerProfile).Assembly.GetManifestResourceStream("GamerServices.GamerPicture.png");
    }

    /// <summary>The game is unpaid: trial mode until a test sets SimulateTrialMode = false.</summary>
    public static class Guide
    {
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode => SimulateTrialMode;
        /// <summary>
        /// This is empty in this stub, whereas in XNA it opens the Marketplace offer for the game
        /// so the player can buy it.
        /// </summary>
        public static void ShowMarketplace(PlayerIndex player) { }
    }

    public enum AvatarRendererState { Ready }
    public enum AvatarEye { Happy }
    public enum AvatarMouth { Happy }
    public enum AvatarAnimationPreset { Stand2 }

    public struct AvatarExpression
    {
        public AvatarMouth Mouth { get; set; }
        public AvatarEye LeftEye { get; set; }
        public AvatarEye RightEye { get; set; }
    }

    public class AvatarDescription
    {
        static readonly List<Request> pending = new List<Request>();
        AvatarDescription() { }

        public bool IsValid => true;
        public static AvatarDescription CreateRandom() => new AvatarDescription();

        /// <summary>Queued: a later GamerServicesComponent.Update completes it, then runs the callback.</summary>
        public static IAsyncResult BeginGetFromGamer(Gamer gamer, AsyncCallback callback, object state)
        {
            // The gamer argument is ignored, so every request ends in the same blank description,
            // whereas XNA fetches that gamer's own avatar.
            Request r = new Request { Callback = callback, AsyncState = state };
            pending.Add(r);
            return r;
        }

        public static AvatarDescription EndGetFromGamer(IAsyncResult result)
        {
            ((Request)result).Complete(); // ended early: its callback still runs in the next Update
            return new AvatarDescription();
        }

        internal static void CompletePending()
        {
            Request[] ready = pending.ToArray();
            pending.Clear();
            foreach (Request r in ready)
            {
                r.Complete();
                r.Callback?.Invoke(r);
            }
        }

        sealed class Request : IAsyncResult
        {
            readonly ManualResetEvent done = new ManualResetEvent(false);
            bool completed;
            public AsyncCallback Callback;
            public object AsyncState { get; set; }
            public WaitHandle AsyncWaitHandle => done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => completed;
            public void Complete() { completed = true; done.Set(); }
        }
    }

    /// <summary>Plain renderer: always Ready, keeps its matrices, draws nothing.</summary>
    public class AvatarRenderer : IDisposable
    {
        public AvatarRenderer(AvatarDescription description) { }

        public AvatarRendererState State => AvatarRendererState.Ready;
        public bool IsDisposed { get; private set; }
        public Matrix World { get; set; } = Matrix.Identity;
        public Matrix View { get; set; } = Matrix.Identity;
        public Matrix Projection { get; set; } = Matrix.Identity;
        public Vector3 AmbientLightColor { get; set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression) { }

        public void Dispose() => IsDisposed = true;
    }

    public class AvatarAnimation
    {
        public AvatarAnimation(AvatarAnimationPreset preset)
        {
            Matrix[] bones = new Matrix[71];
            for (int i = 0; i < bones.Length; i++) bones[i] = Matrix.Identity;
            BoneTransforms = new ReadOnlyCollection<Matrix>(bones);
        }

        public ReadOnlyCollection<Matrix> BoneTransforms { get; }

        /// <summary>The pose stays the bind pose.</summary>
        public void Update(TimeSpan elapsed, bool loop) { }
    }
}
