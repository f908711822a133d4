/*
 * Plays an ending sequence. It types an epilogue story onto the screen one character at a time,
 * then scrolls the credits. When an ending type is given, it finishes by revealing an end card
 * through a growing circle. Start loads the credits, and with an ending type also the story, the
 * text actors and the circle geometry; with no type it goes straight to credits. Update is driven
 * by the mode field: mode 0 types via UpdateEpilogue, mode 1 scrolls the credits built by
 * MakeCredits, and mode 2 widens the reveal. While a pause menu is open, Update handles only that
 * menu.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Engine;
using Engine.Input;
using Engine.Resource;
using TileGame.Objects;

namespace TileGame {

    public class SceneEpilogue : Scene, IScene {

        /// <summary>
        /// Null means credits only; otherwise it is the prefix for the "-epilogue" story name and
        /// the "_end" texture name.
        /// </summary>
        private string endType;
        private Story epilogue;
        private Actor epilogueText;
        private Actor epilogueShadow;
        private float epilogueTimer;
        private int epilogueLine = -1;
        /// <summary>
        /// The full built text including the line being typed; epilogueText.Text grows one
        /// character at a time until it matches.
        /// </summary>
        private string nextLine = "";
        private string creditsText;
        private Actor logo;
        private Actor endCard;
        private Actor endCard2;
        private Texture2D endCardTexture;
        private Texture2D endCardTexture2;
        private Texture2D pixelTexture;
        private float camY;
        private float camTargetY;
        /// <summary>
        /// Set by Confirm, or by a held Skip once canSkip is true. canSkip becomes true only after
        /// Skip has been seen released, so a Skip held when the scene starts does nothing.
        /// </summary>
        private bool skip;
        private bool canSkip;
        private RenderTarget2D maskedCard;
        /// <summary>
        /// Sized to the game screen and refilled from the end-card texture on every masking pass.
        /// </summary>
        private uint[] pixels;
        /// <summary>
        /// 0 types the epilogue, 1 scrolls the credits, 2 plays the end-card reveal.
        /// </summary>
        private int mode;
        /// <summary>
        /// Seconds left before auto-scroll resumes after a manual scroll.
        /// </summary>
        private float timeout;
        private float bottomY;
        /// <summary>
        /// In mode 1 it counts time spent at the bottom; in mode 2 it runs from 1 down to 0 and
        /// drives the reveal radius.
        /// </summary>
        private float endCardTimer;
        private int midX;
        private int midY;
        private int midRadius;
        private int maxRadius;
        private bool paused;
        private ConfirmBox pauseMenu;
        /// <summary>
        /// Flips on each counted character so the click sound plays on every other one.
        /// </summary>
        private bool tock;

        public SceneEpilogue(string type = null) {
            endType = type;
        }

        public void Start() {
            creditsText = File.ReadAllText("Credits.txt", Encoding.UTF8);
            // Replaces each occurrence of the game name with a fixed run of spaces.
            creditsText = creditsText.Replace(ResourceManager.GameName, "             ");
            pauseMenu = new ConfirmBox(this);
            pauseMenu.AddOption("Resume", Unpause);
            pauseMenu.AddOption("Options", ShowOptions);
            pauseMenu.AddOption("Leave to Main Menu", MainMenu);
            CameraCentered = false;
            // With no ending type, no mask target is created, so maskedCard stays null; Stop
            // allows for this with "?.".
            if (endType == null) {
                MakeCredits();
                return;
            }
            SoundManager.PlayMusic("the_heart's_vision");
            epilogue = ResourceManager.Stories.Get(endType + "-epilogue");
            epilogueText = NewActor();
            epilogueText.SetText("", "pcsenior");
            epilogueText.SetColor(new Color(91, 104, 112));
            epilogueText.SetLayer(10);
            epilogueText.X = 6;
            epilogueText.Y = 10;
            epilogueText.Width = DisplayManager.GameWidth - 12;
            epilogueText.LineSpacing = 19;
            // The shadow is drawn behind the text (layer 5 under 10), offset one pixel left and
            // down.
            epilogueShadow = CloneActor(epilogueText);
            epilogueShadow.SetLayer(5);
            epilogueShadow.X--;
            epilogueShadow.Y++;
            epilogueShadow.SetColor(new Color(206, 206, 206));
            endCardTexture = ResourceManager.Textures.Get(endType + "_end");
            pixelTexture = ResourceManager.Textures.Get("pixel");
            pixels = new uint[DisplayManager.GameWidth * DisplayManager.GameHeight];
            maskedCard = new RenderTarget2D(DisplayManager.Game.GraphicsDevice, DisplayManager.GameWidth, DisplayManager.GameHeight);
            // The good ending's circle is centred at (147, 89) with radius 80; the other ending's
            // at (66, 109) with radius 61.
            if (endType == "good") {
                midRadius = 80;
                midX = 67 + midRadius;
                midY = 9 + midRadius;
            } else {
                midRadius = 61;
                midX = 5 + midRadius;
                midY = 48 + midRadius;
            }
            // Finds the largest squared distance from the circle centre to the four screen
            // corners. For the good ending, the top-left corner alone gives 147² + 89² = 29530,
            // about 171.8 pixels.
            int cornerSquared;
            int dx = midX;
            int dy = midY;
            maxRadius = dx * dx + dy * dy;
            dx = DisplayManager.GameWidth - midX;
            cornerSquared = dx * dx + dy * dy;
            if (cornerSquared > maxRadius) {
                maxRadius = cornerSquared;
            }
            dy = DisplayManager.GameHeight - midY;
            cornerSquared = dx * dx + dy * dy;
            if (cornerSquared > maxRadius) {
                maxRadius = cornerSquared;
            }
            dx = midX;
            cornerSquared = dx * dx + dy * dy;
            if (cornerSquared > maxRadius) {
                maxRadius = cornerSquared;
            }
            // Adding 1 after truncating the square root keeps the full circle past the farthest
            // corner.
            maxRadius = (int)Math.Sqrt(maxRadius) + 1;
        }

        public void Stop() {
            maskedCard?.Dispose();
        }

        public void Show() {
        }

        public void Hide() {
        }

        public void Update(GameTime gameTime) {
            // Ctrl+Shift+1, 2 or 3 restarts as the bad ending, the good ending, or credits only
            // shown as a popup over the main menu.
            bool ctrl = Keyboard.GetState().IsKeyDown(Keys.LeftControl) || Keyboard.GetState().IsKeyDown(Keys.RightControl);
            bool shift = Keyboard.GetState().IsKeyDown(Keys.LeftShift) || Keyboard.GetState().IsKeyDown(Keys.RightShift);
            if (ctrl && shift) {
                if (Keyboard.GetState().IsKeyDown(Keys.D1)) {
                    SoundManager.StopMusic();
                    SceneManager.Start(new SceneEpilogue("bad"));
                    return;
                } else if (Keyboard.GetState().IsKeyDown(Keys.D2)) {
                    SoundManager.StopMusic();
                    SceneManager.Start(new SceneEpilogue("good"));
                    return;
                } else if (Keyboard.GetState().IsKeyDown(Keys.D3)) {
                    SoundManager.StopMusic();
                    SceneManager.Start(new SceneMenu());
                    SceneManager.Popup(new SceneEpilogue());
                    return;
                }
            }

            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            float scrollStep = delta * 180;
            // While paused, only the pause menu or a Pause or Cancel press runs; nothing else
            // advances.
            if (paused) {
                if (InputManager.JustPressed(GameCommand.Pause) || InputManager.JustPressed(GameCommand.MenuCancel)) {
                    Unpause();
                    return;
                }
                pauseMenu.Update();
                return;
            }
            if (!InputManager.Held(GameCommand.Skip)) {
                canSkip = true;
            }
            // With skip set, UpdateEpilogue runs silently, adding one character per call, until it
            // clears skip at the end of the line or switches to credits.
            if (mode == 0) UpdateEpilogue(delta);
            while (mode == 0 && skip) UpdateEpilogue(delta, true);

            if (mode == 1) {
                // epilogueTimer still holds the pause set after the last story line, so
                // auto-scroll at 20 pixels per second waits for it and for any manual-scroll
                // timeout.
                if (epilogueTimer > 0) {
                    epilogueTimer -= delta;
                }
                if (timeout > 0) {
                    timeout -= delta;
                }
                if (skip) {
                    epilogueTimer = 0;
                }
                if (epilogueTimer <= 0 && timeout <= 0) {
                    camY += delta * 20;
                }
                if (InputManager.Held(GameCommand.MenuUp)) {
                    camY -= scrollStep;
                    timeout = 1.8f;
                }
                if (InputManager.Held(GameCommand.MenuDown)) {
                    camY += scrollStep;
                    timeout = 1.8f;
                }
                if (InputManager.Held(GameCommand.Skip)) {
                    // Holding Skip adds five times the manual step, about 900 pixels per second.
                    camY += scrollStep * 5;
                }
                if (camY < 0) {
                    camY = 0;
                }
                // Reaching bottomY clamps the camera. With an ending type, the first frame there
                // switches to mode 2; credits only just stops.
                if (camY >= bottomY) {
                    endCardTimer += delta;
                    camY = bottomY;
                } else {
                    endCardTimer = 0;
                }
                Camera.Y = (int)camY;
                if (endType != null && endCardTimer > 0) {
                    mode = 2;
                    // The reveal restarts from 1, so the radius begins at midRadius.
                    endCardTimer = 1;
                    SoundManager.PlayLayeredSound("Chimes1", 1f);
                }
            }
            if (mode == 2) {
                // At 0.45 per second, the reveal takes about 2.2 seconds.
                endCardTimer -= delta * 0.45f;
                if (endCardTimer < 0) {
                    endCardTimer = 0;
                }
                // Confirm leaves for the main menu only once the reveal is complete.
                if (endCardTimer == 0 && InputManager.JustPressed(GameCommand.MenuConfirm)) {
                    SceneManager.Start(new SceneMenu());
                    SoundManager.PlaySound("pluck", 0.7f);
                    return;
                }
                // Holding Up goes back to scrolling and shrinks the circle back to midRadius.
                if (InputManager.Held(GameCommand.MenuUp)) {
                    mode = 1;
                    endCardTimer = 0;
                }
            }
            if (endType != null) {
                endCardTexture.GetData(pixels);
                int x = 0;
                int y = 0;
                // The radius grows linearly as endCardTimer falls: at 1 it is midRadius, at 0.5 it
                // is halfway, and at 0 it is maxRadius.
                int r = (int)((maxRadius - midRadius) * (1 - endCardTimer)) + midRadius;
                if (mode != 2) {
                    r = midRadius;
                }
                // Squared distances are compared so no square root is needed per pixel.
                r = r * r;
                for (int i = 0; i < pixels.Length; i++) {
                    int dx = x - midX;
                    int dy = y - midY;
                    // Pixels outside the circle become fully transparent zero; x and y walk the
                    // buffer row by row using the target's width.
                    if ((dx * dx + dy * dy) > r) {
                        pixels[i] = 0;
                    }
                    x++;
                    if (x >= maskedCard.Width) {
                        x = 0;
                        y++;
                    }
                }
                maskedCard.SetData(pixels);
            }
            // Set after the mode handling, so a skip takes effect on the next frame.
            if (InputManager.JustPressed(GameCommand.MenuConfirm) || (InputManager.Held(GameCommand.Skip) && canSkip)) {
                skip = true;
            }
            // In credits only, Cancel closes this scene; otherwise it opens the pause menu on its
            // first option.
            if (InputManager.JustPressed(GameCommand.MenuCancel)) {
                if (endType == null) {
                    SoundManager.PlaySound("Throw2");
                    SceneManager.Close();
                } else {
                    SoundManager.PlaySound("select");
                    pauseMenu.Reset(0);
                    paused = true;
                }
                return;
            }
        }

        public void Render(GameTime gameTime) {
            // The tiled background is offset by the camera so it scrolls with the text.
            DisplayManager.DrawWrapped(ResourceManager.Textures.Get("snow-bg"), -Camera.X, -Camera.Y);
            SortActors();
            RenderActors(gameTime);
            if (paused) {
                pauseMenu.Render(gameTime);
            }
        }

        private void UpdateEpilogue(float delta, bool silent = false) {

            // Eases the camera 6% of the remaining distance per call; from 0 toward 100 it goes to
            // 6, then about 11.6.
            camY = ((camTargetY - camY) * 0.06f + camY);
            Camera.Y = (int)camY;

            epilogueTimer -= delta;
            if (skip) epilogueTimer = 0;
            if (epilogueTimer <= 0) {
                // Each character waits 0.06 seconds; a newline sets the timer to 0, so the next
                // character follows on the next call.
                epilogueTimer = 0.06f;
                if (epilogueText.Text.Length < nextLine.Length) {
                    int i = epilogueText.Text.Length;
                    char c = nextLine[i];
                    epilogueText.Text += c;
                    if (c == '\n' || c == '\r') epilogueTimer = 0;
                    // The only characters that don't flip tock are spaces that follow another
                    // space, so runs of spaces don't click.
                    if (i == 0 || nextLine[i - 1] != ' ' || nextLine[i] != ' ') {
                        tock = !tock;
                        if (!silent && tock) {
                            SoundManager.PlaySound("Click2", 0.2f);
                        }
                    }
                }
                // Targets the camera so the vertical middle of the text, at least one line tall,
                // sits at the screen centre.
                camTargetY = epilogueText.Y + Math.Max(epilogueText.MeasureString().Y, epilogueText.Font.SpriteFont.LineSpacing) / 2 - DisplayManager.CenterY;
                if (epilogueLine < 0) camY = camTargetY;
                // When a line finishes, the next one waits 1.3 seconds, or 0.5 if it was skipped.
                if (epilogueLine < 0 || epilogueText.Text.Length >= nextLine.Length) {
                    if (epilogueLine >= 0) {
                        epilogueTimer = 1.3f;
                        if (skip) epilogueTimer = 0.5f;
                        skip = false;
                    }
                    epilogueLine++;
                    if (epilogueLine < epilogue.Lines.Count) {
                        StoryLine line = epilogue.Lines[epilogueLine];
                        // A clone builds the next target text: the current text, a separating
                        // space unless it ends in a newline, then the message.
                        Actor simulatedActor = epilogueText.Clone();
                        string s = simulatedActor.BuildString();
                        if (s.Length > 0) {
                            switch (s[s.Length - 1]) {
                                case '\n':
                                case '\r':
                                    break;
                                default:
                                    simulatedActor.Text += ' ';
                                    break;
                            }
                        }
                        simulatedActor.Text += line.Message;
                        nextLine = simulatedActor.BuildString();
                        // Leading spaces and newlines of the new part are copied at once, so
                        // typing begins at the first visible character.
                        while (s.Length < nextLine.Length) {
                            char c = nextLine[s.Length];
                            if (c != ' ' && c != '\n' && c != '\r') break;
                            s += c;
                        }
                        epilogueText.Text = s;
                    } else {
                        // After the last story line, the credits take over; mode becomes 1.
                        MakeCredits();
                        return;
                    }
                }
                epilogueShadow.Text = epilogueText.Text;
            }
        }

        private void MakeCredits() {
            logo = NewActor();
            logo.SetTexture("title");
            logo.SetLayer(10);
            logo.SetAlignment(Align.TopCenter);
            logo.X = DisplayManager.CenterX;
            logo.Y = 10;
            if (endType != null) {
                // The logo goes at least 30% of a screen below the epilogue text, and always below
                // the first screen.
                logo.Y = Math.Max(epilogueText.MeasureString(false).Y + DisplayManager.GameHeight * 0.3f, DisplayManager.GameHeight + 10);
            }
            Actor credits = NewActor();
            credits.SetText(creditsText, "pcsenior");
            credits.SetColor(new Color(91, 104, 112));
            credits.SetLayer(10);
            credits.X = 6;
            credits.Y = logo.Y + logo.Texture.Height + 4;
            credits.Width = DisplayManager.GameWidth - 12;
            Actor shadow = CloneActor(credits);
            shadow.SetLayer(5);
            shadow.X--;
            shadow.Y++;
            shadow.SetColor(new Color(206, 206, 206));
            // In credits only, the camera stops 10 pixels past the end of the credits.
            bottomY = credits.Y + credits.MeasureString().Y + 10 - DisplayManager.GameHeight;
            mode = 1;
            // Starts scrolling from wherever the epilogue left the camera.
            camY = Camera.Y;
            skip = false;
            if (endType == null) {
                return;
            }
            endCard = NewActor();
            endCard.SetTexture(maskedCard);
            endCard.SetLayer(10);
            endCard.Y = credits.Y + credits.MeasureString(false).Y + 10;
            // Shifts the card up by the gap above its circle, so the circle's top edge sits 10
            // pixels below the credits; the camera then stops with the card's top at the screen
            // top.
            endCard.Y -= midY - midRadius;
            bottomY = endCard.Y;
        }

        private void MainMenu() {
            SoundManager.PlaySound("select");
            SceneManager.Start(new SceneMenu());
        }

        /// <summary>
        /// Used both by the Resume option and by the Pause or Cancel keys while paused.
        /// </summary>
        private void Unpause() {
            SoundManager.PlaySound("Throw2");
            paused = false;
        }

        private void ShowOptions() {
            SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneConfig());
        }

    }

}
