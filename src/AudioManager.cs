using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace AvatarRagdollsEngine
{
    /// <summary>
    /// Plays the sound effects by their names in Content/Sounds, and the soundtrack.
    /// </summary>
    static class AudioManager
    {
        static ContentManager content;

        public static void Initialize(ContentManager contentManager)
        {
            content = contentManager;
        }

        public static void PlaySoundEffect(string name)
        {
            content.Load<SoundEffect>("Sounds/" + name).Play();
        }

        /// <summary>
        /// Plays a sound through an instance the caller keeps, to see when it stops or to stop it.
        /// </summary>
        public static void PlaySoundEffect(string name, bool isLooped, out SoundEffectInstance instance)
        {
            instance = content.Load<SoundEffect>("Sounds/" + name).CreateInstance();
            instance.IsLooped = isLooped;
            instance.Play();
        }

        public static void PlaySoundTrack()
        {
            MediaPlayer.IsRepeating = true;
            MediaPlayer.Play(content.Load<Song>("Sounds/soundtrack"));
        }

        public static void StopMusic()
        {
            MediaPlayer.Stop();
        }
    }
}
