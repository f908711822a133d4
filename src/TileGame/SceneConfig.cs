/*
 * Runs a settings menu scene. Start lays out labeled boxes down the screen, registers the
 * interactive ones with a Selector along with their select, left and right callbacks, and loads
 * the volume percentages from SoundManager. Update sends input either to one of two ConfirmBox
 * dialogs, chosen by confirmBoxMode, or to the Selector. Render draws the backdrop, the actors and
 * any active dialog on top. The callbacks change SoundManager, Config and DisplayManager at once
 * and call UpdateText to refresh the labels. Config and InputManager are saved only in
 * SaveAndReturn, which also closes the scene.
 */
using Engine;
using Engine.Input;
using Microsoft.Xna.Framework;
using System;

namespace TileGame
{
    public class SceneConfig : Scene, IScene
    {
        Selector menu;

        TileGame.Objects.ConfirmBox askResetControls;
        TileGame.Objects.ConfirmBox tellResetControls;
        /// <summary>
        /// 0 means no dialog is open, 1 means the reset question is shown and 2 means the "reset
        /// done" notice is shown; Update and Render both branch on it.
        /// </summary>
        int confirmBoxMode = 0;
        /// <summary>
        /// Step in percent for each left or right press on a volume row; Start also rounds the
        /// loaded volumes to multiples of it.
        /// </summary>
        int volumeIncrement = 5;
        /// <summary>
        /// Kept as fields so UpdateText can rewrite these labels after they have been handed to the
        /// menu.
        /// </summary>
        Actor aMusic;
        Actor aSound;
        Actor aScreen;
        Actor aZoom;
        /// <summary>
        /// Whole percentages from 0 to 100, which SoundManager receives divided by 100.
        /// </summary>
        int musicVolume;
        int soundVolume;

