/*
 * Describes one drawable thing placed in a scene: a position with anchor, a camera-relative flag,
 * alignment and color, plus one of three visuals, which are a texture, an animated sprite, or text
 * in a font. Render draws the first of these that is set, in that order, and for sprites also
 * advances the animation clock. GetDisplayPosition turns the stored coordinates into screen
 * coordinates by applying the anchor, the scene camera and the alignment against the drawn size.
 * The Set methods return the actor so calls can be chained, and BuildString and MeasureString
 * word-wrap text to Width and size it.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Resource;

namespace Engine
{
    public class Actor
    {
        private Scene scene;
        private float x;
        private float y;
        private float anchorX;
        private float anchorY;
        private bool relative = true;
        private Align alignment;
        private int layer;
        private float depth;
        private bool visible = true;
        private Color color = Color.White;
        private Texture2D texture;
        private int width;
        private int height;
        private bool stretch;
        private Sprite sprite;
        private string animationName;
        private int frame;
        private float frameTime;
        private Font font;
        private string text;
        /// <summary>
        /// Counter shared by every actor; SceneID and Clone each pre-increment it, so the first
        /// actor created gets 1.
        /// </summary>
        private static int lastSceneID;

        public Scene Scene { get => scene; set => scene = value; }
        public float X { get => x; set => x = value; }
        public float Y { get => y; set => y = value; }
        public float AnchorX { get => anchorX; set => anchorX = value; }
        public float AnchorY { get => anchorY; set => anchorY = value; }
        public bool Relative { get => relative; set => relative = value; }
        public Align Alignment { get => alignment; set => alignment = value; }
        public int Layer { get => layer; set => layer = value; }
        public float Depth { get => depth; set => depth = value; }
        public bool Visible { get => visible; set => visible = value; }
        public Color Color { get => color; set => color = value; }
        public Texture2D Texture { get => texture; set => texture = value; }
        public int Width { get => width; set => width = value; }
        public int Height { get => height; set => height = value; }
        public bool Stretch { get => stretch; set => stretch = value; }
        public Sprite Sprite { get => sprite; set => sprite = value; }
        public string AnimationName { get => animationName; set => animationName = value; }
        public int Frame { get => frame; set => frame = value; }
        public float FrameTime { get => frameTime; set => frameTime = value; }
        public Font Font { get => font; set => font = value; }
        public string Text { get => text; set => text = value; }
        /// <summary>
        /// When not zero, replaces the font's line spacing for the duration of Render and
        /// MeasureString only.
        /// </summary>
        public int LineSpacing { get; set; }
        /// <summary>
        /// Unique to each actor, clones included, so it settles ties in the draw order.
        /// </summary>
        public int SceneID { get; set; } = ++lastSceneID;
        /// <summary>
        /// When true, AltX and AltY replace X and Y in GetDisplayPosition and the anchor is not
        /// applied; camera and alignment still are.
        /// </summary>
        public bool UseAltCoords { get; set; }
        public float AltX { get; set; }
        public float AltY { get; set; }

        public Actor()
        {

        }

        public Actor(Scene scene)
        {
            this.scene = scene;
        }

        public Actor SetScene(Scene scene)
        {
            this.scene = scene;
            return this;
        }

        /// <summary>
        /// Omitted arguments reset layer, depth, relative and alignment to their defaults; a call
        /// with just x and y resolves to the two-parameter overload below, which leaves them
        /// untouched.
        /// </summary>
        public Actor SetPosition(
            float x, float y, int layer = 0, float depth = 0,
            bool relative = true, Align alignment = Align.TopLeft
        )
        {
            this.x = x;
            this.y = y;
            this.layer = layer;
            this.depth = depth;
            this.relative = relative;
            this.alignment = alignment;
            return this;
        }

        public Actor SetPosition(float x, float y)
        {
            this.x = x;
            this.y = y;
            return this;
        }

        public Actor SetRelative(bool relative = true)
        {
            this.relative = relative;
            return this;
        }

        /// <summary>
        /// Inverse of SetRelative: an absolute actor ignores the camera in GetDisplayPosition.
        /// </summary>
        public Actor SetAbsolute(bool absolute = true)
        {
            relative = !absolute;
            return this;
        }

        public Actor SetAlignment(Align alignment)
        {
            this.alignment = alignment;
            return this;
        }

        public Actor SetLayer(int layer)
        {
            this.layer = layer;
            return this;
        }

        public Actor SetColor(Color color)
        {
            this.color = color;
            return this;
        }

        /// <summary>
        /// The anchor is subtracted from the position, so anchor (8, 8) draws an actor at (100,
        /// 100) from (92, 92).
        /// </summary>
        public Actor SetAnchor(float x, float y)
        {
            anchorX = x;
            anchorY = y;
            return this;
        }

        public Actor SetTexture(Texture2D texture)
        {
            this.texture = texture;
            return this;
        }

        public Actor SetTexture(string texture)
        {
            this.texture = ResourceManager.Textures.Get(texture);
            return this;
        }

        /// <summary>
        /// A null animation selects the sprite's DefaultAnimation; the frame and its timer restart
        /// from zero either way.
        /// </summary>
        public Actor SetSprite(Sprite sprite, string animation = null)
        {
            this.sprite = sprite;
            if (animation == null)
                animationName = sprite.DefaultAnimation;
            else
                animationName = animation;
            frame = 0;
            frameTime = 0;
            return this;
        }

        public Actor SetSprite(string sprite, string animation = null)
        {
            this.sprite = ResourceManager.Sprites.Get(sprite);
            if (animation == null)
                animationName = this.sprite.DefaultAnimation;
            else
                animationName = animation;
            frame = 0;
            frameTime = 0;
            return this;
        }

        /// <summary>
        /// Resets frame and timer even when the name is unchanged, so setting the current animation
        /// again restarts it.
        /// </summary>
        public Actor SetAnimation(string animation)
        {
            animationName = animation;
            frame = 0;
            frameTime = 0;
            return this;
        }

        public Actor SetFont(Font font)
        {
            this.font = font;
            return this;
        }

        public Actor SetFont(string font)
        {
            this.font = ResourceManager.Fonts.Get(font);
            return this;
        }

        public Actor SetText(string text)
        {
            this.text = text;
            return this;
        }

        /// <summary>
        /// Also replaces the font, so passing a null Font leaves Render with no text to draw.
        /// </summary>
        public Actor SetText(string text, Font font = null)
        {
            this.font = font;
            this.text = text;
            return this;
        }
        public Actor SetText(string text, string font)
        {
            this.font = ResourceManager.Fonts.Get(font);
            this.text = text;
            return this;
        }

        private Vector2 GetDisplayPosition()
        {
            return GetDisplayPosition(new Vector2(0, 0));
        }

        /// <summary>
        /// Works in order: position minus anchor (or the alternate coordinates), then the camera
        /// offset for relative actors in a scene, shifted by the display center when the scene
        /// centers its camera, then the alignment shift. Example: x 100, anchor 0, camera X 40, a
        /// centered camera with CenterX 160, TopRight alignment and width 32 give 100 - 40 + 160 -
        /// 32 = 188.
        /// </summary>
        private Vector2 GetDisplayPosition(Vector2 size)
        {
            float dx = x - anchorX;
            float dy = y - anchorY;
            if (UseAltCoords)
            {
                dx = AltX;
                dy = AltY;
            }

            if (scene != null && relative)
            {
                dx -= scene.Camera.X;
                dy -= scene.Camera.Y;
                if (scene.CameraCentered)
                {
                    dx += DisplayManager.CenterX;
                    dy += DisplayManager.CenterY;
                }
            }

            // Alignment moves the top-left corner by half or all of size; with size zero, as for
            // sprites, it has no effect.
            if (alignment.IsXCentered()) dx -= size.X / 2;
            if (alignment.IsRight()) dx -= size.X;
            if (alignment.IsYCentered()) dy -= size.Y / 2;
            if (alignment.IsBottom()) dy -= size.Y;

            return new Vector2(dx, dy);
        }

        public void Render(GameTime gameTime)
        {
            if (!visible) return;

            if (texture != null)
            {
                // Alignment goes by the drawn area: Width x Height when either is set, else the
                // texture's natural size.
                Vector2 size = new Vector2(texture.Width, texture.Height);
                if (width != 0 || height != 0) size = new Vector2(width, height);
                Vector2 position = GetDisplayPosition(size);

                // With neither Width nor Height set, the texture is drawn once at its own size.
                if (width == 0 && height == 0)
                {
                    DisplayManager.SpriteBatch.Draw(
                        texture, DisplayManager.ToPixel(position.X, position.Y), color
                    );
                }
                if (width != 0 || height != 0)
                {
                    if (!stretch)
                    {
                        // Tiles whole copies starting at each multiple of the texture size below
                        // Width and Height; Width 100 with a 64-pixel-wide texture draws columns
                        // at 0 and 64, so the last copy reaches 128.
                        for (float xx = 0; xx < width; xx += texture.Width)
                        {
                            for (float yy = 0; yy < height; yy += texture.Height)
                            {
                                DisplayManager.SpriteBatch.Draw(
                                    texture, DisplayManager.ToPixel(position.X + xx, position.Y + yy), color
                                );
                            }
                        }
                    }
                    else
                    {
                        DisplayManager.SpriteBatch.Draw(
                            texture, DisplayManager.ToPixel(position.X, position.Y, width, height), color
                        );
                    }
                }
            }
            else if (sprite != null)
            {
                // Sprites get no size, so their alignment is ignored and only anchor and camera
                // apply.
                Vector2 position = GetDisplayPosition();
                Animation animation = sprite.Animations[animationName];
                // Brings a frame index past the end back into range, e.g. frame 7 of 5 frames
                // becomes 2; this is also how the increment below wraps to 0.
                if (frame >= animation.Frames.Count) frame %= animation.Frames.Count;
                sprite.Render(position.X, position.Y, animation, frame, color);

                float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
                float amount = animation.Speed;
                if (scene != null)
                    amount *= scene.AnimationSpeed;
                // Animation time scales with the animation's own Speed and, in a scene, with the
                // scene's AnimationSpeed.
                frameTime += elapsed * amount;
                
                float delay = animation.Frames[frame].Frametime;
                // Advances at most one frame per Render: leftover time is capped at one delay, so
                // 0.35 s against a 0.1 s delay keeps 0.1 s and the next Render advances again
                // rather than skipping frames.
                if (frameTime >= delay)
                {
                    frameTime -= delay;
                    if (frameTime >= delay)
                        frameTime = delay;
                    ++frame;
                }
            }
            else if (font != null && text != null)
            {
                // Saves the font's own spacing so the override below can be undone; the font
                // object may be shared with other actors, clones included.
                int lineSpacing = font.SpriteFont.LineSpacing;

                if (LineSpacing != 0)
                    font.SpriteFont.LineSpacing = LineSpacing;

                // A positive Width wraps the text with BuildString before measuring, so alignment
                // uses the wrapped block's size.
                if (width > 0)
                {
                    string str = BuildString();
                    Vector2 size = font.MeasureString(str);
                    Vector2 position = GetDisplayPosition(size);
                    font.Render(str, position.X, position.Y, color);
                }
                else
                {
                    Vector2 size = font.MeasureString(text);
                    Vector2 position = GetDisplayPosition(size);
                    font.Render(text, position.X, position.Y, color);
                }

                if (LineSpacing != 0)
                    font.SpriteFont.LineSpacing = lineSpacing;
            }
        }

        /// <summary>
        /// Needs Font and Text set and applies the same temporary LineSpacing override as Render.
        /// With tight and a positive Width, trailing spaces and line breaks are cut from the
        /// wrapped string first, so a text ending in a line break does not measure an extra empty
        /// line.
        /// </summary>
        public Vector2 MeasureString(bool tight = false)
        {
            int lineSpacing = font.SpriteFont.LineSpacing;
            if (LineSpacing != 0) font.SpriteFont.LineSpacing = LineSpacing;

            Vector2 result;
            if (width <= 0) result = font.MeasureString(text);
            else
            {
                string str = BuildString();
                if (tight)
                {
                    int count = str.Length;
                    for (; count > 0; --count)
                    {
                        char c = str[count - 1];
                        if (c != ' ' && c != '\n' && c != '\r')
                            break;
                    }
                    if (count != str.Length)
                        str = str.Substring(0, count);
                }
                result = font.MeasureString(str);
            }

            if (LineSpacing != 0) font.SpriteFont.LineSpacing = lineSpacing;
            return result;
        }

        /// <summary>
        /// Word-wraps Text to Width using the font's measurements; source line breaks are kept and
        /// words are split on single spaces. Example with Width 100, a 10-pixel space and three
        /// 40-pixel words "aa bb cc": aa gives 40, the space 50, bb 90, a second space would reach
        /// 100 and is dropped, and cc moves to a new line, giving "aa bb" then "cc".
        /// </summary>
        public string BuildString()
        {
            StringBuilder strBuilder = new StringBuilder();
            float space = font.MeasureString(" ").X;

            // StringReader.ReadLine drops a final line terminator, so whether the text ended with
            // one is recorded here and restored at the end.
            bool eol = false;
            if (text.Length > 0)
            {
                char last = text[text.Length - 1];
                if (last == '\n' || last == '\r')
                    eol = true;
            }

            using (StringReader reader = new StringReader(text))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    string[] words = line.Split(' ');
                    float currentLineWidth = 0;
                    
                    for (int i = 0; i < words.Length; i++)
                    {
                        string word = words[i];
                        Vector2 wordSize = font.MeasureString(word);

                        // The test is strict, so a word that would end exactly at Width goes to
                        // the next line.
                        if (currentLineWidth + wordSize.X < width)
                        {
                            strBuilder.Append(word);
                            currentLineWidth += wordSize.X;
                        }
                        else
                        {
                            strBuilder.Append("\n" + word);
                            currentLineWidth = wordSize.X;
                        }

                        if (currentLineWidth + space < width && i < words.Length - 1)
                        {
                            strBuilder.Append(" ");
                            currentLineWidth += space;
                        }
                    }

                    // Separates source lines without adding a break after the last one.
                    if (reader.Peek() != -1)
                        strBuilder.Append("\n");
                }
            }

            if (eol)
                strBuilder.Append("\n");
            return strBuilder.ToString();
        }

        /// <summary>
        /// Shallow copy: the clone shares Scene, Texture, Sprite and Font with the original, and
        /// gets a SceneID of its own.
        /// </summary>
        public Actor Clone()
        {
            Actor clone = (Actor)MemberwiseClone();
            clone.SceneID = ++lastSceneID;
            return clone;
        }
    }
}
