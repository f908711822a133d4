using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Engine
{
    /// <summary>
    /// Plays sound effects (.wav files in Content/sounds) and music (.ogg files in Content/music),
    /// each keyed by file name without extension. SoundVolume and MusicVolume scale everything
    /// that plays.
    /// </summary>
    public static class SoundManager
    {
        private static Dictionary<string, SoundEffect> sounds = new Dictionary<string, SoundEffect>();
        private static Dictionary<string, Song> songs = new Dictionary<string, Song>();
        /// <summary>
        /// The last instance started by PlaySound for each name, so it can be stopped.
        /// </summary>
        private static Dictionary<string, SoundEffectInstance> playing = new Dictionary<string, SoundEffectInstance>();
        private static float musicVolume = 1;
        private static float songVolume = 1;
        private static string currentSong;

        public static float SoundVolume { get; set; } = 1;

        public static float MusicVolume
        {
            get { return musicVolume; }
            set
            {
                musicVolume = value;
                MediaPlayer.Volume = MathHelper.Clamp(songVolume * musicVolume, 0, 1);
            }
        }

        /// <summary>
        /// Loads a .wav as a sound effect or an .ogg as a song.
        /// </summary>
        public static bool Load(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            if (Path.GetExtension(path) == ".wav")
                sounds[name] = SoundEffect.FromFile(path);
            else
                songs[name] = Song.FromUri(name, new Uri(path));
            return true;
        }

        /// <summary>
        /// Plays a sound, cutting off the one of that name that PlaySound started before. A looped
        /// sound plays until StopSound.
        /// </summary>
        public static void PlaySound(string name, float volume = 1, bool loop = false)
        {
            StopSound(name);
            SoundEffectInstance instance = sounds[name].CreateInstance();
            instance.IsLooped = loop;
            instance.Volume = MathHelper.Clamp(volume * SoundVolume, 0, 1);
            instance.Play();
            playing[name] = instance;
        }

        /// <summary>
        /// Plays a sound over any copies of it that are still playing.
        /// </summary>
        public static void PlayLayeredSound(string name, float volume = 1)
        {
            sounds[name].Play(MathHelper.Clamp(volume * SoundVolume, 0, 1), 0, 0);
        }

        public static void StopSound(string name)
        {
            SoundEffectInstance instance;
            if (playing.TryGetValue(name, out instance))
            {
                instance.Stop();
                playing.Remove(name);
            }
        }

        /// <summary>
        /// Starts a song. Asking for the song that is already playing only sets its volume and
        /// looping, so it does not start over.
        /// </summary>
        public static void PlayMusic(string name, float volume = 1, bool loop = true)
        {
            songVolume = volume;
            MediaPlayer.IsRepeating = loop;
            MediaPlayer.Volume = MathHelper.Clamp(songVolume * musicVolume, 0, 1);
            if (currentSong == name && MediaPlayer.State == MediaState.Playing)
                return;
            currentSong = name;
            MediaPlayer.Play(songs[name]);
        }

        public static void StopMusic()
        {
            currentSong = null;
            MediaPlayer.Stop();
        }
    }
}
