/*
 * Tests, one at a time, the rules the level is built on. These are LevelMap.IsCollision against
 * walls, map edges, holes and blocks; the Tag text parser; tag commands run through the level's
 * DoTagCommands; the clear command; SortActors' order; and the map's Reload and Save. Tests that
 * change the shared "first" map call Reload before and after, so the next test sees the file's
 * contents. IsCollision takes pixels, while Grid, EntityGrid and TagGrid take tile indices, with
 * 32 pixels to a tile.
 */
using System.Collections.Generic;
using System.IO;
using Engine;
using TileGame;
using TileGame.Objects;
using Xunit;

namespace TileGame.Tests
{
    /// <summary>
    /// The rules the level jobs rest on: collision, the tag text, tag conditions and gates, the
    /// draw order, and the map file.
    /// </summary>
    [Collection("Game")]
    public class RuleTests
    {
        private readonly GameFixture game;

        public RuleTests(GameFixture game)
        {
            this.game = game;
        }

        /// <summary>
        /// The movable flag sets both Solid and Movable, so a push block made here is solid and
        /// pushable while the player made here is neither.
        /// </summary>
        private static Entity Make(string sprite, string animation, string label, bool movable = false)
        {
            Entity entity = new Entity(new Actor().SetSprite(sprite, animation));
            entity.Label = label;
            entity.Solid = movable;
            entity.Movable = movable;
            return entity;
        }

        [Fact]
        public void CollisionWithWallsEdgesHolesAndBlocks()
        {
            game.Run(() =>
            {
                LevelMap map = ResourceManager.LevelMaps.Get("first");
                // Drops any changes earlier tests made to this shared map.
                map.Reload();
                Entity player = Make("kokoro", null, "player");
                // (32, 32) is the player's start. At X 23 the box, 8 pixels in, begins at 31 and
                // crosses the wall ending at 32. A negative position lies off the map and counts
                // as a collision.
                Assert.False(map.IsCollision(player, 32, 32));
                Assert.True(map.IsCollision(player, 23, 32));
                Assert.True(map.IsCollision(player, -10, -20));

                // The hole at (11, 2) stops the player and a heart block, not a puzzle block.
                Assert.True(map.IsCollision(player, 344, 48));
                // A puzzle block can pass over the hole, which is how it fills it; a heart block
                // is stopped.
                Assert.False(map.IsCollision(Make("environment", "puzzleblock", "pushblock", true), 352, 64));
                Assert.True(map.IsCollision(Make("environment", "heartblock", "pushblock", true), 352, 64));

                Entity block = Make("environment", "heartblock", "pushblock", true);
                block.X = 96;
                block.Y = 96;
                map.Barriers.Add(block);
                // A block at (96, 96) stops another block coming from just above, without being
                // marked as pushed.
                Assert.True(map.IsCollision(Make("environment", "puzzleblock", "pushblock", true), 96, 90));
                Assert.False(block.Pushing);
                Assert.False(map.IsCollision(player, 96, 64));
                // Only the player's touch, 2 pixels into the block, sets Pushing; 2 pixels short
                // of it there is no collision.
                Assert.True(map.IsCollision(player, 96, 66));
                Assert.True(block.Pushing);
                // A block does not collide with itself.
                Assert.False(map.IsCollision(block, 96, 96));

                // A snowpile tile at (2, 2) stops the block at (64, 64) and sets its Snowpile
                // flag.
                map.Grid[2, 2] = map.GetTileByName("snowpile");
                Assert.True(map.IsCollision(block, 64, 64));
                Assert.True(block.Snowpile);
                // A tile name the map does not know gives -1.
                Assert.Equal(-1, map.GetTileByName("bush"));
                map.Reload();
            });
        }

        [Fact]
        public void TagTextGivesNameNotCommandsAndRepeats()
        {
            // A leading ! sets Not and is left out of the name. Text with no command part gives an
            // empty command list.
            Tag gate = new Tag("!gate1", false);
            Assert.Equal("gate1", gate.Name);
            Assert.True(gate.Not);
            Assert.Empty(gate.Commands);

            // The name is the text before the colon, trimmed. Commands split on ; and the empty
            // one between ;; is dropped, so three remain. A ? keeps each parameter without its !
            // and records the ! in Not. 1* gives Repeat 1, and a command without a count gets a
            // nonzero Repeat.
            Tag tag = new Tag(" plate1 : ? on !flag;  1*open gate1 gate2 ;; close gate1", false);
            Assert.Equal("plate1", tag.Name);
            Assert.False(tag.Not);
            Assert.Equal(3, tag.Commands.Count);
            Assert.Equal("?", tag.Commands[0].Name);
            Assert.Equal(new List<string> { "on", "flag" }, tag.Commands[0].Parameters);
            Assert.Equal(new List<bool> { false, true }, tag.Commands[0].Not);
            Assert.Equal("open", tag.Commands[1].Name);
            Assert.Equal(1, tag.Commands[1].Repeat);
            Assert.NotEqual(0, tag.Commands[2].Repeat);

            // Reset restores each command's Repeat from its text and sets Bookmark back to 0.
            tag.Commands[1].Repeat = 0;
            tag.Bookmark = 2;
            tag.Reset();
            Assert.Equal(1, tag.Commands[1].Repeat);
            Assert.Equal(0, tag.Bookmark);

            // A region with empty text gets a tag with an empty name.
            Assert.Equal("", new Region("", 0, 0, 32, 32).Tag.Name);
        }

