using System.IO;
using Engine;
using Engine.Input;
using Engine.Util;

namespace TileGame
{
    /// <summary>
    /// Display and sound settings, saved to config.json in the working directory.
    /// </summary>
    public static class Config
    {
        private const string ConfigPath = "config.json";

        public static bool Fullscreen { get; set; }
        /// <summary>
        /// Window pixels per game pixel, from 1 to 4.
        /// </summary>
        public static int Zoom { get; set; } = 3;

        /// <summary>
        /// The label the controls screens show for a command.
        /// </summary>
        public static string GetCommandName(GameCommand command)
        {
            switch (command)
            {
                case GameCommand.Action1: return "Attack";
                case GameCommand.Action2: return "Bomb";
                case GameCommand.Action3: return "Help";
                default: return command.ToString();
            }
        }

        /// <summary>
        /// Writes zoom, fullscreen and both volumes.
        /// </summary>
        public static void SaveConfig()
        {
            ConfigFile file = new ConfigFile();
            file.Fullscreen = Fullscreen;
            file.Zoom = Zoom;
            file.MusicVolume = SoundManager.MusicVolume;
            file.SoundVolume = SoundManager.SoundVolume;
            JsonHelper<ConfigFile>.Save(ConfigPath, file);
        }

        /// <summary>
        /// Reads the saved settings, if any, and gives the volumes to the SoundManager.
        /// </summary>
        public static void LoadConfig()
        {
            if (!File.Exists(ConfigPath))
                return;
            ConfigFile file = JsonHelper<ConfigFile>.Load(ConfigPath);
            Fullscreen = file.Fullscreen;
            Zoom = file.Zoom;
            SoundManager.MusicVolume = file.MusicVolume;
            SoundManager.SoundVolume = file.SoundVolume;
        }

        private class ConfigFile
        {
            public bool Fullscreen { get; set; }
            public int Zoom { get; set; }
            public float MusicVolume { get; set; }
            public float SoundVolume { get; set; }
        }
    }
}
