/*
 * Provides a level editor scene in which the mouse and keyboard change a LevelMap's tile grid,
 * entity grid, per-cell tags and rectangular regions. A palette along the bottom picks the brush,
 * a button strip at the top right runs new, load, save and play, and a text box collects file
 * names and tag text. Update reads input each frame and writes the selection cell, modes and map
 * data. Render draws from those same fields and also works out which region edge the pointer is
 * nearest, which Update uses on the next click to start stretching. While `mode` is 10 or higher,
 * Update only edits typeString, and UpdateTextInput runs the chosen action on Enter.
 */
using Engine;
using Engine.Input;
using Engine.Resource;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.IO;
using TileGame.Objects;

namespace TileGame
{
    /// <summary>
    /// Start must run before any other member because it assigns LevelMap, every editor actor and
    /// oldPath, which the rest of the class reads without null checks.
    /// </summary>
    public class SceneEditor : Scene, IScene
    {
        /// <summary>
        /// Name handed to ResourceManager.LevelMaps.Get in Start; nothing is loaded until Start
        /// runs.
        /// </summary>
        private string currentLevel = "first";
        public SceneEditor()
        {
            currentLevel = "first";
        }

        public SceneEditor(string levelName)
        {
            currentLevel = levelName;
        }

        /// <summary>
        /// selectBox follows the pointer's grid cell in world pixels; tileSelectBox and
        /// entitySelectBox are placed in screen pixels over the palette, marking the cell under the
        /// pointer and the current brush.
        /// </summary>
        private Actor selectBox;
        private Actor multiSelectBox;
        private Actor tileSelectBox;
        private Actor entitySelectBox;

        private Actor tileMapImage;
        private Actor boxBG;

        /// <summary>
        /// selectionX and selectionY are the pointer in world pixels; selectionI and selectionJ are
        /// its grid cell, which can be negative or past the grid edge when the pointer is outside
        /// the level.
        /// </summary>
        private int selectionX,selectionY;
        private int selectionI,selectionJ;

        /// <summary>
        /// 0 means editing; 10, 11 and 12 are the save, load and new-level name boxes; 20 and 21
        /// are the cell-tag and region-tag boxes. lastMode lets Update notice the switch into a
        /// text mode.
        /// </summary>
        private int mode;
        private int lastMode;

        /// <summary>
        /// 0 paints tiles or entities, 1 edits cell tags, 2 edits regions; Tab, the scroll wheel
        /// and the top-left button cycle it.
        /// </summary>
        private int drawMode;

        /// <summary>
        /// Palette row of the current brush: 0 is the tile row, 1 is the entity row. drawingColumn
        /// is the column in that row, so it is a tile index when drawingRow is 0 and an
        /// EntityCatalog.EntityTypes index when it is 1.
        /// </summary>
        private int drawingRow = 0;
        /// <summary>
        /// Starts as tile 1 of the tile row. Column 0 is drawn one tile left of the screen edge, so
        /// the palette cannot select it.
        /// </summary>
        private int drawingColumn = 1;
        /// <summary>
        /// Set by every edit and Resize, cleared by a successful save or load.
        /// </summary>
        private bool levelChanged = false;

        private Actor topMarker, bottomMarker, leftMarker, rightMarker;
        /// <summary>
        /// Puts each marker at the middle of one level edge in world pixels, so it has to be called
        /// again whenever the grid size changes. Render then moves each marker along its edge every
        /// frame to follow the camera.
        /// </summary>
        public void SetMarkers()
        {
            topMarker.SetPosition(LevelMap.Width / 2f, 0);
            bottomMarker.SetPosition(LevelMap.Width / 2f, LevelMap.Height);
            leftMarker.SetPosition(0, LevelMap.Height / 2f);
            rightMarker.SetPosition(LevelMap.Width, LevelMap.Height / 2f);
        }

        /// <summary>
        /// Path of the level opened in Start; every save, load and play path is built from its
        /// directory and extension plus a typed or current name.
        /// </summary>
        string oldPath;
        string currentName;
        /// <summary>
        /// typeString is the text being edited in the box; tagString holds the last tag text
        /// confirmed and becomes the default for a new tag; typeStringWithCursor is the render copy
        /// with a bar inserted at typeCursor.
        /// </summary>
        string typeString;
        string tagString;
        string typeStringWithCursor;
        bool typeFirst;
        /// <summary>
        /// Insertion index into typeString, kept between 0 and typeString.Length.
        /// </summary>
        int typeCursor;

        /// <summary>
        /// Screen position of the palette's top row. Start sets paletteY to two tile heights above
        /// the bottom of the screen, for example 360 - 64 = 296 if GameHeight were 360 and tiles
        /// were 32 pixels.
        /// </summary>
        private float paletteX, paletteY;

        /// <summary>
        /// Strip of 32-pixel buttons at the top right: index 0 new, 1 load, 2 save, 3 play.
        /// </summary>
        private Actor fileButtons;

        /// <summary>
        /// 32x32 button in the top-left corner whose animation shows the current drawMode.
        /// </summary>
        private Actor drawModeButton;
        /// <summary>
        /// Shares the display setup with Show, then loads the level named in the constructor and
        /// builds every editor actor. LevelMap has to be assigned before anything that reads
        /// TileMap sizes or the grid. oldPath is saved here because save, load, play and Show point
        /// LevelMap.FilePath at another file for a moment and then restore it to this value.
        /// </summary>
        public void Start()
        {
            SoundManager.StopMusic();
            DisplayManager.GameScale = 2f;
            DisplayManager.SetBase(540, 360);
            DisplayManager.EditorMode = true;
            LevelMap = ResourceManager.LevelMaps.Get(currentLevel);
            LevelMap.Reload();
            Reload();
            oldPath = LevelMap.FilePath;
            currentName = Path.GetFileNameWithoutExtension(oldPath);
            // The pause menu is built once here and reset each time Pause opens it.
            pauseMenu = new ConfirmBox(this);
            pauseMenu.AddMessage("Level Editor");
            pauseMenu.AddOption("Resume", Unpause);
            pauseMenu.AddOption("Leave to Main Menu", MainMenu);

            multiSelectBox = NewActor().SetLayer(1).SetTexture("selected2");
            selectBox = new Actor(this).SetLayer(3).SetSprite("selected");
            entitySelectBox = new Actor(this).SetLayer(3).SetSprite("selected","white").SetAbsolute();
            tileMapImage = NewActor().SetLayer(4).SetTexture(LevelMap.TileMap.TileMapImage).SetAbsolute();
            tileSelectBox = new Actor(this).SetLayer(5).SetSprite("selected").SetAbsolute();

            multiSelectBox.Visible = false;
            tileMapImage.Visible = false;
            tileSelectBox.Visible = false;

            // Centres the tile sheet image on screen.
            tileMapImage.X = DisplayManager.CenterX-tileMapImage.Texture.Width/2;
            tileMapImage.Y = DisplayManager.CenterY-tileMapImage.Texture.Height/2;

            boxBG = new Actor(this).SetTexture("title-bg").SetAbsolute();

            topMarker = NewActor().SetLayer(2).SetSprite("selected", "top");
            bottomMarker = NewActor().SetLayer(2).SetSprite("selected", "bottom");
            leftMarker = NewActor().SetLayer(2).SetSprite("selected", "left");
            rightMarker = NewActor().SetLayer(2).SetSprite("selected", "right");
            SetMarkers();

            paletteX = 0;
            paletteY = DisplayManager.GameHeight - LevelMap.TileMap.TileHeight * 2;

            var fileButtonsTexture = ResourceManager.Textures.Get("file_menu");
            // Aligns the button strip's right edge with the screen's right edge at the top.
            fileButtons = new Actor(this).SetTexture(fileButtonsTexture).SetPosition(DisplayManager.GameWidth - fileButtonsTexture.Width, 0).SetAbsolute();

            drawModeButton = new Actor(this).SetSprite("file_menu_3").SetAbsolute();
            // Moves the camera onto the player entity if the level has one.
            LocatePlayer();
        }
        /// <summary>
        /// Runs when the scene comes back into view, for example after a test play. The level is
        /// reloaded from the file of the current name, the one just played, so edits that were not
        /// saved or played are dropped.
        /// </summary>
        public void Show()
        {
            SoundManager.StopMusic();
            DisplayManager.GameScale = 2f;
            DisplayManager.SetBase(540, 360);
            DisplayManager.EditorMode = true;
            // Reads the file saved under currentName, which PlayLevel just wrote, and then points
            // FilePath back at oldPath.
            LevelMap.FilePath = Path.Combine(Path.GetDirectoryName(oldPath), currentName + Path.GetExtension(oldPath));
            LevelMap.Reload();
            LevelMap.FilePath = oldPath;
            Reload();
        }

