using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Engine.Resource;
using Engine.Util;
using TileGame.Objects;

namespace Engine
{
    /// <summary>
    /// A level: a grid of tiles, a grid of entity ids and a grid of tags, plus the regions. Its
    /// file is JSON with the tile set's name, the tile and entity layers as rows of ids, the tags
    /// with their cells and the regions with their rectangles.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class LevelMap
    {
        private List<Tag> loadedTags = new List<Tag>();

        public string FilePath { get; set; }
        [JsonProperty]
        public string TileSet { get; set; }
        /// <summary>
        /// The tile set the editor draws with; it must list the same tiles in the same order.
        /// </summary>
        [JsonProperty]
        public string AltTileSet { get; set; }
        public TileMap TileMap { get; set; }
        public TileMap AltTileMap { get; set; }
        public int GridWidth { get; set; }
        public int GridHeight { get; set; }
        public int Width { get { return GridWidth * TileMap.TileWidth; } }
        public int Height { get { return GridHeight * TileMap.TileHeight; } }
        public int[,] Grid { get; set; }
        public int[,] EntityGrid { get; set; }
        public Tag[,] TagGrid { get; set; }
        [JsonProperty]
        public List<Region> Regions { get; set; } = new List<Region>();
        /// <summary>
        /// The entities that can block a move, filled by the scene while it runs.
        /// </summary>
        public List<Entity> Barriers { get; set; } = new List<Entity>();
        /// <summary>
        /// Every grid and region tag, by name.
        /// </summary>
        public Dictionary<string, List<Tag>> TagSearch { get; set; } = new Dictionary<string, List<Tag>>();

        [JsonProperty("Tiles", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private int[][] TileRows
        {
            get { return ToRows(Grid); }
            set { Grid = FromRows(value); }
        }

        [JsonProperty("Entities", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private int[][] EntityRows
        {
            get { return ToRows(EntityGrid); }
            set { EntityGrid = FromRows(value); }
        }

        /// <summary>
        /// The grid's tags, each with its cell.
        /// </summary>
        [JsonProperty("Tags", ObjectCreationHandling = ObjectCreationHandling.Replace)]
        private List<Tag> TagList
        {
            get
            {
                List<Tag> tags = new List<Tag>();
                for (int j = 0; j < GridHeight; j++)
                {
                    for (int i = 0; i < GridWidth; i++)
                    {
                        if (TagGrid[i, j] != null)
                        {
                            TagGrid[i, j].I = i;
                            TagGrid[i, j].J = j;
                            tags.Add(TagGrid[i, j]);
                        }
                    }
                }
                return tags;
            }
            set { loadedTags = value; }
        }

        /// <summary>
        /// Reads FilePath again and rebuilds everything from it. Barriers are emptied.
        /// </summary>
        public void Reload()
        {
            LevelMap file = JsonHelper<LevelMap>.Load(FilePath);
            TileSet = file.TileSet;
            AltTileSet = file.AltTileSet ?? file.TileSet;
            TileMap = TileMap.Load(TileSet);
            AltTileMap = AltTileSet == TileSet ? TileMap : TileMap.Load(AltTileSet);
            GridWidth = file.Grid.GetLength(0);
            GridHeight = file.Grid.GetLength(1);
            Grid = file.Grid;
            EntityGrid = file.EntityGrid;
            Regions = file.Regions;
            Barriers = new List<Entity>();
            TagGrid = new Tag[GridWidth, GridHeight];
            TagSearch = new Dictionary<string, List<Tag>>();
            foreach (Tag tag in file.loadedTags)
            {
                TagGrid[tag.I, tag.J] = tag;
                AddToSearch(tag);
            }
            foreach (Region region in Regions)
            {
                AddToSearch(region.Tag);
            }
        }

        private void AddToSearch(Tag tag)
        {
            List<Tag> tags;
            if (!TagSearch.TryGetValue(tag.Name, out tags))
            {
                tags = new List<Tag>();
                TagSearch[tag.Name] = tags;
            }
            tags.Add(tag);
        }

        /// <summary>
        /// Writes the map to FilePath. A failure to write throws.
        /// </summary>
        public void Save()
        {
            JsonHelper<LevelMap>.Save(FilePath, this);
        }

        /// <summary>
        /// Empties the map to the given size, keeping its tile sets.
        /// </summary>
        public void New(int gridWidth, int gridHeight)
        {
            GridWidth = gridWidth;
            GridHeight = gridHeight;
            Grid = new int[gridWidth, gridHeight];
            EntityGrid = new int[gridWidth, gridHeight];
            TagGrid = new Tag[gridWidth, gridHeight];
            Regions = new List<Region>();
            Barriers = new List<Entity>();
            TagSearch = new Dictionary<string, List<Tag>>();
        }

        public int GetTileByName(string name)
        {
            return TileMap.GetTileByName(name);
        }

        /// <summary>
        /// The cell under a map position, held inside the grid.
        /// </summary>
        public void ToTileCoords(float x, float y, out int i, out int j)
        {
            i = Math.Clamp((int)Math.Floor(x / TileMap.TileWidth), 0, GridWidth - 1);
            j = Math.Clamp((int)Math.Floor(y / TileMap.TileHeight), 0, GridHeight - 1);
        }

        /// <summary>
        /// Whether the entity's collision box, placed at x and y, would leave the map or overlap a
        /// solid tile or another solid entity of Barriers. A "hole" blocks all but a puzzle block.
        /// A player that meets a movable block marks it as being pushed, and a block stopped by a
        /// snow pile is marked with Snowpile.
        /// </summary>
        public bool IsCollision(Entity entity, float x, float y)
        {
            Rectangle box = CollisionRectangle(entity, x, y);
            if (box.Left < 0 || box.Top < 0 || box.Right > Width || box.Bottom > Height)
                return true;

            int hole = GetTileByName("hole");
            for (int i = box.Left / TileMap.TileWidth; i <= (box.Right - 1) / TileMap.TileWidth; i++)
            {
                for (int j = box.Top / TileMap.TileHeight; j <= (box.Bottom - 1) / TileMap.TileHeight; j++)
                {
                    if (Grid[i, j] == hole)
                    {
                        if (entity.Actor.AnimationName != "puzzleblock")
                            return true;
                    }
                    else if (Grid[i, j] > 0 && TileMap.Tiles[Grid[i, j]].Solid)
                    {
                        if (entity.Movable && TileMap.Tiles[Grid[i, j]].Type == "snowpile")
                            entity.Snowpile = true;
                        return true;
                    }
                }
            }

            foreach (Entity barrier in Barriers)
            {
                if (barrier == entity || !barrier.Solid)
                    continue;
                if (box.Intersects(CollisionRectangle(barrier, barrier.X, barrier.Y)))
                {
                    if (entity.Label == "player" && barrier.Movable)
                        barrier.Pushing = true;
                    return true;
                }
            }
            return false;
        }

        private static Rectangle CollisionRectangle(Entity entity, float x, float y)
        {
            CollisionBox box = entity.Actor.Sprite.CollisionBox;
            int left = (int)Math.Floor(x + box.Left);
            int top = (int)Math.Floor(y + box.Top);
            return new Rectangle(left, top, (int)Math.Ceiling(x + box.Right) - left, (int)Math.Ceiling(y + box.Bottom) - top);
        }

        /// <summary>
        /// Draws the tile layer with the map's origin at x, y on screen.
        /// </summary>
        public void Render(float x, float y)
        {
            Render(TileMap, x, y);
        }

        /// <summary>
        /// Draws the tile layer with the editor's tile set.
        /// </summary>
        public void RenderAlt(float x, float y)
        {
            Render(AltTileMap, x, y);
        }

        private void Render(TileMap tileMap, float x, float y)
        {
            // Only the cells on screen are drawn.
            int firstI = Math.Max(0, (int)Math.Floor(-x / tileMap.TileWidth));
            int firstJ = Math.Max(0, (int)Math.Floor(-y / tileMap.TileHeight));
            int lastI = Math.Min(GridWidth, (int)Math.Ceiling((DisplayManager.GameWidth - x) / tileMap.TileWidth));
            int lastJ = Math.Min(GridHeight, (int)Math.Ceiling((DisplayManager.GameHeight - y) / tileMap.TileHeight));
            for (int i = firstI; i < lastI; i++)
            {
                for (int j = firstJ; j < lastJ; j++)
                {
                    int tile = Grid[i, j];
                    if (tile <= 0 || tile >= tileMap.Tiles.Length)
                        continue;
                    int[] position = tileMap.Tiles[tile].Position;
                    DisplayManager.SpriteBatch.Draw(
                        tileMap.TileMapImage,
                        DisplayManager.ToPixel(x + i * tileMap.TileWidth, y + j * tileMap.TileHeight),
                        new Rectangle(position[0], position[1], tileMap.TileWidth, tileMap.TileHeight),
                        Color.White
                    );
                }
            }
        }

        private static int[][] ToRows(int[,] grid)
        {
            int[][] rows = new int[grid.GetLength(1)][];
            for (int j = 0; j < rows.Length; j++)
            {
                rows[j] = new int[grid.GetLength(0)];
                for (int i = 0; i < rows[j].Length; i++)
                {
                    rows[j][i] = grid[i, j];
                }
            }
            return rows;
        }

        private static int[,] FromRows(int[][] rows)
        {
            int[,] grid = new int[rows.Length == 0 ? 0 : rows[0].Length, rows.Length];
            for (int j = 0; j < rows.Length; j++)
            {
                for (int i = 0; i < rows[j].Length; i++)
                {
                    grid[i, j] = rows[j][i];
                }
            }
            return grid;
        }
    }
}
