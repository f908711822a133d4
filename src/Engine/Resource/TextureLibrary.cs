/*
 * Reads PNG files into textures on the game's graphics device and adds each under its path; the
 * one-argument Load, which the content queue calls, throws the texture away.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Resource
{
    public class TextureLibrary : ResourceLibrary<Texture2D>
    {
        public override bool Load(string path)
        {
            Texture2D texture;
            return Load(path, out texture);
        }

        /// <summary>
        /// Reads a PNG file and registers it.
        /// </summary>
        public bool Load(string path, out Texture2D texture)
        {
            texture = Texture2D.FromFile(ResourceManager.Game.GraphicsDevice, path);
            Add(path, texture);
            return true;
        }
    }
}