        /// <summary>
        /// Leaving the editor restores the game's display settings through Hide.
        /// </summary>
        public void Stop()
        {
            Hide();
        }

        public void Hide()
        {
            // Returns to the play scale from Config.Zoom and the smaller base size, undoing the
            // editor values that Start and Show set.
            DisplayManager.GameScale = Config.Zoom;
            DisplayManager.SetBase(270, 180);
            DisplayManager.EditorMode = false;
        }

        /// <summary>
        /// 1 erases tiles, 2 erases entities. It is picked on the right-button press and kept while
        /// the button is held, so one drag clears a single layer.
        /// </summary>
        private int eraseMode;

        /// <summary>
        /// regionDrawing is true while a new region is being dragged out; regionI and regionJ hold
        /// the cell where the drag began and regionX and regionY hold its world pixel.
        /// </summary>
        private bool regionDrawing;
        private int regionI, regionJ;
        private int regionX, regionY;

        /// <summary>
        /// Render fills these each frame with the region under the pointer and its nearest edge;
        /// selectedDist is the pointer's pixel distance to that edge.
        /// </summary>
        private Region selectedRegion;
        int selectedDist;
        int selectedSide; //1 = left, 2 = right, 3 = top, 4 = bottom
        /// <summary>
        /// Non-zero while a region side is being dragged, holding that side's number as in
        /// selectedSide.
        /// </summary>
        private int stretchMode;

        ConfirmBox pauseMenu;
        bool paused;
        /// <summary>
        /// Runs one frame of input in a fixed order: pause menu, cancelling a region drag, text
        /// entry, camera pan, keyboard file commands, pointer editing, drawMode cycling, palette
        /// picking, then box visibility. The pause and text branches return early, so while either
        /// is active nothing else reacts and the selection cell stays frozen.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            bool shift = Keyboard.GetState().IsKeyDown(Keys.LeftShift) || Keyboard.GetState().IsKeyDown(Keys.RightShift);
            bool control = Keyboard.GetState().IsKeyDown(Keys.LeftControl) || Keyboard.GetState().IsKeyDown(Keys.RightControl);

            if(paused)
            {
                // While paused, only the pause menu gets input.
                if (InputManager.JustPressed(GameCommand.Pause) || InputManager.JustPressed(GameCommand.MenuCancel))
                {
                    Unpause();
                }
                else
                {
                    pauseMenu.Update();
                }
                return;
            }
            // The `mode < 10` check keeps Pause from opening the menu over an open text box.
            if (InputManager.JustPressed(GameCommand.Pause) && mode < 10)
            {
                SoundManager.PlaySound("select");
                paused = true;
                pauseMenu.Reset();
                return;
            }

            // A region drag is dropped when the left button is neither held nor just released, or
            // on Escape or a right-button hold. Returning on the right press stops that same click
            // from reaching the region-delete code further down.
            if(regionDrawing && ((!DisplayManager.LeftMouseButtonHeld() && !DisplayManager.LeftMouseButtonJustReleased()) || Keyboard.GetState().IsKeyDown(Keys.Escape) || DisplayManager.RightMouseButtonHeld()))
            {
                regionDrawing = false;
                if (DisplayManager.RightMouseButtonJustPressed())
                    return;
            }

            // Text-entry modes: Escape cancels without running the action, the arrow commands move
            // the cursor, and UpdateTextInput handles the typed characters.
            if (mode >= 10)
            {
                if (Keyboard.GetState().IsKeyDown(Keys.Escape))
                {
                    mode = 0;
                    return;
                }
                // On the first frame of a text mode the cursor goes to the end of the prefilled
                // text.
                if(mode != lastMode)
                {
                    typeCursor = typeString.Length;
                    lastMode = mode;
                }
                if (InputManager.Ticked(GameCommand.TextLeft) && typeCursor > 0)
                {
                    typeCursor--;
                }
                if (InputManager.Ticked(GameCommand.TextRight) && typeCursor < typeString.Length)
                {
                    typeCursor++;
                }
                UpdateTextInput();
                return;
            }
            // Keeps lastMode equal to mode during editing, so the next switch into a text mode is
            // detected.
            lastMode = mode;
            var delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Pans at 600 world pixels per second, for example about 10 pixels a frame at 60
            // frames per second. Modifier keys stop panning so shortcut combinations don't move
            // the view.
            if (!shift && !control)
            {
                var speed = delta * 600;
                if (InputManager.Held(GameCommand.Up))
                {
                    Camera.Y -= speed;
                }
                if (InputManager.Held(GameCommand.Down))
                {
                    Camera.Y += speed;
                }
                if (InputManager.Held(GameCommand.Left))
                {
                    Camera.X -= speed;
                }
                if (InputManager.Held(GameCommand.Right))
                {
                    Camera.X += speed;
                }
            }
            
            
            // Clamps the camera within the level after the pan, and after any Resize on the
            // previous frame.
            CameraBoundary();

            // With Ctrl alone, the Save, Load and New commands open their name boxes; Ctrl+Shift
            // with Play saves and starts a test run.
            if (control && !shift)
            {
                //file commands, see below
                if (InputManager.JustPressed(GameCommand.Save))
                {
                    StartSaveLevel();
                }
                else if (InputManager.JustPressed(GameCommand.Load))
                {
                    StartLoadLevel();
                }
                else if (InputManager.JustPressed(GameCommand.New))
                {
                    StartNewLevel();
                }
            }
            if (control && shift)
            {
                if (InputManager.JustPressed(GameCommand.Play))
                {
                    PlayLevel();
                }
            }
            
