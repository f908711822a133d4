using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Engine.Resource;

namespace Engine
{
    /// <summary>
    /// Holds the game's asset libraries and loads the content folder into them, one file a call.
    /// Each kind of asset has its own folder under Content, and each asset is keyed by its file
    /// name without extension.
    /// </summary>
    public static class ResourceManager
    {
        private static List<Tuple<string, Func<string, bool>>> contentQueue;
        private static int contentCount;

        public static Game Game { get; set; }
        public static string GameName { get { return "TileGame"; } }

        public static TextureLibrary Textures { get; } = new TextureLibrary();
        public static SpriteLibrary Sprites { get; } = new SpriteLibrary();
        public static FontLibrary Fonts { get; } = new FontLibrary();
        public static LevelMapLibrary LevelMaps { get; } = new LevelMapLibrary();
        public static StoryLibrary Stories { get; } = new StoryLibrary();

        /// <summary>
        /// The Content folder beside the program.
        /// </summary>
        public static string ContentDirectory
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Content"); }
        }

        /// <summary>
        /// Gives the full path of a file in one of the content folders, and whether it exists.
        /// </summary>
        public static bool LocateResource(string folder, string file, out string path)
        {
            path = Path.Combine(ContentDirectory, folder, file);
            return File.Exists(path);
        }

        /// <summary>
        /// Loads the next content file. Folders load in dependency order: tile set images and
        /// sprites before the maps that use them. Returns true once every file is loaded; progress
        /// goes from 0 to 1 as they are.
        /// </summary>
        public static bool LoadNextContent(out string path, out float progress)
        {
            if (contentQueue == null)
            {
                contentQueue = new List<Tuple<string, Func<string, bool>>>();
                QueueFolder("textures", "*.png", Textures.Load);
                QueueFolder("sprites", "*.json", Sprites.Load);
                QueueFolder("fonts", "*.json", Fonts.Load);
                QueueFolder("stories", "*.json", Stories.Load);
                QueueFolder("maps", "*.json", LevelMaps.Load);
                QueueFolder("sounds", "*.wav", SoundManager.Load);
                QueueFolder("music", "*.ogg", SoundManager.Load);
                contentCount = contentQueue.Count;
            }

            path = "";
            if (contentQueue.Count > 0)
            {
                path = contentQueue[0].Item1;
                contentQueue[0].Item2(path);
                contentQueue.RemoveAt(0);
            }
            progress = contentCount == 0 ? 1 : (contentCount - contentQueue.Count) / (float)contentCount;
            return contentQueue.Count == 0;
        }

        private static void QueueFolder(string folder, string pattern, Func<string, bool> load)
        {
            string directory = Path.Combine(ContentDirectory, folder);
            if (!Directory.Exists(directory))
                return;
            string[] files = Directory.GetFiles(directory, pattern);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                contentQueue.Add(new Tuple<string, Func<string, bool>>(file, load));
            }
        }
    }
}
