/*
 * Drives whole scenes through the shared game fixture with held and pressed keys, checking the
 * editor's save-as, play-test and return, the credits' scrolling and closing, and the good
 * ending's epilogue and end card. Each test starts a scene on the game thread, steps frames, then
 * reads the scene stack and private fields by reflection. The tests share one game, so each one
 * starts its own scene with SceneManager.Start rather than relying on where the last test left
 * off.
 */
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Input;
using TileGame;
using Xunit;

namespace TileGame.Tests
{
    [Collection("Game")]
    public class EditorAndEndingTests
    {
        private readonly GameFixture game;

        public EditorAndEndingTests(GameFixture game)
        {
            this.game = game;
        }

        [Fact]
        public void EditorSavesUnderANewNamePlayTestsAndLeaves()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneMenu());
                // Up then Enter on the main menu opens the editor, which works at 540 game pixels
                // wide, twice the 270 of play.
                game.Press(Keys.Up, Keys.Enter);
                SceneEditor editor = Assert.IsType<SceneEditor>(game.Top());
                Assert.Equal(540, DisplayManager.GameWidth);

                // Ctrl+S held for two frames puts the editor in mode 10, the name entry the typed
                // characters below go to.
                game.Frames(2, Keys.LeftControl, Keys.S);
                Assert.Equal(10, GameFixture.Get<int>(editor, "mode"));
                // The characters go straight to TextHandler, the same place Window.TextInput sends
                // them: a delete character (127), the name, then a carriage return that ends the
                // entry.
                foreach (char c in (char)127 + "editor-test\r")
                {
                    TextHandler.Add(c);
                }
                game.Frames(2);
                Assert.Equal(0, GameFixture.Get<int>(editor, "mode"));
                string saved = Path.Combine(ResourceManager.ContentDirectory, "maps", "editor-test.json");
                Assert.True(File.Exists(saved));
                // The saved map is loaded into the library under its name without extension.
                Assert.Equal(26, ResourceManager.LevelMaps.Get("editor-test").GridWidth);

                // A wall where the map "first" has floor: the play-test saves it to editor-test,
                // and the editor comes back on editor-test, not on first.
                editor.LevelMap.Grid[2, 1] = 2;
                // Ctrl+Shift+P starts a level from the edited map, at the play width of 270.
                game.Frames(2, Keys.LeftControl, Keys.LeftShift, Keys.P);
                Assert.IsType<SceneLevel>(game.Top());
                Assert.Equal(270, DisplayManager.GameWidth);
                // Ctrl+Shift+E comes back to the very same editor object, at 540 wide, with the
                // edited cell kept.
                game.Frames(2, Keys.LeftControl, Keys.LeftShift, Keys.E);
                Assert.Same(editor, game.Top());
                Assert.Equal(540, DisplayManager.GameWidth);
                Assert.Equal(2, editor.LevelMap.Grid[2, 1]);

                // Escape, Down and Enter lead back to the main menu, where the width is 270 again.
                game.Press(Keys.Escape, Keys.Down, Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());
                Assert.Equal(270, DisplayManager.GameWidth);
                File.Delete(saved);
            });
        }

        [Fact]
        public void CreditsScrollByThemselvesAndByHandAndClose()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneMenu());
                // The third menu item opens the credits, a SceneEpilogue made without an ending
                // name.
                game.Press(Keys.Down, Keys.Down, Keys.Enter);
                SceneEpilogue credits = Assert.IsType<SceneEpilogue>(game.Top());
                // Sixty frames are one second at 1/60 s, and the camera must move with no key
                // held.
                game.Frames(60);
                float scrolled = credits.Camera.Y;
                Assert.True(scrolled > 0);
                // Holding Down for ten frames must scroll more than 20 pixels past where the
                // self-scroll had reached.
                game.Frames(10, Keys.Down);
                Assert.True(credits.Camera.Y > scrolled + 20);
                game.Press(Keys.Escape);
                Assert.IsType<SceneMenu>(game.Top());
            });
        }

        [Fact]
        public void GoodEndingTypesTheEpilogueThenOpensTheWholeEndCard()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneEpilogue("good"));
                SceneEpilogue ending = (SceneEpilogue)game.Top();
                game.Frames(1);
                // The camera keeps the middle of the typed text at the middle of the screen.
                game.Frames(120);
                Actor text = GameFixture.Get<Actor>(ending, "epilogueText");
                // The middle of the text, in screen terms (its Y plus half its height, less the
                // camera's Y), must sit within 10 pixels of CenterY.
                Assert.InRange(text.Y + text.MeasureString().Y / 2 - ending.Camera.Y, DisplayManager.CenterY - 10, DisplayManager.CenterY + 10);
                // Space is held a frame at a time until mode 2 is reached with endCardTimer at 0;
                // the cap of 3600 frames, one minute of game time, stops the test from running
                // forever.
                for (int i = 0; i < 3600 && !(GameFixture.Get<int>(ending, "mode") == 2 && GameFixture.Get<float>(ending, "endCardTimer") == 0); i++)
                {
                    game.Frames(1, Keys.Space);
                }
                Assert.StartsWith("Placeholder story \"good-epilogue\"", GameFixture.Get<Actor>(ending, "epilogueText").Text);

                RenderTarget2D card = GameFixture.Get<RenderTarget2D>(ending, "maskedCard");
                uint[] pixels = new uint[card.Width * card.Height];
                card.GetData(pixels);
                // No pixel of the masked card may be 0, the value of a fully transparent black
                // pixel.
                Assert.DoesNotContain(0u, pixels);

                game.Press(Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());
            });
        }
    }
}