            // Holding Ctrl turns off all pointer editing so a shortcut cannot paint at the same
            // time.
            if (!control)
            {
                // Screen pointer to world pixel: pointer plus camera minus screen centre. With the
                // pointer at the centre, the world pixel equals the camera position.
                selectionX = (int)DisplayManager.PointerX + (int)Camera.X - DisplayManager.CenterX;
                selectionY = (int)DisplayManager.PointerY + (int)Camera.Y - DisplayManager.CenterY;
                // Integer division truncates toward zero, so the decrement puts small negative
                // pixels left of the grid: pixel -5 gives cell -1 rather than 0.
                var boxI = selectionX / LevelMap.TileMap.TileWidth;
                if (selectionX < 0)
                    boxI--;
                var boxJ = selectionY / LevelMap.TileMap.TileHeight;
                if (selectionY < 0)
                    boxJ--;
                selectBox.X = boxI * LevelMap.TileMap.TileWidth;
                selectBox.Y = boxJ * LevelMap.TileMap.TileHeight;
                selectionI = boxI;
                selectionJ = boxJ;

                // fileButtons sits at Y 0, so this test covers the strip's full height at the
                // right of the screen.
                if (DisplayManager.PointerX >= fileButtons.X && DisplayManager.PointerY <= fileButtons.Y + fileButtons.Texture.Height)
                {
                    if(DisplayManager.LeftMouseButtonJustPressed())
                    {
                        // Each button is 32 pixels wide. Returning after the click keeps it from
                        // also painting the cell under the strip.
                        var choiceX = (int)(DisplayManager.PointerX - fileButtons.X) / 32;
                        if (choiceX == 0)
                        {
                            StartNewLevel();
                        }
                        else if (choiceX == 1)
                        {
                            StartLoadLevel();
                        }
                        else if (choiceX == 2)
                        {
                            StartSaveLevel();
                        }
                        else if (choiceX == 3)
                        {
                            PlayLevel();
                        }
                        return;
                    }
                }
                else if (DisplayManager.PointerX < 32 && DisplayManager.PointerY < 32)
                {
                    if(DisplayManager.LeftMouseButtonJustPressed())
                    {
                        drawMode = (drawMode + 1) % 3;
                    }
                    if (DisplayManager.RightMouseButtonJustPressed())
                    {
                        drawMode = (drawMode + 2) % 3;
                    }
                }
                else if (DisplayManager.PointerY < paletteY || drawMode >= 1)
                {
                    if (DisplayManager.LeftMouseButtonHeld() && drawMode <= 1)
                    {
                        //Expand/contract automatically based on mouse position
                        var resizeTop = Math.Max(0, -selectionJ);
                        var resizeBottom = Math.Max(0, selectionJ - LevelMap.GridHeight + 1);
                        var resizeLeft = Math.Max(0, -selectionI);
                        var resizeRight = Math.Max(0, selectionI - LevelMap.GridWidth + 1);
                        if (resizeTop < 30 && resizeBottom < 30 && resizeLeft < 30 && resizeRight < 30)
                        {
                            Resize(resizeTop, resizeBottom, resizeLeft, resizeRight);
                            // Resize moved old content right by resizeLeft and down by resizeTop,
                            // so the selection is shifted by the same amounts to stay on the cell
                            // under the pointer.
                            selectionI += resizeLeft;
                            selectionJ += resizeTop;
                            levelChanged = true;
                        }

                        //Set this grid space to the currently selected tile
                        if (selectionI >= 0 && selectionI < LevelMap.GridWidth && selectionJ >= 0 && selectionJ < LevelMap.GridHeight)
                        {
                            if (drawMode == 0)
                            {
                                // The tile grid stores the palette column as the tile index; the
                                // entity grid stores the catalog entry's ID, not its column.
                                if (drawingRow == 0)
                                    LevelMap.Grid[selectionI, selectionJ] = drawingColumn;
                                else
                                    LevelMap.EntityGrid[selectionI, selectionJ] = EntityCatalog.EntityTypes[drawingColumn].ID;
                                levelChanged = true;
                            }
                            else if(drawMode == 1)
                            {
                                // Opens the tag box for this cell. Returning ends the frame so the
                                // box takes over on the next one.
                                StartSetTag();
                                levelChanged = true;
                                return;
                            }
                        }


                    }
                    if(drawMode == 2)
                    {
                        // On press, if the pointer was within 8 pixels of the nearest edge of the
                        // region Render found, that side starts stretching; otherwise a new region
                        // drag starts here.
                        if(DisplayManager.LeftMouseButtonJustPressed())
                        {
                            regionX = selectionX;
                            regionY = selectionY;
                            if (selectedRegion != null && selectedDist <= 8)
                            {
                                stretchMode = selectedSide;
                            }
                            else
                            {
                                regionDrawing = true;
                                regionI = selectionI;
                                regionJ = selectionJ;
                            }
                        }
                        if(DisplayManager.LeftMouseButtonJustReleased())
                        {
                            if (regionDrawing)
                            {
                                regionDrawing = false;
                                int rX, rY, rWidth, rHeight;
                                // Shift gives a pixel-exact rectangle; otherwise it snaps to whole
                                // cells. For example, with 32-pixel tiles and a drag from cell 2
                                // to cell 4, the width is (2 + 1) * 32 = 96 and X is 64.
                                if(shift)
                                {
                                    rWidth = Math.Abs(regionX - selectionX) + 1;
                                    rHeight = Math.Abs(regionY - selectionY) + 1;
                                    rX = Math.Min(regionX, selectionX);
                                    rY = Math.Min(regionY, selectionY);
                                }
                                else
                                {
                                    rWidth = (Math.Abs(regionI - selectionI) + 1) * LevelMap.TileMap.TileWidth;
                                    rHeight = (Math.Abs(regionJ - selectionJ) + 1) * LevelMap.TileMap.TileHeight;
                                    rX = Math.Min(regionI, selectionI) * LevelMap.TileMap.TileWidth;
                                    rY = Math.Min(regionJ, selectionJ) * LevelMap.TileMap.TileHeight;
                                }
                                // Releasing on the same pixel as the press counts as a click and
                                // opens the region tag box. Any other drag makes a region only if
                                // it is at least 16 by 16 pixels, and the new region starts with
                                // empty text.
                                if (regionX == selectionX && regionY == selectionY)
                                {
                                    if(selectedRegion != null)
                                    {
                                        StartSetRegionTag();
                                        return;
                                    }
                                }
                                else if (rWidth >= 16 && rHeight >= 16)
                                {
                                    var newRegion = new Region("", rX, rY, rWidth, rHeight);
                                    LevelMap.Regions.Add(newRegion);
                                }
                            }
                            else
                            {
                                // A stretch released without moving also counts as a click on the
                                // region.
                                if(regionX == selectionX && regionY == selectionY && selectedRegion != null)
                                {
                                    StartSetRegionTag();
                                    return;
                                }
                            }
                        }
                        if(DisplayManager.LeftMouseButtonHeld() && stretchMode > 0)
                        {
                            var tempX = selectionX;
                            var tempY = selectionY;
                            // Without Shift, the edge snaps to the nearest multiple of 32: 47
                            // becomes 32 and 49 becomes 64.
                            if(!shift)
                            {
                                tempX = ((tempX + 16)/32)*32;
                                tempY = ((tempY + 16)/32)*32;
                            }
                            // For the left side the right edge stays fixed. With X 64 and width 96
                            // (right edge 160), dragging to 32 gives width 128 and X 32. Dragging
                            // to 150 is clamped to width 16, so X becomes 144.
                            if(selectedSide == 1)
                            {
                                var newWidth = Math.Max(selectedRegion.X + selectedRegion.Width - tempX, 16);
                                selectedRegion.X = selectedRegion.X + selectedRegion.Width - newWidth;
                                selectedRegion.Width = newWidth;
                            }
                            else if(selectedSide == 2)
                            {
                                // For the right and bottom sides only the size changes, with at
                                // least 16 pixels kept.
                                selectedRegion.Width = Math.Max(tempX - selectedRegion.X, 16);
                            }
                            else if(selectedSide == 3)
                            {
                                var newHeight = Math.Max(selectedRegion.Y + selectedRegion.Height - tempY, 16);
                                selectedRegion.Y = selectedRegion.Y + selectedRegion.Height - newHeight;
                                selectedRegion.Height = newHeight;
                            }
                            else if(selectedSide == 4)
                            {
                                selectedRegion.Height = Math.Max(tempY - selectedRegion.Y, 16);
                            }
                        }
                        if(!DisplayManager.LeftMouseButtonHeld() && stretchMode > 0)
                        {
                            stretchMode = 0;
                        }
                    }
                    // Chooses the layer to erase. By default it follows the brush row, but a cell
                    // holding only an entity erases the entity and a cell holding only a tile
                    // erases the tile. If the cell holds both or neither, the brush row decides.
                    if (drawMode == 0 && DisplayManager.RightMouseButtonJustPressed())
                    {
                        if (drawingRow == 0)
                            eraseMode = 1;
                        else
                            eraseMode = 2;
                        if (selectionI >= 0 && selectionI < LevelMap.GridWidth && selectionJ >= 0 && selectionJ < LevelMap.GridHeight)
                        {
                            if (LevelMap.Grid[selectionI, selectionJ] == 0)
                            {
                                if (LevelMap.EntityGrid[selectionI, selectionJ] != 0)
                                    eraseMode = 2;
                            }
                            else
                            {
                                if (LevelMap.EntityGrid[selectionI, selectionJ] == 0)
                                    eraseMode = 1;
                            }
                        }
                    }
                    // In region mode, a right click deletes the region Render highlighted under
                    // the pointer.
                    if(drawMode == 2 && DisplayManager.RightMouseButtonJustPressed() && selectedRegion != null)
                    {
                        LevelMap.Regions.Remove(selectedRegion);
                    }

                    //Erase the grid space directly
                    if (DisplayManager.RightMouseButtonHeld() && selectionI >= 0 && selectionI < LevelMap.GridWidth && selectionJ >= 0 && selectionJ < LevelMap.GridHeight)
                    {
                        if(drawMode == 1)
                        {
                            LevelMap.TagGrid[selectionI, selectionJ] = null;
                            levelChanged = true;
                        }
                        else if(drawMode == 0)
                        {
                            if (eraseMode == 1)
                            {
                                LevelMap.Grid[selectionI, selectionJ] = 0;
                                levelChanged = true;
                            }
                            else if (eraseMode == 2)
                            {
                                LevelMap.EntityGrid[selectionI, selectionJ] = 0;
                                levelChanged = true;
                            }
                        }
                    }
                    
                }
            }

