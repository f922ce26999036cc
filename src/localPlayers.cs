using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// What the lobby and the game know of each local player, in arrays of four indexed by
    /// PlayerIndex.
    /// </summary>
    static class localPlayers
    {
        public static bool[] _isActive = new bool[4];
        public static SignedInGamer[] _gamer = new SignedInGamer[4];
        public static Texture2D[] _gamerPicture = new Texture2D[4];
        public static AvatarRenderer[] _avatar = new AvatarRenderer[4];
        public static AvatarAnimation[] _animation = new AvatarAnimation[4];
        public static List<Matrix>[] _AvatarBoneTransforms = new List<Matrix>[4];
        public static double[] _score = new double[4];

        /// <summary>
        /// Fills the slot of a gamer who has just signed in: the gamer, the gamer picture, and
        /// then the gamer's own avatar with its 71 bone transforms.
        /// </summary>
        public static void SignIn(SignedInGamer gamer, GraphicsDevice graphicsDevice)
        {
            int index = (int)gamer.PlayerIndex;

            _gamer[index] = gamer;
            using (Stream picture = gamer.GetProfile().GetGamerPicture())
                _gamerPicture[index] = Texture2D.FromStream(graphicsDevice, picture);

            AvatarDescription.BeginGetFromGamer(gamer, result =>
            {
                AvatarDescription avatarDescription = AvatarDescription.EndGetFromGamer(result);

                if (avatarDescription != null && avatarDescription.IsValid)
                    _avatar[index] = new AvatarRenderer(avatarDescription);
                else
                    LoadRandomAvatar(ref _avatar[index]);

                // The lobby unloads the gamer's avatar through the Tag before loading it again.
                gamer.Tag = _avatar[index];
                _AvatarBoneTransforms[index] = Enumerable.Repeat(Matrix.Identity, 71).ToList();
            }, null);
        }

        /// <summary>
        /// Replaces an avatar with a random one.
        /// </summary>
        public static void LoadRandomAvatar(ref AvatarRenderer avatar)
        {
            UnloadAvatar(avatar);
            avatar = new AvatarRenderer(AvatarDescription.CreateRandom());
        }

        public static void UnloadAvatar(AvatarRenderer avatar)
        {
            if (avatar != null && !avatar.IsDisposed)
                avatar.Dispose();
        }
    }
}
