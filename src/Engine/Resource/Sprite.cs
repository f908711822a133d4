using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;

namespace Engine.Resource
{
    /// <summary>
    /// Named animations cut from one sheet. The JSON file holds everything but the sheet, which is
    /// the PNG of the same name beside it.
    /// </summary>
    [JsonObject]
    public class Sprite
    {
        [JsonIgnore]
        public Texture2D Texture { get; set; }
        public string DefaultAnimation { get; set; }
        public Dictionary<string, Animation> Animations { get; set; } = new Dictionary<string, Animation>();
        /// <summary>
        /// The part that collides, in pixels from the entity's position. Only sprites of things
        /// that move on the map need one.
        /// </summary>
        public CollisionBox CollisionBox { get; set; }

        /// <summary>
        /// Draws a frame at a screen position, less the frame's origin.
        /// </summary>
        public void Render(float x, float y, Animation animation, int frame, Color color)
        {
            AnimationFrame current = animation.Frames[frame];
            DisplayManager.SpriteBatch.Draw(
                Texture, DisplayManager.ToPixel(x - current.OriginX, y - current.OriginY),
                new Rectangle(current.X, current.Y, current.Width, current.Height), color
            );
        }

        /// <summary>
        /// Draws the first frame of the default animation.
        /// </summary>
        public void Render(float x, float y)
        {
            Render(x, y, Animations[DefaultAnimation], 0, Color.White);
        }
    }

    public class Animation
    {
        /// <summary>
        /// Multiplies the passing of frame time; 1 plays each frame for its Frametime in seconds.
        /// </summary>
        public float Speed { get; set; } = 1;
        public List<AnimationFrame> Frames { get; set; } = new List<AnimationFrame>();
    }

    /// <summary>
    /// A rectangle of the sheet, shown for Frametime seconds. The origin is the point of the frame
    /// that is drawn at the sprite's position.
    /// </summary>
    public class AnimationFrame
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int OriginX { get; set; }
        public int OriginY { get; set; }
        public float Frametime { get; set; } = 0.1f;
    }

    public class CollisionBox
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }
}