            // Tab and a downward scroll step drawMode forward, an upward scroll steps it back, and
            // these work anywhere on screen.
            if(InputManager.JustPressed(GameCommand.Tab))
            {
                drawMode = (drawMode + 1) % 3;
            }

            if(DisplayManager.PointerZ < 0)
            {
                drawMode = (drawMode + 1) % 3;
            }
            if (DisplayManager.PointerZ > 0)
            {
                drawMode = (drawMode + 2) % 3;
            }

            // The palette is drawn starting one tile left of paletteX, so one tile width is added
            // back before dividing. Pointer x 40 with 32-pixel tiles gives 72 / 32 = column 2,
            // which is drawn at 32 to 63.
            float fSelectPX = (DisplayManager.PointerX - paletteX) + LevelMap.TileMap.TileWidth;
            float fSelectPY = (DisplayManager.PointerY - paletteY);
            //Normalize it
            int iSelectPX = (int)fSelectPX / LevelMap.TileMap.TileWidth;
            if (fSelectPX < 0)
                iSelectPX--;
            int iSelectPY = (int)fSelectPY / LevelMap.TileMap.TileHeight;
            if (fSelectPY < 0)
                iSelectPY--;

            //Position it
            tileSelectBox.X = iSelectPX * LevelMap.TileMap.TileWidth + paletteX - LevelMap.TileMap.TileWidth;
            tileSelectBox.Y = iSelectPY * LevelMap.TileMap.TileHeight + paletteY;

            //Position it in entity box
            entitySelectBox.X = drawingColumn * LevelMap.TileMap.TileWidth + paletteX - LevelMap.TileMap.TileWidth;
            entitySelectBox.Y = drawingRow * LevelMap.TileMap.TileHeight + paletteY;

            // Picks the brush from the palette in drawMode 0 without modifiers. Row 0 is limited
            // to the tile count and row 1 to the catalog size, so clicks past either row's end do
            // nothing.
            if (drawMode == 0 && !control && !shift && DisplayManager.LeftMouseButtonJustPressed() && DisplayManager.PointerY >= paletteY - LevelMap.TileMap.TileHeight)
            {
                if (iSelectPY == 0 && iSelectPX >= 0 && iSelectPX < LevelMap.TileMap.Tiles.Length)
                {
                    drawingRow = iSelectPY;
                    drawingColumn = iSelectPX;
                }
                else if (iSelectPY == 1 && iSelectPX >= 0 && iSelectPX < EntityCatalog.EntityTypes.Count)
                {
                    drawingRow = iSelectPY;
                    drawingColumn = iSelectPX;
                }
            }

            // Over the editing area, the cell box is shown except above the file strip and the
            // mode button; over the palette, the palette highlight is shown instead.
            if (DisplayManager.PointerY < paletteY || drawMode >= 1) {
                selectBox.Visible = true;
                if (DisplayManager.PointerX >= fileButtons.X && DisplayManager.PointerY <= fileButtons.Y + fileButtons.Texture.Height)
                {
                    selectBox.Visible = false;
                }
                if (DisplayManager.PointerX < 32 && DisplayManager.PointerY < 32)
                    selectBox.Visible = false;
                tileSelectBox.Visible = false;
                entitySelectBox.Visible = true;
            }
            else {
                selectBox.Visible = false;
                tileSelectBox.Visible = true;
                entitySelectBox.Visible = true;
            }
        }

