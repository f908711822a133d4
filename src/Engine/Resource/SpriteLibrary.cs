using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Engine.Util;

namespace Engine.Resource
{
    public class SpriteLibrary : ResourceLibrary<Sprite>
    {
        /// <summary>
        /// Reads the sprite's JSON and the PNG of the same name beside it.
        /// </summary>
        public override bool Load(string path)
        {
            Sprite sprite = JsonHelper<Sprite>.Load(path);
            sprite.Texture = Texture2D.FromFile(ResourceManager.Game.GraphicsDevice, Path.ChangeExtension(path, ".png"));
            Add(path, sprite);
            return true;
        }
    }
}
