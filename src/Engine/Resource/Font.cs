using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;

namespace Engine.Resource
{
    /// <summary>
    /// Only FontFile and Scale go into JSON, so SetFont must be called after loading before any
    /// rendering or measuring.
    /// </summary>
    [JsonObject]
    public class Font
    {
        /// <summary>
        /// The spriteFont we render with.
        /// </summary>
        private SpriteFont spriteFont;

        /// <summary>
        /// The file for the FONT.
        /// </summary>
        [JsonProperty]
        public string FontFile { get; set; }

        /// <summary>
        /// The scale to render with.
        /// </summary>
        [JsonProperty]
        public float Scale { get; set; }

        /// <summary>
        /// Returns the font object.
        /// </summary>
        [JsonIgnore]
        public SpriteFont SpriteFont { get { return spriteFont; } set { spriteFont = value; } }

        /// <summary>
        /// Create a font class.
        /// </summary>
        public Font()
        {

        }

        /// <summary>
        /// Sets the spriteFont
        /// </summary>
        /// <param name="spriteFont"></param>
        public void SetFont(SpriteFont spriteFont)
        {
            this.spriteFont = spriteFont;
            // Characters missing from the font are drawn and measured as '?' instead of making
            // DrawString or MeasureString throw.
            this.spriteFont.DefaultCharacter = '?';
        }

        /// <summary>
        /// The final scale is Scale times the scale argument, so Scale 2 with scale 0.5 draws at 1.
        /// </summary>
        public void Render(string message, float x, float y, Color color, float scale = 1, float depth = 1)
        {
            DisplayManager.SpriteBatch.DrawString(spriteFont, message, DisplayManager.ToPixel(x, y), color, 0, new Vector2(0, 0), this.Scale * scale, SpriteEffects.None, depth);
        }

        public void RenderCentered(string message, float x, float y, Color color, float scale = 1, float depth = 1)
        {
            // For example, text measuring 100 by 20 at Scale 1 and scale 0.5 becomes 50 by 10,
            // drawn from (x - 25, y - 5).
            Vector2 messageSize = spriteFont.MeasureString(message) * this.Scale * scale;
            DisplayManager.SpriteBatch.DrawString(spriteFont, message, DisplayManager.ToPixel(x - messageSize.X / 2, y - messageSize.Y / 2), color, 0, new Vector2(0, 0), this.Scale * scale, SpriteEffects.None, depth);
        }

        /// <summary>
        /// Measure a string's length based on the scaled sprite font.
        /// </summary>
        /// <param name="message">The message to measure.</param>
        /// <returns>The vector of the text.</returns>
        public Vector2 MeasureString(string message)
        {
            // This applies Scale but no per-call scale, so it matches Render only when scale is 1.
            return (this.spriteFont.MeasureString(message) * this.Scale);
        }
    }
}
