/*
 * Runs one playable level. Start loads the named map, turns its markers into the player, the other
 * characters, push blocks and lamps, and keeps a copy of the grid. Each frame, Update reads input,
 * moves the player and pushed blocks, steps every bullet, runs the two boss fights, and fires tag
 * scripts when plates, pickups or regions are touched; Render then draws a light mask, the world
 * and the HUD. Tag scripts in DoTagCommands and dialogs in ShowTalk share one queue: a script that
 * reaches a walk or talk command parks there, and ResumeTagCommands restarts it when TryWalkEnd or
 * the end of the dialog calls back. While a dialog is open or the game is paused, Update returns
 * early, so gameplay timers, bullets and bosses freeze. Start must run before Update or Render,
 * because it builds the lists, entities and render target they use.
 */
using System;
using System.Collections.Generic;
using Engine;
using Engine.Resource;
using Engine.Input;
using Engine.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TileGame.Objects;

namespace TileGame
{
    /// <summary>
    /// Positions held by entities are the top-left corners of their sprites. Many checks add 16, or
    /// 24 for the feet, to work from a point inside the sprite, as the camera, trap and pickup
    /// checks do.
    /// </summary>
    public class SceneLevel : Scene, IScene
    {
        /// <summary>
        /// Name passed to ResourceManager.LevelMaps.Get in Start; the parameterless constructor
        /// keeps "first".
        /// </summary>
        string currentLevel = "first";
        /// <summary>
        /// Copy of Grid and EntityGrid taken in Start before markers are cleared; ResetPuzzle reads
        /// it to put a puzzle area back to how the level began.
        /// </summary>
        LevelMap tempLevelMap;
        Random rand;
        /// <summary>
        /// Hit points. Each point widens the health bar by one texture width. The player still
        /// lives at 0, so the starting five points take six hits before the bad end.
        /// </summary>
        int health = 5;
        /// <summary>
        /// Seconds of damage immunity left: 1 after a hit and 2 after a bomb. While it is positive,
        /// Render draws the player half-transparent grey.
        /// </summary>
        float invuln;
        /// <summary>
        /// Seconds left in which movement is zeroed after a hit. It is set even when
        /// invulnerability absorbs the damage.
        /// </summary>
        float damageSnare;
        float fanTimer;
        /// <summary>
        /// Seconds until the flare sound may repeat. Update only counts it down while it is above
        /// -1, and a value at or below -1 marks a fresh burst whose first play is at volume 0.9.
        /// </summary>
        float lampSoundTimer;
        float lampSoundTimer2;
        float lampSoundVolume;
        float lampSoundVolume2;
        /// <summary>
        /// Lamp nearest in the lamp list order at the end of the last frame, or null; a bomb aims
        /// its flares at it.
        /// </summary>
        Entity currentLamp;
        /// <summary>
        /// Armed by a fresh press of the matching button and disarmed as soon as the button is up.
        /// A button already held when the scene starts or Show runs therefore does nothing until it
        /// is pressed again.
        /// </summary>
        bool canAttack = false;
        bool canBomb = false;
        /// <summary>
        /// Bomb charge from 0 to 1. A bomb needs a full charge. It refills by delta/10, which takes
        /// ten seconds from empty, or at once when no flare is alive and a lamp is near.
        /// </summary>
        float lampCharge = 1;
        float snowWalk = 0;
        /// <summary>
        /// Number of recorded player positions between the player and fuyu while fuyu follows; fuyu
        /// stands on the oldest one.
        /// </summary>
        int followLength = 20;
        string fuyuDirection = "down";
        string playerDirection = "down";
        bool secondStep = false;
        float fuyuWalk = 0;
        /// <summary>
        /// Shift buffer of followLength rows of x,y. Row 0 is the oldest player position and the
        /// last row the newest; it is only shifted on frames when the player moved.
        /// </summary>
        float[,] fuyuFollow;
        /// <summary>
        /// Pixel positions of up to ten fuyu markers found by Start. Unused rows hold the map width
        /// and height, and DistanceToFuyu reads them by index.
        /// </summary>
        float[,] fuyuList;
        int fuyuListCount;
        /// <summary>
        /// Counts help-button presses inside puzzles; every fifth press picks the longer help
        /// dialog.
        /// </summary>
        int needHelp = 0;
        /// <summary>
        /// Set by the weather tag command. Update only acts on "good" and "bad", which ease
        /// snowSpeed and darknessLevel toward 1 and 0, or toward 2 and 0.5, at one unit per second.
        /// </summary>
        string weatherTarget = "good";
        /// <summary>
        /// Kept between 1 and 2 by the weather code; UpdateSnowfall uses it for spawn rate, flake
        /// speed and shade.
        /// </summary>
        float snowSpeed = 1;
        /// <summary>
        /// Cleared when the first ice block shatters and after the first bomb respectively; while
        /// set, Render draws the matching hint bubble.
        /// </summary>
        bool attackHint = true;
        bool bombHint = true;
        /// <summary>
        /// Tile-aligned start position of cirno, kept so the tag on that tile can run when the
        /// fight ends, wherever cirno has drifted.
        /// </summary>
        float cirnoX = 0;
        float cirnoY = 0;
        /// <summary>
        /// Start position of letty, used the same way once the defeat sequence finishes.
        /// </summary>
        float lettyX = 0;
        float lettyY = 0;
        /// <summary>
        /// Zero while the cirno fight is off. The fight command sets it to 1 and Update adds delta,
        /// ending the fight once it passes 20, so the fight lasts about 19 seconds unless HP runs
        /// out first.
        /// </summary>
        float cirnoTimer;
        float cirnoBulletTimer;
        float cirnoShootTimer;
        float lettyTimer;
        /// <summary>
        /// Seconds into the current letty attack cycle; each phase reads and resets it differently,
        /// and the defeat sequence reuses it as a tick clock.
        /// </summary>
        float lettyBulletTimer = 0;
        float lettyShootTimer;
        /// <summary>
        /// Seconds letty waits at a reached destination before picking the next one.
        /// </summary>
        float lettyWalkTimer;
        /// <summary>
        /// Stage of the letty fight: 0 before it starts, 1 to 3 for the three attack phases, -2 and
        /// -3 during the defeat effects, and -1 once everything is done.
        /// </summary>
        int lettyMode;
        /// <summary>
        /// Set in Start to (sqrt(5)-1)/2, about 0.618. Adding it to phiCycle modulo 1 places
        /// successive ring spawns across the arena with no early clustering.
        /// </summary>
        float phi;
        float phiCycle = 0;
        Entity currentBoss;
        /// <summary>
        /// Boss hit points. Each fan or flare hit takes one, and the boss bar draws one pixel per
        /// point.
        /// </summary>
        int currentBossHP;
        int currentBossMaxHP;
        Region lettyRegion;
        Region lettyWalkRegion;
        Entity healthBar;
        Entity player;
        Entity fuyu;
        Entity letty;
        Entity cirno;
        Entity leftTalk;
        Entity rightTalk;
        Entity talkBox;
        Entity talkText;
        /// <summary>
        /// Three fixed slots for dialog choices, so a story line can offer at most three actions.
        /// </summary>
        List<Entity> optionBox;
        List<Entity> optionBoxSelected;
        List<Entity> optionText;
        Selector prompt;
        /// <summary>
        /// Story line whose choices are on screen, or null. While it is set, confirm and cancel do
        /// not step the dialog and the Selector handles input instead.
        /// </summary>
        StoryLine promptLine;
        bool paused;
        ConfirmBox pauseMenu;
        /// <summary>
        /// Names of dialogs already shown through ShowTalkOnce.
        /// </summary>
        HashSet<string> talkOnce;
        Entity bossPointer;
        bool talking;
        Story story;
        int line;
        List<Entity> items;
        /// <summary>
        /// Every projectile in play, hostile or not. Labels pick each one's behaviour in Update,
        /// and an Age of 9999 marks it for removal.
        /// </summary>
        List<Entity> bullets;
        float bulletTimer;
        List<Entity> snow;
        float snowTimer;
        List<Entity> lamps;
        List<Entity> lamps2;
        /// <summary>
        /// Radius in pixels of the spreading wave that lights lamp2 entities around the player, or
        /// -1 while no wave runs.
        /// </summary>
        float lampWave = -1;
        /// <summary>
        /// Tile coordinates of every plate tile found in Start; each frame Update checks each plate
        /// against the player and the blocks.
        /// </summary>
        List<Tuple<int, int>> plates;
        /// <summary>
        /// Name of the first region containing "puzzle" that holds the player's centre this frame,
        /// or null. The help button and ResetPuzzle depend on it.
        /// </summary>
        string currentPuzzle;
        Actor fileButtons;
        bool editing;
        bool debugMode;
        bool debugDash = false;
        /// <summary>
        /// Flags that the ? condition in tag scripts tests. Story lines, chosen options,
        /// set/unset/toggle commands and executed open/close/switch/do commands add to it.
        /// </summary>
        HashSet<string> tagSet;
        /// <summary>
        /// Tags parked on a walk or talk command, oldest first; only the front one is ever resumed.
        /// </summary>
        List<Tag> commandQueue;
        /// <summary>
        /// Screen-sized target that the lights are drawn into on each Render; the darkness overlay
        /// uses it as its texture.
        /// </summary>
        RenderTarget2D darknessMask;
        Texture2D lightMask;
        Entity darkness;
        float darknessLevel;
        /// <summary>
        /// Rises 15 per second while any flare is alive and falls 6 per second. Above 0.75, 1.5 and
        /// 2.25 it thins the darkness overlay in steps.
        /// </summary>
        float darknessFlareTimer;
        /// <summary>
        /// Counted down by Update; HurtTarget only compares and assigns it.
        /// </summary>
        float heavyHitDelay;
        /// <summary>
        /// Gap between block-drag sounds so the sound does not restart every frame.
        /// </summary>
        float dragSoundTimer;
        /// <summary>
        /// Counts letty phase-two rings: a chime plays every fourth ring, and a seeker is spawned
        /// on the third ring after each chime.
        /// </summary>
        int chimesTimer;
        /// <summary>
        /// Frames since the last HideTalk or ResetPuzzle. Plate press clicks stay silent until it
        /// passes 1, so plates pushed down by the starting or reset layout make no sound.
        /// </summary>
        int frame;
        public SceneLevel()
        {
            currentLevel = "first";
        }
        /// <summary>
        /// Editing mode also switches on the debug keys and shows the file button used to close the
        /// scene.
        /// </summary>
        public SceneLevel(string levelName, bool editing = false)
        {
            currentLevel = levelName;
            this.editing = editing;

            if( editing )
            {
                debugMode = true;
            }
        }
        //INITIALIZE STATE
        public void Start()
        {
            //Initialize UI
            Texture2D fileButtonTexture = ResourceManager.Textures.Get("file_menu_2");
            // The file button sits in the top-right corner. Update closes the scene when a click
            // lands at or right of its left edge and above its bottom edge.
            fileButtons = new Engine.Actor(this).SetTexture(fileButtonTexture).SetPosition(DisplayManager.GameWidth - fileButtonTexture.Width, 0).SetAbsolute(true);
            // Start is where the random source is created, so GenerateLevel and every random call
            // in Update need Start to have run.
            rand = new Random();
            phi = (float)(Math.Sqrt(5) - 1)/2;

            SoundManager.PlayMusic("shrine_maiden's_waltz", 1, true);
            // The wind loops until Stop stops it.
            SoundManager.PlaySound("wind1", 0.6f, true);
            //Initialize level
            LevelMap = ResourceManager.LevelMaps.Get(currentLevel);
            LevelMap.Reload();
            // The copy must be taken here, before the marker loop below zeroes entity cells, so
            // ResetPuzzle can still see where blocks began.
            CreateTempLevelMap();
            //Entities
            tagSet = new HashSet<string>();
            commandQueue = new List<Tag>();
            // Render sets its width to health times the texture width on every frame.
            healthBar = new Entity(NewActor().SetTexture("health").SetAbsolute(true).SetLayer(9));
            bossPointer = new Entity(NewActor().SetSprite("bosspointer").SetAbsolute(true).SetLayer(8));

            // A render target the size of the game screen. Render clears it and draws lights into
            // it every frame, and Stop disposes it.
            darknessMask = new RenderTarget2D(DisplayManager.Game.GraphicsDevice, DisplayManager.GameWidth, DisplayManager.GameHeight);
            lightMask = ResourceManager.Textures.Get("lights");
            // Full-screen overlay on layer 6, stretched over the game area, whose texture is the
            // light mask. Render sets its tint and whether it shows.
            darkness = new Entity(NewActor().SetTexture("pixel").SetAbsolute(true).SetPosition(0, 0).SetLayer(6));
            darkness.Actor.Width = DisplayManager.GameWidth;
            darkness.Actor.Height = DisplayManager.GameHeight;
            darkness.Actor.Stretch = true;
            darkness.Actor.Texture = darknessMask;

            fuyuFollow = new float[followLength, 2];
            fuyuList = new float[10, 2];
            // Unused fuyu slots point at the far corner of the map.
            for( int i = 0; i < 10; i++ )
            {
                fuyuList[i, 0] = LevelMap.Width;
                fuyuList[i, 1] = LevelMap.Height;
            }
            // The player and the three characters start at 0,0, and the marker loop below moves
            // them. The 0,0 test there means only the first player marker, in column order, places
            // the player.
            player = EntityCatalog.Player.Clone(this);
            player.Actor.SetPosition(0, 0);
            bullets = new List<Entity>();
            snow = new List<Entity>();
            lamps = new List<Entity>();
            lamps2 = new List<Entity>();
            fuyu = EntityCatalog.Fuyu.Clone(this);
            fuyu.Actor.SetPosition(0, 0);
            letty = EntityCatalog.Letty.Clone(this);
            letty.Actor.SetPosition(0, 0);
            cirno = EntityCatalog.Cirno.Clone(this);
            cirno.Actor.SetPosition(0, 0);

            leftTalk = new Entity(NewActor().SetSprite("kokoro_talk").SetLayer(10).SetAbsolute(true));
            rightTalk = new Entity(NewActor().SetSprite("kokoro_talk").SetLayer(10).SetAbsolute(true));
            talkBox = new Entity(NewActor().SetTexture("talk_box").SetLayer(11).SetAbsolute(true));
            talkText = new Entity(NewActor().SetFont("pcsenior").SetColor(new Color(84, 107, 116)).SetLayer(12).SetAbsolute(true));
            // The option text clones below are taken while talkText is 212 wide; only afterwards
            // is the main text widened to 226.
            talkText.Actor.Width = 212;
            optionBox = new List<Entity>();
            // The template is built from a plain Actor and only its three clones are used;
            // ShowTalk recomputes their y positions for each line.
            Entity optionBoxTemplate = new Entity(new Actor().SetTexture("option_box").SetLayer(11).SetAbsolute(true));
            optionBox.Add(optionBoxTemplate.Clone(this));
            optionBox.Add(optionBoxTemplate.Clone(this));
            optionBox.Add(optionBoxTemplate.Clone(this));
            optionText = new List<Entity>();
            optionText.Add(talkText.Clone(this));
            optionText.Add(talkText.Clone(this));
            optionText.Add(talkText.Clone(this));
            talkText.Actor.Width = 226;
            optionBox[0].Actor.SetPosition(25, 30);
            optionBox[1].Actor.SetPosition(25, 60);
            optionBox[2].Actor.SetPosition(25, 90);
            optionText[0].Actor.SetPosition(34, 37);
            optionText[1].Actor.SetPosition(34, 67);
            optionText[2].Actor.SetPosition(34, 97);
            optionBoxSelected = new List<Entity>();
            // Each highlighted box is a clone of its plain box at the same place with another
            // texture; the Selector switches between the two.
            foreach( Entity entity in optionBox )
            {
                Entity optionBoxSelectedNew = entity.Clone(this);
                optionBoxSelectedNew.Actor.SetTexture("option_box_selected_R");
                optionBoxSelected.Add(optionBoxSelectedNew);
            }
            // Hides every dialog piece and resets frame before the opening dialog is shown.
            HideTalk();

            talkOnce = new HashSet<string>();
            // The three options run Unpause, ShowOptions and MainMenu.
            pauseMenu = new ConfirmBox(this).AddOption("Resume", Unpause).AddOption("Options", ShowOptions).AddOption("Leave to Main Menu", MainMenu);

            plates = new List<Tuple<int, int>>();
            // Visits every cell once, column by column. It records plates, turns entity markers
            // into live entities, and records what each tagged cell holds.
            for(int i = 0; i < LevelMap.GridWidth; i++)
            {
                for(int j = 0; j < LevelMap.GridHeight; j++)
                {
                    if( LevelMap.Grid[i, j] == LevelMap.GetTileByName("plate") )
                    {
                        plates.Add(new Tuple<int, int>(i, j));
                    }
                    int eid = LevelMap.EntityGrid[i, j];
                    if( eid == EntityCatalog.GetID("player") )
                    {
                        if( player.X == 0 && player.Y == 0)
                        {
                            player.X = i * LevelMap.TileMap.TileWidth;
                            player.Y = j * LevelMap.TileMap.TileHeight;
                            LevelMap.EntityGrid[i, j] = 0;
                        }
                    }
                    else if( eid == EntityCatalog.GetID("puzzle block") || eid == EntityCatalog.GetID("heart block") || eid == EntityCatalog.GetID("ice block") )
                    {
                        Entity block = EntityCatalog.GetByID(eid).Clone(this);
                        block.X = i * LevelMap.TileMap.TileWidth;
                        block.Y = j * LevelMap.TileMap.TileHeight;
                        block.OldX = block.X;
                        block.OldY = block.Y;
                        LevelMap.Barriers.Add(block);
                        LevelMap.EntityGrid[i, j] = 0;
                    }
                    else if( eid == EntityCatalog.GetID("fuyu") )
                    {
                        // Only the first fuyu marker places the entity and clears its cell. Every
                        // marker, the first included, goes into fuyuList, which has room for ten.
                        if( fuyuListCount == 0 )
                        {
                            fuyu.X = i * LevelMap.TileMap.TileWidth;
                            fuyu.Y = j * LevelMap.TileMap.TileHeight;
                            LevelMap.Barriers.Add(fuyu);
                            LevelMap.EntityGrid[i, j] = 0;
                        }
                        fuyuList[fuyuListCount, 0] = i * LevelMap.TileMap.TileWidth;
                        fuyuList[fuyuListCount, 1] = j * LevelMap.TileMap.TileHeight;
                        fuyuListCount++;
                    }
                    else if( eid == EntityCatalog.GetID("letty") )
                    {
                        letty.X = i * LevelMap.TileMap.TileWidth;
                        letty.Y = j * LevelMap.TileMap.TileHeight;
                        LevelMap.Barriers.Add(letty);
                        LevelMap.EntityGrid[i, j] = 0;
                        lettyX = letty.X;
                        lettyY = letty.Y;
                    }
                    else if( eid == EntityCatalog.GetID("cirno") )
                    {
                        cirno.X = i * LevelMap.TileMap.TileWidth;
                        cirno.Y = j * LevelMap.TileMap.TileHeight;
                        LevelMap.Barriers.Add(cirno);
                        LevelMap.EntityGrid[i, j] = 0;
                        cirnoX = cirno.X;
                        cirnoY = cirno.Y;
                    }
                    else if( eid != EntityCatalog.GetID("trap") && eid != EntityCatalog.GetID("gate") && eid != EntityCatalog.GetID("barrier") && eid != 0 )
                    {
                        Entity lamp = EntityCatalog.GetByID(eid).Clone(this);
                        lamp.X = i * LevelMap.TileMap.TileWidth;
                        lamp.Y = j * LevelMap.TileMap.TileHeight;
                        lamp.TileI = i;
                        lamp.TileJ = j;
                        if( eid == EntityCatalog.GetID("lamp") )
                        {
                            lamps.Add(lamp);
                        }
                        if( eid == EntityCatalog.GetID("lamp2") )
                        {
                            lamps2.Add(lamp);
                        }
                    }
                    // A tag records its cell after the marker handling above, so a cell whose
                    // marker became an entity records entity 0. A Not tag's cell starts empty, and
                    // a later close or switch command puts the recorded contents back.
                    Tag tag = LevelMap.TagGrid[i, j];
                    if( tag != null )
                    {
                        tag.TileID = LevelMap.Grid[i, j];
                        tag.EntityID = LevelMap.EntityGrid[i, j];
                        if( tag.Not )
                        {
                            LevelMap.Grid[i, j] = 0;
                            LevelMap.EntityGrid[i, j] = 0;
                        }
                    }
                }
            }
            // If several regions share one of these names, the last one in the list wins; letty's
            // fight code falls back to positions around letty when either stays null.
            foreach(Region region in LevelMap.Regions)
            {
                if( region.Tag.Name == "letty-fight" )
                {
                    lettyRegion = region;
                }
                else if( region.Tag.Name == "letty-walk" )
                {
                    lettyWalkRegion = region;
                }
            }
            // The level opens on the story named "first" with no tap sound.
            ShowTalk("first", true);
        }
        //DISPOSE STATE
        public void Stop()
        {
            // Frees the render target, so Start has to run again before another Render.
            SoundManager.StopSound("wind1");
            darknessMask.Dispose();
        }
        //REINITIALIZE STATE
        public void Show()
        {
            // Disarms both buttons so a press carried over from another scene, such as the options
            // popup, does not fire.
            canAttack = false;
            canBomb = false;
        }
        //UNLOAD STATE
        public void Hide()
        {
            
        }
        //UPDATE LOGIC
        public void Update(GameTime gameTime)
        {
            frame++;
            // Released buttons are disarmed here, before any early return, so a release during a
            // dialog or pause is still seen.
            if( !InputManager.Held(GameCommand.Action1) )
            {
                canAttack = false;
            }
            if( !InputManager.Held(GameCommand.Action2) )
            {
                canBomb = false;
            }

            if( editing && DisplayManager.LeftMouseButtonJustPressed() )
            {
                // The click test covers the band right of the button's left edge and above its
                // bottom edge.
                if( DisplayManager.PointerX >= fileButtons.X && DisplayManager.PointerY < fileButtons.Y + fileButtons.Texture.Height )
                {
                    SceneManager.Close();
                    return;
                }
            }

            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Snow is stepped before the pause and dialog checks, so it keeps falling while the
            // game is paused or a dialog is open.
            UpdateSnowfall(gameTime, delta);

            if( paused )
            {
                // While paused only the menu runs; Pause or MenuCancel leaves it without going
                // through the menu.
                if( InputManager.JustPressed(GameCommand.Pause) || InputManager.JustPressed(GameCommand.MenuCancel) )
                {
                    Unpause();
                    return;
                }
                pauseMenu.Update();
                return;
            }
            if (InputManager.JustPressed(GameCommand.Pause))
            {
                SoundManager.PlaySound("select");
                paused = true;
                // Reset puts the menu's selection back to its start before it is shown.
                pauseMenu.Reset();
                return;
            }

            if( promptLine != null )
            {
                prompt.Update();
            }
            bool shiftHeld = Keyboard.GetState().IsKeyDown(Keys.LeftShift) || Keyboard.GetState().IsKeyDown(Keys.RightShift);
            bool ctrlHeld = Keyboard.GetState().IsKeyDown(Keys.LeftControl) || Keyboard.GetState().IsKeyDown(Keys.RightControl);
            // In the editor, Ctrl, Shift and the Edit command held together close the scene.
            if( editing && shiftHeld && ctrlHeld && InputManager.Held(GameCommand.Edit) )
            {
                SceneManager.Close();
                return;
            }

            // Holding Skip steps one dialog line per frame.
            bool skip = InputManager.Held(GameCommand.Skip);

            // Confirm and cancel only step lines when no choices are shown; cancel never goes
            // before the first line and plays a different sound.
            if( talking && promptLine == null && (InputManager.JustPressed(GameCommand.MenuConfirm) || skip) )
            {
                line++;
                ShowTalk(false);
            }
            if( talking && promptLine == null && InputManager.JustPressed(GameCommand.MenuCancel) && line > 0 )
            {
                SoundManager.PlaySound("Throw2");
                line--;
                ShowTalk(true);
            }
            // Everything below is gameplay, frozen while a dialog is open.
            if( talking )
            {
                return;
            }

            if( InputManager.JustPressed(GameCommand.Action1) )
            {
                canAttack = true;
            }
            if( InputManager.JustPressed(GameCommand.Action2) )
            {
                canBomb = true;
            }
            // Help is offered only inside a puzzle region with no boss active. For example, the
            // fifth and tenth presses give the long dialog and the rest the short one.
            if( InputManager.JustPressed(GameCommand.Action3) && currentBoss == null && currentPuzzle != null )
            {
                needHelp++;
                if( needHelp % 5 == 0 )
                {
                    ShowTalk("need-help-twenty");
                }
                else
                {
                    ShowTalk("need-help-prompt");
                }
            }
            if( invuln > 0 )
            {
                invuln -= delta;
            }
            if( damageSnare > 0 )
            {
                damageSnare -= delta;
            }
            // Recharge example: at delta 0.016 the charge grows by 0.0016 per frame, so about 625
            // frames take it from 0 to 1.
            if( lampCharge < 1 )
            {
                lampCharge += delta / 10;
            }
            if( fanTimer > 0 )
            {
                fanTimer -= delta;
            }
            if( lampSoundTimer > -1 )
            {
                lampSoundTimer -= delta;
            }
            if( lampSoundTimer2 > -1 )
            {
                lampSoundTimer2 -= delta;
            }
            if( heavyHitDelay > 0 )
            {
                heavyHitDelay -= delta;
            }
            if( dragSoundTimer > 0 )
            {
                dragSoundTimer -= delta;
            }
            if( darknessFlareTimer > 0 )
            {
                // The flare glow fades six times faster than real time.
                darknessFlareTimer -= delta * 6;
            }
            // At one unit per second, bad weather takes about half a second to darken fully to 0.5
            // and one second to raise snowSpeed from 1 to 2.
            if( weatherTarget == "good" )
            {
                if( snowSpeed > 1 )
                {
                    snowSpeed -= delta;
                }
                if( snowSpeed < 1 )
                {
                    snowSpeed = 1;
                }
                if( darknessLevel > 0 )
                {
                    darknessLevel -= delta;
                }
                if( darknessLevel < 0 )
                {
                    darknessLevel = 0;
                }
            }
            if( weatherTarget == "bad" )
            {
                if( snowSpeed < 2 )
                {
                    snowSpeed += delta;
                }
                if( snowSpeed > 2 )
                {
                    snowSpeed = 2;
                }
                if( darknessLevel < 0.5f )
                {
                    darknessLevel += delta;
                }
                if( darknessLevel > 0.5f )
                {
                    darknessLevel = 0.5f;
                }
            }
            // A finished wave lights every lamp2 at once and stops; otherwise it grows 200 px per
            // second and lights each lamp2 within its radius, playing a sound for each new one.
            if( lampWave >= 256 )
            {
                foreach(Entity lamp in lamps2)
                {
                    lamp.Actor.AnimationName = "lamp2_lit";
                }
                lampWave = -1;
            }
            else if( lampWave >= 0 )
            {
                lampWave += delta * 200;
                foreach(Entity lamp in lamps2)
                {
                    // Distance here is the larger of the x and y gaps to the player, so the wave
                    // grows as a square.
                    if( Math.Max(Math.Abs(lamp.X - player.X), Math.Abs(lamp.Y - player.Y)) < lampWave && lamp.Actor.AnimationName != "lamp2_lit" )
                    {
                        lamp.Actor.AnimationName = "lamp2_lit";
                        SoundManager.PlaySound("fireball");
                    }
                }
                // A wave that outgrows the map width is dropped, even before reaching 256.
                if( lampWave > LevelMap.Width )
                {
                    lampWave = -1;
                }
            }

            // 100 px per second normally, zero during the hit snare.
            float moveStep = delta * 100;
            if( damageSnare > 0 )
            {
                moveStep = 0;
            }
            debugDash = false;
            // Debug keys: 0 dashes at 250 px per second through walls with a full charge, and 9
            // crawls at 20 px per second. The 9 check comes last, so it wins when both are held.
            if( debugMode )
            {
                if( Keyboard.GetState().IsKeyDown(Keys.D0) )
                {
                    debugDash = true;
                }
            }
            if( debugDash )
            {
                moveStep = delta * 250;
                fuyu.Solid = false;
                lampCharge = 1;
            }
            if( debugMode )
            {
                if( Keyboard.GetState().IsKeyDown(Keys.D9) )
                {
                    moveStep = delta * 20;
                }
            }
            // These old positions let SetSpriteDirection and EnteredRegion compare against where
            // each entity started the frame.
            var oldX = player.X;
            var oldY = player.Y;
            var newX = oldX;
            var newY = oldY;
            player.OldX = oldX;
            player.OldY = oldY;
            fuyu.OldX = fuyu.X;
            fuyu.OldY = fuyu.Y;
            cirno.OldX = cirno.X;
            cirno.OldY = cirno.Y;
            letty.OldX = letty.X;
            letty.OldY = letty.Y;


            // Player input, fan and bomb are ignored while a script walks the player.
            if (!player.Walking)
            {
                float dx = 0;
                float dy = 0;

                if( InputManager.Held(GameCommand.Up) )
                {
                    dy -= 1;
                    playerDirection = "up";
                }
                if( InputManager.Held(GameCommand.Down) )
                {
                    dy += 1;
                    playerDirection = "down";
                }
                if( InputManager.Held(GameCommand.Left) )
                {
                    dx -= 1;
                    playerDirection = "left";
                }
                if( InputManager.Held(GameCommand.Right) )
                {
                    dx += 1;
                    playerDirection = "right";
                }

                // Dividing by the length keeps diagonal speed equal to straight speed. For
                // example, Up and Right give 1,-1, length 1.414, so each axis moves moveStep times
                // 0.707; with no key held the length is forced to 1 to avoid dividing by zero.
                float magnitude = (float)Math.Sqrt( dx * dx + dy * dy );
                if( magnitude == 0 )
                {
                    magnitude = 1;
                }
                dx = dx * moveStep / magnitude;
                dy = dy * moveStep / magnitude;

                newX += dx;
                newY += dy;

                // A held, armed attack button fires one fan every 0.25 seconds.
                if( canAttack && InputManager.Held(GameCommand.Action1) && fanTimer <= 0 )
                {
                    fanTimer = 0.25f;
                    float fanVX = 0;
                    float fanVY = 0;
                    float fanSpeed = 200;
                    // The facing comes from the part after the first underscore in the player's
                    // animation, such as "walk_left". The fan flies 200 px per second that way,
                    // starts 2 px ahead, and shows a frame chosen per direction.
                    string[] split = player.Actor.AnimationName.Split('_');
                    int fanFrame = 0;
                    int fanOffsetX = 0;
                    int fanOffsetY = 0;
                    if( split[1] == "up" )
                    {
                        fanVY = -fanSpeed;
                        fanFrame = 2;
                        fanOffsetY = -2;
                    }
                    else if( split[1] == "down" )
                    {
                        fanVY = fanSpeed;
                        fanFrame = 6;
                        fanOffsetY = 2;
                    }
                    else if( split[1] == "left" )
                    {
                        fanVX = -fanSpeed;
                        fanFrame = 2;
                        fanOffsetX = -2;
                    }
                    else if( split[1] == "right" )
                    {
                        fanVX = fanSpeed;
                        fanFrame = 6;
                        fanOffsetX = 2;
                    }
                    SoundManager.PlaySound("Throw2");
                    MakeBullet(EntityCatalog.Fan, player.X + fanOffsetX, player.Y + fanOffsetY, fanVX, fanVY, 1).Actor.Frame = fanFrame;
                }
                // A bomb needs an armed press, fuyu following and a full charge. It empties the
                // charge, gives two seconds of immunity, and spawns eight flares on fuyu.
                if( canBomb && InputManager.Held(GameCommand.Action2) && fuyu.Following && lampCharge >= 1 )
                {
                    invuln = 2;
                    lampCharge = 0;
                    bool firstColor = true;
                    // Eight flares at 45 degree steps; their animations alternate between two
                    // looks, starting with "flare".
                    for(double i = 0; i < 8; i++)
                    {
                        double angle = i * 2 * Math.PI / 8;
                        Entity flare = MakeBullet(EntityCatalog.Flare, fuyu.X, fuyu.Y, 0, 0, 4);
                        if( firstColor )
                        {
                            flare.Actor.AnimationName = "flare";
                        }
                        else
                        {
                            flare.Actor.AnimationName = "flare2";
                        }
                        flare.Theta = angle;
                        firstColor = !firstColor;
                        // If a lamp was near at the end of the last frame, every flare aims at it.
                        // An active boss replaces this target once the flare turns to home.
                        if(currentLamp != null )
                        {
                            flare.Target = currentLamp;
                        }
                    }
                    bombHint = false;
                }
            }
            // The debug dash sets the position straight; otherwise MoveTo applies Y and then X as
            // two separate moves.
            if( debugDash )
            {
                player.X = newX;
                player.Y = newY;
            }
            else
            {
                player.MoveTo(player.X, newY);
                player.MoveTo(newX, player.Y);
            }

            // Recomputed every frame: the first region in list order whose name contains "puzzle"
            // and holds the player's centre.
            currentPuzzle = null;
            foreach(Region region in LevelMap.Regions)
            {
                if( region.Tag.Name.Contains("puzzle") && InsideRegion(player, region) )
                {
                    currentPuzzle = region.Tag.Name;
                    break;
                }
            }
            // In debug mode, holding 8 freezes the camera. Otherwise the camera follows the
            // player's centre and the player is drawn at the camera's position less 16 on each
            // axis.
            if( !debugMode || Keyboard.GetState().IsKeyUp(Keys.D8) )
            {
                Camera.Move(player.X + 16, player.Y + 16);
                player.Actor.UseAltCoords = true;
                player.Actor.AltX = Camera.X - 16;
                player.Actor.AltY = Camera.Y - 16;
            }

            int moving = 0;
            int pushing = 0;
            // First pass over barriers: ages and shatters ice blocks, and counts solid blocks that
            // are moving or being pushed. Removal walks the index back so no barrier is skipped.
            for( int i = 0; i < LevelMap.Barriers.Count; i++ )
            {
                Entity barrier = LevelMap.Barriers[i];
                // An ice block's Age is set to 1 on each hit and Lifespan counts hits. It looks
                // weak once Age falls below 0.95, and the count clears when Age runs out about a
                // second later, so six hits each under a second apart break it.
                if( barrier.Label == "iceblock" && barrier.Age > 0 )
                {
                    if( barrier.Age < 0.95f )
                    {
                        barrier.Actor.AnimationName = "iceblock_weak";
                    }
                    else
                    {
                        barrier.Actor.AnimationName = "iceblock";
                    }
                    // The shatter throws six harmless fragments at angles 0, 1.2, 2.4, 3.6, 4.8
                    // and 6.0 radians. Each lasts 1 plus its angle over 7 seconds, so they vanish
                    // in turn over about 1 to 1.9 seconds.
                    if( barrier.Lifespan > 5 )
                    {
                        SoundManager.PlaySound("mischit");
                        double step = 1.2;
                        for(double angle = 0; angle < 6.282; angle += step )
                        {
                            float spawnVX = (float)Math.Cos(angle);
                            float spawnVY = (float)Math.Sin(angle);
                            Entity e = MakeBullet(EntityCatalog.Icicle, barrier.X + spawnVX * 8, barrier.Y + spawnVY * 8, spawnVX * 40 + (float)rand.NextDouble() * 10, spawnVY * 25, 1 + (float)angle / 7);
                            if( rand.NextDouble() < 0.333 )
                            {
                                e.Actor.AnimationName = "fragment1";
                            }
                            else
                            {
                                e.Actor.AnimationName = "fragment2";
                            }
                            e.Label = "friendly";
                        }
                        attackHint = false;
                        ActorList.Remove(barrier.Actor);
                        LevelMap.Barriers.RemoveAt(i);
                        i--;
                        continue;
                    }
                    else
                    {
                        barrier.Age -= delta;
                        if( barrier.Age <= 0 )
                        {
                            barrier.Actor.AnimationName = "iceblock";
                            barrier.Lifespan = 0;
                        }
                    }
                }
                // Moving blocks lose their push flag here, so only blocks at rest count as pushed
                // below.
                if( barrier.Solid )
                {
                    if( barrier.Moving )
                    {
                        barrier.Pushing = false;
                        moving++;
                    }
                    if( barrier.Pushing )
                    {
                        pushing++;
                    }
                }
            }
            // Second pass: turns held direction into push build-up on blocks, then slides blocks
            // one tile at a time.
            foreach(Entity barrier in LevelMap.Barriers)
            {
                if(barrier.Movable && barrier.Solid )
                {
                    // Push only counts when exactly one block is pushed. Up wins over the other
                    // directions, and each direction needs the opposite ones released; build-up
                    // grows 2 per second.
                    if( pushing == 1 && barrier.Pushing )
                    {
                        if( InputManager.Held(GameCommand.Up) )
                        {
                            if( !InputManager.Held(GameCommand.Down) && !InputManager.Held(GameCommand.Left) && !InputManager.Held(GameCommand.Right) )
                            {
                                barrier.MoveY -= delta * 2;
                            }
                        }
                        else if( InputManager.Held(GameCommand.Down) )
                        {
                            if( !InputManager.Held(GameCommand.Left) && !InputManager.Held(GameCommand.Right) )
                            {
                                barrier.MoveY += delta * 2;
                            }
                        }
                        else if( InputManager.Held(GameCommand.Left) )
                        {
                            if( !InputManager.Held(GameCommand.Right) )
                            {
                                barrier.MoveX -= delta * 2;
                            }
                        }
                        else if( InputManager.Held(GameCommand.Right) )
                        {
                            barrier.MoveX += delta * 2;
                        }
                    }
                    // A block at rest lets its build-up fall back toward zero at 1 per second, so
                    // a short bump does nothing. A value inside plus or minus delta is left alone.
                    if( !barrier.Moving )
                    {
                        if( barrier.MoveX <= -delta )
                        {
                            barrier.MoveX += delta;
                        }
                        else if( barrier.MoveX >= delta )
                        {
                            barrier.MoveX -= delta;
                        }
                        if( barrier.MoveY <= -delta )
                        {
                            barrier.MoveY += delta;
                        }
                        else if( barrier.MoveY >= delta )
                        {
                            barrier.MoveY -= delta;
                        }
                    }
                    {
                        // Once build-up reaches 0.25, which is about 0.125 seconds of pushing, a
                        // move of one tile starts, but only when no other block is moving. The
                        // block then slides 60 px per second, so a 32 px tile takes about 0.53
                        // seconds.
                        float moveFactor = delta * 60;
                        float decay = 0.25f;
                        float oldBX = barrier.X;
                        float oldBY = barrier.Y;
                        if( barrier.MoveX <= -decay )
                        {
                            if( !barrier.Moving && moving == 0 )
                            {
                                barrier.Moving = true;
                                barrier.MoveDistance = LevelMap.TileMap.TileWidth;
                            }
                            barrier.MoveTo(barrier.X - moveFactor, barrier.Y);
                            barrier.MoveDistance -= moveFactor;
                        }
                        else if( barrier.MoveX >= decay )
                        {
                            if( !barrier.Moving && moving == 0 )
                            {
                                barrier.Moving = true;
                                barrier.MoveDistance = LevelMap.TileMap.TileWidth;
                            }
                            barrier.MoveTo(barrier.X + moveFactor, barrier.Y);
                            barrier.MoveDistance -= moveFactor;
                        }
                        else if( barrier.MoveY <= -decay )
                        {
                            if( !barrier.Moving && moving == 0 )
                            {
                                barrier.Moving = true;
                                barrier.MoveDistance = LevelMap.TileMap.TileHeight;
                            }
                            barrier.MoveTo(barrier.X, barrier.Y - moveFactor);
                            barrier.MoveDistance -= moveFactor;
                        }
                        else if( barrier.MoveY >= decay )
                        {
                            if( !barrier.Moving && moving == 0 )
                            {
                                barrier.Moving = true;
                                barrier.MoveDistance = LevelMap.TileMap.TileHeight;
                            }
                            barrier.MoveTo(barrier.X, barrier.Y + moveFactor);
                            barrier.MoveDistance -= moveFactor;
                        }
                        // Snowpile marks a block whose first slide triggers a one-time dialog; the
                        // flag is cleared so it triggers once.
                        if( barrier.Snowpile )
                        {
                            ShowTalkOnce("snowpile");
                            barrier.Snowpile = false;
                        }
                        // A move ends when its distance is used up or the block did not move this
                        // frame. The build-up is zeroed and the position snapped to the nearest
                        // tile, for example x 95.7 with 32 px tiles rounds to 96.
                        if( barrier.Moving )
                        {
                            if( barrier.MoveDistance <= 0 || ( barrier.X == oldBX && barrier.Y == oldBY ) )
                            {
                                barrier.Moving = false;
                                barrier.MoveX = 0;
                                barrier.MoveY = 0;
                                barrier.X = (float)(Math.Round(barrier.X / LevelMap.TileMap.TileWidth) * LevelMap.TileMap.TileWidth);
                                barrier.Y = (float)(Math.Round(barrier.Y / LevelMap.TileMap.TileHeight) * LevelMap.TileMap.TileHeight);
                            }
                        }
                        if( barrier.Moving && dragSoundTimer <= 0 )
                        {
                            SoundManager.PlayLayeredSound("grating4", 0.6f);
                            dragSoundTimer = 0.159f;
                        }
                        {
                            // A sliding puzzle block whose centre (X+16, Y+16) enters a hole fills
                            // it: the tile becomes hole_full, the block turns invisible and
                            // non-solid, and the hole tile's tag runs.
                            if( barrier.Moving && barrier.Actor.AnimationName == "puzzleblock" )
                            {
                                float centerX = barrier.X + 16;
                                float centerY = barrier.Y + 16;
                                TileMap tileMap = LevelMap.TileMap;
                                int holeI = (int)(centerX / tileMap.TileWidth);
                                int holeJ = (int)(centerY / tileMap.TileHeight);
                                if( centerX >= 0 && holeI < LevelMap.GridWidth && centerY >= 0 && holeJ < LevelMap.GridHeight && LevelMap.Grid[holeI, holeJ] == LevelMap.GetTileByName("hole") )
                                {
                                    LevelMap.Grid[holeI, holeJ] = LevelMap.GetTileByName("hole_full");
                                    barrier.Solid = false;
                                    barrier.Visible = false;
                                    DoTagCommands(holeI, holeJ);
                                    SoundManager.PlaySound("StoneInHole");
                                }
                            }
                        }
                    }
                }
            }
            // Push flags are cleared every frame, so only pushes flagged during the next frame
            // count.
            foreach(Entity barrier in LevelMap.Barriers)
            {
                barrier.Pushing = false;
            }

            // During the cirno fight an ice rock drops every three seconds. It starts 200 px above
            // the player and falls 150 px per second, landing in about 1.3 seconds, with a shadow
            // left at the player's position as its Catcher.
            if( cirnoTimer > 0 )
            {
                bulletTimer += delta;
            }
            if( bulletTimer > 3 )
            {
                bulletTimer = 0;
                if( cirnoTimer > 0 )
                {
                    SoundManager.PlaySound("fireball");
                    Entity rock = MakeBullet(EntityCatalog.IceRock, player.X, player.Y - 200, 0, 150, 4);
                    rock.Catcher = MakeBullet(EntityCatalog.IceShadow, player.X, player.Y, 0, 0, 4);
                }
            }
            int flaring = 0;
            int flaring2 = 0;
            // Steps every bullet and applies its label's effect. Indexing by count lets bullets
            // spawned during the loop be visited in the same frame.
            for( int i = 0; i < bullets.Count; i++ )
            {
                Entity bullet = bullets[i];
                // Friendly bullets fade as they age. For example, Age 0.5 of Lifespan 2 gives 0.75
                // on every colour channel and alpha.
                if( bullet.Label == "friendly" )
                {
                    float percent = 0;
                    if( bullet.Lifespan > 0 )
                    {
                        percent = 1 - bullet.Age / bullet.Lifespan ;
                    }
                    bullet.Actor.Color = new Color(percent, percent, percent, percent);
                }
                // When StepProjectile reports true, the bullet gets Age 9999, which the removal
                // pass looks for. A flare2 that ends this way still hurts the boss or lights its
                // lamp.
                if( bullet.StepProjectile(gameTime) )
                {
                    bullet.Age = 9999;
                    if( bullet.Label == "flare2" )
                    {
                        if( bullet.Target == currentBoss )
                        {
                            HurtTarget(currentBoss, true);
                        }
                        else if( bullet.Target.Label == "lamp" )
                        {
                            LightLamp(bullet.Target);
                        }
                    }
                }
                else
                {
                    if( bullet.Label == "fan" )
                    {
                        // A fan hits the boss inside a 20 px box around the boss position.
                        // Otherwise it hits the first ice block within 16 px of the block's OldX
                        // and OldY, playing a knock.
                        if( currentBoss != null && Math.Abs(bullet.X - currentBoss.X) < 20 && Math.Abs(bullet.Y - currentBoss.Y) < 20 )
                        {
                            bullet.Age = 9999;
                            bullet.Lifespan = 1;
                            HurtTarget(currentBoss, false);
                        }
                        else
                        {
                            foreach(Entity barrier in LevelMap.Barriers)
                            {
                                if( barrier.Label != "iceblock" )
                                {
                                    continue;
                                }
                                if( !(bullet.X < barrier.OldX - 16 || bullet.X > barrier.OldX + 16 || bullet.Y < barrier.OldY - 16 || bullet.Y > barrier.OldY + 16) )
                                {
                                    SoundManager.PlaySound("knock2");
                                    barrier.Age = 1;
                                    barrier.Lifespan++;
                                    bullet.Age = 9999;
                                    bullet.Lifespan = 1;
                                    break;
                                }
                            }
                        }
                    }
                    else if( bullet.Label == "flare" )
                    {
                        flaring++;
                        float flareOldX = bullet.X;
                        float flareOldY = bullet.Y;

                        // A flare orbits the point at OldX and OldY, which MakeBullet set to its
                        // spawn. The radius is 100 times (1 minus (1 minus Age/2) squared): 0 at
                        // Age 0, 75 at Age 1 and 100 at Age 2, while the angle grows 0.035 each
                        // frame.
                        float percent = 1 - bullet.Age / 2;
                        float spin = 1 - percent * percent;

                        {
                            float spread = spin * 100;
                            float r = (float)Math.Cos(bullet.Theta) * spread;
                            float s = (float)Math.Sin(bullet.Theta) * spread;
                            bullet.Theta += 0.035;
                            bullet.X = bullet.OldX + r;
                            bullet.Y = bullet.OldY + s;
                        }

                        // Flares cancel any hostile bullet within 20 px; the player's own fans and
                        // flares and friendly debris are skipped.
                        foreach(Entity target in bullets)
                        {
                            if( target.Label == "fan" || target.Label == "flare" || target.Label == "flare2" || target.Label == "friendly")
                            {
                                continue;
                            }
                            if( Math.Abs(bullet.X - target.X) < 20 && Math.Abs(bullet.Y - target.Y) < 20 )
                            {
                                target.Age = 9999;
                                target.Lifespan = 1;
                            }
                        }
                        // A flare adds to an ice block's hit count on every frame it overlaps, so
                        // one pass can break a block.
                        for( int j = 0; j < LevelMap.Barriers.Count; j++ )
                        {
                            Entity barrier = LevelMap.Barriers[j];
                            if( barrier.Label != "iceblock" )
                            {
                                continue;
                            }
                            if( !(bullet.X < barrier.OldX - 16 || bullet.X > barrier.OldX + 16 || bullet.Y < barrier.OldY - 16 || bullet.Y > barrier.OldY + 16) )
                            {
                                barrier.Age = 1;
                                barrier.Lifespan++;
                                break;
                            }
                        }
                        // After two seconds a flare turns into a homing flare2. It leaves the
                        // orbit with the velocity of its last step, and it aims at the boss if
                        // there is one, else at the lamp set by the bomb, else back at fuyu.
                        if( bullet.Age > 2 )
                        {
                            bullet.VX = (bullet.X - flareOldX) / delta;
                            bullet.VY = (bullet.Y - flareOldY) / delta;
                            bullet.Label = "flare2";
                            if( currentBoss != null )
                            {
                                bullet.Target = currentBoss;
                            }
                            else if( bullet.Target == null )
                            {
                                bullet.Target = fuyu;
                            }
                        }
                    }
                    else if( bullet.Label == "flare2" )
                    {
                        // A homing flare can only hit after 65 percent of its life, for example
                        // 2.6 seconds of a 4 second life, and only within a 20 px box of its
                        // target.
                        if( (bullet.Age > bullet.Lifespan * 0.65f) && (Math.Abs(bullet.X - bullet.Target.X) < 20 && Math.Abs(bullet.Y - bullet.Target.Y) < 20) )
                        {
                            bullet.Age = 9999;
                            bullet.Lifespan = 1;
                            if( bullet.Target == currentBoss )
                            {
                                HurtTarget(currentBoss, true);
                            }
                            else if( bullet.Target.Label == "lamp" )
                            {
                                LightLamp(bullet.Target);
                            }
                        }
                        else
                        {
                            flaring2++;
                            // Homing blends the velocity toward ten times the offset to the
                            // target. At Age 3 the weight is ((3-2)/2) squared, 0.25, and at Age 4
                            // it is 1, so the steering tightens as the flare ages.
                            float percent = ( bullet.Age - 2 ) / 2;
                            percent *= percent;
                            float desiredVX = bullet.Target.X - bullet.X;
                            float desiredVY = bullet.Target.Y - bullet.Y;
                            bullet.VX = (desiredVX * 10 - bullet.VX) * percent + bullet.VX;
                            bullet.VY = (desiredVY * 10 - bullet.VY) * percent + bullet.VY;
                        }
                    }
                    else if( bullet.Label == "icerock" )
                    {

                    }
                    else if( bullet.Label == "iceshadow" )
                    {

                    }
                    else if( bullet.Label == "friendly" )
                    {

                    }
                    else if( bullet.Label == "icetrap" )
                    {
                        // The trap box spans 16 px either side in x, and from 24 px above to 8 px
                        // below in y, measured from the trap's position.
                        if( (player.X > bullet.X - 16 && player.X < bullet.X + 16) && ( player.Y > bullet.Y - 24 && player.Y < bullet.Y + 8) )
                        {
                            bullet.Age = 9999;
                            bullet.Lifespan = 1;
                            HurtPlayer();
                        }
                    }
                    else if( bullet.Label != "icevolley" )
                    {
                        // Any bullet whose label matches none of the cases above, except a falling
                        // icevolley, hurts the player within 8 px on both axes. It is removed at
                        // once and skips the seeker logic.
                        if( Math.Max( Math.Abs(bullet.X - player.X), Math.Abs(bullet.Y - player.Y) ) < 8 )
                        {
                            bullet.Age = 9999;
                            bullet.Lifespan = 1;
                            HurtPlayer();
                            continue;
                        }
                    }
                    if( bullet.Label == "seeker" )
                    {
                        // A seeker re-aims at the player at 25 px per second only during the first
                        // quarter of its life, 3 of its 12 seconds, and then flies straight.
                        if( bullet.Age < bullet.Lifespan / 4 )
                        {
                            float speed = 25;
                            float dirX = player.X - bullet.X;
                            float dirY = player.Y - bullet.Y;
                            float magnitude = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                            if( magnitude == 0 )
                            {
                                magnitude = 1;
                            }
                            bullet.VX = dirX / magnitude * speed;
                            bullet.VY = dirY / magnitude * speed;
                        }
                        // Every 8 px of travel it drops a harmless tear trail that sinks at 10 px
                        // per second for two seconds.
                        if( bullet.Travel > 8 )
                        {
                            bullet.Travel = 0;
                            Entity trail = MakeBullet(EntityCatalog.Icicle, bullet.X, bullet.Y, 0, 10, 2);
                            trail.Actor.AnimationName = "tear1";
                            trail.Label = "friendly";
                        }
                    }
                }
            }
            // Live orbiting flares loop the fire sound every 0.38 seconds, halving its volume each
            // time: 0.9, 0.45, 0.225. Homing flares play a reverse sound at most every five
            // seconds. With neither, both timers reset and a nearby lamp refills the charge.
            if( flaring > 0 )
            {
                if( darknessFlareTimer < 3 )
                {
                    darknessFlareTimer += delta * 15;
                }
                if( lampSoundTimer <= 0 )
                {
                    if(lampSoundTimer <= -1)
                    {
                        lampSoundVolume = 0.9f;
                    }
                    SoundManager.PlayLayeredSound("FireSpell", lampSoundVolume);
                    lampSoundTimer = 0.38f;
                    lampSoundVolume *= 0.5f;
                }
            }
            else if(flaring2 > 0)
            {
                if( darknessFlareTimer < 3 )
                {
                    darknessFlareTimer += delta * 15;
                }
                if( lampSoundTimer2 <= 0 )
                {
                    SoundManager.PlayLayeredSound("FireSpellReverse", 1f);
                    lampSoundTimer2 = 5f;
                }
            }
            else
            {
                lampSoundTimer = -1;
                lampSoundTimer2 = -1;
                if( currentLamp != null )
                {
                    lampCharge = 1;
                }
            }
            // Removal pass for bullets marked with Age 9999; rocks and volleys turn into something
            // else first.
            for( int i = 0; i < bullets.Count; i++ )
            {
                Entity bullet = bullets[i];
                if( bullet.Age == 9999 )
                {
                    // A landed ice rock bursts into hostile diamonds: six at steps of 1.2 radians,
                    // or eleven at 0.6 once the letty fight has started, each living eight
                    // seconds.
                    if( bullet.Label == "icerock" )
                    {
                        SoundManager.PlaySound("mischit");
                        double step = 1.2;
                        if( lettyMode > 0 )
                        {
                            step = 0.6;
                        }
                        for(double angle = 0; angle < 6.282; angle += step )
                        {
                            float spawnVX = (float)Math.Cos(angle);
                            float spawnVY = (float)Math.Sin(angle);
                            Entity e = MakeBullet(EntityCatalog.Icicle, bullet.X, bullet.Y, spawnVX * 40 + (float)rand.NextDouble() * 10, spawnVY * 25, 8);
                            if( rand.NextDouble() < 0.333 )
                            {
                                e.Actor.AnimationName = "diamond1";
                            }
                            else
                            {
                                e.Actor.AnimationName = "diamond2";
                            }
                        }
                    }
                    // A landed volley is not removed. It snaps to the 32 px tile under its centre
                    // and becomes a two-second trap that hurts on contact; its thud is muted
                    // during the letty fight.
                    if( bullet.Label == "icevolley" )
                    {
                        int tileX = ((int)(bullet.X + 16)) / 32;
                        int tileY = ((int)(bullet.Y + 16)) / 32;
                        bullet.X = tileX * LevelMap.TileMap.TileWidth;
                        bullet.Y = tileY * LevelMap.TileMap.TileHeight;
                        bullet.Age = 0;
                        bullet.Lifespan = 2;
                        bullet.VY = 0;
                        bullet.Actor.SetSprite("environment", "trap");
                        bullet.Label = "icetrap";
                        bullet.Catcher = null;
                        bullet.Visible = true;
                        if( lettyMode <= 0 )
                        {
                            SoundManager.PlaySound("hit1");
                        }
                    }
                    else
                    {
                        ActorList.Remove(bullet.Actor);
                        bullets.RemoveAt(i);
                        i--;
                    }
                }
            }

            // The last lamp in list order within half a screen height of the player wins, with the
            // player measured 8 px lower. Lamp lifespans count down here, except the value 1000
            // used for lamps lit for good.
            currentLamp = null;
            foreach( Entity lamp in lamps )
            {
                if( Math.Max(Math.Abs(player.X - lamp.X), Math.Abs(player.Y - lamp.Y + 8)) < DisplayManager.GameHeight / 2 )
                {
                    currentLamp = lamp;
                }
                if( lamp.Lifespan > 0 && lamp.Lifespan < 1000 )
                {
                    lamp.Lifespan -= delta;
                    if( lamp.Lifespan <= 0 )
                    {
                        lamp.Actor.AnimationName = "lamp";
                    }
                }
            }
            int x;
            int y;
            // Trap sensing uses the tile under the player's feet, (X+16, Y+24). Any trap in the 3
            // by 3 tiles around it is used up and drops a volley from 100 px above at 300 px per
            // second, about a third of a second, with a shadow on the trap tile.
            LevelMap.ToTileCoords(player.X + 16, player.Y + 24, out x, out y);
            for( int i = -1; i <= 1; i++ )
            {
                if( x + i >= 0 && x + i < LevelMap.GridWidth )
                {
                    for( int j = -1; j <= 1; j++ )
                    {
                        if( y + j >= 0 && y + j < LevelMap.GridHeight )
                        {
                            if( LevelMap.EntityGrid[x + i, y + j] == EntityCatalog.GetID("trap") )
                            {
                                LevelMap.EntityGrid[x + i, y + j] = 0;
                                Entity icevolley = MakeBullet(EntityCatalog.Icicle, (x + i) * 32, (y + j) * 32 - 100, 0, 300, 4);
                                icevolley.Actor.AnimationName = "icevolley";
                                icevolley.Label = "icevolley";
                                icevolley.Catcher = MakeBullet(EntityCatalog.IceShadow, (x + i) * 32, (y + j) * 32, 0, 0, 4);
                            }
                        }
                    }
                }
            }
            if( lettyMode > 0 )
            {
                // Between fight moves letty picks a random point in the walk region, kept 32 px
                // inside the right and bottom edges. A far point more than 75 px away, or a coin
                // flip, gives a three-second rest after arriving; the zero vector means no
                // destination.
                if( letty.WalkTarget == Vector2.Zero && lettyWalkTimer <= 0 && lettyWalkRegion != null )
                {
                    int destX = lettyWalkRegion.X + rand.Next(lettyWalkRegion.Width - 32);
                    int destY = lettyWalkRegion.Y + rand.Next(lettyWalkRegion.Height - 32);
                    if( Math.Max(Math.Abs(letty.X - destX), Math.Abs(letty.Y - destY)) > 75 || rand.NextDouble() >= 0.5 )
                    {
                        lettyWalkTimer = 3;
                    }
                    else
                    {
                        lettyWalkTimer = 0;
                    }
                    letty.WalkTarget = new Vector2(destX, destY);
                }
                if( letty.WalkTarget != Vector2.Zero )
                {
                    float checkDirX = letty.WalkTarget.X - letty.X;
                    float checkDirY = letty.WalkTarget.Y - letty.Y;
                    float checkMag = (float)Math.Sqrt(checkDirX * checkDirX + checkDirY * checkDirY);
                    if( checkMag == 0 )
                    {
                        checkMag = 1;
                    }
                    // Letty glides 60 px per second and counts as arrived within 5 px; the rest
                    // timer only runs while she has no destination.
                    float checkSpeed = 60 * delta;
                    letty.X = letty.X + checkDirX * checkSpeed / checkMag;
                    letty.Y = letty.Y + checkDirY * checkSpeed / checkMag;
                    if( checkMag < 5 )
                    {
                        letty.WalkTarget = Vector2.Zero;
                    }
                }
                else
                {
                    lettyWalkTimer -= delta;
                }
            }
            // Phase one fires a pair every half second. One leaves letty toward the player at 30
            // px per second, the other starts at twice the offset from letty, past the player, and
            // flies back, and both travel the letty-to-player distance. For example, with the
            // player 100 px right, they start 200 px apart and both end where the player stood.
            if( lettyMode == 1 )
            {
                lettyBulletTimer += delta;
                if( lettyBulletTimer > 0.5 )
                {
                    SoundManager.PlaySound("ender");
                    lettyBulletTimer = 0;
                    double type = rand.NextDouble();
                    Entity bullet;
                    float dirX = player.X - letty.X;
                    float dirY = player.Y - letty.Y;
                    float magnitude = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                    float targetX = dirX * 2 + letty.X;
                    float targetY = dirY * 2 + letty.Y;
                    // Too close to the player, the mirror point is pushed out to 120 px so the
                    // pair does not start right on top of the player. magnitude of 0 (standing on
                    // the player) would divide by zero.
                    if( magnitude < 60 )
                    {
                        targetX = dirX * 60 / magnitude * 2 + letty.X;
                        targetY = dirY * 60 / magnitude * 2 + letty.Y;
                    }
                    float dirToVX = dirX / magnitude * 30;
                    float dirToVY = dirY / magnitude * 30;
                    bullet = MakeBullet(EntityCatalog.Icicle, letty.X, letty.Y, dirToVX, dirToVY, 8);
                    if( type < 0.333 )
                    {
                        bullet.Actor.AnimationName = "diamond1";
                    }
                    else
                    {
                        bullet.Actor.AnimationName = "diamond2";
                    }
                    bullet.TravelSpan = magnitude;
                    bullet = MakeBullet(EntityCatalog.Icicle, targetX, targetY, -dirToVX, -dirToVY, 8);
                    if( type < 0.333 )
                    {
                        bullet.Actor.AnimationName = "diamond1";
                    }
                    else
                    {
                        bullet.Actor.AnimationName = "diamond2";
                    }
                    bullet.TravelSpan = magnitude;
                }
                lettyTimer += delta;
                // Integer maths with 200 HP gives 133, so phase two starts at 132 HP. Remaining
                // hostile bullets turn harmless and the phase dialog opens.
                if( currentBossHP < currentBossMaxHP * 2 / 3 )
                {
                    lettyMode = 2;
                    lettyTimer = 0;
                    // A large timer makes the first ring fire on the first phase-two frame.
                    lettyBulletTimer = 100;
                    ClearBullets();
                    ShowTalk("letty2");
                }
            }
            else if( lettyMode == 2 )
            {
                lettyBulletTimer += delta;
                lettyShootTimer += delta;
                // Every 0.2 seconds a tear falls 30 to 60 px per second from just above the fight
                // region, or from around letty without one.
                if(lettyShootTimer > 0.2)
                {
                    lettyShootTimer = 0;
                    float posX = letty.X - 32 * 6 + (float)rand.NextDouble() * 32 * 10;
                    float posY = letty.Y - (float)rand.NextDouble() * 32 - 32;
                    if( lettyRegion != null )
                    {
                        posX = lettyRegion.X + (float)rand.NextDouble() * lettyRegion.Width;
                        posY = lettyRegion.Y - (float)rand.NextDouble() * 32;
                    }
                    double type = rand.NextDouble();
                    Entity bullet = MakeBullet(EntityCatalog.Icicle, posX, posY, 0, (float)rand.NextDouble() * 30 + 30f, 8);
                    if( type < 0.333 )
                    {
                        bullet.Actor.AnimationName = "tear1";
                    }
                    else
                    {
                        bullet.Actor.AnimationName = "tear2";
                    }
                }
                // Every two seconds a ring of diamonds spawns. After a chime the timer is 4 and it
                // drops by one per ring, so the seeker comes on the ring where it reaches 1, three
                // rings after the chime.
                if( lettyBulletTimer > 2 )
                {
                    chimesTimer--;
                    if( chimesTimer <= 0)
                    {
                        SoundManager.PlayLayeredSound("Chimes1");
                        chimesTimer = 4;
                    }
                    if( chimesTimer == 1 )
                    {
                        SoundManager.PlaySound("LettyAttack");
                        Entity seeker = MakeBullet(EntityCatalog.Icicle, letty.X, letty.Y, 0, 0, 12);
                        seeker.Actor.AnimationName = "snowdiamond";
                        seeker.Label = "seeker";
                    }
                    lettyBulletTimer = 0;
                    // The ring's x follows phiCycle across the region. For example, 0.618, then
                    // 0.236, then 0.854, so successive rings land far apart.
                    phiCycle += phi;
                    if( phiCycle >= 1 )
                    {
                        phiCycle--;
                    }
                    float posX = letty.X - 32 * 6 + phiCycle * 32 * 10;
                    float posY = letty.Y - (float)rand.NextDouble() * 32 * 3 - 32;
                    if( lettyRegion != null )
                    {
                        posX = lettyRegion.X + phiCycle * lettyRegion.Width;
                        posY = lettyRegion.Y - (float)rand.NextDouble() * 32;
                    }
                    // Ring spacing is random between 0.3 and 0.6 radians, giving about 11 to 21
                    // bullets. The radius alternates between 8.6 and 7.4, and every bullet also
                    // sinks at 30 px per second.
                    double ringStep = rand.NextDouble() * 0.3 + 0.3;
                    double type = rand.NextDouble();
                    double tb = rand.NextDouble();
                    float mag = 0.6f;
                    for(double theta = 0; theta < 6.282; theta += ringStep )
                    {
                        mag *= -1;
                        float bulletX = (float)Math.Cos(theta) * (8 + mag);
                        float bulletY = (float)Math.Sin(theta) * (8 + mag) + 30;
                        Entity bullet = MakeBullet(EntityCatalog.Icicle, posX, posY, bulletX, bulletY, 12);
                        if( type < 0.333 )
                        {
                            bullet.Actor.AnimationName = "diamond1";
                        }
                        else
                        {
                            bullet.Actor.AnimationName = "diamond2";
                        }
                    }
                }
                lettyTimer += delta;
                if( currentBossHP < currentBossMaxHP / 3 )
                {
                    // With 200 HP, 200/3 is 66, so phase three starts at 65 HP.
                    lettyMode = 3;
                    lettyTimer = 0;
                    // Starting at 3 puts the first burst one second into phase three.
                    lettyBulletTimer = 3;
                    ClearBullets();
                    ShowTalk("letty3");
                }
            }
            else if( lettyMode == 3 )
            {
                lettyBulletTimer += delta;
                // Phase three repeats every five seconds. Between 4 and 4.8 seconds, every 0.14
                // seconds it drops one ice rock and one volley at random spots in the fight
                // region, each with a shadow where it lands.
                if( lettyBulletTimer > 4 && lettyBulletTimer < 4.8 )
                {
                    lettyShootTimer += delta;
                    if( lettyShootTimer > 0.14 )
                    {
                        SoundManager.PlaySound("fireball");
                        lettyShootTimer = 0;
                        for( int i = 0; i < 1; i++ )
                        {
                            float posX = letty.X - 32 * 6 + (float)rand.NextDouble() * 32 * 10;
                            float posY = letty.Y + (float)rand.NextDouble() * 32 * 5;
                            if( lettyRegion != null )
                            {
                                posX = lettyRegion.X + (float)rand.NextDouble() * lettyRegion.Width;
                                posY = lettyRegion.Y + (float)rand.NextDouble() * lettyRegion.Height;
                            }
                            Entity rock = MakeBullet(EntityCatalog.IceRock, posX, posY - 200, 0, 150, 4);
                            rock.Catcher = MakeBullet(EntityCatalog.IceShadow, posX, posY, 0, 0, 4);
                        }
                        for( int i = 0; i < 1; i++ )
                        {
                            float posX = letty.X - 32 * 6 + (float)rand.NextDouble() * 32 * 10;
                            float posY = letty.Y + (float)rand.NextDouble() * 32 * 5;
                            if( lettyRegion != null )
                            {
                                posX = lettyRegion.X + (float)rand.NextDouble() * lettyRegion.Width;
                                posY = lettyRegion.Y + (float)rand.NextDouble() * lettyRegion.Height;
                            }
                            Entity rock = MakeBullet(EntityCatalog.Icicle, posX, posY - 200, 0, 150, 4);
                            rock.Actor.AnimationName = "icevolley";
                            rock.Label = "icevolley";
                            rock.Catcher = MakeBullet(EntityCatalog.IceShadow, posX, posY, 0, 0, 4);
                        }
                    }
                }
                if( lettyBulletTimer > 5 )
                {
                    lettyBulletTimer = 0;
                }
                lettyTimer += delta;
                // At zero HP the fight ends: bullets turn harmless, the title music plays and the
                // defeat sequence starts.
                if( currentBossHP <= 0 )
                {
                    currentBoss = null;
                    lettyMode = -2;
                    lettyTimer = 0;
                    lettyBulletTimer = 0;
                    ClearBullets();
                    SoundManager.PlayMusic("title", 1, true);
                }
            }
            // Defeat sequence, one tick every 0.9 seconds counted in lettyTimer. Ticks 1 to 4
            // spray harmless diamonds, tick 5 sits letty down with a larger burst, the weather
            // clears from tick 5, and tick 7 ends it and runs the tag on letty's start tile.
            if( lettyMode < -1 )
            {
                lettyBulletTimer += delta;
                if( lettyBulletTimer > 0.9f )
                {
                    lettyBulletTimer = 0;
                    lettyTimer++;
                    if( lettyTimer > 4 )
                    {
                        weatherTarget = "good";
                    }
                    if( lettyTimer > 6 )
                    {
                        lettyMode = -1;
                        DoTagCommands(lettyX, lettyY);
                    }
                    if( lettyTimer <= 4 )
                    {
                        SoundManager.PlaySound("mischit");
                        double step = 0.6;
                        for(double angle = 0; angle < 6.282; angle += step )
                        {
                            float spawnVX = (float)Math.Cos(angle);
                            float spawnVY = (float)Math.Sin(angle);
                            Entity bullet = MakeBullet(EntityCatalog.Icicle, letty.X, letty.Y, spawnVX * 40 + (float)rand.NextDouble() * 10, spawnVY * 25, 1 + (float)angle / 7);
                            if( rand.NextDouble() < 0.333 )
                            {
                                bullet.Actor.AnimationName = "diamond1";
                            }
                            else
                            {
                                bullet.Actor.AnimationName = "diamond2";
                            }
                            bullet.Label = "friendly";
                        }
                    }
                    else if( lettyTimer <= 5 )
                    {
                        lettyMode = -3;
                        SoundManager.PlaySound("mortar");
                        double step = 0.6;
                        int count = 0;
                        for(double angle = 0; angle < 6.282; angle += step )
                        {
                            float spawnVX = (float)Math.Cos(angle);
                            float spawnVY = (float)Math.Sin(angle);
                            Entity bullet = MakeBullet(EntityCatalog.Icicle, letty.X, letty.Y, spawnVX * 40 + (float)rand.NextDouble() * 10, spawnVY * 25, 1.5f + (float)angle / 7);
                            // The counter runs 1, 2, 0, so every third bullet, starting with the
                            // first, is a snowdiamond.
                            count = ( count + 1 ) % 3;
                            if( count == 1 )
                            {
                                bullet.Actor.AnimationName = "snowdiamond";
                            }
                            else
                            {
                                bullet.Actor.AnimationName = "tear1";
                            }
                            bullet.Label = "friendly";
                        }
                    }
                }
            }
            if( cirnoTimer > 0 )
            {
                cirnoTimer += delta;
                // The cirno fight ends when about 19 seconds pass or HP runs out. Cirno hides and
                // stops blocking, the one-time dialog and the tag on cirno's start tile follow.
                if( cirnoTimer > 20 || currentBossHP <= 0 )
                {
                    currentBoss = null;
                    ShowTalkOnce("cirno-a");
                    ClearBullets();
                    cirnoTimer = 0;
                    cirno.Visible = false;
                    cirno.Solid = false;
                    DoTagCommands(cirnoX, cirnoY);
                }
                else
                {
                    cirnoBulletTimer += delta;
                    // In two windows, 1 to 1.6 and 3 to 3.6 seconds into each five-second cycle, a
                    // shard flies left at 70 to 90 px per second every 0.14 seconds, about four
                    // per window.
                    if( cirnoBulletTimer > 1 && cirnoBulletTimer < 1.6 || cirnoBulletTimer > 3 && cirnoBulletTimer < 3.6 )
                    {
                        cirnoShootTimer += delta;
                        if( cirnoShootTimer > 0.14 )
                        {
                            Entity bullet = MakeBullet(EntityCatalog.Icicle, cirno.X, cirno.Y, -90 + (float)rand.NextDouble() * 20, 0, 8);
                            double type = rand.NextDouble();
                            if( type < 0.333 )
                            {
                                bullet.Actor.AnimationName = "shard1_left";
                            }
                            else if( type < 0.667 )
                            {
                                bullet.Actor.AnimationName = "shard2_left";
                            }
                            else
                            {
                                bullet.Actor.AnimationName = "shard3_left";
                            }
                            cirnoShootTimer = 0;
                            SoundManager.PlaySound("hit2");
                        }
                    }
                    if( cirnoBulletTimer > 5 )
                    {
                        cirnoBulletTimer = 0;
                        // At the cycle's end a four-bullet spread fires left at angles -0.75,
                        // -0.35, 0.05 and 0.45 radians.
                        for( double theta = -0.75; theta <= 0.75; theta += 0.4 )
                        {
                            float dirX = (float)(Math.Cos(theta));
                            float dirY = (float)(Math.Sin(theta));
                            Entity bullet = MakeBullet(EntityCatalog.Icicle, cirno.X, cirno.Y, dirX * -75 + (float)rand.NextDouble() * 10, dirY * 25, 8);
                            if( rand.NextDouble() < 0.333 )
                            {
                                bullet.Actor.AnimationName = "diamond1";
                            }
                            else
                            {
                                bullet.Actor.AnimationName = "diamond2";
                            }
                            SoundManager.PlaySound("LettyAttack");
                        }
                    }
                    // Cirno drifts by random velocity nudges of up to 5 px per second each frame.
                    // Crossing the band 64 to 192 px right of the player, or 48 px above or below,
                    // snaps velocity to 100 px per second back toward it.
                    float driftx = ( (float)rand.NextDouble() - 0.5f ) * 100 * 0.1f;
                    float drifty = ( (float)rand.NextDouble() - 0.5f ) * 100 * 0.1f;
                    cirno.VX += driftx;
                    cirno.VY += drifty;
                    if( cirno.X < player.X + 32 * 2 )
                    {
                        cirno.VX = 100;
                    }
                    if( cirno.X > player.X + 32 * 6 )
                    {
                        cirno.VX = -100;
                    }
                    if( cirno.Y < player.Y - 32 * 1.5 )
                    {
                        cirno.VY = 100;
                    }
                    if( cirno.Y > player.Y + 32 * 1.5 )
                    {
                        cirno.VY = -100;
                    }
                    cirno.X += cirno.VX * delta;
                    cirno.Y += cirno.VY * delta;
                }
            }
            // Pickups use the same feet tile as the trap check. A collected tile is emptied before
            // its tag runs, and the bun also adds one health with no upper limit.
            int playerTileX = x;
            int playerTileY = y;
            int currentTile = LevelMap.Grid[playerTileX, playerTileY];
            if( currentTile == LevelMap.GetTileByName("mask") )
            {
                SoundManager.PlaySound("GetMask2");
                LevelMap.Grid[playerTileX, playerTileY] = 0;
                DoTagCommands(playerTileX, playerTileY);
            }
            if( currentTile == LevelMap.GetTileByName("mask2") )
            {
                SoundManager.PlaySound("GetMask2");
                LevelMap.Grid[playerTileX, playerTileY] = 0;
                DoTagCommands(playerTileX, playerTileY);
            }
            if( currentTile == LevelMap.GetTileByName("mask3") )
            {
                SoundManager.PlaySound("GetMask2");
                LevelMap.Grid[playerTileX, playerTileY] = 0;
                DoTagCommands(playerTileX, playerTileY);
            }
            if( currentTile == LevelMap.GetTileByName("sweet_bean_bun") )
            {
                SoundManager.PlaySound("GetMask2");
                LevelMap.Grid[playerTileX, playerTileY] = 0;
                health++;
                DoTagCommands(playerTileX, playerTileY);
            }
            // Scripted walks move after the input step; the player's walked position feeds the
            // follow buffer and facing below.
            if( player.Walking )
            {
                EntityWalking(delta, player);
                newX = player.X;
                newY = player.Y;
            }
            if( fuyu.Walking )
            {
                EntityWalking(delta, fuyu);
            }
            if( letty.Walking )
            {
                EntityWalking(delta, letty);
            }
            if( !fuyu.Walking && fuyu.Following )
            {
                {
                    // The buffer only shifts when the player moved, so fuyu stops when the player
                    // stops and trails followLength moves behind.
                    if( newX != oldX || newY != oldY )
                    {
                        for(int i = 0; i < followLength - 1; i++)
                        {
                            fuyuFollow[i, 0] = fuyuFollow[i + 1, 0];
                            fuyuFollow[i, 1] = fuyuFollow[i + 1, 1];
                        }
                        fuyuFollow[followLength - 1, 0] = player.X;
                        fuyuFollow[followLength - 1, 1] = player.Y;
                        fuyu.X = fuyuFollow[0, 0];
                        fuyu.Y = fuyuFollow[0, 1];
                    }
                }
            }
            if( !talking )
            {
                UpdateCharacterDirections(newX, newY);
            }

            snowWalk -= delta;
            // Footsteps alternate two sounds every half second while the player's animation begins
            // with "walk_", so animation names need at least five characters.
            if( !talking && player.Actor.AnimationName.Substring(0, 5) == "walk_" )
            {
                if( snowWalk < 0 )
                {
                    if( !secondStep )
                    {
                        SoundManager.PlaySound("SnowWalkQuiet");
                    }
                    else
                    {
                        SoundManager.PlaySound("SnowWalk2Quiet");
                    }
                    snowWalk = 0.5f;
                    secondStep = !secondStep;
                }
            }
            else
            {
                secondStep = false;
            }

            // A plate is pressed when the player's or a push block's centre is on its tile. Going
            // down or coming up swaps the tile and runs the plate's tag each time.
            foreach(Tuple<int, int> plate in plates)
            {
                int i = plate.Item1;
                int j = plate.Item2;
                bool pressed = false;
                if( IsOnTile(player, i, j) )
                {
                    pressed = true;
                }
                foreach(Entity barrier in LevelMap.Barriers)
                {
                    if( IsOnTile(barrier, i, j) )
                    {
                        pressed = true;
                        break;
                    }
                }
                int tile;
                {
                    tile = LevelMap.Grid[i, j];
                    if( pressed )
                    {
                        if( tile == LevelMap.GetTileByName("plate") )
                        {
                            LevelMap.Grid[i, j] = LevelMap.GetTileByName("plate_down");
                            DoTagCommands(i, j);
                            if( frame > 1 )
                            {
                                SoundManager.PlaySound("Click2");
                            }
                        }
                    }
                    else if( !pressed && tile == LevelMap.GetTileByName("plate_down") )
                    {
                        LevelMap.Grid[i, j] = LevelMap.GetTileByName("plate");
                        DoTagCommands(i, j);
                        SoundManager.PlaySound("Click2");
                    }
                }
            }
            // Region tags fire once, on the frame the player's centre crosses in.
            foreach(Region region in LevelMap.Regions)
            {
                if( EnteredRegion(player, region) )
                {
                    DoTagCommands(region.Tag, 0, false);
                }
            }
        }
        /// <summary>
        /// Moves one walking entity 60 px per second toward its WalkTarget. Modes 1 and 3 hold y so
        /// only x changes, and modes 2 and 4 hold x. For example, mode 3 from 0,0 to 64,32 goes to
        /// 64,0 first, then TryWalkEnd switches to mode 2 for the drop to 64,32.
        /// </summary>
        private void EntityWalking(float delta, Entity entity)
        {
            float moveStep = 60 * delta;

            Vector2 target = entity.WalkTarget;
            float targetX = target.X;
            float targetY = target.Y;
            if( entity.WalkMode == 1 || entity.WalkMode == 3 )
            {
                targetY = entity.Y;
            }
            if( entity.WalkMode == 2 || entity.WalkMode == 4 )
            {
                targetX = entity.X;
            }

            float dirX = targetX - entity.X;
            float dirY = targetY - entity.Y;
            float distance = (float)Math.Sqrt(dirX * dirX + dirY * dirY) ;

            // Under the debug dash, walks end at once without moving.
            if( distance == 0 || debugDash )
            {
                TryWalkEnd(entity);
                return;
            }
            else
            {
                // A step larger than the remaining distance is not scaled, so the entity lands
                // exactly on the target and the leg ends.
                if( distance > moveStep )
                {
                    dirX = dirX / distance * moveStep;
                    dirY = dirY / distance * moveStep;
                }

                entity.X += dirX;
                entity.Y += dirY;

                if( distance <= moveStep )
                {
                    TryWalkEnd(entity);
                }
            }
        }
        /// <summary>
        /// Mode 3 turns into its vertical leg and mode 4 into its horizontal leg. Any other mode
        /// stops walking and resumes the queued tag script that parked on this walk.
        /// </summary>
        private void TryWalkEnd(Entity entity)
        {
            if( entity.WalkMode == 3 )
            {
                entity.WalkMode = 2;
            }
            else if( entity.WalkMode == 4 )
            {
                entity.WalkMode = 1;
            }
            else
            {
                entity.Walking = false;
                ResumeTagCommands("walk", entity.Label);
            }
        }
        /// <summary>
        /// During a boss fight the player and fuyu face the boss. Otherwise they face their own
        /// movement, and fuyu stands facing left when neither following nor walking. Letty sits in
        /// the last defeat stage, and cirno walks left during its fight.
        /// </summary>
        private void UpdateCharacterDirections(float newX, float newY)
        {
            if( currentBoss == letty )
            {
                SetSpriteDirection(player, newX, newY, letty);
                SetSpriteDirection(fuyu, letty);
            }
            else if( currentBoss == cirno )
            {
                SetSpriteDirection(player, newX, newY, cirno);
                SetSpriteDirection(fuyu, cirno);
            }
            else
            {
                SetSpriteDirection(player, newX, newY);
                if( fuyu.Following || fuyu.Walking )
                {
                    SetSpriteDirection(fuyu);
                }
                else
                {
                    fuyu.Actor.AnimationName = "stand_left";
                }
            }
            if( letty.Walking )
            {
                SetSpriteDirection(letty);
            }
            else
            {
                if( lettyMode == -3 )
                {
                    letty.Actor.AnimationName = "sit_down";
                }
                else
                {
                    SetSpriteDirection(letty, player);
                }
            }
            if( currentBoss == cirno )
            {
                cirno.Actor.AnimationName = "walk_left";
            }
            else
            {
                SetSpriteDirection(cirno, player);
            }
        }
        /// <summary>
        /// Uses the entity's current position as the new point, so without a target the facing
        /// comes from its move since OldX, OldY.
        /// </summary>
        private void SetSpriteDirection(Entity entity, Entity target = null)
        {
            SetSpriteDirection(entity, entity.X, entity.Y, target);
        }
        /// <summary>
        /// Sets a stand_ or walk_ animation, keeping the old facing on near-diagonal moves so the
        /// sprite does not flicker. For example, a move of 1.18,1.18 differs by 0, under a tenth of
        /// 1.18, so an entity already facing right or down keeps that facing.
        /// </summary>
        private void SetSpriteDirection(Entity entity, float newX, float newY, Entity target = null )
        {
            float oldX = entity.OldX;
            float oldY = entity.OldY;
            string[] animation = entity.Actor.AnimationName.Split('_');

            string direction = "down";

            bool keepCurrent = false;
            if( target == null )
            {
                float dirX = newX - oldX;
                float dirY = newY - oldY;
                float absDirX = Math.Abs(dirX);
                float absDirY = Math.Abs(dirY);
                if( absDirX != 0 && absDirY != 0 && Math.Abs(absDirX - absDirY) < absDirX * 0.1f )
                {
                    if( dirX >= 0 && animation[1] == "right" )
                    {
                        keepCurrent = true;
                    }
                    else if( dirX < 0 && animation[1] == "left" )
                    {
                        keepCurrent = true;
                    }
                    else if( dirY >= 0 && animation[1] == "down" )
                    {
                        keepCurrent = true;
                    }
                    else if( dirY < 0 && animation[1] == "up" )
                    {
                        keepCurrent = true;
                    }
                }
            }
            if( !keepCurrent )
            {
                if( target == null )
                {
                    direction = GetSpriteDirection(oldX, oldY, newX, newY);
                }
                else
                {
                    direction = GetSpriteDirection(entity.X, entity.Y, target.X, target.Y);
                }
            }
            // A still entity keeps its old facing unless a target is given, in which case it turns
            // to the target.
            if( newX == oldX && newY == oldY )
            {
                if( keepCurrent )
                {
                    entity.Actor.AnimationName = "stand_" + animation[1];
                }
                else if( target == null )
                {
                    entity.Actor.AnimationName = "stand_" + animation[1];
                }
                else
                {
                    entity.Actor.AnimationName = "stand_" + direction;
                }
            }
            else
            {
                if( keepCurrent )
                {
                    entity.Actor.AnimationName = "walk_" + animation[1];
                }
                else
                {
                    entity.Actor.AnimationName = "walk_" + direction;
                }
            }
        }
        /// <summary>
        /// The axis with the larger change wins and ties go vertical. A move of 3,-3 gives "up",
        /// and no move at all gives "up" too.
        /// </summary>
        private string GetSpriteDirection(float oldX, float oldY, float newX, float newY)
        {
            string dir;
            if( Math.Abs(newX - oldX) > Math.Abs(newY - oldY) )
            {
                if( newX > oldX )
                {
                    dir = "right";
                }
                else
                {
                    dir = "left";
                }
            }
            else
            {
                if( newY > oldY )
                {
                    dir = "down";
                }
                else
                {
                    dir = "up";
                }
            }
            return dir;
        }
        //RENDER ACTORS
        public void Render(GameTime gameTime)
        {
            // The shared SpriteBatch is ended so lights can be drawn into darknessMask with their
            // own batch; StartDrawing resumes normal drawing afterwards.
            DisplayManager.SpriteBatch.End();
            GraphicsDevice graphicsDevice = DisplayManager.Game.GraphicsDevice;
            graphicsDevice.SetRenderTarget(darknessMask);
            graphicsDevice.Clear(new Color(0, 0, 0));
            // Colour uses Max, so overlapping lights keep the brighter value instead of adding up.
            BlendState maxBlend = new BlendState()
            {
                AlphaBlendFunction = BlendFunction.Min,
                AlphaSourceBlend = Blend.One,
                AlphaDestinationBlend = Blend.One,
                ColorBlendFunction = BlendFunction.Max,
                ColorSourceBlend = Blend.One,
                ColorDestinationBlend = Blend.One
            };
            SpriteBatch spriteBatch = new SpriteBatch(graphicsDevice);
            spriteBatch.Begin(SpriteSortMode.Deferred, maxBlend);
            //Render the light map
            foreach( Entity bullet in bullets )
            {
                // Drawing 64 px lights at X-16 and 32 px lights at X both put the light's centre
                // at X+16.
                if( bullet.Label == "flare" || bullet.Label == "flare2" )
                {
                    DrawLight(spriteBatch, 64, bullet.X - 16, bullet.Y - 16, new Color(255, 128, 0));
                }
                if( bullet.Actor.AnimationName == "tear1" || bullet.Actor.AnimationName == "tear2" )
                {
                    DrawLight(spriteBatch, 32, bullet.X, bullet.Y, new Color(255, 128, 0));
                }
                if( bullet.Actor.AnimationName == "diamond1" || bullet.Actor.AnimationName == "diamond2" )
                {
                    DrawLight(spriteBatch, 32, bullet.X, bullet.Y, new Color(255, 128, 0));
                }
            }
            // A full charge makes fuyu's lantern glow. While following, the light shifts up to 16
            // px toward the player; for example, with the player 40 px away it moves 16 px that
            // way.
            if( lampCharge >= 1 )
            {
                float lightX = fuyu.X;
                float lightY = fuyu.Y;
                if( fuyu.Following )
                {
                    float dirX = player.X - fuyu.X;
                    float dirY = player.Y - fuyu.Y;
                    float magLight = (float)Math.Sqrt(dirX * dirX + dirY * dirY);
                    if( magLight < 16 )
                    {
                        lightX = fuyu.X + dirX;
                        lightY = fuyu.Y + dirY;
                    }
                    else
                    {
                        lightX = fuyu.X + dirX / magLight * 16;
                        lightY = fuyu.Y + dirY / magLight * 16;
                    }
                }
                DrawLight(spriteBatch, 64, lightX - 16, lightY - 16, new Color(255, 128, 0));
            }
            foreach(Entity lamp in lamps)
            {
                if( lamp.Actor.AnimationName != "lamp" )
                {
                    DrawLight(spriteBatch, 64, lamp.X - 16, lamp.Y - 16, new Color(255, 128, 0));
                }
            }
            foreach(Entity lamp in lamps2)
            {
                if( lamp.Actor.AnimationName != "lamp2" )
                {
                    // A lit lamp2 gets its light 8 px higher than a lamp's.
                    DrawLight(spriteBatch, 64, lamp.X - 16, lamp.Y - 24, new Color(255, 128, 0));
                }
            }
            spriteBatch.End();
            spriteBatch.Dispose();
            maxBlend.Dispose();

            DisplayManager.StartDrawing();
            if( healthBar != null )
            {
                // The bar's width is health times the texture width; at zero health it has no
                // width.
                healthBar.Actor.Width = health * healthBar.Actor.Texture.Width;
                healthBar.Actor.Height = healthBar.Actor.Texture.Height;
            }
            if( currentBoss != null )
            {
                UpdateBossPointer(currentBoss);
            }
            else
            {
                bossPointer.Visible = false;
            }
            if( invuln > 0 )
            {
                player.Actor.Color = new Color(128, 128, 128, 128);
            }
            else
            {
                player.Actor.Color = Color.White;
            }
            // Darkness shows only when darknessLevel is positive. Live flares thin it in steps,
            // and RGB is scaled by the same factor as alpha. For example, darknessLevel 0.5 with
            // no flare gives alpha 0.25, and a strong flare halves that.
            if( darknessLevel <= 0 )
            {
                darkness.Visible = false;
            }
            else
            {
                darkness.Visible = true;
                float flareBoost;
                if( darknessFlareTimer > 2.25f )
                {
                    flareBoost = 0.5f;
                }
                else if( darknessFlareTimer > 1.5f )
                {
                    flareBoost = 0.7f;
                }
                else if( darknessFlareTimer > 0.75f )
                {
                    flareBoost = 0.8f;
                }
                else
                {
                    flareBoost = 1f;
                }
                flareBoost *= darknessLevel * 0.5f;
                darkness.Actor.Color = new Color(0.1640625f * flareBoost, 0.20898438f * flareBoost, 0.2265625f * flareBoost, flareBoost);
            }
            // Health bar and boss pointer hide during dialogs and scripted player walks.
            if( talking || player.Walking )
            {
                if( healthBar != null )
                {
                    healthBar.Actor.Visible = false;
                }
                if( bossPointer != null )
                {
                    bossPointer.Actor.Visible = false;
                }
            }
            else
            {
                if( healthBar != null )
                {
                    healthBar.Actor.Visible = true;
                }
            }
            // The snow background scrolls with the camera; the map is drawn offset so the camera
            // point is at the screen centre.
            DisplayManager.DrawWrapped(ResourceManager.Textures.Get("snow-bg"), -Camera.X, -Camera.Y);
            LevelMap.Render(-Camera.X + DisplayManager.CenterX, -Camera.Y + DisplayManager.CenterY);
            SortActors();
            RenderActors(gameTime);
            if( !talking && !player.Walking )
            {
                // The hints bob 3 px up and down with the game clock.
                float bob = (float)(Math.Cos(gameTime.TotalGameTime.TotalSeconds * 1.6) * 3);
                if( bombHint && fuyu.Following )
                {
                    RenderHint("Bomb!", 25, 33 + bob, true);
                }
                if( attackHint )
                {
                    foreach(Entity barrier in LevelMap.Barriers)
                    {
                        // Attack hints mark ice blocks within a screen height of the player.
                        if( barrier.Label == "iceblock" && Math.Max(Math.Abs(barrier.X - player.X), Math.Abs(barrier.Y - player.Y)) < DisplayManager.GameHeight )
                        {
                            RenderHint("Attack!", barrier.X - 16, barrier.Y + bob + 16, false);
                        }
                    }
                }
            }
            if( !talking && !player.Walking )
            {
                if( fuyu.Following )
                {
                    // The charge bar grows upward from the bottom of a 14 px slot inside the
                    // lantern icon. Half charge gives 7 px starting 7 px below the slot's top, and
                    // the colour changes when full.
                    int barHeight = (int)(lampCharge * 14);
                    Actor topLamp = new Actor(this).SetPosition(1, 22).SetAbsolute(true);
                    if( lampCharge < 1 )
                    {
                        topLamp.SetTexture("tiny_lantern");
                    }
                    else
                    {
                        topLamp.SetTexture("tiny_lantern_full");
                    }
                    Actor furnace = new Actor(this).SetTexture("pixel").SetAbsolute(true).SetColor(new Color(45, 52, 56, 128));
                    furnace.X = topLamp.X + 7;
                    furnace.Y = topLamp.Y + 12;
                    furnace.Width = 9;
                    furnace.Height = 14;
                    Actor bar = new Actor(this).SetTexture("pixel").SetAbsolute(true);
                    bar.X = topLamp.X + 7;
                    bar.Y = topLamp.Y + 11 + 14 - barHeight + 1;
                    bar.Width = 9;
                    bar.Height = barHeight;
                    if( lampCharge < 1 )
                    {
                        bar.Color = new Color(115, 233, 229);
                    }
                    else
                    {
                        bar.Color = new Color(233, 150, 170);
                    }
                    furnace.Render(gameTime);
                    bar.Render(gameTime);
                    topLamp.Render(gameTime);
                }
            }
            if( !talking && !player.Walking && currentBoss != null )
            {
                // The boss bar draws one pixel per HP, centred at the bottom. For example, letty's
                // 200 gives a 202 px border with the remaining HP centred inside.
                int outlineWidth = currentBossMaxHP;
                Actor borderRect = new Actor(this).SetTexture("pixel").SetColor(new Color(84, 107, 116)).SetAbsolute(true);
                borderRect.X = DisplayManager.GameWidth / 2 - currentBossMaxHP / 2 - 1;
                borderRect.Y = DisplayManager.GameHeight - 14;
                borderRect.Width = outlineWidth + 2;
                borderRect.Height = 10;
                Actor bossRect = borderRect.Clone().SetColor(Color.White);
                bossRect.X = DisplayManager.GameWidth / 2 - currentBossHP / 2;
                bossRect.Y = DisplayManager.GameHeight - 13;
                bossRect.Width = currentBossHP;
                bossRect.Height = 8;
                borderRect.Render(gameTime);
                bossRect.Render(gameTime);
            }

            if( editing )
            {
                fileButtons.Render(gameTime);

                ResourceManager.Sprites.Get("pointer").Render(DisplayManager.PointerX, DisplayManager.PointerY);
            }
            if( paused )
            {
                pauseMenu.Render(gameTime);
            }
        }
        /// <summary>
        /// Builds a 15 by 15 map from scratch: about 80 percent of cells get a ground tile and the
        /// rest rock, rocks are grown into blocks, then each rock picks an edge tile from its
        /// neighbours.
        /// </summary>
        public LevelMap GenerateLevel(string name, string tilemap)
        {
            LevelMap level;
            ResourceManager.LevelMaps.EmptyMap(name, tilemap, out level);
            level.GridWidth = 15;
            level.GridHeight = 15;
            int[,] grid = new int[level.GridWidth, level.GridHeight];
            int impenetrable = level.GetTileByName("rock");
            for( int i = 0; i < level.GridWidth; i++ )
            {
                for( int j = 0; j < level.GridHeight; j++ )
                {
                    if( rand.NextDouble() < 0.8 )
                    {
                        // Ground picks: grass 50 percent, flower 20, tallgrass 10, dirtpatch 10,
                        // pebble 10.
                        double p = rand.NextDouble();
                        string type;
                        if( p < 0.5 )
                        {
                            type = "grass";
                        }
                        else if( p < 0.7 )
                        {
                            type = "flower";
                        }
                        else if( p < 0.8 )
                        {
                            type = "tallgrass";
                        }
                        else if( p < 0.9 )
                        {
                            type = "dirtpatch";
                        }
                        else
                        {
                            type = "pebble";
                        }
                        grid[i, j] = level.GetTileByName(type);
                    }
                    else
                    {
                        grid[i, j] = impenetrable;
                    }
                }
            }
            // Each rock also marks the cells left, up and up-left of it, so rocks become 2 by 2
            // blocks. For example, a rock at 3,3 fills 2,2 to 3,3. The loop only writes to cells
            // it has already passed, so added rocks do not spread again.
            for( int i = 0; i < level.GridWidth; i++ )
            {
                for( int j = 0; j < level.GridHeight; j++ )
                {
                    if(grid[i, j] == impenetrable)
                    {
                        if( i > 0 )
                        {
                            grid[i - 1, j] = impenetrable;
                            if( j > 0 )
                            {
                                grid[i - 1, j - 1] = impenetrable;
                            }
                        }
                        if( j > 0 )
                        {
                            grid[i, j - 1] = impenetrable;
                        }
                    }
                }
            }
            for( int i = 0; i < level.GridWidth; i++ )
            {
                for( int j = 0; j < level.GridHeight; j++ )
                {
                    string type = "rock";
                    if( grid[i, j] == impenetrable )
                    {
                        bool N = false;
                        bool S = false;
                        bool W = false;
                        bool E = false;
                        // A side counts as rock when it is the map edge or the neighbour tile's
                        // type is rock.
                        if( i == 0 || level.TileMap.Tiles[grid[i - 1, j]].Type == "rock" )
                        {
                            W = true;
                        }
                        if( i == level.GridWidth - 1 || level.TileMap.Tiles[grid[i + 1, j]].Type == "rock" )
                        {
                            E = true;
                        }
                        if( j == 0 || level.TileMap.Tiles[grid[i, j - 1]].Type == "rock" )
                        {
                            N = true;
                        }
                        if( j == level.GridHeight - 1 || level.TileMap.Tiles[grid[i, j + 1]].Type == "rock" )
                        {
                            S = true;
                        }
                        // A missing west neighbour picks a left piece, top or bottom when north or
                        // south is missing too, and the same holds for east. Otherwise a missing
                        // north or south picks rock-t or rock-b, and a rock closed on all four
                        // sides keeps plain rock.
                        if( !W )
                        {
                            if( !N )
                            {
                                type = "rock-lt";
                            }
                            else if( !S )
                            {
                                type = "rock-lb";
                            }
                            else
                            {
                                type = "rock-l";
                            }
                        }
                        else if( !E )
                        {
                            if( !N )
                            {
                                type = "rock-rt";
                            }
                            else if( !S )
                            {
                                type = "rock-rb";
                            }
                            else
                            {
                                type = "rock-r";
                            }
                        }
                        else if( !N )
                        {
                            type = "rock-t";
                        }
                        else if( !S )
                        {
                            type = "rock-b";
                        }
                        grid[i, j] = level.GetTileByName(type);
                    }
                }
            }
            level.Grid = grid;
            return level;
        }
        /// <summary>
        /// Closes the dialog, shows bullets again, clears any prompt and resets input so the
        /// closing press does not reach gameplay; it also restarts the frame count that mutes plate
        /// clicks.
        /// </summary>
        private void HideTalk()
        {
            frame = 0;
            StartAnimations();
            talking = false;
            leftTalk.Visible = false;
            rightTalk.Visible = false;
            talkBox.Visible = false;
            talkText.Visible = false;
            for( int i = 0; i < 3; i++)
            {
                optionBox[i].Visible = false;
                optionBoxSelected[i].Visible = false;
                optionText[i].Visible = false;
            }
            promptLine = null;
            InputManager.Reset();
        }
        /// <summary>
        /// A dialog already seen is skipped, but the queue is still resumed so a script waiting on
        /// it goes on.
        /// </summary>
        private void ShowTalkOnce(string name)
        {
            if( talkOnce.Contains(name) )
            {
                ResumeTagCommands("talk");
                return;
            }
            talkOnce.Add(name);
            story = ResourceManager.Stories.Get(name);
            line = 0;
            InputManager.Reset();
            ShowTalk();
        }
        private void ShowTalk(string name, bool silent = false)
        {
            story = ResourceManager.Stories.Get(name);
            line = 0;
            InputManager.Reset();
            ShowTalk(silent);
        }
        /// <summary>
        /// Shows the current line. Past the last line it closes, adds the last line's tag to
        /// tagSet, runs its command and resumes the queue; that path needs at least one line.
        /// </summary>
        private void ShowTalk(bool silent = false)
        {
            StopAnimations();
            // The debug dash skips straight past the end of the story.
            if( debugDash )
            {
                line = story.Lines.Count;
            }
            if( line >= story.Lines.Count )
            {
                SoundManager.PlaySound("Throw2");
                HideTalk();
                tagSet.Add(story.Lines[line - 1].Tag);
                DoOption(story.Lines[line - 1].Command);
                ResumeTagCommands("talk");
                return;
            }
            if( !silent )
            {
                if( InputManager.Held(GameCommand.Skip) )
                {
                    SoundManager.PlaySound("Throw2");
                }
                else
                {
                    SoundManager.PlaySound("tap2");
                }
            }
            StoryLine currentLine = story.Lines[line];
            talking = true;
            // A line with no message hides the text box and moves the choices up from 30 to 45;
            // each later choice sits 30 px lower.
            if( currentLine.Message == null )
            {
                talkBox.Visible = false;
                talkText.Visible = false;
                optionBox[0].Actor.SetPosition(25, 45);
            }
            else
            {
                talkBox.Visible = true;
                talkText.Visible = true;
                optionBox[0].Actor.SetPosition(25, 30);
            }
            for( int i = 0; i < optionBox.Count; i++)
            {
                if( i > 0 )
                {
                    optionBox[i].Y = optionBox[i - 1].Y + 30;
                }
                optionText[i].Y = optionBox[i].Y + 7;
                optionBoxSelected[i].Y = optionBox[i].Y;
            }

            // A speaker that is null or empty hides that portrait. Otherwise the sprite is the
            // speaker name plus "_talk", with the expression plus "_left" or "_right" as its
            // animation.
            if( currentLine.LeftSpeaker != null )
            {
                if( currentLine.LeftSpeaker == "" )
                {
                    leftTalk.Visible = false;
                }
                else
                {
                    leftTalk.Visible = true;
                    leftTalk.Actor.SetSprite(currentLine.LeftSpeaker + "_talk");
                    if( currentLine.LeftExpression != null )
                    {
                        leftTalk.Actor.SetAnimation(currentLine.LeftExpression + "_left");
                    }
                }
            }
            else
            {
                leftTalk.Visible = false;
            }
            if( currentLine.RightSpeaker != null )
            {
                if( currentLine.RightSpeaker == "" )
                {
                    rightTalk.Visible = false;
                }
                else
                {
                    rightTalk.Visible = true;
                    rightTalk.Actor.SetSprite(currentLine.RightSpeaker + "_talk");
                    if( currentLine.RightExpression != null )
                    {
                        rightTalk.Actor.SetAnimation(currentLine.RightExpression + "_right");
                    }
                }
            }
            else
            {
                rightTalk.Visible = false;
            }
            talkText.Actor.SetText(currentLine.Message);
            // Both portraits start greyed and pushed 50 px outward. The active speaker moves back
            // in, turns white, draws in front, and the text box shifts toward that side.
            talkBox.Actor.SetPosition(13, 132);
            talkText.Actor.SetPosition(22, 141);
            leftTalk.Actor.SetPosition(-50, 0);
            leftTalk.Depth = 0;
            leftTalk.Actor.Color = Color.Gray;
            rightTalk.Actor.SetPosition(50, 0);
            rightTalk.Depth = 0f;
            rightTalk.Actor.Color = Color.Gray;
            if( currentLine.ActiveSpeaker == "left" )
            {
                talkBox.Actor.SetPosition(25, 132);
                talkText.Actor.SetPosition(34, 141);
                leftTalk.Actor.SetPosition(0, 0);
                leftTalk.Depth = 1f;
                leftTalk.Actor.Color = Color.White;
            }
            else if( currentLine.ActiveSpeaker == "right" )
            {
                talkBox.Actor.SetPosition(1, 132);
                talkText.Actor.SetPosition(10, 141);
                rightTalk.Actor.SetPosition(0, 0);
                rightTalk.Depth = 1f;
                rightTalk.Actor.Color = Color.White;
            }
            for( int i = 0; i < 3; i++ )
            {
                optionBox[i].Visible = false;
                optionBoxSelected[i].Visible = false;
                optionText[i].Visible = false;
            }
            // Choices build a new Selector whose three slots call DoOption1 to DoOption3, on
            // select or on the extra action slot.
            if( currentLine.Actions != null )
            {
                prompt = new Selector(ChangeSelection);
                for( int i = 0; i < currentLine.Actions.Count; i++ )
                {
                    optionBox[i].Visible = true;
                    optionBoxSelected[i].Visible = true;
                    optionText[i].Visible = true;
                    optionText[i].Actor.Text = currentLine.Actions[i].Option;
                    Action selectEvent;
                    if( i == 0 )
                    {
                        selectEvent = DoOption1;
                    }
                    else if( i == 1 )
                    {
                        selectEvent = DoOption2;
                    }
                    else
                    {
                        selectEvent = DoOption3;
                    }
                    prompt.Add(optionBoxSelected[i].Actor, optionBox[i].Actor, selectEvent, null, selectEvent);
                }
                prompt.Unselect();
                promptLine = currentLine;
            }
        }
        private void ChangeSelection()
        {
            SoundManager.PlaySound("tap2");
        }
        /// <summary>
        /// Runs a story command. Skip is reset first so a held skip does not race through the next
        /// dialog. Null or empty means nothing more, a few names do fixed actions, and any other
        /// text is the name of the next story.
        /// </summary>
        private void DoOption(string command)
        {
            InputManager.Reset(GameCommand.Skip);
            HideTalk();
            if( command == null )
            {
                return;
            }
            if( command == "" )
            {
                return;
            }
            InputManager.Reset();
            if( command == "menu" )
            {
                SceneManager.Start(new SceneMenu());
            }
            else if( command == "follow1" )
            {
                fuyu.Solid = false;
                fuyu.Actor.AnimationName = "walk_right"; //Transition animation to look right
                // The gate changes cover 7 by 7 tiles around fuyu and around a point 128 px to its
                // left.
                OpenGates(fuyu.X, fuyu.Y);
                CloseGates(fuyu.X - 128, fuyu.Y);
            }
            else if( command == "alone1" )
            {
                SoundManager.PlayMusic("title", 1, false);
            }
            else if( command == "puzzlereset" )
            {
                ResetPuzzle();
                ShowTalk("need-help-yes");
            }
            else if( command == "puzzlereset2" )
            {
                ResetPuzzle();
                ShowTalk("need-help-twenty-yes");
            }
            else if( command == "cirnogone" )
            {
                SoundManager.PlayMusic("title", 1, false);
            }
            else if( command == "goodend" )
            {
                SceneManager.Start(new SceneEpilogue("good"));
            }
            else if( command == "badend" )
            {
                // The bad-end epilogue needs fuyu following; otherwise it goes back to the menu.
                if( fuyu.Following )
                {
                    SceneManager.Start(new SceneEpilogue("bad"));
                }
                else
                {
                    SceneManager.Start(new SceneMenu());
                }
            }
            else
            {
                ShowTalk(command);
            }
        }
        private void DoOption1()
        {
            DoOption(0);
        }
        private void DoOption2()
        {
            DoOption(1);
        }
        private void DoOption3()
        {
            DoOption(2);
        }
        /// <summary>
        /// A chosen option adds its tag to tagSet and runs its command, then the queue resumes
        /// after the dialog ends.
        /// </summary>
        private void DoOption(int i)
        {
            SoundManager.PlaySound("select");
            tagSet.Add(promptLine.Actions[i].Tag);
            DoOption(promptLine.Actions[i].Command);
            ResumeTagCommands("talk");
        }
        private void Unpause()
        {
            SoundManager.PlaySound("Throw2");
            paused = false;
        }
        private void ShowOptions()
        {
            SoundManager.PlaySound("select");
            SceneManager.Popup(new SceneConfig());
        }
        private void MainMenu()
        {
            SoundManager.PlaySound("select");
            SceneManager.Start(new SceneMenu());
        }
        /// <summary>
        /// Converts pixels to tiles by truncation. For example, x 70 with 32 px tiles is tile 2.
        /// </summary>
        private void DoTagCommands(float x, float y)
        {
            int tileI = (int)(x / LevelMap.TileMap.TileWidth);
            int tileJ = (int)(y / LevelMap.TileMap.TileHeight);
            DoTagCommands(tileI, tileJ);
        }
        /// <summary>
        /// Cells outside the grid are ignored; a cell with no tag runs nothing.
        /// </summary>
        private void DoTagCommands(int tileI, int tileJ)
        {
            if( tileI < 0 || tileI >= LevelMap.GridWidth || tileJ < 0 || tileJ >= LevelMap.GridHeight )
            {
                return;
            }
            DoTagCommands(LevelMap.TagGrid[tileI, tileJ]);
        }
        /// <summary>
        /// Called by TryWalkEnd, by dialog ends and when a follow cuts a walk short. Each pass
        /// bumps the front tag's Bookmark past the walk or talk it parked on, then runs it from
        /// there with fromQueue true.
        /// </summary>
        private void ResumeTagCommands(string from, string who = null)
        {
            // The loop goes on while the tag at the front finishes. A resumed tag that returns
            // false has parked itself on its next walk or talk: it stays at the front with its
            // new bookmark, and the loop stops until that walk or talk ends.
            while( commandQueue.Count > 0 )
            {
                commandQueue[0].Bookmark++;
                if( DoTagCommands(commandQueue[0], commandQueue[0].Bookmark, true) )
                {
                    commandQueue.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Runs a tag's commands from index on. It returns true when the tag finished or is null,
        /// and false when it parked on a walk or talk or when a fresh call hits a tag that is
        /// already queued.
        /// </summary>
        private bool DoTagCommands(Tag tag, int index = 0, bool fromQueue = false)
        {
            if( tag == null )
            {
                return true;
            }
            if( !fromQueue )
            {
                foreach(Tag queued in commandQueue)
                {
                    if( tag == queued )
                    {
                        Error.LogWarning("Extra tag command ignored:" + tag.Name);
                        return false;
                    }
                }
            }
            // A fresh run starts with conditions passing. A resumed tag keeps its condition state,
            // so a ? block can span a walk or talk.
            if( !fromQueue )
            {
                tag.ConditionCheck = true;
            }
            for(int ti = index; ti < tag.Commands.Count; ti++ )
            {
                TagCommand command = tag.Commands[ti];
                // A ? command sets whether the commands after it run, until the next ?. Every
                // parameter must match, and a Not mark flips the one it belongs to. On a tile tag,
                // on and off test whether the tile is plate_down; other names test tagSet.
                if( command.Name == "?" )
                {
                    tag.ConditionCheck = true;
                    for(int i = 0; i < command.Parameters.Count; i++)
                    {
                        bool wanted = !command.Not[i];
                        bool actual;
                        if( !tag.IsRegion && command.Parameters[i] == "on" )
                        {
                            actual = false;
                            if( LevelMap.Grid[tag.I, tag.J] == LevelMap.GetTileByName("plate_down") )
                            {
                                actual = true;
                            }
                        }
                        else if( !tag.IsRegion && command.Parameters[i] == "off" )
                        {
                            actual = true;
                            if( LevelMap.Grid[tag.I, tag.J] == LevelMap.GetTileByName("plate_down") )
                            {
                                actual = false;
                            }
                        }
                        else
                        {
                            actual = tagSet.Contains(command.Parameters[i]);
                        }
                        if( wanted != actual )
                        {
                            tag.ConditionCheck = false;
                            break;
                        }
                    }
                }
                else if( tag.ConditionCheck && command.Repeat != 0 )
                {
                    // Repeat 0 means spent and 1 means once, set to 0 as it runs; any other
                    // non-zero value runs every time.
                    if( command.Repeat == 1 )
                    {
                        command.Repeat = 0;
                    }
                    if( command.Name == "open" || command.Name == "close" || command.Name == "switch" || command.Name == "do" )
                    {
                        // Open, close, switch and do also add their first name to tagSet, so later
                        // conditions can test that they ran.
                        if( command.Parameters.Count > 0 )
                        {
                            SearchAndExecute(command);
                            tagSet.Add(command.Parameters[0]);
                        }
                    }
                    if( command.Parameters.Count > 1 )
                    {
                        // Walk commands take who and where. Modes: walk 0, straight; hwalk 1,
                        // horizontal only; vwalk 2, vertical only; hvwalk 3, horizontal then
                        // vertical; vhwalk 4, vertical then horizontal.
                        if( command.Name == "walk" || command.Name == "hwalk" || command.Name == "vwalk" || command.Name == "hvwalk" || command.Name == "vhwalk" )
                        {
                            if( command.Name == "walk" )
                            {
                                WalkTo(0, command.Parameters[0], command.Parameters[1]);
                            }
                            if( command.Name == "hwalk" )
                            {
                                WalkTo(1, command.Parameters[0], command.Parameters[1]);
                            }
                            if( command.Name == "vwalk" )
                            {
                                WalkTo(2, command.Parameters[0], command.Parameters[1]);
                            }
                            if( command.Name == "hvwalk" )
                            {
                                WalkTo(3, command.Parameters[0], command.Parameters[1]);
                            }
                            if( command.Name == "vhwalk" )
                            {
                                WalkTo(4, command.Parameters[0], command.Parameters[1]);
                            }
                            // With commands left, the tag is bookmarked on this walk and queued on
                            // a fresh run, then stops until TryWalkEnd resumes it. A walk as the
                            // last command finishes the tag at once while the walk plays out.
                            if( ti + 1 < tag.Commands.Count )
                            {
                                tag.Bookmark = ti;
                                if( !fromQueue )
                                {
                                    commandQueue.Add(tag);
                                }
                                return false;
                            }
                            else
                            {
                                return true;
                            }
                        }
                        // Follow puts fuyu behind the player. The follow buffer is filled with
                        // points evenly spaced from fuyu toward the player, so row 0 is fuyu's
                        // spot and the newest is 95 percent of the way, and fuyu does not jump.
                        if( command.Name == "follow" && command.Parameters[1] == "kokoro" && command.Parameters[0] == "fuyu" )
                        {
                            fuyu.Solid = false;
                            fuyu.Following = true;
                            if( fuyu.Walking )
                            {
                                fuyu.Walking = false;
                                ResumeTagCommands("walk", "fuyu");
                            }
                            for( int i = 0; i < followLength; i++ )
                            {
                                fuyuFollow[i, 0] = ( ( player.X - fuyu.X ) * i / followLength + fuyu.X );
                                fuyuFollow[i, 1] = ( ( player.Y - fuyu.Y ) * i / followLength + fuyu.Y );
                            }
                        }
                        // Teleport moves fuyu, letty or the player to the first tile tag of that
                        // name; region tags are skipped.
                        if( command.Name == "tp" )
                        {
                            Entity entity = null;
                            if( command.Parameters[0] == "fuyu" )
                            {
                                entity = fuyu;
                            }
                            if( command.Parameters[0] == "letty" )
                            {
                                entity = letty;
                            }
                            if( command.Parameters[0] == "kokoro" )
                            {
                                entity = player;
                            }
                            if( entity != null )
                            {
                                List<Tag> tags;
                                if( LevelMap.TagSearch.TryGetValue(command.Parameters[1], out tags) )
                                {
                                    foreach( Tag searched in tags )
                                    {
                                        if( !searched.IsRegion )
                                        {
                                            entity.X = searched.I * LevelMap.TileMap.TileWidth;
                                            entity.Y = searched.J * LevelMap.TileMap.TileHeight;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Look keeps the animation's stand or walk part and swaps the facing, for
                        // example walk_left to walk_up.
                        if( command.Name == "look" )
                        {
                            Entity entity = null;
                            if( command.Parameters[0] == "fuyu" )
                            {
                                entity = fuyu;
                            }
                            if( command.Parameters[0] == "letty" )
                            {
                                entity = letty;
                            }
                            if( command.Parameters[0] == "kokoro" )
                            {
                                entity = player;
                            }
                            if( entity != null )
                            {
                                entity.Actor.AnimationName = entity.Actor.AnimationName.Split('_')[0] + "_" + command.Parameters[1];
                            }
                        }
                    }
                    if( command.Parameters.Count > 0 )
                    {
                        if( command.Name == "weather" )
                        {
                            weatherTarget = command.Parameters[0];
                        }
                        // The cirno fight starts with 50 HP and one ice rock at once; letty's
                        // starts with 200 HP in phase one with boss music.
                        if( command.Name == "fight" )
                        {
                            if( command.Parameters[0] == "cirno" )
                            {
                                currentBoss = cirno;
                                currentBossMaxHP = 50;
                                currentBossHP = currentBossMaxHP;
                                cirnoTimer = 1;
                                SoundManager.PlaySound("fireball");
                                Entity rock = MakeBullet(EntityCatalog.IceRock, player.X, player.Y - 200, 0, 150, 4);
                                rock.Catcher = MakeBullet(EntityCatalog.IceShadow, player.X, player.Y, 0, 0, 4);
                            }
                            if( command.Parameters[0] == "letty" )
                            {
                                currentBoss = letty;
                                currentBossMaxHP = 200;
                                currentBossHP = currentBossMaxHP;
                                lettyMode = 1;
                                lettyTimer = 0;
                                SoundManager.PlayMusic("boss", 1, true);
                            }
                        }
                        if( command.Name == "clear" )
                        {
                            ClearRegion(command.Parameters[0]);
                        }
                        // Talk adds its story name to tagSet, then parks the tag as a walk does if
                        // commands follow.
                        if( command.Name == "talk" )
                        {
                            tagSet.Add(command.Parameters[0]);
                            if( ti + 1 < tag.Commands.Count )
                            {
                                tag.Bookmark = ti;
                                if( !fromQueue )
                                {
                                    commandQueue.Add(tag);
                                }
                                ShowTalk(command.Parameters[0], false);
                                return false;
                            }
                            else
                            {
                                ShowTalk(command.Parameters[0], false);
                                return true;
                            }
                        }
                        if( command.Name == "set" )
                        {
                            foreach(string set in command.Parameters)
                            {
                                tagSet.Add(set);
                            }
                        }
                        if( command.Name == "unset" )
                        {
                            foreach(string set in command.Parameters)
                            {
                                tagSet.Remove(set);
                            }
                        }
                        // Toggle flips each named flag; a name given twice flips back.
                        if( command.Name == "toggle" )
                        {
                            foreach(string set in command.Parameters )
                            {
                                if( tagSet.Contains(set) )
                                {
                                    tagSet.Remove(set);
                                }
                                else
                                {
                                    tagSet.Add(set);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Starts a scripted walk for kokoro, fuyu or letty toward the first tile tag named where.
        /// Unknown names or missing targets start nothing.
        /// </summary>
        private void WalkTo(int mode, string who, string where)
        {
            Entity entity;
            if( who == "kokoro" )
            {
                entity = player;
            }
            else if( who == "fuyu" )
            {
                entity = fuyu;
            }
            else if( who == "letty" )
            {
                entity = letty;
            }
            else
            {
                return;
            }
            Tag target = null;
            List<Tag> tags;
            if( LevelMap.TagSearch.TryGetValue(where, out tags) )
            {
                foreach(Tag searched in tags)
                {
                    if( !searched.IsRegion )
                    {
                        target = searched;
                        break;
                    }
                }
            }
            if( target == null )
            {
                return;
            }
            entity.Walking = true;
            entity.WalkMode = mode;
            entity.WalkTarget = new Vector2(target.I * LevelMap.TileMap.TileWidth, target.J * LevelMap.TileMap.TileHeight);
        }
        /// <summary>
        /// Applies open, close, switch or do to every tag with each given name. Open empties tagged
        /// cells, close restores the recorded contents, switch flips each layer on its own, and do
        /// runs those tags' scripts.
        /// </summary>
        private void SearchAndExecute(TagCommand cmd)
        {
            string parameter;
            switch( cmd.Name )
            {
                case "open":
                {
                    for(int i = 0; i < cmd.Parameters.Count; i++)
                    {
                        parameter = cmd.Parameters[i];
                        List<Tag> tags;
                        if( LevelMap.TagSearch.TryGetValue(parameter, out tags) )
                        {
                            foreach(Tag tag in tags)
                            {
                                if( !tag.IsRegion )
                                {
                                    LevelMap.Grid[tag.I, tag.J] = 0;
                                    LevelMap.EntityGrid[tag.I, tag.J] = 0;
                                }
                            }
                        }
                    }
                    break;
                }
                case "close":
                {
                    for (int i = 0; i < cmd.Parameters.Count; i++)
                    {
                        parameter = cmd.Parameters[i];
                        List<Tag> tags;
                        if( LevelMap.TagSearch.TryGetValue(parameter, out tags) )
                        {
                            foreach(Tag tag in tags)
                            {
                                if( !tag.IsRegion )
                                {
                                    LevelMap.Grid[tag.I, tag.J] = tag.TileID;
                                    LevelMap.EntityGrid[tag.I, tag.J] = tag.EntityID;
                                }
                            }
                        }
                    }
                    break;
                }
                case "switch":
                {
                    for (int i = 0; i < cmd.Parameters.Count; i++)
                    {
                        parameter = cmd.Parameters[i];
                        List<Tag> tags;
                        if( LevelMap.TagSearch.TryGetValue(parameter, out tags) )
                        {
                            foreach(Tag tag in tags)
                            {
                                if( !tag.IsRegion )
                                {
                                    if( LevelMap.Grid[tag.I, tag.J] == 0 )
                                    {
                                        LevelMap.Grid[tag.I, tag.J] = tag.TileID;
                                    }
                                    else
                                    {
                                        LevelMap.Grid[tag.I, tag.J] = 0;
                                    }
                                    if( LevelMap.EntityGrid[tag.I, tag.J] == 0 )
                                    {
                                        LevelMap.EntityGrid[tag.I, tag.J] = tag.EntityID;
                                    }
                                    else
                                    {
                                        LevelMap.EntityGrid[tag.I, tag.J] = 0;
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
                case "do":
                {
                    for (int i = 0; i < cmd.Parameters.Count; i++)
                    {
                        parameter = cmd.Parameters[i];
                        List<Tag> tags;
                        if( LevelMap.TagSearch.TryGetValue(parameter, out tags) )
                        {
                            foreach(Tag tag in tags)
                            {
                                // Do runs tags of every kind, regions too, as fresh runs, so a tag
                                // already waiting in the queue is skipped with a warning.
                                DoTagCommands(tag);
                            }
                        }
                    }
                    break;
                }
            }
        }
        private void OpenGates(float x, float y)
        {
            int tileI = (int)(x / LevelMap.TileMap.TileWidth);
            int tileJ = (int)(y / LevelMap.TileMap.TileHeight);
            OpenGates(tileI, tileJ);
        }
        /// <summary>
        /// Scans 7 by 7 tiles centred on the given tile, clipped to the map, and clears the tile of
        /// each cell whose entity id is 13.
        /// </summary>
        private void OpenGates(int tileI, int tileJ)
        {
            for( int i = Math.Max(tileI - 3, 0); i < Math.Min(tileI + 4, LevelMap.GridWidth); i++ )
            {
                for( int j = Math.Max(tileJ - 3, 0); j < Math.Min(tileJ + 4, LevelMap.GridHeight); j++ )
                {
                    if( LevelMap.EntityGrid[i, j] == 13 )
                    {
                        LevelMap.Grid[i, j] = 0;
                    }
                }
            }
        }
        private void CloseGates(float x, float y)
        {
            int tileI = (int)(x / LevelMap.TileMap.TileWidth);
            int tileJ = (int)(y / LevelMap.TileMap.TileHeight);
            CloseGates(tileI, tileJ);
        }
        /// <summary>
        /// Same 7 by 7 scan, but puts the barrier tile on cells whose entity id is 13.
        /// </summary>
        private void CloseGates(int tileI, int tileJ)
        {
            for( int i = Math.Max(tileI - 3, 0); i < Math.Min(tileI + 4, LevelMap.GridWidth); i++ )
            {
                for( int j = Math.Max(tileJ - 3, 0); j < Math.Min(tileJ + 4, LevelMap.GridHeight); j++ )
                {
                    if( LevelMap.EntityGrid[i, j] == 13 )
                    {
                        LevelMap.Grid[i, j] = LevelMap.GetTileByName("barrier");
                    }
                }
            }
        }
        /// <summary>
        /// Distance as the larger of the x and y gaps. With no index it measures to fuyu itself; an
        /// index reads a fuyuList slot, and unused slots are far away at the map corner.
        /// </summary>
        private float DistanceToFuyu(int i = -1)
        {
            if( i == -1 )
            {
                return Math.Max(Math.Abs(player.X - fuyu.X), Math.Abs(player.Y - fuyu.Y));
            }
            else
            {
                return Math.Max(Math.Abs(player.X - fuyuList[i, 0]), Math.Abs(player.Y - fuyuList[i, 1]));
            }
        }
        /// <summary>
        /// Takes the push blocks standing in the regions named name out of the level. Barriers with
        /// negative Lifespan are kept, and no tile is touched.
        /// </summary>
        private void ClearRegion(string name)
        {
            foreach(Region region in LevelMap.Regions)
            {
                if(region.Tag.Name != name )
                {
                    continue;
                }
                // All regions with the name are scanned. After RemoveAt the index steps back so
                // the barrier that slid into the slot is checked.
                for(int i = 0; i < LevelMap.Barriers.Count; i++)
                {
                    Entity barrier = LevelMap.Barriers[i];
                    if( barrier.Lifespan < 0 )
                    {
                        continue;
                    }
                    if( barrier.Label != "pushblock" )
                    {
                        continue;
                    }
                    if( InsideRegion(barrier, region) )
                    {
                        ActorList.Remove(LevelMap.Barriers[i].Actor);
                        LevelMap.Barriers.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the puzzle the player stands in. It removes its push blocks, restores its tiles
        /// and entities from the copy taken at Start, resets its tags, puts out temporarily lit
        /// lamps, and moves the player and a following fuyu to the respawn point.
        /// </summary>
        private void ResetPuzzle()
        {
            if( currentPuzzle == null )
            {
                return;
            }
            // Restarting the frame count mutes the clicks of plates pressed again by the restored
            // blocks.
            frame = 0;
            ClearRegion(currentPuzzle);
            foreach(Region region in LevelMap.Regions)
            {
                if(region.Tag.Name != currentPuzzle )
                {
                    continue;
                }
                int firstI = region.X / LevelMap.TileMap.TileWidth;
                int firstJ = region.Y / LevelMap.TileMap.TileHeight;
                // Tile bounds cover cells fully inside the region. For example, x 64 and width 96
                // with 32 px tiles covers columns 2 to 4.
                int lastI = ( region.X + region.Width ) / LevelMap.TileMap.TileWidth;
                int lastJ = ( region.Y + region.Height ) / LevelMap.TileMap.TileHeight;
                for( int i = firstI; i < lastI; i++ )
                {
                    for(int j = firstJ; j < lastJ; j++ )
                    {
                        if( i < 0 || j < 0 || i >= LevelMap.GridWidth || j >= LevelMap.GridHeight )
                        {
                            continue;
                        }
                        int original = tempLevelMap.Grid[i, j];
                        int originalEntity = tempLevelMap.EntityGrid[i, j];
                        // Collected pickups are not put back.
                        if( original != LevelMap.TileMap.GetTileByName("mask") && original != LevelMap.TileMap.GetTileByName("mask2") && original != LevelMap.TileMap.GetTileByName("mask3") && original != LevelMap.TileMap.GetTileByName("sweet_bean_bun") )
                        {
                            LevelMap.Grid[i, j] = original;
                        }
                        LevelMap.EntityGrid[i, j] = originalEntity;
                        // Character markers are not put back, and puzzle and heart blocks come
                        // back as fresh barriers; ice blocks are not respawned.
                        if( originalEntity == EntityCatalog.GetID("player") || originalEntity == EntityCatalog.GetID("fuyu") || originalEntity == EntityCatalog.GetID("letty") || originalEntity == EntityCatalog.GetID("cirno") )
                        {
                            LevelMap.EntityGrid[i, j] = 0;
                        }
                        if( originalEntity == EntityCatalog.GetID("puzzle block") || originalEntity == EntityCatalog.GetID("heart block") )
                        {
                            Entity block = EntityCatalog.GetByID(originalEntity).Clone(this);
                            block.X = i * LevelMap.TileMap.TileWidth;
                            block.Y = j * LevelMap.TileMap.TileHeight;
                            block.OldX = block.X;
                            block.OldY = block.Y;
                            LevelMap.Barriers.Add(block);
                            LevelMap.EntityGrid[i, j] = 0;
                        }
                        Tag tag = LevelMap.TagGrid[i, j];
                        if( tag != null )
                        {
                            if( tag.Not )
                            {
                                LevelMap.Grid[i, j] = 0;
                                LevelMap.EntityGrid[i, j] = 0;
                            }
                            tag.Reset();
                        }
                    }
                }
                // Non-puzzle regions lying fully inside the puzzle also get their tags reset.
                foreach(Region innerRegion in LevelMap.Regions)
                {
                    if( innerRegion.Tag.Name.Contains("puzzle") )
                    {
                        continue;
                    }
                    if( innerRegion.X >= region.X && innerRegion.X + innerRegion.Width <= region.X + region.Width && innerRegion.Y >= region.Y && innerRegion.Y + innerRegion.Height <= region.Y + region.Height )
                    {
                        innerRegion.Tag.Reset();
                    }
                }
            }
            // Only lamps on a timed light are put out; lamps lit for good keep their light.
            foreach(Entity lamp in lamps)
            {
                if( lamp.Actor.AnimationName == "lamp_lit" )
                {
                    lamp.Actor.AnimationName = "lamp";
                    lamp.Lifespan = 0;
                }
            }
            List<Tag> respawn;
            if( LevelMap.TagSearch.TryGetValue(currentPuzzle + "-respawn", out respawn) )
            {
                // The respawn spot is the first tag named after the puzzle plus "-respawn", at 32
                // px per tile.
                player.X = respawn[0].I * 32;
                player.Y = respawn[0].J * 32;
            }
            if( fuyu.Following )
            {
                fuyu.X = player.X + 8;
                fuyu.Y = player.Y - 10;
                for(int i = 0; i < followLength; i++)
                {
                    fuyuFollow[i, 0] = ( ( player.X - fuyu.X ) * i / followLength + fuyu.X );
                    fuyuFollow[i, 1] = ( ( player.Y - fuyu.Y ) * i / followLength + fuyu.Y );
                }
            }
        }
        /// <summary>
        /// Clears the tile of every cell whose entity id is 13 and hides every puzzle and heart
        /// block.
        /// </summary>
        private void OpenAllGates()
        {
            for( int i = 0; i < LevelMap.GridWidth; i++ )
            {
                for( int j = 0; j < LevelMap.GridHeight; j++ )
                {
                    if( LevelMap.EntityGrid[i, j] == 13 )
                    {
                        LevelMap.Grid[i, j] = 0;
                    }
                }
            }
            foreach(Entity barrier in LevelMap.Barriers)
            {
                if( barrier.Actor.AnimationName == "puzzleblock" )
                {
                    barrier.Solid = false;
                    barrier.Visible = false;
                }
                else if( barrier.Actor.AnimationName == "heartblock" )
                {
                    barrier.Solid = false;
                    barrier.Visible = false;
                }
            }
        }
        /// <summary>
        /// Puts the bush tile on every cell whose entity id is 13.
        /// </summary>
        private void CloseAllGates()
        {
            for(int i = 0; i < LevelMap.GridWidth; i++ )
            {
                for(int j = 0; j < LevelMap.GridHeight; j++ )
                {
                    if( LevelMap.EntityGrid[i, j] == 13 )
                    {
                        LevelMap.Grid[i, j] = LevelMap.GetTileByName("bush");
                    }
                }
            }
        }
        /// <summary>
        /// Turns every hostile bullet into friendly debris that fades within at most one second.
        /// For example, Age 2 of Lifespan 8 gets 1 second, and Age 7.5 gets 0.5 seconds. The
        /// player's fans and flares keep going.
        /// </summary>
        private void ClearBullets()
        {
            foreach(Entity bullet in bullets)
            {
                if( bullet.Label != "fan" && bullet.Label != "flare" && bullet.Label != "flare2" )
                {
                    bullet.Label = "friendly";
                    bullet.Lifespan = Math.Min(bullet.Lifespan - bullet.Age, 1f);
                    bullet.Age = 0;
                }
            }
        }
        /// <summary>
        /// Clones the template as a bullet with position, velocity, acceleration and lifespan. It
        /// sets OldX and OldY to the spawn point, which flares orbit, and adds it to bullets, where
        /// Update drives it.
        /// </summary>
        private Entity MakeBullet(Entity baseEntity, float x, float y, float vx, float vy, float ax, float ay, float lifespan)
        {
            Entity result = baseEntity.Clone(this);
            result.Actor.SetPosition(x, y);
            result.VX = vx;
            result.VY = vy;
            result.AX = ax;
            result.AY = ay;
            result.Lifespan = lifespan;
            result.OldX = x;
            result.OldY = y;
            bullets.Add(result);
            return result;
        }
        private Entity MakeBullet(Entity baseEntity, float x, float y, float vx, float vy, float lifespan)
        {
            return MakeBullet(baseEntity, x, y, vx, vy, 0, 0, lifespan);
        }
        /// <summary>
        /// Every hit snares the player for 0.15 seconds. Health drops only without immunity, unless
        /// invulnSafe is false, and each loss gives a second of immunity. Dropping below zero
        /// clamps to 0 and opens the early bad end if the letty fight never started, else the
        /// normal one.
        /// </summary>
        private void HurtPlayer(bool invulnSafe = true)
        {
            damageSnare = 0.15f;
            SoundManager.PlaySound("DamageRevised");
            if( invuln <= 0 || !invulnSafe )
            {
                health--;
                invuln = 1;
                if( health < 0 )
                {
                    health = 0;
                    if( lettyMode == 0 )
                    {
                        SoundManager.PlaySound("die");
                        ShowTalk("premature-bad-end", true);
                    }
                    else
                    {
                        SoundManager.PlaySound("die");
                        ShowTalk("bad-end", true);
                    }
                }
            }
        }
        /// <summary>
        /// Every boss hit, heavy or light, takes exactly one HP; only light hits play the knock
        /// here.
        /// </summary>
        private void HurtTarget(Entity target, bool heavy = false)
        {
            if( heavy )
            {
                if( heavyHitDelay <= 0 )
                {
                    heavyHitDelay = 0;
                }
            }
            else
            {
                SoundManager.PlaySound("knock2");
            }
            currentBossHP--;
        }
        /// <summary>
        /// Only entities labelled player or pushblock can stand on a tile. The test uses the centre
        /// of the collision box; for example, a box from 8 to 24 on an entity at x 60 gives 76,
        /// tile 2 with 32 px tiles.
        /// </summary>
        private bool IsOnTile(Entity entity, int i, int j)
        {
            if( entity.Label != "player" && entity.Label != "pushblock" )
            {
                return false;
            }
            CollisionBox box = entity.Actor.Sprite.CollisionBox;
            float cx = entity.X + ( box.Left + box.Right ) / 2;
            float cy = entity.Y + ( box.Top + box.Bottom ) / 2;
            int tileI = (int)( cx / LevelMap.TileMap.TileWidth );
            int tileJ = (int)( cy / LevelMap.TileMap.TileHeight );
            if( tileI == i && tileJ == j )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only on the frame the collision box centre moves from outside the region to inside.
        /// Bounds include the left and top edges but not the right and bottom.
        /// </summary>
        private bool EnteredRegion(Entity entity, Region region)
        {
            CollisionBox box = entity.Actor.Sprite.CollisionBox;
            float cx = entity.X + ( box.Left + box.Right ) / 2;
            float cy = entity.Y + ( box.Top + box.Bottom ) / 2;
            float oldCX = entity.OldX + ( box.Left + box.Right ) / 2;
            float oldCY = entity.OldY + ( box.Top + box.Bottom ) / 2;
            if( oldCX >= region.X && oldCX < region.X + region.Width && oldCY >= region.Y && oldCY < region.Y + region.Height )
            {
                return false;
            }
            if( cx >= region.X && cx < region.X + region.Width && cy >= region.Y && cy < region.Y + region.Height )
            {
                return true;
            }
            return false;
        }
        private bool InsideRegion(Entity entity, Region region)
        {
            CollisionBox box = entity.Actor.Sprite.CollisionBox;
            float cx = entity.X + ( box.Left + box.Right ) / 2;
            float cy = entity.Y + ( box.Top + box.Bottom ) / 2;
            if( cx >= region.X && cx < region.X + region.Width && cy >= region.Y && cy < region.Y + region.Height )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Freezes the scene for a dialog. It snaps the camera onto the player, turns walk
        /// animations into stand for the player and the three characters, and hides bullets, which
        /// StartAnimations shows again.
        /// </summary>
        private void StopAnimations()
        {
            Camera.Set(player.X + 16, player.Y + 16);
            player.Actor.UseAltCoords = true;
            player.Actor.AltX = Camera.X - 16;
            player.Actor.AltY = Camera.Y - 16;
            player.Actor.AnimationName = player.Actor.AnimationName.Replace("walk", "stand");
            fuyu.Actor.AnimationName = fuyu.Actor.AnimationName.Replace("walk", "stand");
            cirno.Actor.AnimationName = cirno.Actor.AnimationName.Replace("walk", "stand");
            letty.Actor.AnimationName = letty.Actor.AnimationName.Replace("walk", "stand");
            foreach(Entity entity in bullets)
            {
                entity.Visible = false;
            }
        }
        private void StartAnimations()
        {
            foreach( Entity entity in bullets )
            {
                entity.Visible = true;
            }
        }
        /// <summary>
        /// Copies both grids cell by cell into new arrays, so later changes to the live map do not
        /// reach the copy.
        /// </summary>
        private void CreateTempLevelMap()
        {
            tempLevelMap = new LevelMap();
            int[,] grid = new int[LevelMap.GridWidth, LevelMap.GridHeight];
            int[,] entities = new int[LevelMap.GridWidth, LevelMap.GridHeight];
            for(int i = 0; i < LevelMap.GridWidth; i++)
            {
                for(int j = 0; j < LevelMap.GridHeight; j++)
                {
                    grid[i, j] = LevelMap.Grid[i, j];
                    entities[i, j] = LevelMap.EntityGrid[i, j];
                }
            }
            tempLevelMap.Grid = grid;
            tempLevelMap.EntityGrid = entities;
        }
        /// <summary>
        /// Points at a boss that is off screen. The edge the boss is further past wins, and the
        /// pointer's other coordinate is clamped 8 px inside the screen. For example, a boss 40 px
        /// left of the screen and 10 px below it gets a horizontal pointer on the left edge.
        /// </summary>
        private void UpdateBossPointer(Entity target)
        {
            bossPointer.Visible = true;
            float relX = target.X - Camera.X + DisplayManager.GameWidth / 2 + 16;
            float relY = target.Y - Camera.Y + DisplayManager.GameHeight / 2 + 16;
            float overTop = 0;
            float overRight = 0;
            float overLeft = 0;
            float overBottom = 0;
            if( relX < 0 )
            {
                overLeft = -relX;
            }
            if( relX >= DisplayManager.GameWidth )
            {
                overRight = relX - DisplayManager.GameWidth;
            }
            if( relY < 0 )
            {
                overTop = -relY;
            }
            if( relY >= DisplayManager.GameHeight )
            {
                overBottom = relY - DisplayManager.GameHeight;
            }
            if( overLeft == 0 && overRight == 0 && overTop == 0 && overBottom == 0 )
            {
                bossPointer.Visible = false;
                return;
            }
            if( Math.Max( overLeft, overRight ) > Math.Max( overTop, overBottom ) )
            {
                bossPointer.Actor.AnimationName = "horizontal";
                bossPointer.Y = Math.Min(Math.Max(relY, 8), DisplayManager.GameHeight - 8);
                if( overLeft > overRight )
                {
                    bossPointer.X = 0;
                }
                else
                {
                    bossPointer.X = DisplayManager.GameWidth;
                }
            }
            else
            {
                bossPointer.Actor.AnimationName = "vertical";
                bossPointer.X = Math.Min(Math.Max(relX, 8), DisplayManager.GameWidth - 8);
                if( overTop > overBottom )
                {
                    bossPointer.Y = 0;
                }
                else
                {
                    bossPointer.Y = DisplayManager.GameHeight;
                }
            }
        }
        /// <summary>
        /// Picks a 16, 32 or 64 px piece of the light texture (sizes other than 16 or 32 get 64)
        /// and draws it at the world position turned into screen space, always in orange.
        /// </summary>
        private void DrawLight(SpriteBatch spriteBatch, int size, float x, float y, Color color)
        {
            Rectangle source;
            if( size == 16 )
            {
                source = new Rectangle(64, 32, 16, 16);
            }
            else if( size == 32 )
            {
                source = new Rectangle(64, 0, 32, 32);
            }
            else
            {
                source = new Rectangle(0, 0, 64, 64);
            }
            spriteBatch.Draw(lightMask, DisplayManager.ToPixel(x - Camera.X + DisplayManager.CenterX, y - Camera.Y + DisplayManager.CenterY, size, size), source, new Color(1f, 0.5f, 0f, 1f));
        }
        /// <summary>
        /// An unlit lamp lights for 15 seconds; a lit one has its 15 seconds restarted. If every
        /// lamp with the same tag name is now lit, each runs its tag, stays lit for good with the
        /// value 1000, and a lamp2 wave starts. Every lamp tile needs a tag.
        /// </summary>
        private void LightLamp(Entity lamp)
        {
            if( lamp.Lifespan <= 0 )
            {
                if( lamp.Actor.AnimationName != "lamp_lit" )
                {
                    lamp.Actor.AnimationName = "lamp_lit";
                    SoundManager.PlaySound("fireball");
                }
                lamp.Lifespan = 15;
                int x = (int)( lamp.X / LevelMap.TileMap.TileWidth );
                int y = (int)( lamp.Y / LevelMap.TileMap.TileHeight );
                Tag tag = LevelMap.TagGrid[x, y];
                bool doLight = true;
                // Any other lamp of the group still dark stops the group from completing.
                foreach(Entity otherLamp in lamps)
                {
                    if( otherLamp == lamp )
                    {
                        continue;
                    }
                    if( otherLamp.Lifespan > 0 )
                    {
                        continue;
                    }
                    int otherX = (int)( otherLamp.X / LevelMap.TileMap.TileWidth );
                    int otherY = (int)( otherLamp.Y / LevelMap.TileMap.TileHeight );
                    Tag otherTag = LevelMap.TagGrid[otherX, otherY];
                    if( tag.Name == otherTag.Name )
                    {
                        doLight = false;
                        break;
                    }
                }
                if( doLight )
                {
                    // The lamp just lit is included here, so it too runs its tag and stays lit.
                    foreach(Entity otherLamp in lamps)
                    {
                        if( otherLamp.Lifespan <= 0 )
                        {
                            continue;
                        }
                        int otherX = (int)( otherLamp.X / LevelMap.TileMap.TileWidth );
                        int otherY = (int)( otherLamp.Y / LevelMap.TileMap.TileHeight );
                        Tag otherTag = LevelMap.TagGrid[otherX, otherY];
                        if( tag.Name == otherTag.Name )
                        {
                            DoTagCommands(otherTag);
                            otherLamp.Lifespan = 1000;
                            otherLamp.Actor.AnimationName = "lamp_lit2";
                        }
                    }
                    lampWave = 0;
                }
            }
            else if( lamp.Lifespan < 1000 )
            {
                lamp.Lifespan = 15;
            }
        }
        /// <summary>
        /// Draws the bubble in two halves, with the right half shifted by half the text width less
        /// 23 so the bubble widens for longer text. The text is drawn at half scale, 6 px in and 4
        /// px down; world positions are turned into screen space unless absolute.
        /// </summary>
        private void RenderHint(string hintMessage, float hintX, float hintY, bool absolute)
        {
            SpriteFont spriteFont = ResourceManager.Fonts.Get("pcsenior").SpriteFont;
            Texture2D hintBubble = ResourceManager.Textures.Get("hint");
            if( !absolute )
            {
                hintX = hintX - Camera.X + DisplayManager.CenterX;
                hintY = hintY - Camera.Y + DisplayManager.CenterY;
            }
            DisplayManager.SpriteBatch.Draw(hintBubble, DisplayManager.ToPixel(hintX, hintY), new Rectangle(0, 0, hintBubble.Width / 2, hintBubble.Height), Color.White);
            DisplayManager.SpriteBatch.Draw(hintBubble, DisplayManager.ToPixel(hintX + spriteFont.MeasureString(hintMessage).X * 0.5f - 23, hintY), new Rectangle(hintBubble.Width / 2, 0, hintBubble.Width / 2, hintBubble.Height), Color.White);
            DisplayManager.SpriteBatch.DrawString(spriteFont, hintMessage, DisplayManager.ToPixel(hintX + 6, hintY + 4), Color.White, 0f, new Vector2(0, 0), 0.5f, SpriteEffects.None, 0);
        }
        private void UpdateSnowfall(GameTime gameTime, float delta)
        {
            snowTimer += delta;
            // A flake spawns every 0.2/snowSpeed seconds: every 0.2 seconds in good weather and
            // every 0.1 in bad. It appears just right of the screen at a random height.
            if( snowTimer > 0.2f / snowSpeed)
            {
                snowTimer = 0;
                float x = Camera.X + DisplayManager.GameWidth * 7 / 12;
                float y = rand.Next((int)Camera.Y - DisplayManager.GameHeight * 7 / 12, (int)Camera.Y + DisplayManager.GameHeight / 2);
                Entity particle = new Entity(NewActor().SetTexture("snow").SetPosition(x, y).SetLayer(7));
                // Flakes blow left at 100 to 250 px per second at snowSpeed 1, and 400 to 1000 at
                // snowSpeed 2, always sinking 12 px per second.
                particle.VX = -((float)rand.NextDouble() * 3 + 2) * 100 * (snowSpeed * 1.5f - 1);
                particle.VY = 12;
                particle.Lifespan = 3;
                // Shade is 1 at snowSpeed 1 and 0.5 at snowSpeed 2, so storm flakes look dimmer
                // and more see-through.
                float shade = ( 2 - snowSpeed ) / 2 + 0.5f;
                particle.Actor.Color = new Color(shade, shade, shade, shade);
                snow.Add(particle);
            }
            for(int i = 0; i < snow.Count; i++)
            {
                Entity flake = snow[i];
                // Flakes leave the list and the actor list together, and the index steps back
                // after each removal.
                if( flake.StepProjectile(gameTime) )
                {
                    ActorList.Remove(flake.Actor);
                    snow.RemoveAt(i);
                    i--;
                }
            }
        }
    }
}
