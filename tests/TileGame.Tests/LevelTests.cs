/*
 * Drives a SceneLevel on the "first" map through the shared GameFixture by pressing keys and
 * running frames, then checks positions, tiles, stories and scene changes. Most tests begin with
 * StartLevel, which sets the level field that every other helper reads, so no helper may run
 * before it. The helpers reach the level's private state by name through GameFixture.Get and Set.
 * Until turns a condition into a bounded wait. Every pixel and tile number comes from the shipped
 * map, so changing that map changes these expectations.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Engine;
using Engine.Resource;
using TileGame;
using TileGame.Objects;
using Xunit;

namespace TileGame.Tests
{
    /// <summary>
    /// The level jobs, each on the shipped map "first" as the prologue starts it.
    /// </summary>
    [Collection("Game")]
    public class LevelTests
    {
        /// <summary>
        /// Injected through the "Game" collection. xUnit runs the tests of one collection one at a
        /// time, so they can share the one running game.
        /// </summary>
        private readonly GameFixture game;
        /// <summary>
        /// Set by StartLevel, or directly by a test that skips it. Get, Place, Talking, Story and
        /// Tile all read it, so it must hold the current level before they run.
        /// </summary>
        private SceneLevel level;

        public LevelTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>
        /// Starts the level and reads through its opening story.
        /// </summary>
        private void StartLevel()
        {
            SceneManager.Start(new SceneLevel());
            // Top is read right after Start, so the new level must already be the current scene;
            // otherwise the cast throws.
            level = (SceneLevel)game.Top();
            // Same compares identity, so the level must hold the very Story object loaded under
            // "first", not an equal copy.
            Assert.Same(ResourceManager.Stories.Get("first"), GameFixture.Get<Story>(level, "story"));
            // Two Enter presses are what the opening story needs to close. If that story gains
            // lines, the Talking check after this fails.
            game.Press(Keys.Enter, Keys.Enter);
            Assert.False(Talking());
        }

        private Entity Get(string entity)
        {
            return GameFixture.Get<Entity>(level, entity);
        }

        /// <summary>
        /// Sets the position directly, which bypasses collision. The one frame after it lets the
        /// level react to the new spot, such as a plate, pickup, trap or region.
        /// </summary>
        private void Place(float x, float y)
        {
            Get("player").X = x;
            Get("player").Y = y;
            game.Frames(1);
        }

        private bool Talking()
        {
            return GameFixture.Get<bool>(level, "talking");
        }

        /// <summary>
        /// Maps the current story back to its resource name by identity, trying each listed name in
        /// turn. A story outside this list, or no story, gives null, so a test that asserts on a
        /// new story name must add it here.
        /// </summary>
        private string Story()
        {
            foreach (string name in new[] { "fuyu-hello", "fuyu-ready", "need-help-prompt", "need-help-yes", "cirno-a", "letty-intro", "letty2", "letty3", "after-letty", "premature-bad-end", "bad-end", "snowpile" })
            {
                if (GameFixture.Get<Story>(level, "story") == ResourceManager.Stories.Get(name))
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Runs frames until the condition holds, at most a minute of play.
        /// </summary>
        private void Until(System.Func<bool> condition, params Keys[] held)
        {
            // At 60 frames a second, 3600 frames is the minute the summary gives. The loop stops
            // early once the condition holds, and the held keys stay down for every frame it runs.
            for (int i = 0; i < 3600 && !condition(); i++)
            {
                game.Frames(1, held);
            }
            // Checked once more after the loop so that a timeout fails the test instead of passing
            // silently.
            Assert.True(condition());
        }

        private int Tile(int i, int j)
        {
            // Grid is indexed [column, row] with 32-pixel tiles. For example, (8, 2) is the puzzle
            // block's cell at pixel X 256, Y 64.
            return level.LevelMap.Grid[i, j];
        }

        [Fact]
        public void WalkStopsAtWallsAndSlidesAlongThem()
        {
            game.Run(() =>
            {
                StartLevel();
                Entity player = Get("player");
                Assert.Equal(32, player.X);
                // 30 frames of Down move the player 50 pixels down from Y 32, so walking speed is
                // 50/30 pixels a frame.
                game.Frames(30, Keys.Down);
                Assert.Equal(32 + 50, player.Y, 0);
                // Diagonal input splits the speed over both axes, about 35.4 pixels each over 30
                // frames. The wall stops X long before that.
                game.Frames(30, Keys.Left, Keys.Down);
                // The collision box starts 8 pixels in, and the wall ends at 32.
                Assert.InRange(player.X, 24, 25);
                // Y still gains the full diagonal share, 50/√2 ≈ 35.36, so the wall blocks only
                // the X part of the move.
                Assert.Equal(32 + 50 + 50 / System.Math.Sqrt(2), player.Y, 0);
                Assert.Equal(player.X + 16, level.Camera.X, 0);
            });
        }

        [Fact]
        public void PushedBlocksMoveATileAndThePuzzleBlockFillsTheHole()
        {
            game.Run(() =>
            {
                StartLevel();
                // Found among the map's barriers by its animation name; it starts in column 8 (256
                // / 32).
                Entity puzzleBlock = level.LevelMap.Barriers.Find(b => b.Actor.AnimationName == "puzzleblock");
                Assert.Equal(256, puzzleBlock.X);
                Place(232, 56);
                // 20 frames of Right are enough to start a push. The block then moves by itself,
                // so the next wait holds no keys.
                game.Frames(20, Keys.Right);
                Assert.True(puzzleBlock.Moving);
                Until(() => !puzzleBlock.Moving);
                // One push moves the block exactly one tile, 256 + 32 = 288.
                Assert.Equal(288, puzzleBlock.X);

                // Holding Right pushes the block on until it reaches the hole at (11, 2), whose
                // tile turns to hole_full. The block is then no longer solid.
                Until(() => Tile(11, 2) == level.LevelMap.GetTileByName("hole_full"), Keys.Right);
                Assert.False(puzzleBlock.Solid);
                // The hole's tag opens gate2.
                Assert.Equal(0, Tile(14, 4));
            });
        }

        [Fact]
        public void PlateHoldsItsGateOpenAndPickupsGo()
        {
            game.Run(() =>
            {
                StartLevel();
                int barrier = level.LevelMap.GetTileByName("barrier");
                Assert.Equal(barrier, Tile(6, 5));
                // Standing on the plate at (3, 5) swaps it to plate_down and clears the barrier at
                // (6, 5) to 0. Stepping off restores both, so the plate holds the gate only while
                // it is weighed down.
                Place(96, 136);
                Assert.Equal(level.LevelMap.GetTileByName("plate_down"), Tile(3, 5));
                Assert.Equal(0, Tile(6, 5));
                Place(96, 200);
                Assert.Equal(level.LevelMap.GetTileByName("plate"), Tile(3, 5));
                Assert.Equal(barrier, Tile(6, 5));

                // The heart block pushed down onto the plate keeps the gate open.
                Place(96, 64);
                // Holding Down pushes the heart block until it lands on the plate and the gate
                // tile reads 0 again.
                Until(() => Tile(6, 5) == 0, Keys.Down);

                // Walking over the pickups at (1, 9) and (5, 9) empties those tiles, after which
                // the level's health reads 6.
                Place(32, 272);
                Assert.Equal(0, Tile(1, 9));
                Place(160, 272);
                Assert.Equal(0, Tile(5, 9));
                Assert.Equal(6, GameFixture.Get<int>(level, "health"));
            });
        }

        [Fact]
        public void RegionTalkThenWalkThenTalkThenFollow()
        {
            game.Run(() =>
            {
                StartLevel();
                Entity fuyu = Get("fuyu");
                // From (64, 150), walking down brings the player into the region whose tag starts
                // "fuyu-hello".
                Place(64, 150);
                Until(Talking, Keys.Down);
                Assert.Equal("fuyu-hello", Story());
                game.Press(Keys.Enter, Keys.Enter);

                // The tag waits for Fuyu's walk before its second talk.
                Assert.True(fuyu.Walking);
                // No talk is open while Fuyu walks. Until waits for the walk to end and the second
                // talk to begin, with Fuyu at (128, 224).
                Assert.False(Talking());
                Until(Talking);
                Assert.Equal("fuyu-ready", Story());
                Assert.Equal(128, fuyu.X);
                Assert.Equal(224, fuyu.Y);
                Assert.False(fuyu.Following);
                // Closing fuyu-ready turns following on and adds "fuyu-follows" to the level's tag
                // set. Other tests instead set Following by hand.
                game.Press(Keys.Enter);
                Assert.True(fuyu.Following);
                Assert.Contains("fuyu-follows", GameFixture.Get<HashSet<string>>(level, "tagSet"));
            });
        }

        [Fact]
        public void DialogueGoesBackAndHelpResetsThePuzzle()
        {
            game.Run(() =>
            {
                // The level is started without StartLevel so that the opening story is still on
                // screen for the back key.
                SceneManager.Start(new SceneLevel());
                level = (SceneLevel)game.Top();
                game.Press(Keys.Enter);
                Assert.Equal(1, GameFixture.Get<int>(level, "line"));
                // Enter moved the line index to 1, and X steps it back to 0.
                game.Press(Keys.X);
                Assert.Equal(0, GameFixture.Get<int>(level, "line"));
                // Two presses then close the opening story, as in StartLevel.
                game.Press(Keys.Enter, Keys.Enter);

                Entity puzzleBlock = level.LevelMap.Barriers.Find(b => b.Actor.AnimationName == "puzzleblock");
                Place(232, 56);
                // The block is pushed once to 288 and left at rest there before help is asked for.
                Until(() => puzzleBlock.X == 288 && !puzzleBlock.Moving, Keys.Right);
                game.Press(Keys.C);
                Assert.Equal("need-help-prompt", Story());
                // C opened the prompt; Up then Enter picks yes. The player then moves to (224,
                // 128) and a puzzle block stands again at (256, 64).
                game.Press(Keys.Up, Keys.Enter);
                Assert.Equal("need-help-yes", Story());
                Assert.Equal(224, Get("player").X);
                Assert.Equal(128, Get("player").Y);
                // The old object is gone, and a new block is found by position, so the puzzle was
                // rebuilt, not moved back.
                Assert.DoesNotContain(puzzleBlock, level.LevelMap.Barriers);
                Assert.Contains(level.LevelMap.Barriers, b => b.Actor.AnimationName == "puzzleblock" && b.X == 256 && b.Y == 64);

                // A story that ends by naming a story with options offers those options.
                GameFixture.Set(level, "story", new Story { Lines = { new StoryLine { Message = "Stuck?", Command = "need-help-prompt" } } });
                game.Press(Keys.Enter);
                Assert.Equal("need-help-prompt", Story());
                game.Press(Keys.Up, Keys.Enter);
                Assert.Equal("need-help-yes", Story());
            });
        }

        [Fact]
        public void AttackThrowsAFanAndBombsLightTheLampGroup()
        {
            game.Run(() =>
            {
                StartLevel();
                List<Entity> bullets = GameFixture.Get<List<Entity>>(level, "bullets");
                // Z, the attack, adds a bullet labelled "fan" in the same press.
                game.Press(Keys.Z);
                Assert.Contains(bullets, b => b.Label == "fan");

                // Fuyu must be following for X to throw a bomb. The bomb bursts into 8 flare
                // bullets next to the first lamp.
                Get("fuyu").Following = true;
                List<Entity> lamps = GameFixture.Get<List<Entity>>(level, "lamps");
                Place(224, 288);
                game.Press(Keys.X);
                Assert.Equal(8, bullets.FindAll(b => b.Label == "flare").Count);
                // Only the lamp that was hit lights. The gate at (14, 9) stays shut while the
                // other lamp of the group is unlit.
                Until(() => lamps[0].Actor.AnimationName == "lamp_lit");
                Assert.Equal("lamp", lamps[1].Actor.AnimationName);
                Assert.NotEqual(0, Tile(14, 9));

                Place(416, 288);
                // Every flare and flare2 of the first bomb must be gone, with one frame more,
                // before the second bomb is thrown.
                Until(() => !bullets.Exists(b => b.Label == "flare" || b.Label == "flare2"));
                game.Frames(1);
                game.Press(Keys.X);
                // The second lamp shows lamp_lit2, a different animation from the first lamp's
                // lamp_lit.
                Until(() => lamps[1].Actor.AnimationName == "lamp_lit2");
                // Both lamps of the group lit: their tag opens gate4.
                Assert.Equal(0, Tile(14, 9));
            });
        }

        [Fact]
        public void CirnoFightEndsWithHerStoryAndOpensTheWay()
        {
            game.Run(() =>
            {
                StartLevel();
                // The large invuln value keeps the player from being hurt through the fight and
                // the 80 frames of shots.
                GameFixture.Set(level, "invuln", 1000f);
                Place(496, 100);
                // Walking right from (496, 100) starts the fight, after which currentBoss is
                // Cirno.
                Until(() => GameFixture.Get<Entity>(level, "currentBoss") != null, Keys.Right);
                Assert.Same(Get("cirno"), GameFixture.Get<Entity>(level, "currentBoss"));
                game.Frames(80);
                Assert.Contains(GameFixture.Get<List<Entity>>(level, "bullets"), b => b.Actor.AnimationName.StartsWith("shard"));

                // Zero HP ends the fight on the next frame: cirno-a starts, Cirno is hidden and
                // the tile at (19, 6) opens.
                GameFixture.Set(level, "currentBossHP", 0);
                game.Frames(1);
                Assert.Equal("cirno-a", Story());
                Assert.False(Get("cirno").Visible);
                Assert.Equal(0, Tile(19, 6));
            });
        }

        [Fact]
        public void LettyFightGoesThroughItsPhasesToTheGoodEnding()
        {
            game.Run(() =>
            {
                StartLevel();
                GameFixture.Set(level, "invuln", 1000f);
                // Walking down from (600, 216) brings the player into the area that starts
                // letty-intro.
                Place(600, 216);
                Until(Talking, Keys.Down);
                Assert.Equal("letty-intro", Story());
                // Closing the intro starts phase 1 (lettyMode 1) and switches the music to the
                // song named "boss".
                game.Press(Keys.Enter);
                Assert.Equal(1, GameFixture.Get<int>(level, "lettyMode"));
                Assert.Equal("boss", MediaPlayer.Queue.ActiveSong.Name);

                // HP 130 brings the letty2 talk and HP 60 brings letty3. Each is checked one frame
                // after the HP is set.
                GameFixture.Set(level, "currentBossHP", 130);
                game.Frames(1);
                Assert.Equal("letty2", Story());
                game.Press(Keys.Enter);
                GameFixture.Set(level, "currentBossHP", 60);
                game.Frames(1);
                Assert.Equal("letty3", Story());
                game.Press(Keys.Enter);
                GameFixture.Set(level, "invuln", 1000f);
                GameFixture.Set(level, "currentBossHP", 0);
                // At zero HP, after-letty follows. Two presses close it and open SceneEpilogue
                // with the "good" ending.
                Until(Talking);
                Assert.Equal("after-letty", Story());
                game.Press(Keys.Enter, Keys.Enter);
                SceneEpilogue ending = Assert.IsType<SceneEpilogue>(game.Top());
                Assert.Equal("good", GameFixture.Get<string>(ending, "endType"));
            });
        }

        [Fact]
        public void TrapsHurtAndDeathLeadsToTheBadEnding()
        {
            game.Run(() =>
            {
                StartLevel();
                Get("fuyu").Following = true;
                // With health already 0, the trap at (10, 9) is fatal. Its cell in EntityGrid
                // reads 0 once the player has stepped on it.
                GameFixture.Set(level, "health", 0);
                Place(320, 272);
                Assert.Equal(0, level.LevelMap.EntityGrid[10, 9]);
                Until(Talking);
                // With Fuyu following, death gives premature-bad-end and then the "bad" epilogue.
                Assert.Equal("premature-bad-end", Story());
                game.Press(Keys.Enter);
                SceneEpilogue ending = Assert.IsType<SceneEpilogue>(game.Top());
                Assert.Equal("bad", GameFixture.Get<string>(ending, "endType"));

                // A new level has Fuyu not following. The same death then goes back to SceneMenu
                // after one Enter, with no epilogue.
                StartLevel();
                GameFixture.Set(level, "health", 0);
                Place(320, 272);
                Until(Talking);
                game.Press(Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());
            });
        }

        [Fact]
        public void PauseMenuResumesAndLeaves()
        {
            game.Run(() =>
            {
                StartLevel();
                game.Press(Keys.Escape);
                Assert.True(GameFixture.Get<bool>(level, "paused"));
                // While paused, 10 frames of Down leave the player at its starting Y of 32.
                game.Frames(10, Keys.Down);
                Assert.Equal(32, Get("player").Y);
                game.Press(Keys.Escape);
                Assert.False(GameFixture.Get<bool>(level, "paused"));
                // Escape opens the pause menu again, and two Downs then Enter pick the entry that
                // leaves for SceneMenu.
                game.Press(Keys.Escape, Keys.Down, Keys.Down, Keys.Enter);
                Assert.IsType<SceneMenu>(game.Top());
            });
        }
    }
}