        /// <summary>
        /// Outlines a rectangle with four strips drawn by stretching `pixel`, sized so corners are
        /// not drawn twice. For (0, 0, 64, 32) with thickness 4 the strips are left (0,0,4,32), top
        /// (4,0,60,4), right (60,4,4,28) and bottom (4,28,56,4). The pixel actor's position and
        /// size are left at the last strip.
        /// </summary>
        private void DrawRegionBox(GameTime gameTime, Actor pixel, int thickness, Rectangle region)
        {
            pixel.X = region.X;
            pixel.Y = region.Y;
            pixel.Width = thickness;
            pixel.Height = region.Height;
            pixel.Render(gameTime);

            pixel.X = region.X + thickness;
            pixel.Y = region.Y;
            pixel.Width = region.Width - thickness;
            pixel.Height = thickness;
            pixel.Render(gameTime);

            pixel.X = region.X + region.Width - thickness;
            pixel.Y = region.Y + thickness;
            pixel.Width = thickness;
            pixel.Height = region.Height - thickness;
            pixel.Render(gameTime);

            pixel.X = region.X + thickness;
            pixel.Y = region.Y + region.Height - thickness;
            pixel.Width = region.Width - 2 * thickness;
            pixel.Height = thickness;
            pixel.Render(gameTime);
        }

        /// <summary>
        /// Draws back to front: background, tiles, entities, tags, regions, scene actors, hover
        /// labels, palette, buttons, text box, pause menu and pointer. It also picks selectedRegion
        /// and selectedSide from the pointer, which Update relies on at its next click, so it has
        /// to keep running between Updates.
        /// </summary>
        public void Render(GameTime gameTime)
        {
            bool shift = Keyboard.GetState().IsKeyDown(Keys.LeftShift) || Keyboard.GetState().IsKeyDown(Keys.RightShift);

            // The wrapped background scrolls with the camera.
            DisplayManager.DrawWrapped(ResourceManager.Textures.Get("snow-bg"), -(int)Camera.X, -(int)Camera.Y);

            LevelMap.RenderAlt(-Camera.X + DisplayManager.CenterX, -Camera.Y + DisplayManager.CenterY);

            // Each non-zero entity cell borrows the catalog's shared actor, moves it to the cell
            // and renders it. The colour is reset afterwards so the tint does not carry over to
            // the next use.
            var entities = LevelMap.EntityGrid;
            for (int i = 0; i < LevelMap.GridWidth; i++)
            {
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    var entityID = entities[i, j];
                    if (entityID != 0)
                    {
                        var renderEntity = EntityCatalog.GetByID(entityID).Actor;
                        renderEntity.X = i * LevelMap.TileMap.TileWidth;
                        renderEntity.Y = j * LevelMap.TileMap.TileHeight;
                        renderEntity.Scene = this;

                        //Make an exception to display things semitransparently when they're covered by solids
                        if (j != 0)
                        {
                            string below = "";
                            string above = "";
                            if(EntityCatalog.TryGetByID(entityID, out EntityType type))
                            {
                                below = type.Name;
                            }
                            if(EntityCatalog.TryGetByID(entities[i,j-1], out type))
                            {
                                above = type.Name;
                            }

                            if (below == "tree" || below == "tree2" || below == "tree3" || below == "gianttree")
                            {
                                if(LevelMap.Grid[i,j-1] != 0 || (above != "nothing" && above != "tree" && above != "tree2" && above != "tree3" && above != "gianttree"))
                                {
                                    renderEntity.Color = new Color(128, 128, 128, 128);
                                }
                            }
                        }

                        renderEntity.Render(gameTime);
                        renderEntity.Color = Color.White;
                    }
                }
            }
            // The tag under the pointer, shown in red and as a label when drawMode is 1.
            Tag hoverTag = null;
            if (selectionI >= 0 && selectionI < LevelMap.GridWidth && selectionJ >= 0 && selectionJ < LevelMap.GridHeight)
            {
                var tag = LevelMap.TagGrid[selectionI, selectionJ];
                if (tag != null)
                {
                    hoverTag = tag;
                }
            }
            // One pixel actor is built per frame and reused for every outline: blue in region
            // mode, translucent black otherwise.
            var pixel = new Actor(this).SetTexture("pixel").SetColor(Color.Blue);
            if(drawMode != 2)
                pixel.Color = new Color(0, 0, 0, 192);
            pixel.Stretch = true;
            // The selection is only recomputed when no side is being stretched, so a drag keeps
            // the same region and side even after the pointer leaves it.
            if (stretchMode == 0) {
                selectedRegion = null;
                selectedDist = 999999;
            }
            foreach (var region in LevelMap.Regions)
            {
                // For a pointer inside a region, the nearest edge wins. Region (0, 0, 100, 50)
                // with the pointer at (10, 5) gives left 10, right 90, top 5, bottom 45, so side 3
                // at distance 5. Strict comparisons send ties to later sides, and `<=` lets a
                // later overlapping region win an equal distance.
                if (stretchMode == 0 && selectionX >= region.X && selectionX < region.X + region.Width && selectionY >= region.Y && selectionY < region.Y + region.Height)
                {
                    var distL = Math.Abs(selectionX - region.X);
                    var distR = Math.Abs(selectionX - region.X - region.Width);
                    var distT = Math.Abs(selectionY - region.Y);
                    var distB = Math.Abs(selectionY - region.Y - region.Height);

                    int dist;
                    int side;
                    if (distL < distR && distL < distT && distL < distB)
                    {
                        dist = distL;
                        side = 1;
                    }
                    else if (distR < distT && distR < distB)
                    {
                        dist = distR;
                        side = 2;
                    }
                    else if (distT < distB)
                    {
                        dist = distT;
                        side = 3;
                    }
                    else
                    {
                        dist = distB;
                        side = 4;
                    }

                    if (dist <= selectedDist)
                    {
                        selectedDist = dist;
                        selectedRegion = region;
                        selectedSide = side;
                    }
                }
                DrawRegionBox(gameTime, pixel, 4, new Rectangle(region.X, region.Y, region.Width, region.Height));
            }
            // Previews the region being dragged in red with the same rectangle maths as the
            // release in Update, turning black when it is under 16 pixels and would be rejected.
            if (drawMode == 2 && regionDrawing)
            {
                pixel.Color = new Color(255, 0, 0);
                int rX, rY, rWidth, rHeight;
                if(shift)
                {
                    rWidth = Math.Abs(regionX - selectionX) + 1;
                    rHeight = Math.Abs(regionY - selectionY) + 1;
                    rX = Math.Min(regionX, selectionX);
                    rY = Math.Min(regionY, selectionY);
                }
                else
                {
                    rWidth = (Math.Abs(regionI - selectionI) + 1) * LevelMap.TileMap.TileWidth;
                    rHeight = (Math.Abs(regionJ - selectionJ) + 1) * LevelMap.TileMap.TileHeight;
                    rX = Math.Min(regionI, selectionI) * LevelMap.TileMap.TileWidth;
                    rY = Math.Min(regionJ, selectionJ) * LevelMap.TileMap.TileHeight;
                }
                if(rWidth < 16 || rHeight < 16)
                {
                    pixel.Color = Color.Black;
                }
                DrawRegionBox(gameTime, pixel, 4, new Rectangle(rX, rY, rWidth, rHeight));
            }
            // Marks the hovered region with a thicker outline to show that a click or edge drag
            // will act on it.
            if (drawMode == 2 && !regionDrawing && selectedRegion != null)
            {
                pixel.Color = new Color(255, 0, 0);
                DrawRegionBox(gameTime, pixel, 8, new Rectangle(selectedRegion.X, selectedRegion.Y, selectedRegion.Width, selectedRegion.Height));
            }

