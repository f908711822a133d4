using System.IO;

namespace Engine.Resource
{
    public class LevelMapLibrary : ResourceLibrary<LevelMap>
    {
        /// <summary>
        /// Reads a map file and registers it under its file name, replacing an older copy.
        /// </summary>
        public override bool Load(string path)
        {
            LevelMap levelMap = new LevelMap();
            levelMap.FilePath = path;
            levelMap.Reload();
            Add(path, levelMap);
            return true;
        }

        /// <summary>
        /// Registers an empty map on the named tile set, to be saved in the maps folder.
        /// </summary>
        public void EmptyMap(string name, string tileMap, out LevelMap levelMap)
        {
            string path;
            ResourceManager.LocateResource("maps", name + ".json", out path);
            levelMap = new LevelMap();
            levelMap.FilePath = path;
            levelMap.TileSet = tileMap;
            levelMap.AltTileSet = tileMap;
            levelMap.TileMap = TileMap.Load(tileMap);
            levelMap.AltTileMap = levelMap.TileMap;
            levelMap.New(0, 0);
            Add(path, levelMap);
        }
    }
}
