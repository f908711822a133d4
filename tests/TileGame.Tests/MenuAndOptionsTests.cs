/*
 * Checks the main menu, the options, the key binding and key test screens, and the prologue's
 * prompt to set controls, by pressing keys and reading scene fields. Options and bindings live in
 * global state (Config, SoundManager, InputManager) and are written to config.json and
 * controls.json. Each test that changes them puts the values back and deletes the file at its end,
 * so later tests in the shared game start from defaults. OpenOptions is the common way into
 * SceneConfig.
 */
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Input;
using TileGame;
using Xunit;

namespace TileGame.Tests
{
    /// <summary>
    /// The main menu, the options, the controls screens and the prologue's controls prompt.
    /// </summary>
    [Collection("Game")]
    public class MenuAndOptionsTests
    {
        private readonly GameFixture game;

        public MenuAndOptionsTests(GameFixture game)
        {
            this.game = game;
        }

        private SceneConfig OpenOptions()
        {
            // The menu opens on index 1, so one Down reaches the options entry at index 2.
            SceneManager.Start(new SceneMenu());
            game.Press(Keys.Down, Keys.Enter);
            return Assert.IsType<SceneConfig>(game.Top());
        }

        [Fact]
        public void MenuMovesWithTheKeysAndPicksOptions()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneMenu());
                Selector menu = GameFixture.Get<Selector>(game.Top(), "menu");
                Assert.Equal(1, menu.CurrentIndex());
                game.Press(Keys.Up);
                Assert.Equal(0, menu.CurrentIndex());
                // Escape jumps the cursor to the last entry, index 4. Two Ups from there land on
                // index 2, the options.
                game.Press(Keys.Escape);
                Assert.Equal(4, menu.CurrentIndex());
                game.Press(Keys.Up, Keys.Up, Keys.Enter);
                Assert.IsType<SceneConfig>(game.Top());
            });
        }

        [Fact]
        public void OptionsChangeVolumesZoomAndFullscreenAndSaveThem()
        {
            game.Run(() =>
            {
                OpenOptions();
                // With both volumes starting at 1, as this test leaves them, two Lefts take music
                // to 0.9, so each step is 0.05. Down then moves to sound, one Left takes it to
                // 0.95, and a last Down reaches fullscreen.
                game.Press(Keys.Left, Keys.Left, Keys.Down, Keys.Left, Keys.Down);
                Assert.Equal(0.9f, SoundManager.MusicVolume, 3);
                Assert.Equal(0.95f, SoundManager.SoundVolume, 3);

                // Each Enter on this entry toggles fullscreen.
                game.Press(Keys.Enter);
                Assert.True(Config.Fullscreen);
                game.Press(Keys.Enter);
                Assert.False(Config.Fullscreen);

                // On the zoom entry, Right goes from 3 to 4 and then wraps to 1. The back buffer
                // width is 270 times the zoom: 1080 at 4 and 270 at 1.
                game.Press(Keys.Down, Keys.Right);
                Assert.Equal(4, Config.Zoom);
                Assert.Equal(1080, game.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);
                game.Press(Keys.Right);
                Assert.Equal(1, Config.Zoom);
                Assert.Equal(270, game.Game.GraphicsDevice.PresentationParameters.BackBufferWidth);

                // Save and Return is the last entry, where Cancel jumps.
                game.Press(Keys.Escape, Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());

                // Changing the values in memory and then loading shows that the saved file
                // supplies zoom 1 and both volumes.
                Config.Zoom = 3;
                SoundManager.MusicVolume = 1;
                Config.LoadConfig();
                Assert.Equal(1, Config.Zoom);
                Assert.Equal(0.9f, SoundManager.MusicVolume, 3);
                Assert.Equal(0.95f, SoundManager.SoundVolume, 3);

                // Puts zoom, display and volumes back and deletes config.json for the tests that
                // follow.
                Config.Zoom = 3;
                DisplayManager.SetZoom(3);
                SoundManager.MusicVolume = 1;
                SoundManager.SoundVolume = 1;
                File.Delete("config.json");
            });
        }

        [Fact]
        public void ConfigureBindsThePressedKeysAndRefusesAConflict()
        {
            game.Run(() =>
            {
                OpenOptions();
                // Four Downs then Enter open the key binding screen.
                game.Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
                SceneConfigKeys scene = Assert.IsType<SceneConfigKeys>(game.Top());

                // W, S, A and D bind the four directions and J the first action. The second J is
                // refused as already bound, so currentKey stays at 5 and the conflict timer runs.
                game.Press(Keys.W, Keys.S, Keys.A, Keys.D, Keys.J, Keys.J);
                Assert.Equal(5, GameFixture.Get<int>(scene, "currentKey"));
                Assert.True(GameFixture.Get<double>(scene, "conflictTimer") > 0);

                // K, L and Space fill the last three of the eight bindings. This closes the
                // screen, returns to options and clears AskSetControls.
                game.Press(Keys.K, Keys.L, Keys.Space);
                Assert.IsType<SceneConfig>(game.Top());
                Assert.False(InputManager.AskSetControls);

                // The new binding works at once, and it was written to controls.json.
                game.Frames(2, Keys.J);
                Assert.True(InputManager.Held(GameCommand.Action1));
                Assert.False(InputManager.Held(GameCommand.Action2));
                Assert.Contains("Keyboard.J", File.ReadAllText("controls.json"));

                // Restores the default bindings and the prompt flag and deletes controls.json.
                InputManager.Default();
                InputManager.AskSetControls = true;
                File.Delete("controls.json");
            });
        }

        [Fact]
        public void TestScreenLightsHeldCommandsAndOnlySafeBackLeaves()
        {
            game.Run(() =>
            {
                OpenOptions();
                // Five Downs reach the key test screen.
                game.Press(Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);
                SceneConfigKeyTest scene = Assert.IsType<SceneConfigKeyTest>(game.Top());
                Actor attack = GameFixture.Get<Actor>(scene, "a1");
                Assert.Equal("Attack", attack.Text);

                // Z is the attack's default key. Holding it turns the label white, and two frames
                // without it bring back the dim color (84, 107, 116).
                game.Frames(2, Keys.Z);
                Assert.Equal(Color.White, attack.Color);
                game.Frames(2);
                Assert.Equal(new Color(84, 107, 116), attack.Color);

                // Escape keeps this screen open; only Back returns to options.
                game.Press(Keys.Escape);
                Assert.Same(scene, game.Top());
                game.Press(Keys.Back);
                Assert.IsType<SceneConfig>(game.Top());
            });
        }

        [Fact]
        public void ResetRestoresTheDefaultBindingsWithItsNotice()
        {
            game.Run(() =>
            {
                SceneConfig options = OpenOptions();
                // Action1 is first rebound to Q, so Z working again afterwards shows the reset.
                InputManager.GetNode(GameCommand.Action1).SetCombo("Keyboard.Q");
                // Escape jumps to the last entry and Up moves to the reset entry just above it.
                // Enter opens the confirm box in mode 1.
                game.Press(Keys.Escape, Keys.Up, Keys.Enter);
                Assert.Equal(1, GameFixture.Get<int>(options, "confirmBoxMode"));

                // The question starts on "No".
                game.Press(Keys.Up, Keys.Enter);
                // Answering yes moves the box to mode 2, and the default bindings are back.
                Assert.Equal(2, GameFixture.Get<int>(options, "confirmBoxMode"));
                game.Frames(2, Keys.Z);
                Assert.True(InputManager.Held(GameCommand.Action1));
                InputManager.AskSetControls = true;
            });
        }

        [Fact]
        public void PrologueAsksToConfigureUntilAnswered()
        {
            game.Run(() =>
            {
                // With the flag on, the prologue opens in pauseMode -1. Enter there opens
                // SceneConfigKeys.
                InputManager.AskSetControls = true;
                SceneManager.Start(new ScenePrologue());
                ScenePrologue prologue = (ScenePrologue)game.Top();
                Assert.Equal(-1, GameFixture.Get<int>(prologue, "pauseMode"));
                game.Press(Keys.Enter);
                Assert.IsType<SceneConfigKeys>(game.Top());
                // Binding all eight commands returns to the same prologue object, now in pauseMode
                // 0.
                game.Press(Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.Z, Keys.X, Keys.C, Keys.Space);
                Assert.Same(prologue, game.Top());
                Assert.Equal(0, GameFixture.Get<int>(prologue, "pauseMode"));

                InputManager.AskSetControls = true;
                SceneManager.Start(new ScenePrologue());
                // Down then Enter answers no. The flag turns off and stays off after LoadConfig,
                // so the answer was saved.
                game.Press(Keys.Down, Keys.Enter);
                Assert.False(InputManager.AskSetControls);
                InputManager.LoadConfig();
                Assert.False(InputManager.AskSetControls);

                SceneManager.Start(new ScenePrologue());
                // Without the flag the prologue starts in mode 0, and three Enters read it through
                // to SceneLevel.
                Assert.Equal(0, GameFixture.Get<int>(game.Top(), "pauseMode"));
                game.Press(Keys.Enter, Keys.Enter, Keys.Enter);
                Assert.IsType<SceneLevel>(game.Top());

                // Restores the flag, removes controls.json and leaves the menu as the current
                // scene.
                InputManager.AskSetControls = true;
                File.Delete("controls.json");
                SceneManager.Start(new SceneMenu());
            });
        }
    }
}
