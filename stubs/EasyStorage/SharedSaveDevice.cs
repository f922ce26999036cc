// Stand-in for the EasyStorage library (XNA StorageDevice wrapper): plain files in a folder per container
// under $EASYSTORAGE_ROOT, or LocalApplicationData/EasyStorage when it is unset.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public delegate void FileAction(Stream stream);

    public class SharedSaveDevice : GameComponent
    {
        public SharedSaveDevice(Game game) : base(game) { }

        /// <summary>Runs loadAction on the file's stream before returning; a missing file is skipped.</summary>
        public void Load(string containerName, string fileName, FileAction loadAction)
        {
            string path = PathOf(containerName, fileName);
            if (!File.Exists(path)) return;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                loadAction(stream);
        }

        /// <summary>Writes the file at once (no device to wait for); the action may close the stream.</summary>
        public void SaveAsync(string containerName, string fileName, FileAction saveAction)
        {
            string path = PathOf(containerName, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                saveAction(stream); // disposing a stream the action already closed is harmless
        }

        static string PathOf(string containerName, string fileName)
        {
            string root = Environment.GetEnvironmentVariable("EASYSTORAGE_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                root = Path.Combine(string.IsNullOrEmpty(data) ? AppContext.BaseDirectory : data, "EasyStorage");
            }
            return Path.Combine(root, containerName, fileName);
        }
    }
}