            var tags = LevelMap.TagGrid;
            var mark = new Actor(this).SetTexture("mark").SetColor(Color.Blue);
            // Tag marks are blue in tag mode and translucent black in other modes.
            if (drawMode != 1)
                mark.Color = new Color(0, 0, 0, 192);
            for (int i = 0; i < LevelMap.GridWidth; i++)
            {
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    if (tags[i, j] != null)
                    {
                        mark.X = i * LevelMap.TileMap.TileWidth;
                        mark.Y = j * LevelMap.TileMap.TileHeight;
                        mark.Render(gameTime);
                    }
                }
            }
            if (hoverTag != null && drawMode == 1)
            {
                mark.Color = Color.Red;
                mark.X = selectionI * LevelMap.TileMap.TileWidth;
                mark.Y = selectionJ * LevelMap.TileMap.TileHeight;
                mark.Render(gameTime);
            }

            if (selectBox.Visible)
                selectBox.Render(gameTime);

            // Each marker slides along its edge to stay level with the camera, clamped to the
            // level's extent.
            topMarker.X = Math.Min(Math.Max(Camera.X, 0), LevelMap.Width);
            bottomMarker.X = Math.Min(Math.Max(Camera.X, 0), LevelMap.Width);
            leftMarker.Y = Math.Min(Math.Max(Camera.Y, 0), LevelMap.Height);
            rightMarker.Y = Math.Min(Math.Max(Camera.Y, 0), LevelMap.Height);
            SortActors();
            RenderActors(gameTime);

            //Render tag in box
            if(hoverTag != null && drawMode == 1) {
                Actor box = new Actor(this).SetTexture("option_box").SetPosition(32, 0).SetAbsolute();
                Actor text = new Actor(this).SetText(hoverTag.Text, "pcsenior").SetPosition(41, 7).SetAbsolute().SetColor(Color.Black);
                box.Render(gameTime);
                text.Render(gameTime);
            }
            if (selectedRegion != null && drawMode == 2 && !regionDrawing)
            {
                Actor box = new Actor(this).SetTexture("option_box").SetPosition(32, 0).SetAbsolute();
                Actor text = new Actor(this).SetText(selectedRegion.Text, "pcsenior").SetPosition(41, 7).SetAbsolute().SetColor(Color.Black);
                box.Render(gameTime);
                text.Render(gameTime);
            }

            // The palette is drawn only in drawMode 0: a two-tile-high background, the tile row
            // from AltTileMap starting one tile left of the screen edge, and below it the entity
            // row. Source rectangles use TileMap's tile size.
            if (drawMode == 0)
            {
                float pX = 0 - LevelMap.TileMap.TileWidth;
                float pY = DisplayManager.GameHeight - LevelMap.TileMap.TileHeight * 2;
                boxBG.X = pX; boxBG.Y = pY; boxBG.Width = DisplayManager.GameWidth; boxBG.Height = LevelMap.TileMap.TileHeight * 2;
                boxBG.Render(gameTime);
                foreach (var tileSelect in LevelMap.AltTileMap.Tiles)
                {
                    DisplayManager.SpriteBatch.Draw(LevelMap.AltTileMap.TileMapImage, DisplayManager.ToPixel(pX, pY), new Rectangle(tileSelect.Position[0], tileSelect.Position[1], LevelMap.TileMap.TileWidth, LevelMap.TileMap.TileHeight), Color.White);
                    pX += LevelMap.TileMap.TileWidth;
                }

                pX = 0 - LevelMap.TileMap.TileWidth;
                pY = DisplayManager.GameHeight - LevelMap.TileMap.TileHeight;
                // Entries without an Entity still advance pX, so each drawn column matches the
                // catalog index that Update's hit test uses.
                foreach (var entityDef in EntityCatalog.EntityTypes)
                {
                    if (entityDef.Entity != null)
                    {
                        var renderEntity = entityDef.Entity.Actor;
                        renderEntity.X = pX;
                        renderEntity.Y = pY;
                        // Tree sprites other than tree3 are shifted 16 pixels down, and all trees
                        // are dimmed while the pointer is over the palette.
                        if (entityDef.Name == "tree" || entityDef.Name == "tree2" || entityDef.Name == "tree3" || entityDef.Name == "gianttree")
                        {
                            if (entityDef.Name != "tree3")
                            {
                                renderEntity.Y += 16;
                            }
                            if(DisplayManager.PointerY >= paletteY)
                                renderEntity.Color = new Color(128, 128, 128, 128);
                        }
                        renderEntity.Scene = this;
                        // Relative is turned off so the shared actor draws at screen pixels, then
                        // restored for its later use in the world.
                        bool sceneRelative = renderEntity.Relative;
                        renderEntity.Relative = false;
                        renderEntity.Render(gameTime);
                        renderEntity.Relative = sceneRelative;
                        renderEntity.Color = Color.White;
                    }
                    pX += LevelMap.TileMap.TileWidth;
                }

                if (entitySelectBox.Visible)
                    entitySelectBox.Render(gameTime);
                if (tileSelectBox.Visible)
                    tileSelectBox.Render(gameTime);
            }

            fileButtons.Render(gameTime);
            drawModeButton.AnimationName = "draw_mode_" + drawMode;
            drawModeButton.Render(gameTime);

            if (mode >= 10)
            {
                Actor box = new Actor(this).SetPosition(160, 68).SetAbsolute();
                // Inserts the bar at the cursor: "level" with cursor 2 becomes "le|vel".
                typeStringWithCursor = typeString.Substring(0, typeCursor) + "|" + typeString.Substring(typeCursor, typeString.Length - typeCursor);
                Actor text = new Actor(this).SetText(typeStringWithCursor, "pcsenior").SetPosition(169, 75).SetAbsolute().SetColor(Color.Black);
                // Name modes (10 to 12) use the small box; tag modes (20 and up) use the large box
                // and a 206-pixel text width.
                if (mode < 20)
                    box.SetTexture("option_box");
                else
                {
                    box.SetTexture("option_box_large");
                    text.Width = 206;
                }
                
                box.Render(gameTime);
                text.Render(gameTime);
                // The same text actor is moved above the box and reused to draw the prompt for the
                // current mode.
                if (mode == 10)
                {
                    text.SetPosition(162, 56).SetText("Save to file:");
                }
                if(mode == 11)
                {
                    text.SetPosition(162, 56).SetText("Load from file:");
                }
                if(mode == 12)
                {
                    text.SetPosition(162, 56).SetText("Creating new level. Choose level name:");
                }
                if (mode == 20)
                {
                    text.SetPosition(162, 56).SetText("Enter tag text:");
                }
                if(mode == 21)
                {
                    text.SetPosition(162, 56).SetText("Enter region tag text:");
                }
                text.Render(gameTime);
            }

            if (paused)
            {
                pauseMenu.Render(gameTime);
            }

            // The pointer sprite is drawn last so it sits on top of everything.
            ResourceManager.Sprites.Get("pointer").Render(DisplayManager.PointerX, DisplayManager.PointerY);
        }

        /// <summary>
        /// Each argument grows (positive) or shrinks (negative) the grid on that side. New cell (i,
        /// j) copies old cell (i - left, j - top), and cells with no source stay 0 or null. The
        /// camera and every region move by left and top tiles, so with left 2 and 32-pixel tiles
        /// old cell (0, 0) lands at (2, 0) and a region at X 64 moves to 128. If the width or
        /// height would drop to zero or below, the result is a single blank column or row.
        /// </summary>
        public void Resize(int top, int bottom, int left, int right)
        {
            if (top == 0 && bottom == 0 && left == 0 && right == 0)
                return;
            var oldGridWidth = LevelMap.GridWidth;
            var oldGridHeight = LevelMap.GridHeight;
            var gridWidth = oldGridWidth + left + right;
            var gridHeight = oldGridHeight + top + bottom;
            if (gridWidth <= 0)
            {
                gridWidth = 1;
                left = 1;
                right = -oldGridWidth;
            }
            if (gridHeight <= 0)
            {
                gridHeight = 1;
                top = 1;
                bottom = -oldGridHeight;
            }

            var oldGrid = LevelMap.Grid;
            var oldEntityGrid = LevelMap.EntityGrid;
            var oldTagGrid = LevelMap.TagGrid;
            var newGrid = new int[gridWidth, gridHeight];
            var newEntityGrid = new int[gridWidth, gridHeight];
            var newTagGrid = new Tag[gridWidth, gridHeight];
            for (int i = 0; i < gridWidth; i++)
            {
                for (int j = 0; j < gridHeight; j++)
                {
                    var oI = i - left;
                    var oJ = j - top;
                    if (oI >= 0 && oI < oldGridWidth && oJ >= 0 && oJ < oldGridHeight)
                    {
                        newGrid[i, j] = oldGrid[oI, oJ];
                        newEntityGrid[i, j] = oldEntityGrid[oI, oJ];
                        newTagGrid[i, j] = oldTagGrid[oI, oJ];
                    }
                }
            }

            LevelMap.Grid = newGrid;
            LevelMap.EntityGrid = newEntityGrid;
            LevelMap.TagGrid = newTagGrid;
            LevelMap.GridWidth = gridWidth;
            LevelMap.GridHeight = gridHeight;

            Camera.X += left * LevelMap.TileMap.TileWidth;
            Camera.Y += top * LevelMap.TileMap.TileHeight;

            foreach (var region in LevelMap.Regions)
            {
                region.X = region.X + left * LevelMap.TileMap.TileWidth;
                region.Y = region.Y + top * LevelMap.TileMap.TileHeight;
            }

            levelChanged = true;
            SetMarkers();
        }

        /// <summary>
        /// Sets every entity ID the catalog does not know to 0, so Render's EntityCatalog.GetByID
        /// only sees known IDs; it runs after each LevelMap.Reload.
        /// </summary>
        public void Reload()
        {
            var entities = LevelMap.EntityGrid;
            for (int i = 0; i < LevelMap.GridWidth; i++)
            {
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    if (!EntityCatalog.TryGetByID(entities[i, j]))
                    {
                        entities[i, j] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the map as currentName in oldPath's directory, then opens a test run of that
        /// level. typeString is set first because SaveLevel refuses an empty name and copies
        /// typeString into currentName. A failed save starts no run.
        /// </summary>
        public void PlayLevel()
        {
            var warpPath = Path.Combine(Path.GetDirectoryName(oldPath), currentName + Path.GetExtension(oldPath));
            typeString = currentName;
            typeCursor = typeString.Length;

            if (!SaveLevel(warpPath))
            {
                LevelMap.FilePath = oldPath;
                return;
            }
            LevelMap.FilePath = oldPath;
            SceneManager.Popup(new SceneLevel(currentName, true));
        }

        /// <summary>
        /// Opens the save box with the current name prefilled and the cursor at its end.
        /// </summary>
        public void StartSaveLevel()
        {
            mode = 10;
            typeString = currentName;
            typeCursor = typeString.Length;
            TextHandler.Reset();
            typeFirst = true;
        }
        /// <summary>
        /// Returns false for an empty name or if any step throws. The map is autocropped before
        /// writing, so saving changes the grid in the editor as well. Loading the saved path into
        /// ResourceManager.LevelMaps lets a later lookup by name find the new file.
        /// </summary>
        public bool SaveLevel(string newPath)
        {
            if (typeString == null || typeString == "")
                return false;
            AutocropLevel();
            try
            {
                LevelMap.FilePath = newPath;
                LevelMap.Save();
                ResourceManager.LevelMaps.Load(newPath);
                levelChanged = false;
                currentName = typeString;
                mode = 0;
            }
            catch
            {
                return false;
            }
            LevelMap.FilePath = oldPath;
            return true;
        }
        /// <summary>
        /// Opens the load box with the current name prefilled.
        /// </summary>
        public void StartLoadLevel()
        {
            mode = 11;
            typeString = currentName;
            typeCursor = typeString.Length;
            TextHandler.Reset();
            typeFirst = true;
        }
        /// <summary>
        /// Reads the file into the same LevelMap object, then cleans entity IDs, moves the markers
        /// and recentres on the player. If anything throws, the catch is empty and mode is left at
        /// 11, so the load box stays open.
        /// </summary>
        public void LoadLevel(string newPath)
        {
            try
            {
                LevelMap.FilePath = newPath;
                LevelMap.Reload();
                Reload();
                SetMarkers();
                levelChanged = false;
                currentName = typeString;
                mode = 0;
                LocatePlayer();
            }
            catch
            {
            }
            LevelMap.FilePath = oldPath;
        }
        /// <summary>
        /// Opens the new-level box with an empty name.
        /// </summary>
        public void StartNewLevel()
        {
            mode = 12;
            typeString = "";
            typeCursor = typeString.Length;
            TextHandler.Reset();
            typeFirst = true;
        }
        /// <summary>
        /// Replaces the map with an 8x8 grid and takes the typed name; nothing is written to disk
        /// until a save or play.
        /// </summary>
        public void NewLevel(string newPath)
        {
            LevelMap.New(8,8);
            currentName = typeString;
            SetMarkers();
            levelChanged = true;
            mode = 0;
            Camera.X = 64;
            Camera.Y = 64;
        }

        /// <summary>
        /// Handles buffered characters in order. Enter runs the current mode's action and drops the
        /// rest of the buffer. Backspace removes the character before the cursor. Character 127
        /// removes the one at the cursor, or clears the whole string when the cursor is at the end.
        /// Anything else is inserted at the cursor, so "abc" with cursor 1 plus 'x' becomes "axbc"
        /// with cursor 2.
        /// </summary>
        public void UpdateTextInput()
        {
            TextHandler.DumpBuffer();
            foreach (char c in TextHandler.TextBuffer)
            {
                if (c == '\n' || c == '\r')
                {
                    // The path is built for save, load and new alike, from oldPath's directory and
                    // extension plus the typed name.
                    string path = Path.Combine(Path.GetDirectoryName(oldPath), typeString + Path.GetExtension(oldPath));
                    if (mode == 10)
                    {
                        SaveLevel(path);
                    }
                    else if (mode == 11)
                    {
                        LoadLevel(path);
                    }
                    else if (mode == 12)
                    {
                        NewLevel(path);
                    }
                    else if(mode == 20)
                    {
                        SetTag();
                    }
                    else if(mode == 21)
                    {
                        SetRegionTag();
                    }
                    return;
                }
                else if (c == '\b')
                {
                    if (typeCursor > 0)
                    {
                        typeString = typeString.Remove(typeCursor - 1, 1);
                        typeCursor--;
                    }
                }
                else if (c == (char)127)
                {
                    if (typeCursor < typeString.Length)
                    {
                        typeString = typeString.Remove(typeCursor, 1);
                    }
                    else
                    {
                        typeString = "";
                        typeCursor = 0;
                    }
                }
                else
                {
                    typeString = typeString.Substring(0, typeCursor) + c.ToString() + typeString.Substring(typeCursor, typeString.Length-typeCursor);
                    typeCursor++;
                }
            }
        }

        /// <summary>
        /// Falls back to (128, 64), then scans column by column and, within a column, top to
        /// bottom, centring the camera on the first "player" entity found. The centring uses
        /// 32-pixel cells rather than TileMap's tile size.
        /// </summary>
        public void LocatePlayer()
        {
            Camera.X = 128;
            Camera.Y = 64;
            var entities = LevelMap.EntityGrid;
            for (int i = 0; i < LevelMap.GridWidth; i++)
            {
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    var entityID = entities[i, j];
                    string name = "";
                    if (EntityCatalog.TryGetByID(entityID, out EntityType type))
                    {
                        name = type.Name;
                    }
                    if (name == "player")
                    {
                        Camera.X = i * 32 + 16;
                        Camera.Y = j * 32 + 16;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Counts empty border columns and rows, where empty means no tile and no entity, and
        /// passes them to Resize as negative sizes. Width 10 with columns 0, 1 and 9 empty crops to
        /// 7 columns. Tags in cropped cells are dropped even though they do not count as content. A
        /// fully empty grid gives overlapping counts, which Resize's guard turns into one empty
        /// column and row.
        /// </summary>
        public void AutocropLevel()
        {
            var grid = LevelMap.Grid;
            var entities = LevelMap.EntityGrid;
            int top = 0;
            int bottom = 0;
            int left = 0;
            int right = 0;
            bool empty;
            for (int i = 0; i < LevelMap.GridWidth; i++)
            {
                left = i;
                empty = true;
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    if (grid[i, j] != 0 || entities[i, j] != 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                    break;
            }
            for (int i = LevelMap.GridWidth - 1; i >= 0; i--)
            {
                right = LevelMap.GridWidth - i - 1;
                empty = true;
                for (int j = 0; j < LevelMap.GridHeight; j++)
                {
                    if (grid[i, j] != 0 || entities[i, j] != 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                    break;
            }

            for (int j = 0; j < LevelMap.GridHeight; j++)
            {
                top = j;
                empty = true;
                for (int i = 0; i < LevelMap.GridWidth; i++)
                {
                    if (grid[i, j] != 0 || entities[i, j] != 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                    break;
            }
            for (int j = LevelMap.GridHeight - 1; j >= 0; j--)
            {
                bottom = LevelMap.GridHeight - j - 1;
                empty = true;
                for (int i = 0; i < LevelMap.GridWidth; i++)
                {
                    if (grid[i, j] != 0 || entities[i, j] != 0)
                    {
                        empty = false;
                        break;
                    }
                }
                if (!empty)
                    break;
            }

            Resize(-top, -bottom, -left, -right);
        }
        /// <summary>
        /// Keeps the camera centre between 0 and the level's pixel width and height.
        /// </summary>
        private void CameraBoundary()
        {
            Camera.X = Math.Max(Camera.X, 0);
            Camera.X = Math.Min(Camera.X, LevelMap.Width);
            Camera.Y = Math.Max(Camera.Y, 0);
            Camera.Y = Math.Min(Camera.Y, LevelMap.Height);
        }

        /// <summary>
        /// An existing tag's text is prefilled for editing; an empty cell gets the last tag text
        /// entered, or nothing. The tag goes to the cell stored in selectionI and selectionJ, which
        /// Update stops changing while the box is open.
        /// </summary>
        private void StartSetTag()
        {
            mode = 20;
            typeFirst = false;
            if (LevelMap.TagGrid[selectionI,selectionJ] == null)
            {
                typeFirst = true;
                if(tagString != null)
                {
                    typeString = tagString;
                }
                else
                {
                    typeString = "";
                }
            }
            else
            {
                typeString = LevelMap.TagGrid[selectionI, selectionJ].Text;
            }
            typeCursor = typeString.Length;
            TextHandler.Reset();
        }
        /// <summary>
        /// Whitespace-only text is stored as an empty tag, not removed. The text is remembered in
        /// tagString as the default for the next new tag.
        /// </summary>
        private void SetTag()
        {
            if (string.IsNullOrWhiteSpace(typeString))
                typeString = "";
            if (LevelMap.TagGrid[selectionI,selectionJ] == null)
            {
                LevelMap.TagGrid[selectionI, selectionJ] = new Tag(typeString, false);
            }
            else
            {
                LevelMap.TagGrid[selectionI, selectionJ].Update(typeString);
            }
            tagString = typeString;
            mode = 0;
        }
        /// <summary>
        /// Opens the region text box with the highlighted region's current text. Update stops
        /// changing selectionX and selectionY while the box is open, so Render keeps picking this
        /// same region.
        /// </summary>
        private void StartSetRegionTag()
        {
            mode = 21;
            typeFirst = false;
            typeString = selectedRegion.Text;
            typeCursor = typeString.Length;
            TextHandler.Reset();
        }

        /// <summary>
        /// Writes the text to the region picked when the box opened; it also becomes the default
        /// for the next new cell tag.
        /// </summary>
        private void SetRegionTag()
        {
            if (string.IsNullOrWhiteSpace(typeString))
                typeString = "";
            selectedRegion.Update(typeString);
            tagString = typeString;
            mode = 0;
        }

        private void Unpause()
        {
            SoundManager.PlaySound("Throw2");
            paused = false;
        }
        /// <summary>
        /// Closes the editor scene through SceneManager.
        /// </summary>
        private void MainMenu()
        {
            SoundManager.PlaySound("select");
            SceneManager.Close();
        }
    }
}
