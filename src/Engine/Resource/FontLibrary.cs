using Microsoft.Xna.Framework.Graphics;
using Engine.Util;

namespace Engine.Resource
{
    public class FontLibrary : ResourceLibrary<Font>
    {
        /// <summary>
        /// Reads the font's JSON, then the SpriteFont its FontFile names, built by the content
        /// pipeline under the Content folder.
        /// </summary>
        public override bool Load(string path)
        {
            Font font = JsonHelper<Font>.Load(path);
            font.SetFont(ResourceManager.Game.Content.Load<SpriteFont>(font.FontFile));
            Add(path, font);
            return true;
        }
    }
}
