/*
 * Shows a control-test screen. Start places one label per game command, each showing that
 * command's configured name. The four directions form a cross centered a quarter of the way
 * across, and the three actions plus Skip form a column three quarters across. Every Update colors
 * a label white while its command is held and slate otherwise. SafeBack plays a sound and closes
 * the scene.
 */
using Engine;
using Engine.Input;
using Microsoft.Xna.Framework;

namespace TileGame
{
    public class SceneConfigKeyTest : Scene, IScene
    {
        bool keysHeld = true;

        Engine.Resource.Font font;

        Actor aUp;
        Actor aDown;
        Actor aLeft;
        Actor aRight;
        Actor a1;
        Actor a2;
        Actor a3;
        Actor aSkip;

        int currentKey;
        double conflictTimer;
        bool success;

        #region Scene Events
        public void Start()
        {
            CameraCentered = false;

            font = ResourceManager.Fonts.Get("pcsenior");
            // TopCenter alignment makes each position below the top-center of its text.
            Actor prototype = new Actor(this).SetFont(font).SetColor(new Color(84, 107, 116)).SetAlignment(Align.TopCenter);
            // Up and Down sit 20 pixels above and below the vertical center, and Left and Right
            // sit 40 pixels to either side.
            aUp = CloneActor(prototype).SetPosition(DisplayManager.GameWidth / 4, DisplayManager.GameHeight / 2 - 20);
            aDown = CloneActor(prototype).SetPosition(DisplayManager.GameWidth / 4, DisplayManager.GameHeight / 2 + 20);
            aLeft = CloneActor(prototype).SetPosition(DisplayManager.GameWidth / 4 - 40, DisplayManager.GameHeight / 2);
            aRight = CloneActor(prototype).SetPosition(DisplayManager.GameWidth / 4 + 40, DisplayManager.GameHeight / 2);
            // The right column has rows 20 pixels apart, from 30 above center to 30 below.
            a1 = CloneActor(prototype).SetPosition(DisplayManager.GameWidth * 3 / 4, DisplayManager.GameHeight / 2 - 30);
            a2 = CloneActor(prototype).SetPosition(DisplayManager.GameWidth * 3 / 4, DisplayManager.GameHeight / 2 - 10);
            a3 = CloneActor(prototype).SetPosition(DisplayManager.GameWidth * 3 / 4, DisplayManager.GameHeight / 2 + 10);
            aSkip = CloneActor(prototype).SetPosition(DisplayManager.GameWidth * 3 / 4, DisplayManager.GameHeight / 2 + 30);

            aUp.Text = Config.GetCommandName(GameCommand.Up);
            aDown.Text = Config.GetCommandName(GameCommand.Down);
            aLeft.Text = Config.GetCommandName(GameCommand.Left);
            aRight.Text = Config.GetCommandName(GameCommand.Right);
            a1.Text = Config.GetCommandName(GameCommand.Action1);
            a2.Text = Config.GetCommandName(GameCommand.Action2);
            a3.Text = Config.GetCommandName(GameCommand.Action3);
            aSkip.Text = Config.GetCommandName(GameCommand.Skip);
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
            ShowHeld(GameCommand.Up, aUp);
            ShowHeld(GameCommand.Down, aDown);
            ShowHeld(GameCommand.Left, aLeft);
            ShowHeld(GameCommand.Right, aRight);
            ShowHeld(GameCommand.Action1, a1);
            ShowHeld(GameCommand.Action2, a2);
            ShowHeld(GameCommand.Action3, a3);
            ShowHeld(GameCommand.Skip, aSkip);

            // Only SafeBack leaves this screen; the tested commands only change label colors.
            if (InputManager.JustPressed(GameCommand.SafeBack))
            {
                SoundManager.PlaySound("Throw2");
                SceneManager.Close();
            }
        }

        public void Render(GameTime gameTime)
        {
            DisplayManager.Game.GraphicsDevice.Clear(Color.White);

            DisplayManager.SpriteBatch.Draw(ResourceManager.Textures.Get("menu0"), Vector2.Zero, new Color(1 / 2f, 1 / 2f, 1 / 2f, 1 / 2f));
            // A lighter full-width band runs from 4 pixels above a1 to 86 pixels below that,
            // covering the right column down to aSkip, which sits 60 pixels below a1.
            DisplayManager.SpriteBatch.Draw(Engine.ResourceManager.Textures.Get("pixel"), DisplayManager.ToPixel(0, a1.Y - 4, DisplayManager.GameWidth, 86), new Color(1 / 2f + .2f, 1 / 2f + .2f, 1 / 2f + .2f, 1 / 2f + .2f));


            SortActors();
            RenderActors(gameTime);
        }
        #endregion

        /// <summary>
        /// Re-evaluated every frame, so a label turns back to the default color as soon as its
        /// command is released.
        /// </summary>
        public void ShowHeld(GameCommand command, Actor actor)
        {
            if (InputManager.Held(command))
            {
                actor.Color = new Color(255, 255, 255);
            }
            else
            {
                actor.Color = new Color(84, 107, 116);
            }
        }
    }
}
