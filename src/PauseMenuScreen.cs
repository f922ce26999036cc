using Microsoft.Xna.Framework;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Popup over a paused round: Resume goes on, Quit goes back to the main menu.
    /// </summary>
    class PauseMenuScreen : MenuScreen
    {
        public PauseMenuScreen()
            : base("Paused")
        {
            IsPopup = true;

            MenuEntries.Add("Resume");
            MenuEntries.Add("Quit");
        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            if (entryIndex == 0)
                ExitScreen();
            else
                LoadingScreen.Load(ScreenManager, false, null, new MainMenuScreen());
        }
    }
}
