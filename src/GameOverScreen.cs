using Microsoft.Xna.Framework;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Popup over a finished round: Retry starts a new round from the bottom, Main menu (or
    /// cancel) goes back there.
    /// </summary>
    class GameOverScreen : MenuScreen
    {
        public GameOverScreen()
            : base("GAME OVER")
        {
            IsPopup = true;

            MenuEntries.Add("Retry");
            MenuEntries.Add("Main menu");
        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            if (entryIndex == 0)
                LoadingScreen.Load(ScreenManager, true, ControllingPlayer, new GameplayScreen(false));
            else
                LoadingScreen.Load(ScreenManager, false, null, new MainMenuScreen());
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            OnSelectEntry(1, playerIndex);
        }
    }
}
