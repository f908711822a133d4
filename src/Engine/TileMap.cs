using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using Engine.Util;

namespace Engine
{
    /// <summary>
    /// A tile set: the tiles cut from one image in the textures folder, read from
    /// Content/tilemaps/&lt;name&gt;.json. Tile 0 is the empty tile.
    /// </summary>
    public class TileMap
    {
        public string Image { get; set; }
        public int TileWidth { get; set; } = 32;
        public int TileHeight { get; set; } = 32;
        public Tile[] Tiles { get; set; }
        [JsonIgnore]
        public Texture2D TileMapImage { get; set; }

        /// <summary>
        /// The index of the first tile of that name, or -1 when there is none.
        /// </summary>
        public int GetTileByName(string name)
        {
            for (int i = 0; i < Tiles.Length; i++)
            {
                if (Tiles[i].Name == name)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Reads a tile set and takes its image from the loaded textures.
        /// </summary>
        public static TileMap Load(string name)
        {
            string path;
            ResourceManager.LocateResource("tilemaps", name + ".json", out path);
            TileMap tileMap = JsonHelper<TileMap>.Load(path);
            tileMap.TileMapImage = ResourceManager.Textures.Get(tileMap.Image);
            return tileMap;
        }
    }

    public class Tile
    {
        public string Name { get; set; }
        /// <summary>
        /// The kind of tile, such as "snowpile", which stops a pushed block with a hint.
        /// </summary>
        public string Type { get; set; }
        public bool Solid { get; set; }
        /// <summary>
        /// The pixel offset of the tile in the image.
        /// </summary>
        public int[] Position { get; set; }
    }
}
