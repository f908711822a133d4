/*
 * Checks that each kind of content was loaded before any test ran, and that the startup scene
 * waits for a key before opening the menu.
 */
using Microsoft.Xna.Framework.Input;
using Engine;
using TileGame;
using Xunit;

namespace TileGame.Tests
{
    [Collection("Game")]
    public class StartupTests
    {
        private readonly GameFixture game;

        public StartupTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void StartupLoadsTheContentThenAKeyOpensTheMenu()
        {
            game.Run(() =>
            {
                // The fixture started the game, which loaded every kind of content.
                Assert.NotNull(ResourceManager.Textures.Get("menu0"));
                Assert.NotNull(ResourceManager.Sprites.Get("kokoro"));
                Assert.NotNull(ResourceManager.Fonts.Get("pcsenior").SpriteFont);
                Assert.NotNull(ResourceManager.Stories.Get("first"));
                Assert.NotNull(ResourceManager.LevelMaps.Get("first"));

                SceneManager.Start(new SceneStartup());
                // Three frames with no key leave the startup scene on top; two frames with Enter
                // held move to SceneMenu.
                game.Frames(3);
                Assert.IsType<SceneStartup>(game.Top());

                game.Frames(2, Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());
            });
        }
    }
}
