/*
 * Checks that a level starts its looped wind sound and its music, and that leaving for the menu
 * stops the wind and changes the song. The wind's instance is read from SoundManager's private
 * "playing" table by reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Engine;
using TileGame;
using Xunit;

namespace TileGame.Tests
{
    [Collection("Game")]
    public class SoundTests
    {
        private readonly GameFixture game;

        public SoundTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void LevelLoopsItsWindUntilItIsLeftAndPlaysItsMusic()
        {
            game.Run(() =>
            {
                Dictionary<string, SoundEffectInstance> playing = (Dictionary<string, SoundEffectInstance>)typeof(SoundManager)
                    .GetField("playing", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                SoundManager.SoundVolume = 0.5f;
                SceneManager.Start(new SceneLevel());
                SoundEffectInstance wind = playing["wind1"];
                Assert.True(wind.IsLooped);
                Assert.Equal(SoundState.Playing, wind.State);
                // At a sound volume of 0.5 the wind's instance reads 0.3.
                Assert.Equal(0.3f, wind.Volume, 3);
                Assert.Equal("shrine_maiden's_waltz", MediaPlayer.Queue.ActiveSong.Name);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);

                SceneManager.Start(new SceneMenu());
                Assert.Equal(SoundState.Stopped, wind.State);
                Assert.Equal("title", MediaPlayer.Queue.ActiveSong.Name);
                // Sets the volume back for the tests that follow.
                SoundManager.SoundVolume = 1;
            });
        }
    }
}