        [Fact]
        public void TagConditionsRepeatsAndGates()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneLevel());
                SceneLevel level = (SceneLevel)game.Top();
                LevelMap map = level.LevelMap;
                int barrier = map.GetTileByName("barrier");
                HashSet<string> flags = GameFixture.Get<HashSet<string>>(level, "tagSet");

                // First run: key is unset, so "? key" fails and "open gate2" is skipped, while "?
                // !key" passes and toggle sets key. Second run: key is set, so gate2 opens, and "?
                // !key" fails, so key stays set.
                Tag tag = new Tag("t: ? key; open gate2; ? !key; 1*toggle key", true);
                GameFixture.Call(level, "DoTagCommands", tag, 0, false);
                Assert.Equal(barrier, map.Grid[14, 4]);
                Assert.Contains("key", flags);
                GameFixture.Call(level, "DoTagCommands", tag, 0, false);
                Assert.Equal(0, map.Grid[14, 4]);
                Assert.Contains("key", flags);

                // close puts the barrier tile back, and the gate's EntityGrid cell reads 13.
                GameFixture.Call(level, "DoTagCommands", new Tag("u: close gate2", true), 0, false);
                Assert.Equal(barrier, map.Grid[14, 4]);
                Assert.Equal(13, map.EntityGrid[14, 4]);
                // Each run of switch flips the gate between open (0) and barrier.
                Tag flip = new Tag("v: switch gate2", true);
                GameFixture.Call(level, "DoTagCommands", flip, 0, false);
                Assert.Equal(0, map.Grid[14, 4]);
                GameFixture.Call(level, "DoTagCommands", flip, 0, false);
                Assert.Equal(barrier, map.Grid[14, 4]);
            });
        }

        [Fact]
        public void ClearTakesTheRegionsPushBlocksOnly()
        {
            game.Run(() =>
            {
                SceneManager.Start(new SceneLevel());
                SceneLevel level = (SceneLevel)game.Top();
                List<Entity> barriers = level.LevelMap.Barriers;
                // puzzle1 holds the puzzle block at (8, 2) and a heart block at (10, 5); the heart
                // block at (3, 3) stands outside it.
                Entity inside = barriers.Find(b => b.X == 256 && b.Y == 64);
                Assert.NotNull(inside);
                Assert.Contains(barriers, b => b.X == 320 && b.Y == 160);

                // The cleared blocks leave both the map's Barriers and the level's ActorList. The
                // heart block at (3, 3), outside puzzle1, stays.
                GameFixture.Call(level, "DoTagCommands", new Tag("go: clear puzzle1", true), 0, false);
                Assert.DoesNotContain(inside, barriers);
                Assert.DoesNotContain(inside.Actor, level.ActorList);
                Assert.DoesNotContain(barriers, b => b.X == 320 && b.Y == 160);
                Assert.Contains(barriers, b => b.X == 96 && b.Y == 96 && b.Label == "pushblock");
            });
        }

        [Fact]
        public void SortingKeepsTiedActorsInOneOrder()
        {
            // Clones at one place tie on every key but SceneID.
            Scene scene = new Scene();
            Actor first = scene.NewActor();
            for (int i = 0; i < 4; i++)
            {
                scene.CloneActor(first);
            }
            // Sorting the already sorted list must leave it unchanged, so tied clones keep one
            // order from frame to frame.
            scene.SortActors();
            List<Actor> order = new List<Actor>(scene.ActorList);
            scene.SortActors();
            Assert.Equal(order, scene.ActorList);
        }

        [Fact]
        public void ReloadRebuildsTheMapAndSaveKeepsIt()
        {
            game.Run(() =>
            {
                LevelMap map = ResourceManager.LevelMaps.Get("first");
                // The second Reload discards all three edits: tile (1, 1) is 0 again, Barriers is
                // empty and the gate1 tag at (6, 5) is back.
                map.Reload();
                map.Grid[1, 1] = 2;
                map.TagGrid[6, 5] = null;
                map.Barriers.Add(new Entity());
                map.Reload();
                Assert.Equal(0, map.Grid[1, 1]);
                Assert.Empty(map.Barriers);
                Assert.Equal("gate1", map.TagGrid[6, 5].Name);
                // TagSearch maps a tag name to all its tags: one gate1 at (6, 5), two lamps1 tags
                // for the lamp pair, and a region tag among the letty-fight tags.
                Tag gate = Assert.Single(map.TagSearch["gate1"]);
                Assert.Equal(6, gate.I);
                Assert.Equal(5, gate.J);
                Assert.Equal(2, map.TagSearch["lamps1"].Count);
                Assert.Contains(map.TagSearch["letty-fight"], t => t.IsRegion);

                // Saving to a temporary path and loading a fresh LevelMap from it checks the round
                // trip: width, tiles, entities, the new tag's text and the 5 regions.
                string path = Path.Combine(Path.GetTempPath(), "tilegame-rule-test.json");
                map.FilePath = path;
                map.TagGrid[2, 3] = new Tag("new-tag: set a", false);
                map.Save();
                LevelMap copy = new LevelMap();
                copy.FilePath = path;
                copy.Reload();
                Assert.Equal(26, copy.GridWidth);
                Assert.Equal(map.Grid[11, 2], copy.Grid[11, 2]);
                Assert.Equal(9, copy.EntityGrid[20, 8]);
                Assert.Equal("new-tag: set a", copy.TagGrid[2, 3].Text);
                Assert.Equal(5, copy.Regions.Count);
                // Deletes the temporary file and points the shared map back at its content file
                // before reloading, so later tests see the shipped map.
                File.Delete(path);
                map.FilePath = Path.Combine(ResourceManager.ContentDirectory, "maps", "first.json");
                map.Reload();
            });
        }
    }
}
