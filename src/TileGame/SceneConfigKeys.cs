/*
 * A key-binding screen: Start clears the bindings of the listed commands and builds two text
 * actors, then each Update polls the keyboard, the mouse and the first gamepad for one input. The
 * keysHeld flag forces a full release between bindings, so each press is taken only once, and the
 * success flag turns the next release into SceneManager.Close. A refused input shows the warning
 * for 1.5 seconds. An accepted one is stored on the current command's node, currentKey advances,
 * and after the last command the bindings are written through InputManager.SaveConfig.
 */
using System;
using Engine;
using Engine.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace TileGame
{
    /// <summary>
    /// Popup that binds each gameplay command in turn to the next input the player presses. An
    /// input already bound to another of these commands is refused. When all are bound, the
    /// bindings are saved and the screen closes once every input is released.
    /// </summary>
    public class SceneConfigKeys : Scene, IScene
    {
        /// <summary>
        /// True until every input is up, so the press that opened the screen, or the one just
        /// bound, is not taken as the next binding.
        /// </summary>
        bool keysHeld = true;

        Engine.Resource.Font font;

        Actor aPrompt;
        Actor aMessage;

        /// <summary>
        /// The order in which bindings are asked for; currentKey indexes it, and the prompt shows
        /// currentKey + 1 out of its Length, such as 5/8 for Action1.
        /// </summary>
        GameCommand[] commands = { GameCommand.Up, GameCommand.Down, GameCommand.Left, GameCommand.Right, GameCommand.Action1, GameCommand.Action2, GameCommand.Action3, GameCommand.Skip };
        int currentKey;
        /// <summary>
        /// Seconds left to show the conflict message, counted down by each frame's elapsed time.
        /// </summary>
        double conflictTimer;
        bool success;

        #region Scene Events
        public void Start()
        {
            CameraCentered = false;

            font = ResourceManager.Fonts.Get("pcsenior");
            Actor prototype = new Actor(this).SetFont(font).SetColor(new Color(84, 107, 116)).SetAlignment(Align.TopCenter);
            aPrompt = CloneActor(prototype).SetPosition(DisplayManager.CenterX, DisplayManager.CenterY - 10);
            // Both actors come from one prototype so they share its font and centered alignment;
            // the message then overrides the color.
            aMessage = CloneActor(prototype).SetPosition(DisplayManager.CenterX, DisplayManager.CenterY + 10).SetColor(new Color(200, 60, 80));

            // The commands start unbound, so bindings can swap keys with each other.
            foreach (GameCommand command in commands)
            {
                InputManager.GetNode(command).Clear();
            }
            UpdateText();
        }

        public void Stop()
        {
        }

        public void Show()
        {
        }

        public void Hide()
        {
        }

        public void Update(GameTime gameTime)
        {
            // The countdown runs before the input checks, so the message stays up for 1.5 seconds
            // even while the refused key is still held.
            if (conflictTimer > 0)
            {
                conflictTimer -= gameTime.ElapsedGameTime.TotalSeconds;
            }
            aMessage.Visible = conflictTimer > 0;

            string input = PressedInput();
            // While keysHeld is set nothing is bound; the first frame with no input clears it, and
            // if every command is already bound, that release closes the screen instead.
            if (keysHeld)
            {
                keysHeld = input != null;
                if (!keysHeld && success)
                {
                    SceneManager.Close();
                }
                return;
            }
            if (input == null)
            {
                return;
            }
            keysHeld = true;

            UniversalInputCombo combo = new UniversalInputCombo(input);
            foreach (GameCommand command in commands)
            {
                // A refusal returns before anything is bound, so currentKey stays the same and
                // that command is asked for again after the release.
                if (command != commands[currentKey] && InputManager.GetNode(command).Conflict(combo))
                {
                    SoundManager.PlaySound("Throw2");
                    conflictTimer = 1.5;
                    return;
                }
            }

            SoundManager.PlaySound("select");
            InputManager.GetNode(commands[currentKey]).SetCombo(input);
            InputManager.GetNode(commands[currentKey]).Reset();
            currentKey++;
            // After the eighth binding currentKey equals commands.Length, so UpdateText must take
            // its success branch rather than index commands.
            if (currentKey >= commands.Length)
            {
                success = true;
                InputManager.AskSetControls = false;
                InputManager.SaveConfig();
            }
            UpdateText();
        }

        public void Render(GameTime gameTime)
        {
            DisplayManager.Game.GraphicsDevice.Clear(Color.White);

            DisplayManager.SpriteBatch.Draw(ResourceManager.Textures.Get("menu0"), Vector2.Zero, new Color(1 / 2f, 1 / 2f, 1 / 2f, 1 / 2f));
            DisplayManager.SpriteBatch.Draw(ResourceManager.Textures.Get("pixel"), DisplayManager.ToPixel(0, aPrompt.Y - 14, DisplayManager.GameWidth, 50), new Color(1 / 2f + .2f, 1 / 2f + .2f, 1 / 2f + .2f, 1 / 2f + .2f));

            SortActors();
            RenderActors(gameTime);
        }
        #endregion

        public void UpdateText()
        {
            if (success)
            {
                aPrompt.Text = "Controls saved.";
            }
            else
            {
                // For currentKey 4 this reads "Press a key for Attack (5/8)".
                aPrompt.Text = "Press a key for " + Config.GetCommandName(commands[currentKey]) + " (" + (currentKey + 1) + "/" + commands.Length + ")";
            }
            // The message text never changes; Update only toggles its Visible flag.
            aMessage.Text = "Already used by another command.";
        }

        /// <summary>
        /// The first input that is down, in the text form of UniversalInputCombo, or null.
        /// </summary>
        private string PressedInput()
        {
            // Inputs are checked keyboard first, then mouse, then gamepad, so when several are
            // down the keyboard wins, taking the first key in GetPressedKeys.
            Keys[] keys = Keyboard.GetState().GetPressedKeys();
            if (keys.Length > 0)
            {
                return "Keyboard." + keys[0];
            }
            MouseState mouse = Mouse.GetState();
            if (mouse.LeftButton == ButtonState.Pressed) return "Mouse." + MouseInput.LButton;
            if (mouse.RightButton == ButtonState.Pressed) return "Mouse." + MouseInput.RButton;
            if (mouse.MiddleButton == ButtonState.Pressed) return "Mouse." + MouseInput.MButton;
            GamePadState gamePad = GamePad.GetState(PlayerIndex.One);
            foreach (GamepadInput button in Enum.GetValues(typeof(GamepadInput)))
            {
                // Each GamepadInput value is cast straight to Buttons, so the two enums' numeric
                // values must line up; the text keeps the GamepadInput name.
                if (gamePad.IsButtonDown((Buttons)button))
                {
                    return "Gamepad." + button;
                }
            }
            return null;
        }
    }
}
