using System;
using Microsoft.Xna.Framework;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Event arguments that tell which player triggered a menu or message box event.
    /// </summary>
    public class PlayerIndexEventArgs : EventArgs
    {
        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            PlayerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex { get; private set; }
    }
}