        #region Scene Events
        public void Start()
        {
            CameraCentered = false;

            // Every label is cloned from this prototype, so all labels share its font and color.
            Actor prototype = new Actor(this).SetFont("pcsenior").SetColor(new Color(84, 107, 116));
            aMusic = CloneActor(prototype);
            aSound = CloneActor(prototype);
            aScreen = CloneActor(prototype);
            aZoom = CloneActor(prototype);

            var items = new System.Collections.Generic.List<SelectorItem>();
            // Items with no select, left or right action are section headings; the loop below
            // draws them as plain bars and never adds them to the Selector, so focus cannot land
            // on them.
            items.Add(new SelectorItem(CloneActor(prototype).SetText("AUDIO"), null, null, null));
            items.Add(new SelectorItem(aMusic.SetText("Music Volume:"), MusicTest, MusicDown, MusicUp));
            items.Add(new SelectorItem(aSound.SetText("Sound Volume:"), SoundTest, SoundDown, SoundUp));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("GRAPHICS"), null, null, null));
            // Select, left and right all toggle the mode, since ScreenUp and ScreenDown have
            // identical bodies.
            items.Add(new SelectorItem(aScreen.SetText("Fullscreen"), ScreenUp, ScreenDown, ScreenUp));
            // Select and right both call SizeUp, so pressing select steps the zoom up and wraps.
            items.Add(new SelectorItem(aZoom.SetText("3x"), SizeUp, SizeDown, SizeUp));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("CONTROLS"), null, null, null));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("Configure"), StartControlConfig, null, null));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("Test"), StartControlTest, null, null));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("Reset"), AskResetControls, null, null));
            items.Add(new SelectorItem(CloneActor(prototype).SetText("Save and Return"), SaveAndReturn, null, null));

            // The Selector calls ChangeSelection when focus moves, to play a tap and scroll the
            // camera.
            menu = new Selector(ChangeSelection);

            int x = Engine.DisplayManager.CenterX - 110;
            int y = 15;
            for (int i = 0; i < items.Count; i++)
            {
                // The last item, Save and Return, is shifted 10 pixels right and down to set it
                // apart.
                if (i == items.Count - 1)
                {
                    x += 10;
                    y += 10;
                }

                // Label text sits 9 pixels right and 7 pixels down inside its box.
                items[i].Actor.SetPosition(x + 9, y + 7);

                // The focused texture shows arrows: none without left or right actions, "_R" with
                // only Right, and "_LR" whenever Left is set, because the Left check runs last and
                // overrides.
                string texture = "option_box_selected";
                if (items[i].Right != null) { texture = "option_box_selected_R"; }
                if (items[i].Left != null) { texture = "option_box_selected_LR"; }

                if (items[i].Select != null || items[i].Right != null || items[i].Left != null)
                {
                    Actor boxFocused = NewActor().SetTexture(texture).SetLayer(-1).SetPosition(x, y);
                    Actor boxUnfocused = NewActor().SetTexture("option_box").SetLayer(-1).SetPosition(x, y);
                    // Each interactive row gives the Selector two boxes at the same spot plus its
                    // callbacks in select, left, right order.
                    menu.Add(boxFocused, boxUnfocused, items[i].Select, items[i].Left, items[i].Right);
                }
                else
                {
                    items[i].Actor.SetColor(new Color(189, 214, 216));
                    Actor menuLabel = NewActor().SetTexture("pixel").SetLayer(-1).SetPosition(x, y).SetColor(new Color(84, 107, 116));
                    // The one-pixel texture is stretched to a 165 by 21 heading bar.
                    menuLabel.Width = 165;
                    menuLabel.Height = 21;
                }

                // Rows are 30 pixels apart: row i is at y = 15 + 30i, and the last of the 11 rows
                // is at 315 + 10 = 325.
                y += 30;
            }

            askResetControls = new Objects.ConfirmBox(this).AddMessage("Reset controls to default?").AddOption("Yes", ResetControls).AddOption("No", CloseBoxes);
            // The notice has a blank first line and one unlabeled option, which closes it.
            tellResetControls = new Objects.ConfirmBox(this).AddMessage("").AddMessage("Controls have been reset.").AddOption("", CloseBoxes);

            musicVolume = (int)(SoundManager.MusicVolume * 100);
            soundVolume = (int)(SoundManager.SoundVolume * 100);
            // Rounds to the nearest multiple of volumeIncrement using integer division: 73 gives
            // (73 + 2) / 5 * 5 = 75, and 72 gives 74 / 5 * 5 = 70.
            musicVolume = ((musicVolume + volumeIncrement / 2) / volumeIncrement) * volumeIncrement;
            soundVolume = ((soundVolume + volumeIncrement / 2) / volumeIncrement) * volumeIncrement;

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
            // While a dialog is open, only that dialog gets input and the menu is not updated;
            // MenuCancel closes whichever dialog is open.
            if (confirmBoxMode > 0)
            {
                if (confirmBoxMode == 1)
                {
                    askResetControls.Update();
                }
                else if (confirmBoxMode == 2)
                {
                    tellResetControls.Update();
                }

                if (InputManager.JustPressed(GameCommand.MenuCancel))
                {
                    CloseBoxes();
                }
                return;
            }

            menu.Update();

            if (InputManager.JustPressed(GameCommand.MenuCancel))
            {
                // ChangeSelection is called by hand after menu.Select(100) so the tap plays and
                // the camera scrolls.
                menu.Select(100);
                ChangeSelection();
            }
        }

        public void Render(GameTime gameTime)
        {
            DisplayManager.Game.GraphicsDevice.Clear(Color.White);

            // The backdrop texture is drawn with every color channel at half, alpha included.
            DisplayManager.SpriteBatch.Draw(ResourceManager.Textures.Get("menu0"), Vector2.Zero, new Color(1 / 2f, 1 / 2f, 1 / 2f, 1 / 2f));

            SortActors();
            RenderActors(gameTime);

            // Dialogs are drawn after the actors so they appear above the menu.
            if (confirmBoxMode == 1)
            {
                askResetControls.Render(gameTime);
            }
            if (confirmBoxMode == 2)
            {
                tellResetControls.Render(gameTime);
            }
        }
        #endregion

        public void ChangeSelection()
        {
            SoundManager.PlaySound("tap2");
            // Scrolls so the focused box sits near the top quarter of the screen. With GameHeight
            // 240 and a box at y 195, Camera.Y = (195 - 60) * 0.8 = 108; the clamp below keeps the
            // upper rows from scrolling above 0.
            Camera.Y = ((menu.CurrentItem().FocusedGraphic.Y - DisplayManager.GameHeight / 4) * 0.80f);
            if (Camera.Y < 0) { Camera.Y = 0; }
        }

        public void UpdateText()
        {
            aMusic.Text = "Music Volume: " + musicVolume + "%";
            aSound.Text = "Sound Volume: " + soundVolume + "%";

            if (Config.Fullscreen) { aScreen.Text = "Fullscreen"; }
            else { aScreen.Text = "Windowed"; }

            aZoom.Text = Config.Zoom + "x";
        }

        public void SoundTest()
        {
            SoundManager.PlaySound("select");
        }

        public void SoundDown()
        {
            // At the limit it returns early so no tap plays; Math.Max still clamps values that are
            // not multiples of the step.
            if (soundVolume <= 0) { return; }
            soundVolume = Math.Max(soundVolume - volumeIncrement, 0);
            SoundManager.SoundVolume = soundVolume / 100f;
            SoundManager.PlaySound("tap2");
            UpdateText();
        }

        public void SoundUp()
        {
            if (soundVolume >= 100) { return; }
            soundVolume = Math.Min(soundVolume + volumeIncrement, 100);
            SoundManager.SoundVolume = soundVolume / 100f;
            SoundManager.PlaySound("tap2");
            UpdateText();
        }

        public void MusicTest()
        {
            // The "select" sample goes through the sound-effect volume, so it is briefly set to
            // the music level to preview it and then restored.
            SoundManager.SoundVolume = musicVolume / 100f;
            SoundManager.PlaySound("select");
            SoundManager.SoundVolume = soundVolume / 100f;
        }

        public void MusicDown()
        {
            if (musicVolume <= 0) { return; }
            musicVolume = Math.Max(musicVolume - volumeIncrement, 0);
            SoundManager.MusicVolume = musicVolume / 100f;
            // The same swap makes the tap play at the new music level, not the sound-effect level.
            SoundManager.SoundVolume = SoundManager.MusicVolume;
            SoundManager.PlaySound("tap2");
            SoundManager.SoundVolume = soundVolume / 100f;
            UpdateText();
        }

        public void MusicUp()
        {
            if (musicVolume >= 100) { return; }
            musicVolume = Math.Min(musicVolume + volumeIncrement, 100);
            SoundManager.MusicVolume = musicVolume / 100f;
            SoundManager.SoundVolume = SoundManager.MusicVolume;
            SoundManager.PlaySound("tap2");
            SoundManager.SoundVolume = soundVolume / 100f;
            UpdateText();
        }

        public void SaveAndReturn()
        {
            SoundManager.PlaySound("select");
            // Settings are saved only here; other exits keep the changes only in memory.
            Config.SaveConfig();
            InputManager.SaveConfig();
            SceneManager.Close();
        }

        public void ScreenDown()
        {
            SoundManager.PlaySound("select");
            if (Config.Fullscreen) { Config.Fullscreen = false; }
            else { Config.Fullscreen = true; }
            DisplayManager.SetFullscreen(Config.Fullscreen);
            UpdateText();
        }

        public void ScreenUp()
        {
            SoundManager.PlaySound("select");
            if (Config.Fullscreen) { Config.Fullscreen = false; }
            else { Config.Fullscreen = true; }
            DisplayManager.SetFullscreen(Config.Fullscreen);
            UpdateText();
        }

        public void SizeDown()
        {
            SoundManager.PlaySound("select");
            Config.Zoom--;
            // Zoom cycles through 1 to 4: stepping down from 1 wraps to 4.
            if (Config.Zoom < 1) { Config.Zoom = 4; }
            DisplayManager.SetZoom(Config.Zoom);
            UpdateText();
        }

        public void SizeUp()
        {
            SoundManager.PlaySound("select");
            Config.Zoom++;
            // Stepping up from 4 wraps back to 1.
            if (Config.Zoom > 4) { Config.Zoom = 1; }
            DisplayManager.SetZoom(Config.Zoom);
            UpdateText();
        }

        public void StartControlConfig()
        {
            SoundManager.PlaySound("select");
            // Opens key configuration as a popup over this scene.
            SceneManager.Popup(new SceneConfigKeys());
        }

        public void StartControlTest()
        {
            SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneConfigKeyTest());
        }

        public void AskResetControls()
        {
            SoundManager.PlaySound("select");
            askResetControls.Reset(1);
            // Setting mode 1 is what makes Update and Render start driving the question dialog.
            confirmBoxMode = 1;
        }

        public void ResetControls()
        {
            SoundManager.PlaySound("select");
            InputManager.Default();
            // Also clears InputManager.AskSetControls after the defaults are restored.
            InputManager.AskSetControls = false;
            // Switches from the question dialog to the notice dialog.
            confirmBoxMode = 2;
        }

        public void CloseBoxes()
        {
            SoundManager.PlaySound("Throw2");
            // Mode 0 hands input back to the menu.
            confirmBoxMode = 0;
        }
    }

    /// <summary>
    /// Pairs a label actor with optional select, left and right callbacks; SceneConfig.Start treats
    /// an item with all three null as a heading.
    /// </summary>
    public class SelectorItem
    {
        public Actor Actor { get; set; }
        public Action Select { get; set; }
        public Action Left { get; set; }
        public Action Right { get; set; }

        public SelectorItem(Actor actor, Action select, Action left, Action right)
        {
            Actor = actor;
            Select = select;
            Left = left;
            Right = right;
        }
    }
}
